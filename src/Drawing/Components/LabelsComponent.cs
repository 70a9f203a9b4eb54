/*
 * Writes the text value of one sample field for each sample of a borehole. Each value is centred
 * in the band between the constructor's x limits, at the y of the sample's mid-depth, under a
 * header showing the field name at AltoTitulo * 0.3.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelraRix.AutoCAD.Models;
using SelraRix.AutoCAD.Drawing;

namespace SelraRix.AutoCAD.Drawing.Components
{
    /// <summary>
    /// Muestra el valor del campo de texto de cada muestra dentro de un área vertical.
    /// </summary>
    public class LabelsComponent
    {
        private readonly string _campo;
        private readonly double _xIni;
        private readonly double _xFin;

        public LabelsComponent(string campo, double xIni, double xFin)
        {
            _campo = campo;
            _xIni = xIni;
            _xFin = xFin;
        }

        public void Dibujar(DrawContext ctx, Sondeo sondeo)
        {
            var layout = ctx.Layout;
            double xC = (_xIni + _xFin) / 2;
            double yTopLabel = layout.AltoTitulo * 0.3;
            var titulo = ctx.MakeCenteredText(_campo, ctx.Styles.Subtitulo,
                layout.AltoTextoSubtitulo, new Point3d(xC, yTopLabel, 0));
            ctx.Add(titulo);

            foreach (var muestra in sondeo.Muestras)
            {
                string? texto = muestra.GetTexto(_campo);
                // Samples whose field value is null or empty are skipped and leave no placeholder.
                if (string.IsNullOrEmpty(texto)) continue;

                double cy = ctx.YProf((muestra.ProfInicial + muestra.ProfFinal) / 2);
                // These labels use AltoTextoLabels rather than the AltoTextoDato size used for the
                // bar values and depth marks.
                var label = ctx.MakeCenteredText(texto, ctx.Styles.Dato,
                    layout.AltoTextoLabels, new Point3d(xC, cy, 0));
                ctx.Add(label);
            }
        }
    }
}
