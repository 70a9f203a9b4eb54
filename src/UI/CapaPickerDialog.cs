/*
 * Offers a layer picker. The names passed in are sorted once, case-insensitively, into _todas.
 * Every change to the filter box rebuilds the list from that copy using a case-insensitive
 * substring match. The chosen name is stored in CapaElegida when the dialog is accepted by the
 * button, by Enter or by a double click.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SelraRix.AutoCAD.UI
{
    // Selector de capa sencillo: lista + filtro.
    public class CapaPickerDialog : Form
    {
        private readonly ListBox _lista;
        private readonly TextBox _txtFiltro;
        /// <summary>
        /// The full sorted list is never changed after the constructor; the list box only ever
        /// holds a filtered view of it.
        /// </summary>
        private readonly List<string> _todas;

        /// <summary>
        /// This is an empty string, not null, when nothing was picked, including when Accept is
        /// pressed with no row selected.
        /// </summary>
        public string CapaElegida { get; private set; } = "";

        public CapaPickerDialog(IEnumerable<string> capas, string seleccionActual)
        {
            _todas = capas.OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();

            var tema = Tema.Actual();
            Text = "Elegir capa";
            var iconoVentana = BrandIcons.LogoIcon();
            if (iconoVentana != null) Icon = iconoVentana;
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition   = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize  = new Size(380, 420);
            MinimumSize = new Size(300, 300);
            Font        = new Font("Segoe UI", 9f);
            BackColor   = tema.Bg;
            ForeColor   = tema.Fg;

            // Botones abajo
            var panelBotones = new Panel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8) };
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true, WrapContents = false,
            };
            // The flow runs right to left, so Cancel, added first, sits at the far right and
            // Accept sits to its left.
            var btnCancelar = Boton("Cancelar", DialogResult.Cancel, tema);
            var btnAceptar  = Boton("Aceptar",  DialogResult.OK,     tema);
            btnAceptar.BackColor = tema.Accent;
            btnAceptar.ForeColor = Color.White;
            btnAceptar.FlatAppearance.BorderColor = tema.Accent;
            btnCancelar.FlatAppearance.BorderColor = tema.Border;
            flow.Controls.Add(btnCancelar);
            flow.Controls.Add(btnAceptar);
            panelBotones.Controls.Add(flow);

            // Filtro + lista
            _lista = new ListBox
            {
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle,
                IntegralHeight = false,
                BackColor = tema.Bg, ForeColor = tema.Fg,
            };
            // A double click with nothing selected does nothing, so it cannot close the dialog
            // with an empty answer.
            _lista.DoubleClick += (_, _) => { if (_lista.SelectedItem != null) Aceptar(); };

            _txtFiltro = new TextBox
            {
                Dock = DockStyle.Top, BorderStyle = BorderStyle.FixedSingle,
                BackColor = tema.Bg, ForeColor = tema.Fg,
            };
            _txtFiltro.TextChanged += (_, _) => Filtrar();

            var lblFiltro = new Label { Text = "Filtrar:", Dock = DockStyle.Top, Height = 20, TextAlign = ContentAlignment.MiddleLeft };

            // Docking is laid out from the last added control back to the first. The buttons take
            // the bottom, the label takes the top, the filter box goes under the label, and the
            // list fills the rest.
            Controls.Add(_lista);
            Controls.Add(_txtFiltro);
            Controls.Add(lblFiltro);
            Controls.Add(panelBotones);
            AcceptButton = btnAceptar;
            CancelButton = btnCancelar;

            btnAceptar.Click += (_, _) => Aceptar();

            // The list is filled first because the item must already be present before it can be
            // selected. If no layer matches the current one, Find yields null and no row is
            // picked.
            Filtrar();
            if (!string.IsNullOrWhiteSpace(seleccionActual))
                _lista.SelectedItem = _todas.Find(c => string.Equals(c, seleccionActual, StringComparison.OrdinalIgnoreCase));
        }

        private void Filtrar()
        {
            // The filter is trimmed, so a filter of only spaces shows every layer; for example,
            // "mur" keeps both "MURO" and "Muros_ext".
            string filtro = _txtFiltro.Text.Trim();
            _lista.BeginUpdate();
            // Clearing drops the selection, so typing loses the previous pick unless exactly one
            // layer is left, and that layer is then selected.
            _lista.Items.Clear();
            foreach (var capa in _todas)
                if (filtro.Length == 0 || capa.IndexOf(filtro, StringComparison.OrdinalIgnoreCase) >= 0)
                    _lista.Items.Add(capa);
            _lista.EndUpdate();
            if (_lista.Items.Count == 1) _lista.SelectedIndex = 0;
        }

        private void Aceptar()
        {
            // This runs for both the Accept button and a double click; with no selected row, OK is
            // still returned along with an empty name.
            CapaElegida = _lista.SelectedItem as string ?? "";
            DialogResult = DialogResult.OK;
            Close();
        }

        private static Button Boton(string texto, DialogResult dr, Tema t)
        {
            return new Button
            {
                Text = texto, Size = new Size(90, 28),
                FlatStyle = FlatStyle.Flat, DialogResult = dr,
                BackColor = t.BtnBg, ForeColor = t.Fg,
                Margin = new Padding(4, 0, 0, 0),
            };
        }
    }
}
