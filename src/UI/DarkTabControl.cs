/*
 * A tab control built from two docked panels: a strip across the top that this class paints and
 * hit-tests itself, and a body panel holding one filling child panel per page, with only the
 * selected one visible. Each page record caches its title's x offset and width. Remedir recomputes
 * these whenever titles, the font or the handle change, because painting and SolapaEn both read
 * them. Presses on the strip select a tab; moves track a hover index that shades the tab under the
 * pointer. The first page added becomes selected automatically.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SelraRix.AutoCAD.UI
{
    /// <summary>
    /// Pestañas oscuras. Sustituye a <see cref="TabControl"/>: su encabezado lo pinta
    /// Windows (UxTheme) y un encabezado pintado por el propio SO no atiende al
    /// cromo oscuro de WinForms, así que el oscuro nunca alcanzaba esta parte.
    /// Es un control dueño de toda la franja de solapas.
    /// </summary>
    public class DarkTabControl : Panel
    {
        /// <summary>
        /// Padding on each side of a title, so a tab is its measured text width plus 32 px.
        /// </summary>
        private const int PadSolapa = 16;
        private const int AltoAcento = 2;

        /// <summary>
        /// X and Ancho are in strip client coordinates and stay as they are until Remedir runs
        /// again.
        /// </summary>
        private sealed class Pagina
        {
            public string Titulo = "";
            public Panel Contenido;
            public int X;
            public int Ancho;
        }

        private readonly List<Pagina> _paginas = new List<Pagina>();
        private readonly PanelPintado _franja;      // la cinta de solapas
        private readonly Panel _cuerpo;      // anfitrión del contenido activo

        private Color _bg = Color.FromArgb(59, 68, 83);
        private Color _franjaBg = Color.FromArgb(48, 56, 70);
        private Color _fg = Color.FromArgb(150, 150, 150);
        private Color _fgActivo = Color.FromArgb(230, 230, 230);
        private Color _borde = Color.FromArgb(35, 42, 53);
        private Color _acento = Color.FromArgb(0, 122, 204);

        private int _indice = -1;
        /// <summary>
        /// -1 means the pointer is over no tab.
        /// </summary>
        private int _hover = -1;

        public event EventHandler SelectedIndexChanged;

        public DarkTabControl()
        {
            _cuerpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 10, 12, 10) };
            // 30 is only a starting value; Remedir sets the real height from the font.
            _franja = new PanelPintado { Dock = DockStyle.Top, Height = 30 };
            _franja.Paint += PintarFranja;
            _franja.MouseDown += FranjaMouseDown;
            _franja.MouseMove += FranjaMouseMove;
            // Clears the hover when the pointer leaves the strip, repainting only if a tab was
            // shaded.
            _franja.MouseLeave += (_, _) => { if (_hover != -1) { _hover = -1; _franja.Invalidate(); } };
            // The Fill body is added before the Top strip so the strip docks first and the body
            // takes the space left below it.
            Controls.Add(_cuerpo);
            Controls.Add(_franja);
        }

        // ---------------- páginas ----------------

        public Panel AgregarPagina(string titulo)
        {
            var contenido = new Panel { Dock = DockStyle.Fill, Visible = false };
            _cuerpo.Controls.Add(contenido);
            _paginas.Add(new Pagina { Titulo = titulo, Contenido = contenido });
            Remedir();
            // Only the first page selects itself, which raises SelectedIndexChanged; later pages
            // leave the selection alone.
            if (_indice < 0) SelectedIndex = 0;
            return contenido;
        }

        /// <summary>
        /// Builds a new list on each read, so a held copy does not see pages added later, and
        /// changing it does not affect the control.
        /// </summary>
        public IReadOnlyList<Panel> Paginas
        {
            get
            {
                var r = new List<Panel>(_paginas.Count);
                foreach (Pagina p in _paginas) r.Add(p.Contenido);
                return r;
            }
        }

        public void RenombrarPagina(int indice, string titulo)
        {
            // An out-of-range index or an unchanged title is ignored; only a real change
            // remeasures the tabs.
            if (indice < 0 || indice >= _paginas.Count) return;
            if (_paginas[indice].Titulo == titulo) return;
            _paginas[indice].Titulo = titulo;
            Remedir();
        }

        public int SelectedIndex
        {
            get => _indice;
            set
            {
                // Invalid values are ignored and the current index is kept. This differs from
                // DarkComboBox, which clears the selection to -1.
                if (value < 0 || value >= _paginas.Count) return;
                if (value == _indice) return;
                // Hides the previous page before showing the new one, so exactly one content panel
                // is visible.
                if (_indice >= 0 && _indice < _paginas.Count)
                    _paginas[_indice].Contenido.Visible = false;
                _indice = value;
                _paginas[_indice].Contenido.Visible = true;
                _franja.Invalidate();
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void ApplyColors(Color bg, Color franjaBg, Color fg, Color fgActivo, Color borde, Color acento)
        {
            _bg = bg; _franjaBg = franjaBg; _fg = fg; _fgActivo = fgActivo; _borde = borde; _acento = acento;
            BackColor = bg;
            _cuerpo.BackColor = bg;
            _franja.BackColor = franjaBg;
            foreach (Pagina p in _paginas) p.Contenido.BackColor = bg;
            _franja.Invalidate();
        }

        // ---------------- medidas ----------------

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            Remedir();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Measures again once the handle exists, so the bounds reflect the font in effect at
            // that point.
            Remedir();
        }

        private void Remedir()
        {
            int alto = TextRenderer.MeasureText("Ágy", Font).Height;
            // The strip is the sample text height plus 12 px.
            _franja.Height = alto + 12;
            int x = 0;
            foreach (Pagina p in _paginas)
            {
                // An unbounded proposed size measures the title on one line, and NoPrefix keeps
                // '&' literal, as DrawText paints it. For example, a title 60 px wide gives a 92
                // px tab placed right after the previous one.
                int ancho = TextRenderer.MeasureText(p.Titulo, Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix).Width + PadSolapa * 2;
                p.X = x; p.Ancho = ancho; x += ancho;
            }
            _franja.Invalidate();
        }

        /// <summary>
        /// Hit test on x only, so the full strip height counts; an x past the last tab returns -1.
        /// </summary>
        private int SolapaEn(int x)
        {
            for (int i = 0; i < _paginas.Count; i++)
                if (x >= _paginas[i].X && x < _paginas[i].X + _paginas[i].Ancho) return i;
            return -1;
        }

        // ---------------- ratón ----------------

        private void FranjaMouseDown(object sender, MouseEventArgs e)
        {
            int i = SolapaEn(e.X);
            if (i >= 0) SelectedIndex = i;
        }

        private void FranjaMouseMove(object sender, MouseEventArgs e)
        {
            int i = SolapaEn(e.X);
            // Repaints only when the hovered tab changes, not on every move.
            if (i == _hover) return;
            _hover = i;
            _franja.Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
            _franja.Invalidate();
        }

        // ---------------- dibujo ----------------

        private void PintarFranja(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (var fondoFranja = new SolidBrush(_franjaBg))
                g.FillRectangle(fondoFranja, _franja.ClientRectangle);

            for (int i = 0; i < _paginas.Count; i++)
            {
                Pagina p = _paginas[i];
                var rectSolapa = new Rectangle(p.X, 0, p.Ancho, _franja.Height);
                bool activa = i == _indice;

                // The active tab takes the body background so it joins the body below, with the
                // accent bar across its top.
                if (activa)
                {
                    using (var fondo = new SolidBrush(_bg))
                        g.FillRectangle(fondo, rectSolapa);
                    using (var marca = new SolidBrush(_acento))
                        g.FillRectangle(marca, new Rectangle(rectSolapa.X, 0, rectSolapa.Width, AltoAcento));
                }
                else if (i == _hover)
                {
                    // Hover shading is halfway between the strip and body colours.
                    using (var fondo = new SolidBrush(Mezclar(_franjaBg, _bg, 0.5f)))
                        g.FillRectangle(fondo, rectSolapa);
                }

                TextRenderer.DrawText(g, p.Titulo, Font, rectSolapa,
                    activa ? _fgActivo : _fg,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);

                // Separador entre solapas.
                using (var l = new Pen(_borde))
                    g.DrawLine(l, rectSolapa.Right - 1, 4, rectSolapa.Right - 1, _franja.Height - 5);
            }

            // Línea base bajo las solapas, sobre la que asoman.
            using (var l = new Pen(_borde))
                g.DrawLine(l, 0, _franja.Height - 1, _franja.Width, _franja.Height - 1);
        }

        /// <summary>
        /// Per-channel linear blend with truncation, with alpha left opaque. With the defaults and
        /// t = 0.5, (48,56,70) and (59,68,83) give (53,62,76).
        /// </summary>
        private static Color Mezclar(Color a, Color b, float t) => Color.FromArgb(
            (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));

        /// <summary>Panel con el doble búfer activo: se pinta sin parpadeo.</summary>
        private sealed class PanelPintado : Panel
        {
            public PanelPintado() => DoubleBuffered = true;
        }
    }
}
