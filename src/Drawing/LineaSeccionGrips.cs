using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace SelraRix.AutoCAD.Drawing;

// La linea de seccion editable: los extremos y la mitad son grips que se
// arrastran a mano. Con un extremo la pieza gira en torno al otro y cambia de
// largo; con el medio se traslada entera.
//
// Se hace como overrule sobre el propio BlockReference, asi que vale para
// cualquier bloque que LineaSeccion reconozca como linea de seccion, abierto o
// recien insertado.

public static class LineaSeccionGrips
{
    public static void Registrar()
    {
        // A second call does nothing while the overrules are registered, so each overrule is added
        // only once.
        if (_grips != null) return;
        var claseReferencia = RXObject.GetClass(typeof(BlockReference));
        _grips = new Grips();
        _arrastre = new Arrastre();
        Overrule.AddOverrule(claseReferencia, _grips, true);
        Overrule.AddOverrule(claseReferencia, _arrastre, true);
        // This is a global switch: without it neither overrule is consulted, even though both are
        // registered.
        Overrule.Overruling = true;
    }

    public static void Desregistrar()
    {
        if (_grips == null) return;
        var claseReferencia = RXObject.GetClass(typeof(BlockReference));
        Overrule.RemoveOverrule(claseReferencia, _grips);
        if (_arrastre != null) Overrule.RemoveOverrule(claseReferencia, _arrastre);
        _grips    = null;
        _arrastre = null;
    }

    // Estado del arrastre en curso de una pieza que aun no esta en la base de
    // datos: lo que Arrastre dibuja en lugar de la imagen del bloque.
    private static Grips    _grips;
    private static Arrastre _arrastre;
    /// <summary>
    /// This flag is shared by every grip, so only one drag of a piece outside the database is drawn
    /// at a time.
    /// </summary>
    private static bool _arrastrando;
    private static Point3d _p1, _p2;
    private static string _nombre = "";
    private static LineaSeccion.Medidas _medidas = new LineaSeccion.Medidas(1.0);

    private enum Rol { Inicio, Medio, Fin }

    private class GripEje : GripData
    {
        public Rol Rol;
        public Point3d A, B;
        public double LargoLocal;
        public string Nombre = "";
        public LineaSeccion.Medidas Medidas = new LineaSeccion.Medidas(1.0);

        public override void OnGripStatusChanged(ObjectId entityId, Status newStatus)
        {
            base.OnGripStatusChanged(entityId, newStatus);
            if (newStatus == Status.GripEnd || newStatus == Status.GripAbort)
            {
                // Ending or aborting the drag turns the flag off, so Arrastre goes back to drawing
                // the block's own image.
                _arrastrando = false;
                return;
            }
            if (newStatus != Status.GripStart || entityId.IsNull) return;

            // Al empezar el arrastre se relee la geometria actual de la pieza, para
            // partir de donde esta ahora y no de donde estaba al pedir los grips.
            _arrastrando = false;
            try
            {
                using (var tr = entityId.Database.TransactionManager.StartTransaction())
                {
                    if (tr.GetObject(entityId, OpenMode.ForRead) is BlockReference br
                        && LineaSeccion.Medir(br, out var a, out var b,
                                              out var largo, out var nombre, out var medidas))
                    {
                        A        = a;
                        B        = b;
                        LargoLocal = largo;
                        Nombre   = nombre;
                        Medidas  = medidas;
                    }
                    tr.Commit();
                }
            }
            catch
            {
                // Si no se puede leer, se queda la geometria que traia el grip.
            }
        }
    }

    // Solo los bloques que LineaSeccion reconoce como linea de seccion.
    private class Grips : GripOverrule
    {
        public override bool IsApplicable(RXObject overruledSubject)
            => overruledSubject is Entity e && LineaSeccion.Parece(e);

        public override void GetGripPoints(Entity entity, GripDataCollection grips,
                                           double curViewUnitSize, int gripSize,
                                           Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            if (entity is not BlockReference br
                || !LineaSeccion.Medir(br, out var p1, out var p2, out var largo,
                                       out var nombre, out var medidas))
            {
                base.GetGripPoints(entity, grips, curViewUnitSize, gripSize,
                                   curViewDir, bitFlags);
                return;
            }

            // Tres grips: con un extremo se gira en torno al otro, que queda fijo;
            // el medio mueve los dos y traslada la pieza sin cambiar su longitud.
            grips.Add(Nuevo(p1, Rol.Inicio));
            // The middle grip sits halfway along the line: from (0,0) to (10,4) it is at (5,2).
            grips.Add(Nuevo(p1 + (p2 - p1) * 0.5, Rol.Medio));
            grips.Add(Nuevo(p2, Rol.Fin));

            GripEje Nuevo(Point3d donde, Rol rol) => new()
            {
                GripPoint = donde, Rol = rol, A = p1, B = p2,
                LargoLocal = largo, Nombre = nombre, Medidas = medidas
            };
        }

