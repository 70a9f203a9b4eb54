// Stand-in de AutoCAD: definiciones de bloque, referencias a bloque y atributos.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Definición de bloque: sus entidades en orden; al enumerar omite las borradas.</summary>
    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        private readonly List<ObjectId> _entidades = new();

        public Point3d Origin { get; set; }

        public ObjectId AppendEntity(Entity entity)
        {
            if (ObjectId.IsNull) throw new InvalidOperationException("eNotInDatabase");
            Anotar();
            var id = Database.Asignar(entity, ObjectId);
            _entidades.Add(id);
            return id;
        }

        /// <summary>Las referencias vivas que apuntan a esta definición (se buscan en la base, siempre al día).</summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            // Both arguments are ignored here, and every live reference in the database is
            // returned sorted by handle. In AutoCAD, directOnly set to false also collects
            // references nested inside other blocks.
            var ids = new ObjectIdCollection();
            if (ObjectId.IsNull) return ids;
            ids.AddRange(Database.Objetos.OfType<BlockReference>()
                .Where(r => r.BlockTableRecord == ObjectId && !r.IsErased && !r.OwnerId.IsErased)
                .Select(r => r.ObjectId).OrderBy(id => id.Handle.Value));
            return ids;
        }

        public IEnumerator<ObjectId> GetEnumerator() => _entidades.Where(id => !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockReference : Entity
    {
        private readonly List<ObjectId> _atributos = new();

        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }

        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new(1, 1, 1);
        public ObjectId BlockTableRecord { get; set; }
        public string Name => De<BlockTableRecord>(BlockTableRecord)?.Name ?? "";
        public AttributeCollection AttributeCollection => new(this, _atributos);
        /// <summary>
        /// The empty body records nothing in this stub, whereas in AutoCAD the call marks the
        /// reference's graphics as changed for the next update.
        /// </summary>
        public void RecordGraphicsModified(bool setModified) { }

        /// <summary>Desplazamiento(Position) × Giro(Rotation sobre Z) × Escala(ScaleFactors) × (−Origin del bloque).</summary>
        public Matrix3d BlockTransform
        {
            get
            {
                var s = ScaleFactors;
                var origen = De<BlockTableRecord>(BlockTableRecord)?.Origin ?? Point3d.Origin;
                return Matrix3d.Displacement(Position - Point3d.Origin)
                       * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                       * new Matrix3d(new double[] { s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1 })
                       * Matrix3d.Displacement(Point3d.Origin - origen);
            }
        }

        /// <summary>Caja de las entidades de la definición (sin definiciones de atributo) transformadas, más los atributos.</summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                var m = BlockTransform;
                var pts = new List<Point3d>();
                foreach (var e in (De<BlockTableRecord>(BlockTableRecord) ?? new BlockTableRecord()).Select(De<Entity>))
                    if (e != null && e is not AttributeDefinition)
                        try { pts.AddRange(e.GeometricExtents.Esquinas().Select(p => p.TransformBy(m))); } catch (InvalidOperationException) { }
                foreach (var a in AttributeCollection.Select(De<AttributeReference>))
                    if (a != null) pts.AddRange(a.GeometricExtents.Esquinas());
                return Caja(pts);
            }
        }

        public override void TransformBy(Matrix3d m)
        {
            var x = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(m);
            double k = x.Length;
            Position = Position.TransformBy(m);
            Rotation = Math.Atan2(x.Y, x.X);
            ScaleFactors = new Scale3d(ScaleFactors.X * k, ScaleFactors.Y * k, ScaleFactors.Z * k);
            foreach (var a in AttributeCollection.Select(De<AttributeReference>)) a?.TransformBy(m);
        }

        internal override Point3d[] PuntosGrip() => new[] { Position };
        internal override void MoverPunto(int i, Vector3d d) => TransformBy(Matrix3d.Displacement(d));
    }

    /// <summary>Atributos de una referencia (ids de AttributeReference, omite los borrados).</summary>
    public class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference _br;
        private readonly List<ObjectId> _ids;
        internal AttributeCollection(BlockReference br, List<ObjectId> ids) { _br = br; _ids = ids; }

        public ObjectId AppendAttribute(AttributeReference attributeToAdd)
        {
            if (_br.ObjectId.IsNull) throw new InvalidOperationException("eNotInDatabase");
            _br.Anotar();
            var id = _br.Database.Asignar(attributeToAdd, _br.ObjectId);
            _ids.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => _ids.Where(id => !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public bool Constant { get; set; }
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";

        /// <summary>Copia etiqueta, valor por defecto, estilo y texto de la definición, llevado al mundo por <paramref name="blockTransform"/>.</summary>
        public void SetAttributeFromBlock(AttributeDefinition attributeDefinition, Matrix3d blockTransform)
        {
            var d = attributeDefinition;
            Tag = d.Tag; TextString = d.TextString; TextStyleId = d.TextStyleId;
            Layer = d.Layer; Color = d.Color;
            HorizontalMode = d.HorizontalMode; VerticalMode = d.VerticalMode;
            Position = d.Position; AlignmentPoint = d.AlignmentPoint; Height = d.Height; Rotation = d.Rotation;
            TransformBy(blockTransform);
        }
    }
}
