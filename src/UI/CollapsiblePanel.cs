/*
 * Builds a section with a clickable title bar above a content area. Expanding sets the height to
 * HEADER_H plus the stored content height, and collapsing shrinks it to HEADER_H and hides the
 * body. Locking collapses the panel, makes header clicks do nothing and dims the header by
 * blending its colors toward the border color. ApplyColors must run before any header coloring
 * takes effect, since the colors it stores are what locking blends.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelraRix.AutoCAD.UI
{
    /// <summary>
    /// Panel colapsable con header clickeable y body oculto/visible. El header
    /// ignora los clicks mientras Locked está activo; al bloquearse, el panel
    /// se colapsa y el header se atenúa.
    /// </summary>
    public class CollapsiblePanel : Panel
    {
        public event EventHandler ExpandedChanged;

        private readonly Panel _header;
        private readonly Panel _body;
        private readonly Label _arrow;
        private readonly Label _title;
        private bool _locked;
        private bool _expanded = true;
        private Color _headerBg;
        private Color _headerFg;
        private Color _borderColor;
        private const int HEADER_H = 26;
        /// <summary>
        /// This is the height the body gets when expanded; it is kept while collapsed so the next
        /// expand restores it.
        /// </summary>
        private int _contentHeight;

        public Panel Content { get { return _body; } }
        public bool Expanded { get { return _expanded; } }
        public bool Locked { get { return _locked; } }

        public CollapsiblePanel(string title, int contentHeight)
        {
            Dock = DockStyle.Top;
            Height = HEADER_H + contentHeight;
            Margin = new Padding(0, 0, 0, 4);
            BorderStyle = BorderStyle.None;

            _header = new Panel
            {
                Dock = DockStyle.Top, Height = HEADER_H, Cursor = Cursors.Hand
            };
            _arrow = new Label
            {
                Text = "▾", Dock = DockStyle.Right, Width = HEADER_H,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _title = new Label
            {
                Text = title,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Padding = new Padding(8, 0, 0, 0)
            };
            _header.Controls.Add(_title);
            // The title fills the header and the arrow docks right. The arrow is added last, so it
            // is placed first and the title takes the remaining width.
            _header.Controls.Add(_arrow);
            // All three controls get the handler because a click on a label does not reach the
            // panel under it.
            _header.Click += (_, _) => Toggle();
            _title.Click += (_, _) => Toggle();
            _arrow.Click += (_, _) => Toggle();

            _body = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(8, 6, 8, 8)
            };
            // The body is added before the header so that the header docks at the top first and
            // the body fills what remains.
            Controls.Add(_body);
            Controls.Add(_header);
            _contentHeight = contentHeight;
        }

        public void Toggle()
        {
            // Only toggling is blocked here; SetExpanded does not check the lock.
            if (_locked) return;
            SetExpanded(!_expanded);
        }

        public void SetExpanded(bool expanded)
        {
            // Visibility, height and arrow are reapplied even when the state does not change; only
            // the event depends on an actual change.
            bool changed = _expanded != expanded;
            _expanded = expanded;
            _body.Visible = _expanded;
            Height = _expanded ? HEADER_H + _contentHeight : HEADER_H;
            _arrow.Text = _expanded ? "▾" : "▸";
            if (changed) ExpandedChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetContentHeight(int h)
        {
            // A negative height becomes 0; while the panel is collapsed, the new value waits for
            // the next expand.
            _contentHeight = Math.Max(0, h);
            if (_expanded) Height = HEADER_H + _contentHeight;
        }

        public void SetLocked(bool locked)
        {
            _locked = locked;
            // Unlocking does not expand the panel again; it stays collapsed until it is clicked.
            if (locked) SetExpanded(false);
            var cur = locked ? Cursors.Default : Cursors.Hand;
            _header.Cursor = cur; _title.Cursor = cur; _arrow.Cursor = cur;
            ApplyHeaderColors();
        }

        private void ApplyHeaderColors()
        {
            // An empty header color means ApplyColors has not run yet, so the header keeps its
            // default colors.
            if (_headerBg.IsEmpty) return;
            // Blends 55% of the way toward the border color: a header channel of 240 with a border
            // channel of 200 gives 240*0.45 + 200*0.55, about 218.
            Color bg = _locked ? Mix(_headerBg, _borderColor, 0.55f) : _headerBg;
            Color fg = _locked ? Mix(_headerFg, _borderColor, 0.55f) : _headerFg;
            _header.BackColor = bg;
            _header.ForeColor = fg;
            _title.BackColor  = bg;
            _title.ForeColor  = fg;
            _arrow.BackColor  = bg;
            _arrow.ForeColor  = fg;
        }

        private static Color Mix(Color a, Color b, float t)
        {
            // Lerp naïve: t=0 → a, t=1 → b. Ajuste adentro de [0,1].
            t = Math.Max(0f, Math.Min(1f, t));
            int r = (int)(a.R * (1 - t) + b.R * t);
            int g = (int)(a.G * (1 - t) + b.G * t);
            int bb = (int)(a.B * (1 - t) + b.B * t);
            // The result is opaque, so any alpha in either input is dropped, and fractional
            // channels are truncated rather than rounded.
            return Color.FromArgb(r, g, bb);
        }

        /// <summary>Aplica colores al body y al header (incluidos children).</summary>
        public void ApplyColors(Color bodyBg, Color bodyFg, Color headerBg, Color headerFg, Color borderColor)
        {
            // These are stored so that SetLocked can recolor the header later without the caller
            // passing the colors again.
            _headerBg = headerBg;
            _headerFg = headerFg;
            _borderColor = borderColor;    // Color del borde del panel exterior. Lo dejamos al BackColor del Panel mismo.
            BackColor = borderColor;
            ApplyHeaderColors();
            _body.BackColor = bodyBg;
            _body.ForeColor = bodyFg;
            // Only controls already inside Content are recolored; controls added later need
            // another call.
            ApplyToChildren(_body, bodyBg, bodyFg);
        }

        private static void ApplyToChildren(Control parent, Color bg, Color fg)
        {
            foreach (Control c in parent.Controls)
            {
                // Skipped controls, including panels tagged "card", keep their own colors, and
                // their children are not visited either.
                if (c is Button || c is ComboBox) continue;
                if (c is Panel p && p.Tag is string tag && tag == "card") continue;
                c.BackColor = bg;
                c.ForeColor = fg;
                if (c.HasChildren) ApplyToChildren(c, bg, fg);
            }
        }
    }
}
