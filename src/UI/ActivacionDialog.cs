/*
 * Builds an activation form with email and key fields laid out by a running y coordinate whose
 * steps come from the measured font height. Activar trims both inputs, rejects empty ones and
 * passes them to Licencia.ActivarYGuardar, and the returned state chooses the message shown. Only
 * an enabling key sets DialogResult.OK and closes the form; a failed attempt leaves the form open
 * with the typed values for another try.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelraRix.AutoCAD.UI
{
    /// <summary>
    /// Diálogo de activación del plugin. Valida el par correo + clave mediante
    /// Licencia.ActivarYGuardar, que persiste la licencia solo si la clave habilita.
    /// </summary>
    public class ActivacionDialog : Form
    {
        // Estilo alineado al panel y a OpcionesDialog: mismo font base, mismo
        // layout flat con BtnBg/Border. La tipografía del campo de clave se
        // agranda para que se vea clara.
        private const int Margen = 12;
        /// <summary>
        /// This width is shared by the instruction label, the field labels and the text boxes. With
        /// the 12 px left margin they end at x = 348, which lines up with the Cancelar button's
        /// right edge and leaves 12 px inside the 360 px client width.
        /// </summary>
        private const int Ancho  = 336;

        private readonly TextBox _txtCorreo;
        private readonly TextBox _txtClave;
        private readonly Button  _btnActivar;
        private readonly Button  _btnCancelar;
        /// <summary>
        /// This field is assigned in AplicarTema, which the constructor calls last, so it holds no
        /// theme until then.
        /// </summary>
        private Tema _tema = null!;

        public ActivacionDialog()
        {
            Text            = "Activar";
            var iconoActivacion = BrandIcons.LogoIcon();
            if (iconoActivacion != null) Icon = iconoActivacion;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition   = FormStartPosition.CenterParent;
            MinimizeBox     = false;
            MaximizeBox     = false;
            ShowInTaskbar   = false;
            Font            = new System.Drawing.Font("Segoe UI", 9f);

            // Alturas derivadas de la fuente base; ambos campos son de una sola línea.
            int fuenteAlto     = TextRenderer.MeasureText("Xgjq", Font).Height + 2;
            // For example, with a 17 px line height the fields are 25 px tall and the buttons are
            // Math.Max(28, 27) = 28 px; larger fonts raise the button height above that 28 px
            // floor.
            int altoCampoSimple = fuenteAlto + 8;
            int altoBoton      = Math.Max(28, fuenteAlto + 10);

            var lblTexto = new Label
            {
                Text     = "Ingrese el correo y la clave que recibió de SelraRix, sea de compra o de prueba.",
                Location = new System.Drawing.Point(Margen, Margen),
                Width    = Ancho
            };
            Controls.Add(lblTexto);
            TextoAjustado.AjustarAlto(lblTexto);
            // y is taken from the label's Bottom after AjustarAlto, so instruction text that wraps
            // pushes the fields down instead of overlapping them.
            int y = lblTexto.Bottom + Margen;

            var lblCorreo = new Label { Text = "Correo:", Location = new System.Drawing.Point(Margen, y), Size = new System.Drawing.Size(Ancho, fuenteAlto) };
            y += fuenteAlto + 2;

            _txtCorreo = new TextBox { Location = new System.Drawing.Point(Margen, y), Size = new System.Drawing.Size(Ancho, altoCampoSimple) };
            y += altoCampoSimple + 10;

            var lblClave = new Label { Text = "Clave:", Location = new System.Drawing.Point(Margen, y), Size = new System.Drawing.Size(Ancho, fuenteAlto) };
            y += fuenteAlto + 2;

            _txtClave = new TextBox
            {
                Location = new System.Drawing.Point(Margen, y),
                Font     = new System.Drawing.Font("Consolas", 9.75f),
                Size     = new System.Drawing.Size(Ancho, altoCampoSimple)
            };
            y += altoCampoSimple + 16;

            // Cancelar a la derecha, Activar a su izquierda.
            _btnCancelar = new Button { Text = "Cancelar", Size = new System.Drawing.Size(84, altoBoton), Location = new System.Drawing.Point(264, y), DialogResult = DialogResult.Cancel };
            _btnActivar  = new Button { Text = "Activar",  Size = new System.Drawing.Size(84, altoBoton), Location = new System.Drawing.Point(_btnCancelar.Left - 6 - 84, y) };
            // Activar has no DialogResult, so a click never closes the form by itself; closing is
            // left to the handler on success, and Enter triggers the same handler.
            _btnActivar.Click += BtnActivar_Click;

            Controls.Add(lblCorreo);
            Controls.Add(_txtCorreo);
            Controls.Add(lblClave);
            Controls.Add(_txtClave);
            Controls.Add(_btnActivar);
            Controls.Add(_btnCancelar);
            ClientSize = new System.Drawing.Size(360, y + altoBoton + Margen);
            AcceptButton = _btnActivar;
            CancelButton = _btnCancelar;
            AplicarTema();
        }

        private void AplicarTema()
        {
            _tema     = Tema.Actual();
            BackColor = _tema.Bg;
            ForeColor = _tema.Fg;
            foreach (Control c in Controls)
            {
                if (c is Button b)
                {
                    b.FlatStyle = FlatStyle.Flat;
                    b.BackColor = _tema.BtnBg;
                    b.ForeColor = _tema.Fg;
                    b.FlatAppearance.BorderColor = _tema.Border;
                }
                else if (c is TextBox t)
                {
                    t.BackColor   = _tema.GridBg;
                    t.ForeColor   = _tema.Fg;
                    t.BorderStyle = BorderStyle.FixedSingle;
                }
                else
                {
                    c.BackColor = _tema.Bg;
                    c.ForeColor = _tema.Fg;
                }
            }
            // The accent style is set after the loop because the loop gives every button the
            // neutral BtnBg palette, which would otherwise override it.
            _btnActivar.BackColor = _tema.Accent;
            _btnActivar.ForeColor = Color.White;
            _btnActivar.FlatAppearance.BorderColor = _tema.Accent;
        }

        private void BtnActivar_Click(object? sender, EventArgs e)
        {
            string correo = _txtCorreo.Text.Trim();
            string clave  = _txtClave.Text.Trim(); // sin espacios en los extremos, sin filtro sobre el contenido

            // Both values are checked after trimming, so input made only of spaces counts as empty
            // and never reaches Licencia.
            if (string.IsNullOrEmpty(correo) || string.IsNullOrEmpty(clave))
            {
                MessageBox.Show(this, "Ingrese correo y clave.", "SelraRix",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // La clave se verifica en Licencia.cs y persiste SOLO si habilita.
            var r = Licencia.ActivarYGuardar(correo, clave);
            // An expired trial is handled before the Habilita test so that it gets its own message
            // with the expiry date instead of the generic mismatch error. The return keeps the
            // form open.
            if (r.Estado == EstadoClave.PruebaVencida)
            {
                MessageBox.Show(this,
                    $"Esa clave de prueba venció el {Licencia.FechaLegible(r.Vence)}.\n\n" +
                    "Escribinos a www.selrarix.example para la licencia completa. " +
                    "Lo que ya dibujaste sigue en tus planos.",
                    "SelraRix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Any other result that does not enable the key is reported as an email and key
            // mismatch.
            if (!r.Habilita)
            {
                MessageBox.Show(this,
                    "El correo y la clave no coinciden. Verifique que los haya copiado exactamente como los recibió, o contactanos en www.selrarix.example",
                    "SelraRix", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            MessageBox.Show(this, r.EsPrueba
                ? $"Prueba activada hasta el {Licencia.FechaLegible(r.Vence)}.\n\n" +
                  "El plugin funciona completo durante ese tiempo. Cuando compres, " +
                  "volvé a este mismo botón y pegá la clave definitiva."
                : "Plugin activado. ¡Gracias por tu compra!",
                "SelraRix", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Only this path returns OK, so the caller can tell a completed activation from a
            // cancel or a failure.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
