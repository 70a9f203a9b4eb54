/*
 * Shows a small themed dialog for the plan-view point radius and label text heights. Its values
 * come from the settings stored in the active drawing, or from PluginState.Ubicacion when there is
 * no document or nothing is stored. On Ubicar it builds a new UbicacionConfig, keeps it in
 * PluginState, stores it in the drawing, and asks DrawingService to place points with a filter
 * that accepts every borehole. It then regenerates and lists on the command line the boreholes
 * lacking Easting or Northing. Errors are reported there as well, and the dialog closes with OK
 * either way.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SelraRix.AutoCAD.Drawing;

namespace SelraRix.AutoCAD.UI
{
    /// <summary>
    /// Ubicar los sondeos en planta según sus coordenadas: medidas del punto y
    /// de sus textos. Al aceptar guarda las medidas en el dibujo y dibuja (o
    /// actualiza) el punto de cada sondeo con coordenadas; los que no las tienen
    /// se listan en la línea de comandos.
    /// </summary>
    public class UbicacionDialog : Form
    {
        private readonly FlatNumericUpDown _numRadio;
        private readonly CheckBox _chkCoordenadas;
        private readonly FlatNumericUpDown _numAltoNombre;
        private readonly FlatNumericUpDown _numAltoCoordenadas;
        private readonly Button _btnUbicar;
        private readonly Button _btnCancelar;

        public UbicacionDialog()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The ?? covers both a missing document and a null result from LeerUbicacionConfig, so
            // settings stored in the drawing take precedence over the in-memory ones.
            var config = (doc == null ? null : DocumentStore.LeerUbicacionConfig(doc.Database))
                         ?? PluginState.Ubicacion;

            Text = "Ubicación en planta";
            var icono = BrandIcons.LogoIcon();
            if (icono != null) Icon = icono;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(340, 232);
            Font = new System.Drawing.Font("Segoe UI", 9F);

            // Unlike the profile dialog's builders, these only create controls; AddRange below
            // adds them and the theme is applied afterwards.
            Label Etiqueta(string texto, int y) => new Label
            {
                Text = texto,
                Location = new Point(12, y),
                Size = new Size(200, 24),
                TextAlign = ContentAlignment.MiddleLeft,
            };
            // The minimum is 0.01 rather than 0, so the radius and text heights can never be set
            // to zero; the step is 0.25.
            FlatNumericUpDown Numero(double valor, int y) => new FlatNumericUpDown
            {
                Location = new Point(228, y + 2),
                Size = new Size(100, 20),
                DecimalPlaces = 2,
                Increment = 0.25m,
                Minimum = 0.01m,
                Maximum = 1000m,
                Value = (decimal)valor,
            };

            var lblRadio = Etiqueta("Radio del punto:", 16);
            _numRadio = Numero(config.RadioPunto, 16);
            var lblAltoNombre = Etiqueta("Altura del nombre:", 48);
            _numAltoNombre = Numero(config.AltoTextoPrincipal, 48);
            var lblAltoCoordenadas = Etiqueta("Altura de las coordenadas:", 80);
            _numAltoCoordenadas = Numero(config.AltoTextoCoordenadas, 80);

            _chkCoordenadas = new CheckBox
            {
                Text = "Mostrar coordenadas en la etiqueta",
                Checked = config.MostrarCoordenadasEnEtiqueta,
                Location = new Point(12, 116),
                Size = new Size(316, 24),
            };

            var lblAyuda = new Label
            {
                Text = "Un punto por sondeo con coordenadas, en (Este, Norte).",
                Location = new Point(12, 146),
                Size = new Size(316, 34),
            };

            // Like Guardar in the profile dialog, Ubicar has no DialogResult, so its handler runs
            // and sets OK itself.
            _btnUbicar = new Button
            {
                Text = "Ubicar",
                Size = new Size(90, 30),
                Location = new Point(140, 188),
                FlatStyle = FlatStyle.Flat,
            };
            _btnUbicar.Click += BtnUbicar_Click;

            _btnCancelar = new Button
            {
                Text = "Cancelar",
                Size = new Size(90, 30),
                Location = new Point(238, 188),
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel,
            };

            Controls.AddRange(new Control[]
            {
                lblRadio, _numRadio, lblAltoNombre, _numAltoNombre, lblAltoCoordenadas,
                _numAltoCoordenadas, _chkCoordenadas, lblAyuda, _btnUbicar, _btnCancelar,
            });

            AcceptButton = _btnUbicar;
            CancelButton = _btnCancelar;

            // The theme is applied control by control after creation because Etiqueta and Numero
            // set no colours.
            var tema = Tema.Actual();
            BackColor = tema.Bg;
            ForeColor = tema.Fg;
            foreach (var lbl in new[] { lblRadio, lblAltoNombre, lblAltoCoordenadas })
            {
                lbl.BackColor = tema.Bg; lbl.ForeColor = tema.Fg;
            }
            // The help text uses the muted colour to set it apart from the field labels.
            lblAyuda.BackColor = tema.Bg; lblAyuda.ForeColor = tema.Muted;
            _chkCoordenadas.BackColor = tema.Bg; _chkCoordenadas.ForeColor = tema.Fg;
            foreach (var num in new[] { _numRadio, _numAltoNombre, _numAltoCoordenadas })
            {
                num.BackColor = tema.GridBg; num.ForeColor = tema.Fg;
            }
            _btnUbicar.BackColor = tema.Accent; _btnUbicar.ForeColor = Color.White;
            _btnUbicar.FlatAppearance.BorderColor = tema.Accent;
            _btnCancelar.BackColor = tema.BtnBg; _btnCancelar.ForeColor = tema.Fg;
            _btnCancelar.FlatAppearance.BorderColor = tema.Border;
        }

        private void BtnUbicar_Click(object? sender, EventArgs e)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // If the drawing was closed while the dialog was open, the dialog closes without
            // saving anything, not even to PluginState.
            if (doc == null) { Close(); return; }

            PluginState.Ubicacion = new UbicacionConfig
            {
                RadioPunto = (double)_numRadio.Value,
                MostrarCoordenadasEnEtiqueta = _chkCoordenadas.Checked,
                AltoTextoPrincipal = (double)_numAltoNombre.Value,
                AltoTextoCoordenadas = (double)_numAltoCoordenadas.Value,
            };

            try
            {
                // Settings are stored before drawing; if storing throws, nothing is drawn, yet
                // PluginState already holds the new values.
                DocumentStore.GuardarUbicacionConfig(doc, PluginState.Ubicacion);
                // The filter accepts every borehole; n is the count DrawingService returns and the
                // only figure reported.
                int n = DrawingService.DibujarPuntosPlanta(doc, _ => true);
                doc.Editor.Regen();
                Log($"{n} sondeo(s) ubicado(s) en planta.");

                // A borehole missing either coordinate is listed; for example, one with an Easting
                // but a null Northing appears here by name.
                var sinCoordenadas = PluginState.Sondeos
                    .Where(s => s.Easting is null || s.Northing is null).Select(s => s.Nombre).ToList();
                if (sinCoordenadas.Count > 0)
                    Log("Sin coordenadas, no se ubican: " + string.Join(", ", sinCoordenadas) + ".");
            }
            catch (Exception ex)
            {
                Log("Error al ubicar los sondeos: " + ex.Message);
            }

            // Reached after success and after an error alike.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// The ?. drops the message when no document is active instead of throwing, which matters
        /// because Log is also called inside the catch.
        /// </summary>
        private static void Log(string msg)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
                .Editor.WriteMessage("\n[SelraRix] " + msg + "\n");
        }
    }
}
