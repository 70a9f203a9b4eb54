/*
 * A drop-down list that draws itself: the box shows the selected item's text and a chevron, and a
 * mouse press opens a borderless owned Form just below it, holding an owner-drawn ListBox.
 * SelectedIndex is the single stored choice; setting it clamps the value, repaints and raises
 * SelectedIndexChanged, and SelectedItem maps to and from it by equality. Releasing the mouse over
 * the list writes the list's selection back and closes the popup, and losing activation closes it
 * too. Each open builds a new list and form from Items and the current colours, and each close
 * disposes them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SelraRix.AutoCAD.UI
{
    /// <summary>
    /// Combo desplegable oscuro. Un ComboBox nativo (DropDownList) sólo se puede pintar
    /// por el propio WinForms: forzar BackColor/ForeColor le extrae el borde y el color
    /// queda partido. Éste es un control propio —un Panel con el despliegue como un
    /// Form sin bordes— así el cuadro y su lista se pintan enteros en el color del tema.
    /// </summary>
    public class DarkComboBox : Panel
    {
        /// <summary>
        /// Nothing here re-checks SelectedIndex when items are removed, but the SelectedItem getter
        /// bounds-checks it, so a stale index reads as null. An open popup holds a copy taken when
        /// it opened, so changes made while it is open do not appear until the next open.
        /// </summary>
        public List<object> Items { get; } = new List<object>();

        public event EventHandler SelectedIndexChanged;

        /// <summary>
        /// Default palette, used until ApplyColors replaces it; _accent is only used for the
        /// highlighted row of the popup list.
        /// </summary>
        private Color _bg = Color.FromArgb(48, 56, 70);
        private Color _fg = Color.FromArgb(220, 220, 220);
        private Color _border = Color.FromArgb(35, 42, 53);
        private Color _accent = Color.FromArgb(0, 122, 204);

        private Form _popup;
        private ListBox _listBox;
        // Impide reabrirse justo al cerrar: el despliegue se cierra al pinchar la
        // propia caja y, sin esto, volvería a abrirse por el evento de soltar.
        private bool _justClosed;

        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                // Any out-of-range value, such as 5 with three items, becomes -1 (no selection)
                // instead of throwing. The event fires only when the stored index actually
                // changes.
                if (value < -1 || value >= Items.Count) value = -1;
                if (value == _selectedIndex) return;
                _selectedIndex = value;
                Invalidate();
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private int _selectedIndex = -1;

        public object SelectedItem
        {
            get => _selectedIndex >= 0 && _selectedIndex < Items.Count ? Items[_selectedIndex] : null;
            set
            {
                // Linear search with object.Equals, so overridden equality matches and the first
                // of several equal items wins; a value that is not found clears the selection to
                // -1.
                int i = -1;
                for (int k = 0; k < Items.Count; k++)
                {
                    if (Equals(Items[k], value)) { i = k; break; }
                }
                SelectedIndex = i;
            }
        }

        public DarkComboBox()
        {
            Height = 24;
            Cursor = Cursors.Hand;
            DoubleBuffered = true;
            // UserPaint with AllPaintingInWmPaint leaves the whole surface to OnPaint, and
            // ResizeRedraw repaints on width changes so the chevron stays at the right edge.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        public void ApplyColors(Color bg, Color fg, Color border, Color accent)
        {
            // A popup that is already open keeps the colours it was built with; new colours reach
            // the list on the next open.
            _bg = bg; _fg = fg; _border = border; _accent = accent;
            BackColor = bg;
            ForeColor = fg;
            Invalidate();
        }

        // ---------------- despliegue ----------------

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (_justClosed) return;
            Toggle();
        }

        private void Toggle()
        {
            if (_popup != null) ClosePopup();
            else OpenPopup();
        }

        private void OpenPopup()
        {
            _listBox = new ListBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = _bg,
                ForeColor = _fg,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 22,
                Font = Font,
                IntegralHeight = false
            };
            foreach (object it in Items) _listBox.Items.Add(it);
            // Preselects the current choice so the highlighted row matches the box; with -1 no row
            // is highlighted.
            if (_selectedIndex >= 0 && _selectedIndex < _listBox.Items.Count)
                _listBox.SelectedIndex = _selectedIndex;
            _listBox.DrawItem += OnListDrawItem;
            _listBox.MouseUp += OnListMouseUp;

            // Each row is 22 px, plus 2 px for the 1 px padding at top and bottom, clamped to
            // 22..220. For example, 3 items give 68, 20 items give 442, which is capped to 220 so
            // the list scrolls, and 0 items give 22.
            int alto = Math.Min(220, Math.Max(22, Items.Count * 22 + 2));
            _popup = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                Size = new Size(Width, alto),
                Location = PointToScreen(new Point(0, Height)),
                BackColor = _border,
                Padding = new Padding(1)
            };
            _popup.Controls.Add(_listBox);
            // If Deactivate is raised again while the form is closing, ClosePopup returns at its
            // null check because _popup has already been cleared.
            _popup.Deactivate += (_, _) => ClosePopup();
            // Owned by the containing form so it stays above it. It is not modal, so this returns
            // at once.
            _popup.Show(FindForm());
        }

        private void OnListDrawItem(object sender, DrawItemEventArgs e)
        {
            // Index -1 is passed when there is no item to draw, so only the default background is
            // painted.
            if (e.Index < 0 || _listBox == null) { e.DrawBackground(); return; }
            bool sel = (e.State & DrawItemState.Selected) != 0;
            Color fondo = sel ? _accent : _bg;
            Color texto = sel ? Color.White : _fg;
            using (var pincel = new SolidBrush(fondo))
                e.Graphics.FillRectangle(pincel, e.Bounds);
            string txt = _listBox.Items[e.Index]?.ToString() ?? string.Empty;
            using (var pt = new SolidBrush(texto))
            using (var fmt = new StringFormat { LineAlignment = StringAlignment.Center })
            {
                var rect = new RectangleF(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 6, e.Bounds.Height);
                e.Graphics.DrawString(txt, e.Font ?? Font, pt, rect, fmt);
            }
        }

        private void OnListMouseUp(object sender, MouseEventArgs e)
        {
            // If the release lands where no row is selected, the current choice is kept; the popup
            // closes either way.
            if (_listBox?.SelectedIndex >= 0)
                SelectedIndex = _listBox.SelectedIndex;
            ClosePopup();
        }

        private void ClosePopup()
        {
            if (_popup == null) return;
            var f = _popup;
            // Fields are cleared before Close so any re-entrant call finds no popup, and the next
            // Toggle opens a new one.
            _popup = null;
            _listBox = null;
            f.Close();
            f.Dispose();
            Focus();
            _justClosed = true;
            // For 200 ms OnMouseDown ignores presses. The timer stops and disposes itself on its
            // first tick.
            var t = new System.Windows.Forms.Timer { Interval = 200 };
            t.Tick += (_, _) => { _justClosed = false; t.Stop(); t.Dispose(); };
            t.Start();
        }

        // ---------------- dibujo ----------------

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (var fondo = new SolidBrush(_bg))
                g.FillRectangle(fondo, ClientRectangle);

            string texto = SelectedItem?.ToString() ?? string.Empty;
            using (var pt = new SolidBrush(_fg))
            using (var fmt = new StringFormat { LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter })
            {
                // The text starts 6 px in and leaves 22 px on the right for the chevron; Math.Max
                // stops the width going negative when the control is narrower than 28 px.
                var rect = new RectangleF(6, 0, Math.Max(0, Width - 22 - 6), Height);
                g.DrawString(texto, Font, pt, rect, fmt);
            }

            // Triángulo del despliegue.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The chevron is centred 12 px from the right edge, 1 px below the middle; the two
            // strokes form a V 8 px wide and 4 px tall, meeting at (cx, cy + 2).
            int cx = Width - 12, cy = Height / 2 + 1;
            using var lapiz = new Pen(_fg, 1.5f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
            g.DrawLine(lapiz, cx - 4, cy - 2, cx, cy + 2);
            g.DrawLine(lapiz, cx + 4, cy - 2, cx, cy + 2);
        }
    }
}
