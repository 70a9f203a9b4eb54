using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace SelraRix.AutoCAD.Drawing
{
    /// <summary>
    /// Representación visual de los ejes de sección:
    ///   1. Dibuja un triángulo relleno en cada extremo del eje.
    ///   2. Dibuja el nombre (ej. 20+500) junto al eje.
    /// Es puramente visual: la entidad almacenada siempre es una polilínea
    /// de 2 vértices. Overrule solo actúa con polilíneas de 2 vértices
    /// de la capa de secciones que tengan diccionario de extensión.
    /// </summary>
    public class EjeSeccionOverrule : DrawableOverrule
    {
        public static readonly EjeSeccionOverrule Instancia = new EjeSeccionOverrule();

        // ----- geometría del marcador (unidades del dibujo = ticks) -----
        private const double MedioBase = 0.6;   // mitad de la base del triángulo
        private const double Altura = 1d;       // alto del triángulo (perpendicular al eje)
        private const double Separacion = 0d;
        // Separación perpendicular mínima desde la polilínea (en unidades del
        // dibujo = ticks), para que el marcador no quede sobre el eje.
        private const double HuecoPerpendicular = 0.15;
        private const double AlturaTexto = 1d;  // ticks

        public override bool IsApplicable(RXObject overruledSubject)
        {
            // Aseguramos que Overrule solo afecte a nuestra polilínea de 2 vértices.
            if (overruledSubject is not Polyline poly) return false;
            return EsEjeSeccion(poly);
        }

        /// <summary>True si la polilínea es un eje de sección de nuestra
        /// familia: tiene 2 vértices, diccionario de extensión y vive en la
        /// capa TL-Secciones.</summary>
        private static bool EsEjeSeccion(Polyline poly)
        {
            if (poly.NumberOfVertices != 2) return false;
            // Sin diccionario de extensión → no es nuestro.
            if (poly.ExtensionDictionary.IsNull) return false;
            return string.Equals(poly.Layer, SeccionStore.Capa, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The base drawing runs first so the polyline itself still shows. The markers and the
        /// label are added on top, and the base result is returned unchanged.
        /// </summary>
        public override bool WorldDraw(Drawable drawable, WorldDraw wd)
        {
            // Primero el dibujo original
            bool res = base.WorldDraw(drawable, wd);

            // Comprobación de seguridad adicional
            if (drawable is not Polyline poly || !EsEjeSeccion(poly))
            {
                return res;
            }

            // Extrae información de los puntos
            Point3d p1 = poly.GetPoint3dAt(0);
            Point3d p2 = poly.GetPoint3dAt(1);

            // Vector a lo largo de la polilínea. Se normaliza para que la
            // separación del marcador y la posición del texto sean
            // coherentes sea cual sea la longitud real del eje.
            Vector3d lineVec = p2 - p1;
            // A near-zero axis has no usable direction to normalize, so only the plain polyline is
            // drawn.
            if (lineVec.Length < 1e-6) return res;
            Vector3d dir = lineVec.GetNormal();

            // Vector perpendicular en el plano XY
            Vector3d perp = new Vector3d(-dir.Y, dir.X, 0.0);

            DibujarTriangulo(wd, p1, dir, perp);
            // Passing -dir makes the second triangle also extend inward from p2. Both triangles
            // sit on the +perp side.
            DibujarTriangulo(wd, p2, -dir, perp);

            DibujarNombre(wd, poly, p1, dir, perp);

            return res;
        }

        private static void DibujarTriangulo(WorldDraw wd, Point3d extremo, Vector3d haciaAdentro, Vector3d perp)
        {
            // Base de largo 2·MedioBase que arranca en el extremo y avanza hacia
            // adentro, desplazada HuecoPerpendicular del eje; vértice a Altura.
            Point3d centro = extremo + haciaAdentro * MedioBase + perp * HuecoPerpendicular;

            // Example with p1 at the origin and dir along X: centro is (0.6, 0.15), the base runs
            // from (0, 0.15) to (1.2, 0.15), and the apex is at (0.6, 1.15).
            Point3dCollection pts = new Point3dCollection
            {
                centro - haciaAdentro * MedioBase,
                centro + haciaAdentro * MedioBase,
                centro + perp * Altura
            };

            wd.SubEntityTraits.FillType = FillType.FillAlways;
            wd.Geometry.Polygon(pts);
        }

        private static void DibujarNombre(WorldDraw wd, Polyline poly, Point3d p1, Vector3d dir, Vector3d perp)
        {
            string? nombre = null;
            try
            {
                using Transaction t = poly.Database.TransactionManager.StartTransaction();
                nombre = SeccionStore.Leer(t, poly.ObjectId)?.Nombre;
                t.Commit();
            }
            catch { }

            // A missing, empty or blank name draws no label.
            if (string.IsNullOrWhiteSpace(nombre)) return;

            // El nombre se sitúa al lado opuesto de los marcadores, cerca del
            // primer extremo, y sigue la dirección de la polilínea.
            Point3d textPos = p1 - perp * 1.2 + dir * 0.2;
            wd.Geometry.Text(textPos, Vector3d.ZAxis, dir, AlturaTexto, 1d, 0d, nombre);
        }
    }
}