        public override void MoveGripPointsAt(Entity entity, GripDataCollection grips,
                                              Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            if (entity is not BlockReference br)
            {
                base.MoveGripPointsAt(entity, grips, offset, bitFlags);
                return;
            }

            GripEje grip = null;
            bool conInicio = false, conFin = false;
            foreach (GripData gd in grips)
            {
                if (gd is not GripEje g) continue;
                // The first GripEje found provides A, B and the lengths. Grips made by the same
                // GetGripPoints call all carry the same values.
                grip = grip ?? g;
                switch (g.Rol)
                {
                    case Rol.Inicio: conInicio = true; break;
                    case Rol.Fin:    conFin    = true; break;
                    case Rol.Medio:  conInicio = conFin = true; break;   // el medio mueve los dos
                }
            }

            if (grip == null) { base.MoveGripPointsAt(entity, grips, offset, bitFlags); return; }
            // A zero local length would divide by zero in EscalarRespaldo, so the move is ignored.
            if (grip.LargoLocal < 1e-9) return;

            // The Z of the offset is dropped, so the endpoints stay at their own height.
            var delta = new Vector3d(offset.X, offset.Y, 0.0);
            var p1    = grip.A;
            var p2    = grip.B;
            if (conInicio) p1 += delta;
            if (conFin)    p2 += delta;
            // If the endpoints meet, the rotation has no direction, so the piece is left as it
            // was.
            if (p1.DistanceTo(p2) < 1e-6) return;

            br.Position = p1;
            // The insert's angle follows p1 to p2: from (0,0) to (0,5) it is π/2.
            br.Rotation = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);

            if (conInicio && conFin)
                return;                               // traslacion pura: la longitud no cambia

            // A null ObjectId or a missing Database means the entity is not in a drawing yet.
            if (br.ObjectId.IsNull || br.Database == null)
            {
                // Pieza aun fuera de la base de datos: no se reconstruye; se guarda
                // lo arrastrado para que Arrastre lo dibuje y se escala la imagen.
                _p1 = p1; _p2 = p2;
                _nombre = grip.Nombre; _medidas = grip.Medidas;
                _arrastrando = true;
                EscalarRespaldo(br, p1.DistanceTo(p2), grip.LargoLocal);
                return;
            }

            _arrastrando = false;

            // Reconstruir trabaja en unidades del bloque: la longitud en el mundo
            // se divide por la escala del insert.
            var escala = Math.Abs(br.ScaleFactors.X);
            // Example: 20 world units with a scale of 2 give 10 block units. A zero scale is
            // treated as 1.
            LineaSeccion.Reconstruir(br, p1.DistanceTo(p2) / (escala < 1e-9 ? 1.0 : escala));
        }
    }

    // Escala el insert en proporcion al largo arrastrado para que su imagen
    // acompañe al arrastre.
    private static void EscalarRespaldo(BlockReference br, double largoMundo, double largoLocal)
    {
        try
        {
            // Example: dragged to 30 with a local length of 10 gives k = 3. The caller keeps
            // largoLocal at 1e-9 or more.
            double k = largoMundo / largoLocal;
            br.ScaleFactors = new Scale3d(k, k, k);
        }
        catch
        {
            // Sin respaldo visual queda la imagen de la definicion: no es para
            // abortar el arrastre.
        }
    }

    // Mientras se arrastra una pieza que aun no esta en la base de datos se
    // dibujan, segun lo arrastrado, la linea, sus dos marcas y el nombre, en
    // lugar de la imagen del bloque.
    private class Arrastre : Autodesk.AutoCAD.GraphicsInterface.DrawableOverrule
    {
        public override bool IsApplicable(RXObject overruledSubject)
            => overruledSubject is Entity e && LineaSeccion.Parece(e);

        public override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.Drawable drawable,
                                       Autodesk.AutoCAD.GraphicsInterface.WorldDraw wd)
        {
            // Entities already in the database always draw normally. The substitute is drawn only
            // while the flag is on.
            if (!_arrastrando || drawable is not BlockReference br || !br.ObjectId.IsNull)
                return base.WorldDraw(drawable, wd);

            Dibujar(wd, _p1, _p2, _nombre, _medidas);
            // Returning true means the drawing is complete for this entity.
            return true;
        }
    }

    private static void Dibujar(Autodesk.AutoCAD.GraphicsInterface.WorldDraw wd,
                                Point3d p1, Point3d p2, string nombre, LineaSeccion.Medidas m)
    {
        var delta = p2 - p1;
        if (delta.Length < 1e-6) return;
        var dir  = delta.GetNormal();
        // perp is dir turned 90° counter-clockwise in XY, so positive y lies to the left going
        // from p1 to p2.
        var perp = new Vector3d(-dir.Y, dir.X, 0.0);

        Point3d Local(double x, double y) => p1 + dir * x + perp * y;

        void Marca(double x)
        {
            var triangulo = new Point3dCollection();
            triangulo.Add(Local(x - m.MedioBase, m.Hueco));
            triangulo.Add(Local(x + m.MedioBase, m.Hueco));
            triangulo.Add(Local(x, m.Hueco + m.Altura));
            wd.Geometry.Polygon(triangulo);
        }

        double largo = delta.Length;

        wd.Geometry.WorldLine(p1, p2);
        wd.SubEntityTraits.FillType = Autodesk.AutoCAD.GraphicsInterface.FillType.FillAlways;
        // Each mark is centred MedioBase in from its end so its base stays on the line: a length
        // of 10 with MedioBase 0.5 puts them at 0.5 and 9.5.
        Marca(m.MedioBase);
        Marca(largo - m.MedioBase);

        if (nombre.Length > 0)
            wd.Geometry.Text(Local(0, -(m.Texto + m.Hueco)), Vector3d.ZAxis, dir,
                             m.Texto, 1.0, 0.0, nombre);
    }
}
