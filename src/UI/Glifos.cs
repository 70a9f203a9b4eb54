/*
 * Builds small square Panels whose Paint handler draws a line icon with GDI+: a warning triangle
 * or an information circle, each with an exclamation-style bar and dot. Crear owns the panel and
 * pen setup and hands each shape lambda the graphics, pen, colour and drawable width and height.
 * Admiracion draws the bar and dot shared by both icons.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SelraRix.AutoCAD.UI
{
    /// <summary>
    /// Iconos dibujados a mano con GDI+ (sin recursos embebidos), con trazo lineal.
    /// </summary>
    internal static class Glifos
    {
        /// <param name="color">Trazo y admiración.</param>
        /// <param name="fondo">Color de fondo.</param>
        public static Panel Triangulo(Color color, Color fondo, int lado = 14)
            => Crear(color, fondo, lado, (g, pen, c, w, h) =>
            {
                g.DrawPolygon(pen, new[] { new PointF(w / 2f, 0.5f), new PointF(w, h), new PointF(0.5f, h) });
                Admiracion(g, pen, c, w / 2f, h * 0.45f, h * 0.72f, h * 0.86f);
            });

        public static Panel Informacion(Color color, Color fondo, int lado = 14)
            => Crear(color, fondo, lado, (g, pen, c, w, h) =>
            {
                g.DrawEllipse(pen, 0.5f, 0.5f, w - 0.5f, h - 0.5f);
                // This is the triangle's bar turned over: it runs from 0.72h up to 0.45h with the
                // dot above at 0.28h, giving an "i" instead of a "!".
                Admiracion(g, pen, c, w / 2f, h * 0.72f, h * 0.45f, h * 0.28f);
            });

        private static void Admiracion(Graphics g, Pen pen, Color color,
            float x, float yBarra1, float yBarra2, float yPunto)
        {
            g.DrawLine(pen, x, yBarra1, x, yBarra2);
            using var brush = new SolidBrush(color);
            g.FillEllipse(brush, x - 0.9f, yPunto - 0.9f, 1.8f, 1.8f);
        }

        private static Panel Crear(Color color, Color fondo, int lado,
            System.Action<Graphics, Pen, Color, float, float> dibujar)
        {
            var panel = new Panel { Size = new Size(lado, lado), BackColor = fondo };
            panel.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using var pen = new Pen(color, 1.3f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
                // Width and height are passed as lado - 1, so with the default 14 the shapes fall
                // within 0..13 and stay inside the panel's last pixel row and column.
                dibujar(e.Graphics, pen, color, lado - 1, lado - 1);
            };
            return panel;
        }

        /// <summary>Ámbar para avisos no bloqueantes.</summary>
        public static readonly Color Advertencia = Color.FromArgb(0xFF, 0x98, 0x00);
    }
}
