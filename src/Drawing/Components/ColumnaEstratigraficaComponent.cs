/*
 * Draws the stratigraphic column of a borehole. It places a centred title and a header line, then
 * one rectangle per layer, filled with a hatch whose pattern, scale and colour come from the
 * layer's material style. Layer depths become drawing y coordinates through ctx.YProf, and every
 * entity is handed to ctx.Add. When no material style is registered for a layer type, a SOLID
 * style with a default colour for that type is built on the spot.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using SelraRix.AutoCAD.Models;
using SelraRix.AutoCAD.Drawing;

namespace SelraRix.AutoCAD.Drawing.Components
{
    /// <summary>
    /// Dibuja la columna de capas con relleno (hatch) y borde.
    /// </summary>
    public class ColumnaEstratigraficaComponent : IComponentePerfil
    {
        public void Dibujar(DrawContext ctx, Sondeo sondeo)
        {
            var layout = ctx.Layout;
            var pos = ctx.Posiciones;
            double xColIni = pos.XColEstratIni;
            double xColFin = pos.XColEstratFin;

            // Título del sondeo centrado sobre la columna
            double yTitulo = layout.AltoTitulo * 0.55;
            var titleText = ctx.MakeCenteredText(sondeo.Nombre, ctx.Styles.Titulo,
                layout.AltoTextoTitulo, new Point3d(0, yTitulo, 0));
            ctx.Add(titleText);

            double yLineaCol = yTitulo - layout.AltoTextoTitulo * 0.6;
            var headerLine = new Line(
                new Point3d(xColIni, yLineaCol, 0),
                new Point3d(xColFin, yLineaCol, 0)
            );
            headerLine.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
            ctx.Add(headerLine);

            // Capas
            foreach (var capa in sondeo.Capas)
            {
                double yTop = ctx.YProf(capa.ProfInicial);
                double yBot = ctx.YProf(capa.ProfFinal);

                // Estilo de material (con fallback)
                MaterialEstilo mat;
                // A missing key and a null stored entry are treated alike, and the fallback style
                // stays local: it is not written back into PluginState.Materiales.
                if (!PluginState.Materiales.TryGetValue(capa.Tipo, out mat) || mat == null)
                {
                    var (r, g, b) = HatchPatterns.DefaultColorFor(capa.Tipo);
                    mat = new MaterialEstilo
                    {
                        Nombre = capa.Tipo, R = r, G = g, B = b,
                        Patron = "SOLID"
                    };
                }

                // Rectángulo de la capa con hatch
                var boundary = ctx.MakeRect(xColIni, yBot, xColFin, yTop);
                ctx.Add(boundary);

                // Hatch
                Hatch h = new Hatch();
                // The hatch loop refers to the boundary by its ObjectId, so the boundary goes
                // through ctx.Add before AppendLoop runs. Because the hatch is non-associative, it
                // will not follow later edits of that rectangle.
                ctx.Add(h);
                h.SetDatabaseDefaults();
                h.Associative = false;
                h.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { boundary.ObjectId });
                h.SetHatchPattern(HatchPatternType.PreDefined, mat.Patron);
                // Escala del patrón acotada entre 0.001 y 10 (0.005 si no hay escala definida).
                double scale = mat.Escala <= 0 ? 0.005 : mat.Escala;
                // For example, Escala 25 becomes 10, Escala 0.0002 becomes 0.001, and an Escala of
                // 0 or less gives 0.005.
                h.PatternScale = Math.Max(0.001, Math.Min(10.0, scale));
                h.PatternAngle = 0;

                h.Color = Color.FromRgb(mat.R, mat.G, mat.B);

                h.EvaluateHatch(true);

                // Borde de la capa (polilínea cerrada)
                var borde = ctx.MakeRect(xColIni, yBot, xColFin, yTop);
                borde.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
                ctx.Add(borde);

                // Etiqueta del material (opcional, si capa lo suficientemente alta)
                if (ctx.Opciones.MostrarMaterial && (yTop - yBot) > 0.3)
                {
                    // The label is centred at x 0 and at the mid-height of the layer. The 0.3
                    // threshold compares drawing units, not depths.
                    double yMid = (yBot + yTop) / 2;
                    var etiqueta = ctx.MakeCenteredText(capa.Tipo, ctx.Styles.Dato,
                        layout.AltoTextoDato, new Point3d(0, yMid, 0));
                    etiqueta.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
                    ctx.Add(etiqueta);
                }
            }
        }
    }
}
