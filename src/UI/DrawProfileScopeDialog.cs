/*
 * Lets the user pick which of the given Sondeo items to draw in one of three modes: all of them,
 * one group from GruposSondeo.Agrupar, or a manual checklist. On "Dibujar" the choice is stored in
 * SondeosElegidos and the dialog closes with OK. Each radio button enables only the control for
 * its own mode. The click handler shows a warning and keeps the dialog open when the group or
 * manual mode gives nothing to draw. Cancel or Escape close it without setting SondeosElegidos,
 * which then stays empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SelraRix.AutoCAD.Drawing;
using SelraRix.AutoCAD.Models;

namespace SelraRix.AutoCAD.UI
{
    /// <summary>
    /// Cuadro previo a dibujar cortes, para elegir a qué sondeos se aplica.
    /// </summary>
    public class DrawProfileScopeDialog : Form
    {
        /// <summary>
        /// Empty until Dibujar succeeds, so it is only meaningful after an OK result.
        /// </summary>
        public List<Sondeo> SondeosElegidos { get; private set; } = new List<Sondeo>();

        /// <summary>
        /// Combo entry i corresponds to _grupos[i]; the click handler relies on this order to find
        /// the chosen group.
        /// </summary>
        private readonly List<(string Grupo, List<Sondeo> Items)> _grupos;
        private readonly RadioButton _rbTodos, _rbGrupo, _rbManual;
        private readonly ComboBox _cmbGrupo;
        private readonly CheckedListBox _lstManual;

        public DrawProfileScopeDialog(List<Sondeo> sondeos)
        {
            _grupos = GruposSondeo.Agrupar(sondeos).ToList();

            Text = "Draw Profile";
            Icon icono = BrandIcons.LogoIcon();
            if (icono != null) Icon = icono;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(340, 420);
            Font = new Font("Segoe UI", 9f);

            // Checked at start, so the dialog always opens with a mode chosen.
            _rbTodos = new RadioButton
            {
                Text = $"Todos los sondeos ({sondeos.Count})",
                Location = new Point(12, 14), Size = new Size(300, 22), Checked = true
            };
            _rbGrupo = new RadioButton { Text = "Por grupo:", Location = new Point(12, 44), Size = new Size(100, 22) };
            _cmbGrupo = new ComboBox
            {
                Location = new Point(112, 42), Size = new Size(200, 24),
                DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false
            };
            foreach (var (grupo, items) in _grupos)
                _cmbGrupo.Items.Add($"{grupo} ({items.Count})");
            // Preselects the first group; with no groups the index stays -1 and the handler warns.
            if (_cmbGrupo.Items.Count > 0) _cmbGrupo.SelectedIndex = 0;

            _rbManual = new RadioButton { Text = "Manual — elegir sondeos:", Location = new Point(12, 78), Size = new Size(300, 22) };
            _lstManual = new CheckedListBox
            {
                Location = new Point(12, 104), Size = new Size(300, 264),
                BorderStyle = BorderStyle.FixedSingle, CheckOnClick = true, Enabled = false
            };
            // The wrapper supplies the displayed text and lets the handler recover each Sondeo
            // from the checked entries.
            foreach (Sondeo s in sondeos)
                _lstManual.Items.Add(new SondeoItem(s));

            _rbGrupo.CheckedChanged += (_, _) => _cmbGrupo.Enabled = _rbGrupo.Checked;
            _rbManual.CheckedChanged += (_, _) => _lstManual.Enabled = _rbManual.Checked;

            var btnAceptar = new Button { Text = "Dibujar", Location = new Point(140, 378), Size = new Size(90, 30), FlatStyle = FlatStyle.Flat };
            btnAceptar.Click += BtnDibujar_Click;
            // This DialogResult, together with CancelButton, closes the dialog with Cancel on a
            // click or Escape.
            var btnCancelar = new Button { Text = "Cancelar", Location = new Point(238, 378), Size = new Size(90, 30), FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };

            Controls.Add(_rbTodos);
            Controls.Add(_rbGrupo);
            Controls.Add(_cmbGrupo);
            Controls.Add(_rbManual);
            Controls.Add(_lstManual);
            Controls.Add(btnAceptar);
            Controls.Add(btnCancelar);
            CancelButton = btnCancelar;

            // Theme colours are applied after the controls are created; the combo and checklist
            // use the grid background.
            Tema t = Tema.Actual();
            BackColor = t.Bg;
            foreach (Control c in new Control[] { _rbTodos, _rbGrupo, _rbManual }) { c.BackColor = t.Bg; c.ForeColor = t.Fg; }
            _cmbGrupo.BackColor = t.GridBg; _cmbGrupo.ForeColor = t.Fg;
            _lstManual.BackColor = t.GridBg; _lstManual.ForeColor = t.Fg;
            btnAceptar.BackColor = t.Accent; btnAceptar.ForeColor = Color.White;
            btnAceptar.FlatAppearance.BorderColor = t.Accent;
            btnCancelar.BackColor = t.BtnBg; btnCancelar.ForeColor = t.Fg;
            btnCancelar.FlatAppearance.BorderColor = t.Border;
        }

        private void BtnDibujar_Click(object sender, EventArgs e)
        {
            if (_rbTodos.Checked)
            {
                // Flattens the groups in group order, so the result follows the grouping rather
                // than the input order.
                SondeosElegidos = _grupos.SelectMany(g => g.Items).ToList();
            }
            else if (_rbGrupo.Checked)
            {
                if (_cmbGrupo.SelectedIndex < 0)
                {
                    MessageBox.Show(this, "Elija un grupo.", "SelraRix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Returns the group's own list rather than a new one.
                SondeosElegidos = _grupos[_cmbGrupo.SelectedIndex].Items;
            }
            else
            {
                // Checked entries come back in list order, which is the input order.
                SondeosElegidos = _lstManual.CheckedItems.Cast<SondeoItem>().Select(i => i.Sondeo).ToList();
                if (SondeosElegidos.Count == 0)
                {
                    MessageBox.Show(this, "Marque al menos un sondeo.", "SelraRix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            // Setting OK here is what the caller sees; the warning paths return before it, so the
            // dialog stays open.
            DialogResult = DialogResult.OK;
            Close();
        }

        private sealed class SondeoItem
        {
            public Sondeo Sondeo { get; }
            public SondeoItem(Sondeo sondeo) { Sondeo = sondeo; }
            /// <summary>
            /// Shows the name and maximum depth with up to two decimals, for example 12.5 as "12.5
            /// m" and 12 as "12 m".
            /// </summary>
            public override string ToString() => $"{Sondeo.Nombre}   {Sondeo.ProfundidadMax:0.##} m";
        }
    }
}
