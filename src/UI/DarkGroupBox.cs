/*
 * A panel that draws a 1 px frame with its title above the frame. The measured title height sets
 * both the top padding, which pushes child controls below the title, and the top edge of the frame
 * drawn in OnPaint. Because of this, the two stay aligned when the font changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelraRix.AutoCAD.UI
{
    /// <summary>
    /// Caja de agrupación oscura con el título sobre el soporte. Sustituye al
    /// GroupBox nativo.
    /// </summary>
    public class DarkGroupBox : Panel
    {
        private Color _borde = Color.FromArgb(35, 42, 53);
        private Color _tituloFg = Color.FromArgb(230, 230, 230);

        public string Titulo { get; }

        public DarkGroupBox(string titulo)
        {
            Titulo = titulo;
            DoubleBuffered = true;
            AjustarPadding();
        }

        public void ApplyColors(Color bg, Color borde, Color tituloFg)
        {
            BackColor = bg;
            _borde = borde;
            _tituloFg = tituloFg;
            Invalidate();
        }

        /// <summary>
        /// The sample includes an accented capital and a descender so the height covers both; 6 px
        /// of margin is added.
        /// </summary>
        private int AltoTitulo => TextRenderer.MeasureText("Ágy", Font).Height + 6;

        private void AjustarPadding()
        {
            Padding = new Padding(10, AltoTitulo + 6, 10, 8);
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            AjustarPadding();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            int alto = AltoTitulo;
            // Width - 1 and Height - 1 keep the 1 px pen inside the client area on the right and
            // bottom.
            var rect = new Rectangle(0, alto, Width - 1, Height - alto - 1);
            using (var pluma = new Pen(_borde))
                g.DrawRectangle(pluma, rect);
            TextRenderer.DrawText(g, Titulo, Font, new Point(2, 1), _tituloFg, TextFormatFlags.NoPrefix);
        }
    }
}
