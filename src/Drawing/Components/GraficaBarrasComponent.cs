/*
 * Draws a horizontal bar chart for one numeric sample field inside the band between the x limits
 * given to the constructor. The scale is the fixed maximum passed in or, when none is given, the
 * largest value of that field over every borehole in PluginState.Sondeos, so charts of different
 * boreholes share one scale. Dibujar draws a header with the field name and optional unit, then a
 * grey frame and grid. It then draws one filled rounded bar per sample at that sample's mid-depth,
 * with the value written after the bar.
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
    /// Dibuja barras horizontales proporcionales para un campo numérico de las muestras.
    /// </summary>
    public class GraficaBarrasComponent
    {
        private readonly string _campo;
        /// <summary>
        /// When null, the scale is computed by CalcularMaxGlobal over all loaded boreholes.
        /// </summary>
        private readonly double? _escalaMax;
        private readonly double _xIni;
        private readonly double _xFin;
        private readonly Color _colorBarra;

        public GraficaBarrasComponent(string campo, double? escalaMax, double xIni, double xFin, Color colorBarra)
        {
            _campo = campo;
            _escalaMax = escalaMax;
            _xIni = xIni;
            _xFin = xFin;
            _colorBarra = colorBarra;
        }

        public void Dibujar(DrawContext ctx, Sondeo sondeo)
        {
            var layout = ctx.Layout;
            double anchoTotal = _xFin - _xIni;
            if (anchoTotal <= 0) return;

            // Calcular escala máxima
            double maxVal = _escalaMax ?? CalcularMaxGlobal(_campo);
            // Nothing is drawn, header included, when the band has no width or the scale is zero
            // or less. The global maximum stays 0 when no sample anywhere holds a positive value.
            if (maxVal <= 0) return;

            double yTop = 0;
            double yBottom = ctx.YProf(sondeo.ProfundidadMax);
            var colorGrid = Color.FromColorIndex(ColorMethod.ByAci, 8);

            // Título del campo y unidad (si existe)
            double xC = (_xIni + _xFin) / 2;
            string unidad;
            bool hasUnidad = PluginState.Unidades.TryGetValue(_campo, out unidad) && !string.IsNullOrEmpty(unidad);
            // Reservar espacio para dos líneas de texto cuando hay unidad.
            double lineH = layout.AltoTextoSubtitulo * 0.65;
            // The title and the unit sit lineH above and below AltoTitulo * 0.3. With
            // AltoTextoSubtitulo 0.2, lineH is 0.13.
            double yTitle = hasUnidad ? layout.AltoTitulo * 0.3 + lineH : layout.AltoTitulo * 0.3;
            var titulo = ctx.MakeCenteredText(_campo, ctx.Styles.Subtitulo,
                layout.AltoTextoSubtitulo, new Point3d(xC, yTitle, 0));
            ctx.Add(titulo);
            if (hasUnidad)
            {
                // Unidades en la línea inferior del cabecero de gráfica.
                var sub = ctx.MakeCenteredText("(" + unidad + ")", ctx.Styles.Subtitulo,
                    layout.AltoTextoSubtitulo, new Point3d(xC, layout.AltoTitulo * 0.3 - lineH, 0));
                ctx.Add(sub);
            }

            // Borde del área de gráfica
            var marco = ctx.MakeRect(_xIni, yBottom, _xFin, yTop);
            marco.Color = colorGrid;
            ctx.Add(marco);

            // Gridlines de referencia (5 líneas verticales)
            for (int n = 1; n <= 5; n++)
            {
                // Dividing by 6 splits the band into six equal parts. For a band from 2 to 5, the
                // lines fall at 2.5, 3, 3.5, 4 and 4.5.
                double xg = _xIni + anchoTotal * n / 6;
                var grid = new Line(new Point3d(xg, yTop, 0), new Point3d(xg, yBottom, 0));
                grid.Color = colorGrid;
                ctx.Add(grid);
            }

            // Gridlines horizontales por profundidad
            double gridStep = layout.DivisionEje > 0 ? layout.DivisionEje : 1.0;
            // Lines start one step in and stop short of ProfundidadMax, because the frame already
            // draws the top and bottom edges.
            for (double d = gridStep; d < sondeo.ProfundidadMax - 1e-9; d += gridStep)
            {
                double yg = ctx.YProf(d);
                var grid = new Line(new Point3d(_xIni, yg, 0), new Point3d(_xFin, yg, 0));
                grid.Color = colorGrid;
                ctx.Add(grid);
            }

            // Barras por muestra
            double radioEsquina = layout.AnchoBarra * 0.2;
            var colorEtiqueta = Color.FromColorIndex(ColorMethod.ByAci, 7);
            foreach (var muestra in sondeo.Muestras)
            {
                double? valor = muestra.GetNumero(_campo);
                if (!valor.HasValue) continue;
                // Clamping into 0..maxVal affects only the bar length. With maxVal 50 and a 3-unit
                // band, 20 gives 1.2 and 80 gives the full 3, while the label still shows 80. Zero
                // or negative values produce neither a bar nor a label.
                double val = Math.Min(Math.Max(valor.Value, 0), maxVal);
                double barLen = (val / maxVal) * anchoTotal;
                if (barLen <= 1e-9) continue;

                double cy = ctx.YProf((muestra.ProfInicial + muestra.ProfFinal) / 2);
                // The bar is AnchoBarra thick, centred on the y of the sample's mid-depth, with
                // corners rounded by a fifth of that thickness.
                double yBarTop = cy - layout.AnchoBarra / 2;
                double yBarBot = cy + layout.AnchoBarra / 2;
                var barra = ctx.MakeRoundedRect(_xIni, yBarTop, _xIni + barLen, yBarBot, radioEsquina);
                barra.Color = _colorBarra;
                ctx.Add(barra);

                // The solid fill takes the bar outline's ObjectId as its loop, so the outline is
                // added first.
                Hatch hb = new Hatch();
                ctx.Add(hb);
                hb.SetDatabaseDefaults();
                hb.Associative = false;
                hb.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { barra.ObjectId });
                hb.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                hb.Color = _colorBarra;
                hb.EvaluateHatch(true);
                // Etiqueta con el valor numérico, a la derecha de la barra.
                var etiqueta = ctx.MakeText(valor.Value.ToString("0.##"), ctx.Styles.Dato,
                    layout.AltoTextoDato, new Point3d(_xIni + barLen + 0.05, cy, 0));
                etiqueta.VerticalMode = TextVerticalMode.TextVerticalMid;
                etiqueta.AlignmentPoint = etiqueta.Position;
                etiqueta.Color = colorEtiqueta;
                ctx.Add(etiqueta);
            }
        }

        static double CalcularMaxGlobal(string campo)
        {
            double max = 0;
            foreach (var s in PluginState.Sondeos)
            {
                foreach (var m in s.Muestras)
                {
                    double? v = m.GetNumero(campo);
                    if (v.HasValue && v.Value > max) max = v.Value;
                }
            }
            return max;
        }
    }
}
