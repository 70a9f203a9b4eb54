// Stand-in de AutoCAD: entidades con geometría real (línea, polilínea, círculo, textos, sólido, sombreado) y sus extensiones.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    [Flags] public enum HatchLoopTypes { Outermost = 16 }
    public enum HatchPatternType { PreDefined = 1 }

    public abstract class Curve : Entity { }

    public class Line : Curve
    {
        private Point3d _a, _b;
        public Line(Point3d pointer1, Point3d pointer2) { _a = pointer1; _b = pointer2; }
        public Point3d StartPoint => _a;
        public Point3d EndPoint => _b;
        public override Extents3d GeometricExtents => Caja(new[] { _a, _b });
        public override void TransformBy(Matrix3d m) { _a = _a.TransformBy(m); _b = _b.TransformBy(m); }
        internal override Point3d[] PuntosGrip() => new[] { _a, _b };
        internal override void MoverPunto(int i, Vector3d d) { if (i == 0) _a += d; else _b += d; }
    }

    /// <summary>Polilínea ligera: vértices 2D con curvatura (bulge) y anchos, a una elevación.</summary>
    public class Polyline : Curve
    {
        private struct Vertice { public Point2d P; public double Bulge, Ancho0, Ancho1; }
        private readonly List<Vertice> _v = new();

        public bool Closed { get; set; }
        public double Elevation { get; set; }
        public int NumberOfVertices => _v.Count;

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) =>
            _v.Insert(index, new Vertice { P = pt, Bulge = bulge, Ancho0 = startWidth, Ancho1 = endWidth });
        public Point2d GetPoint2dAt(int index) => _v[index].P;
        public Point3d GetPoint3dAt(int index) => new(_v[index].P.X, _v[index].P.Y, Elevation);
        public void SetPointAt(int index, Point2d pt) { var v = _v[index]; v.P = pt; _v[index] = v; }
        public double GetBulgeAt(int index) => _v[index].Bulge;

        private IEnumerable<(Point2d a, Point2d b, double bulge)> Tramos()
        {
            int n = Closed ? _v.Count : _v.Count - 1;
            for (int i = 0; i < n; i++) yield return (_v[i].P, _v[(i + 1) % _v.Count].P, _v[i].Bulge);
        }

        /// <summary>Vértices más 16 puntos de cada arco: caja aproximada pero con las curvas.</summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                var pts = _v.Select(v => v.P).ToList();
                foreach (var (a, b, bulge) in Tramos().Where(t => Math.Abs(t.bulge) > 1e-12))
                {
                    double ang = 4 * Math.Atan(bulge), c = a.GetDistanceTo(b), r = c / 2 / Math.Sin(ang / 2);
                    var cuerda = (b - a).GetNormal();
                    var centro = a + (b - a) * 0.5 + new Vector2d(-cuerda.Y, cuerda.X) * (r * Math.Cos(ang / 2));
                    double a0 = Math.Atan2(a.Y - centro.Y, a.X - centro.X), radio = Math.Abs(r);
                    for (int k = 1; k < 16; k++)
                        pts.Add(centro + new Vector2d(Math.Cos(a0 + ang * k / 16), Math.Sin(a0 + ang * k / 16)) * radio);
                }
                return Caja(pts.Select(p => new Point3d(p.X, p.Y, Elevation)));
            }
        }

        public override void TransformBy(Matrix3d m)
        {
            var x = Vector3d.XAxis.TransformBy(m); var y = Vector3d.YAxis.TransformBy(m);
            bool espejo = x.X * y.Y - x.Y * y.X < 0;
            for (int i = 0; i < _v.Count; i++)
            {
                var v = _v[i];
                var p = new Point3d(v.P.X, v.P.Y, Elevation).TransformBy(m);
                v.P = new Point2d(p.X, p.Y);
                if (espejo) v.Bulge = -v.Bulge;
                _v[i] = v;
            }
            Elevation = new Point3d(_v.Count > 0 ? _v[0].P.X : 0, 0, Elevation).TransformBy(m).Z;
        }

        internal override Point3d[] PuntosGrip() => Enumerable.Range(0, _v.Count).Select(GetPoint3dAt).ToArray();
        internal override void MoverPunto(int i, Vector3d d) => SetPointAt(i, _v[i].P + new Vector2d(d.X, d.Y));
    }

    public class Circle : Curve
    {
        /// <summary>
        /// The normal argument is ignored and the circle keeps no normal, whereas AutoCAD's
        /// constructor sets the circle's Normal from it.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public override Extents3d GeometricExtents =>
            new(Center - new Vector3d(Radius, Radius, 0), Center + new Vector3d(Radius, Radius, 0));
        public override void TransformBy(Matrix3d m) { Center = Center.TransformBy(m); Radius *= Escala(m); }
        internal override Point3d[] PuntosGrip() => new[] { Center };
        internal override void MoverPunto(int i, Vector3d d) => Center += d;
    }

    public class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public double Height { get; set; } = 0.2;
        public double Rotation { get; set; }
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public ObjectId TextStyleId { get; set; }
        /// <summary>
        /// Empty in this stub: AutoCAD's AdjustAlignment recomputes the text's geometry from its
        /// alignment point and justification, so here Position and AlignmentPoint stay exactly as
        /// they were set.
        /// </summary>
        public void AdjustAlignment(Database alternateDatabaseToUse) { }

        internal bool Justificado => HorizontalMode != TextHorizontalMode.TextLeft || VerticalMode != TextVerticalMode.TextBase;

        /// <summary>Caja aproximada: alto × (alto · nº de caracteres), según la justificación y el giro.</summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                double w = Height * TextString.Length, h = Height;
                var ancla = Justificado ? AlignmentPoint : Position;
                double x0 = HorizontalMode switch
                {
                    TextHorizontalMode.TextCenter => -w / 2,
                    TextHorizontalMode.TextRight => -w,
                    _ => 0
                };
                double y0 = VerticalMode == TextVerticalMode.TextVerticalMid ? -h / 2
                          : VerticalMode == TextVerticalMode.TextTop ? -h : 0;
                var giro = Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin);
                return Caja(new[] { (x0, y0), (x0 + w, y0), (x0, y0 + h), (x0 + w, y0 + h) }
                    .Select(c => ancla + new Vector3d(c.Item1, c.Item2, 0).TransformBy(giro)));
            }
        }

        public override void TransformBy(Matrix3d m)
        {
            Position = Position.TransformBy(m);
            AlignmentPoint = AlignmentPoint.TransformBy(m);
            Height *= Escala(m);
            Rotation += Giro(m);
        }

        internal override Point3d[] PuntosGrip() => new[] { Justificado ? AlignmentPoint : Position };
        internal override void MoverPunto(int i, Vector3d d) { Position += d; AlignmentPoint += d; }
    }

    /// <summary>El plug-in solo lee su altura; no crea ninguno.</summary>
    public class MText : Entity
    {
        public double TextHeight { get; set; }
    }

    /// <summary>Sólido 2D de cuatro esquinas; con tres, la cuarta repite la tercera.</summary>
    public class Solid : Entity
    {
        private readonly Point3d[] _p = new Point3d[4];
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3) { _p[0] = pointer1; _p[1] = pointer2; _p[2] = _p[3] = pointer3; }
        public Point3d GetPointAt(short index) => _p[index];
        public void SetPointAt(short index, Point3d value) => _p[index] = value;
        public override Extents3d GeometricExtents => Caja(_p);
        public override void TransformBy(Matrix3d m) { for (int i = 0; i < 4; i++) _p[i] = _p[i].TransformBy(m); }
        internal override Point3d[] PuntosGrip() => (Point3d[])_p.Clone();
        internal override void MoverPunto(int i, Vector3d d) => _p[i] += d;
    }

    /// <summary>Sombreado: guarda lazos (ids de contorno), patrón, escala y ángulo; su caja es la de sus contornos.</summary>
    public class Hatch : Entity
    {
        private readonly List<(HatchLoopTypes Tipo, ObjectId[] Ids)> _lazos = new();
        public bool Associative { get; set; }
        public string PatternName { get; private set; } = "";
        public double PatternScale { get; set; } = 1.0;
        public double PatternAngle { get; set; }
        public int NumberOfLoops => _lazos.Count;

        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds) => _lazos.Add((loopType, dbObjIds.ToArray()));
        /// <summary>
        /// Only the name is kept and the pattern type argument is ignored, while AutoCAD stores it
        /// and exposes it as PatternType.
        /// </summary>
        public void SetHatchPattern(HatchPatternType patType, string patName) => PatternName = patName;
        /// <summary>
        /// Empty in this stub, so no pattern lines are ever computed; in AutoCAD this call
        /// evaluates the hatch from its loops and pattern.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }
        internal IEnumerable<ObjectId> Contornos => _lazos.SelectMany(l => l.Ids);

        public override Extents3d GeometricExtents =>
            Caja(Contornos.Select(De<Entity>).Where(e => e != null).SelectMany(e => e!.GeometricExtents.Esquinas()));
    }
}
