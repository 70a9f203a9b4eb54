/*
 * Modal editor for the name and text height of one section line identified by an ObjectId. The
 * constructor reads the saved configuration in a short transaction on the active document, falling
 * back to SeccionConfig.Default. It fills a name box and a FlatNumericUpDown limited to 0.05–1000
 * in 0.25 steps. Saving trims the name, refuses an empty one, writes the new config under a
 * document lock, regenerates the view and reports the outcome on the command line; the dialog
 * closes after any save attempt, whether it succeeded or not.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using SelraRix.AutoCAD.Drawing;

namespace SelraRix.AutoCAD.UI
{
    /// <summary>
    /// Propiedades de una línea de sección ya enganchada: nombre y altura de texto.
    /// </summary>
    public class LineaSeccionDialog : Form
    {
        /// <summary>
        /// Kept from the constructor and used again at save time to name the object to update.
        /// </summary>
        private readonly ObjectId _lineaId;
        private readonly TextBox _txtNombre;
        private readonly FlatNumericUpDown _numAltura;
        private readonly Button _btnGuardar;
        private readonly Button _btnCancelar;

        public LineaSeccionDialog(ObjectId lineaId)
        {
            _lineaId = lineaId;

            SeccionConfig config;
            // The transaction is committed right after Leer, so no transaction stays open while
            // the dialog is shown.
            using (var tr = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                config = SeccionStore.Leer(tr, lineaId) ?? SeccionConfig.Default;
                tr.Commit();
            }

            Text = "Línea de sección";
            var icono = BrandIcons.LogoIcon();
            if (icono != null) Icon = icono;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(340, 220);
            Font = new System.Drawing.Font("Segoe UI", 9F);

            var lblNombre = new Label
            {
                Text = "Nombre:",
                Location = new Point(12, 16),
                Size = new Size(100, 22),
                TextAlign = ContentAlignment.MiddleLeft,
            };

            _txtNombre = new TextBox
            {
                Text = config.Nombre,
                Location = new Point(12, 40),
                Size = new Size(316, 24),
                BorderStyle = BorderStyle.FixedSingle,
            };

            var lblAltura = new Label
            {
                Text = "Altura del texto:",
                Location = new Point(12, 78),
                Size = new Size(180, 22),
                TextAlign = ContentAlignment.MiddleLeft,
            };

            // Value comes last in the initializer, after the limits and DecimalPlaces, so SetValue
            // clamps and formats it. A saved height of 0.02 shows as "0.05".
            _numAltura = new FlatNumericUpDown
            {
                Location = new Point(12, 102),
                Size = new Size(100, 24),
                DecimalPlaces = 2,
                Increment = 0.25m,
                Minimum = 0.05m,
                Maximum = 1000m,
                Value = (decimal)config.AlturaTexto,
            };

            var lblAyuda = new Label
            {
                Text = "Los triángulos de dirección crecen con este valor.",
                Location = new Point(120, 100),
                Size = new Size(210, 46),
            };

            _btnGuardar = new Button
            {
                Text = "Guardar",
                Size = new Size(90, 30),
                Location = new Point(140, 172),
                FlatStyle = FlatStyle.Flat,
            };
            _btnGuardar.Click += BtnGuardar_Click;

            _btnCancelar = new Button
            {
                Text = "Cancelar",
                Size = new Size(90, 30),
                Location = new Point(238, 172),
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel,
            };

            Controls.Add(lblNombre);
            Controls.Add(_txtNombre);
            Controls.Add(lblAltura);
            Controls.Add(_numAltura);
            Controls.Add(lblAyuda);
            Controls.Add(_btnGuardar);
            Controls.Add(_btnCancelar);

            AcceptButton = _btnGuardar;
            CancelButton = _btnCancelar;

            var tema = Tema.Actual();
            BackColor = tema.Bg;
            ForeColor = tema.Fg;
            lblNombre.BackColor = tema.Bg; lblNombre.ForeColor = tema.Fg;
            lblAltura.BackColor = tema.Bg; lblAltura.ForeColor = tema.Fg;
            lblAyuda.BackColor = tema.Bg; lblAyuda.ForeColor = tema.Muted;
            _numAltura.BackColor = tema.GridBg; _numAltura.ForeColor = tema.Fg;
            _txtNombre.BackColor = tema.GridBg; _txtNombre.ForeColor = tema.Fg;
            _btnGuardar.BackColor = tema.Accent; _btnGuardar.ForeColor = Color.White;
            _btnGuardar.FlatAppearance.BorderColor = tema.Accent;
            _btnCancelar.BackColor = tema.BtnBg; _btnCancelar.ForeColor = tema.Fg;
            _btnCancelar.FlatAppearance.BorderColor = tema.Border;

            // Focus and selection are deferred to Shown, when the form is visible. With all text
            // selected, typing replaces the old name.
            Shown += (_, _) => { _txtNombre.Focus(); _txtNombre.SelectAll(); };
        }

        private void BtnGuardar_Click(object? sender, System.EventArgs e)
        {
            var nombre = _txtNombre.Text.Trim();
            // A blank or whitespace-only name keeps the dialog open with focus on the box, and
            // nothing is saved.
            if (string.IsNullOrWhiteSpace(nombre))
            {
                _txtNombre.Focus();
                return;
            }

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document the dialog simply closes.
            if (doc == null) { Close(); return; }

            try
            {
                // The lock covers only the write; Regen and the log message run after it is
                // released.
                using (doc.LockDocument())
                {
                    DrawingService.GuardarConfigSeccion(doc, _lineaId, new SeccionConfig
                    {
                        Nombre = nombre,
                        AlturaTexto = (double)_numAltura.Value,
                    });
                }
                // Regen refreshes the drawing so the change is visible at once.
                doc.Editor.Regen();
                Log($"Línea de sección '{nombre}' actualizada.");
            }
            catch (System.Exception ex)
            {
                // Failures are reported on the command line only; no message box appears, and the
                // dialog still closes.
                Log("Error al guardar la línea de sección: " + ex.Message);
            }

            Close();
        }

        private static void Log(string msg)
        {
            // Does nothing when no document is active. Each message is wrapped in newlines so it
            // starts on its own command-line row.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
                .Editor.WriteMessage("\n[🚀 SelraRix] " + msg + "\n");
        }
    }
}
