/*
 * Draws the depth axis at pos.XEjeFin: a vertical line from y 0 to the y of ProfundidadMax, short
 * grey ticks every SubdivisionEje, and longer ticks with right-aligned depth labels every
 * DivisionEje. Depths become y values through ctx.YProf. Small 1e-9 tolerances keep the deepest
 * tick when the step arithmetic lands a hair past ProfundidadMax.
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
    /// Dibuja el eje vertical con marcas de profundidad y etiquetas.
    /// </summary>
    public class EjeProfundidadComponent : IComponentePerfil
    {
        public void Dibujar(DrawContext ctx, Sondeo sondeo)
        {
            var layout = ctx.Layout;
            var pos = ctx.Posiciones;
            double profMax = sondeo.ProfundidadMax;
            double x = pos.XEjeFin;

            // Línea vertical principal del eje
            var ejePrincipal = new Line(new Point3d(x, 0, 0), new Point3d(x, ctx.YProf(profMax), 0));
            ctx.Add(ejePrincipal);

            // Líneas de subdivisión (sutiles)
            double sd = layout.SubdivisionEje;
            // A subdivision of zero or less skips these ticks. Otherwise they start at sd, not 0,
            // and the step is summed repeatedly, so the 1e-9 slack keeps a final tick at profMax.
            if (sd > 0)
            {
                double tickSub = layout.AnchoEje * 0.15;
                for (double d = sd; d < profMax + 1e-9; d += sd)
                {
                    double yy = ctx.YProf(d);
                    var lineaSub = new Line(new Point3d(x - tickSub, yy, 0), new Point3d(x, yy, 0));
                    lineaSub.Color = Color.FromColorIndex(ColorMethod.ByAci, 8);
                    ctx.Add(lineaSub);
                }
            }

            // Marcas de división + etiquetas
            double step = layout.DivisionEje > 0 ? layout.DivisionEje : 1.0;
            // For profMax 4.5 and step 1, count is 5 and the loop breaks at d 5, giving labels 0.0
            // to 4.0. For profMax 4, the tolerance also makes count 5, and the break again skips
            // the extra pass.
            int count = (int)Math.Ceiling(profMax / step + 1e-9);
            double tickLen = layout.AnchoEje * 0.25;

            for (int i = 0; i <= count; i++)
            {
                double d = i * step;
                if (d > profMax + 1e-9) break;

                double y = ctx.YProf(d);

                // Marca corta hacia la izquierda del punto
                var linea = new Line(new Point3d(x - tickLen, y, 0), new Point3d(x, y, 0));
                ctx.Add(linea);

                // Etiqueta de profundidad a la izquierda de la marca
                var txt = ctx.MakeText(d.ToString("0.0"), ctx.Styles.Dato,
                    layout.AltoTextoDato, new Point3d(x - tickLen - 0.05, y, 0));
                txt.HorizontalMode = TextHorizontalMode.TextRight;
                txt.VerticalMode = TextVerticalMode.TextVerticalMid;
                // With right and middle justification, AutoCAD places the text by AlignmentPoint,
                // so it is copied from Position.
                txt.AlignmentPoint = txt.Position;
                ctx.Add(txt);
            }
        }
    }
}
