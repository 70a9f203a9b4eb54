/*
 * Builds a fixed-size About dialog that stacks the logo, title, version, license status,
 * description and a gray footer in one top-down column, above a bottom strip that holds a single
 * Close button. The window grows by one measured text line for a trial license, because the trial
 * status spans two lines. The version comes from assembly metadata, and the logo is an embedded
 * SVG rasterized and converted to a GDI+ bitmap. The current theme is applied recursively once
 * every control is in place.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SelraRix.AutoCAD.UI
{
    public class AboutDialog : Form
    {
        public AboutDialog()
        {
            Text            = "Acerca de";
            var iconoVentana = BrandIcons.LogoIcon();
            if (iconoVentana != null) Icon = iconoVentana;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition   = FormStartPosition.CenterParent;
            MinimizeBox     = false;
            MaximizeBox     = false;
            ShowInTaskbar   = false;
            Font            = new System.Drawing.Font("Segoe UI", 9F);

            // Tamaño ajustado al contenido más largo (texto en español de
            // hasta 3 líneas en licencia de prueba) para que ninguna línea
            // desborde el ancho del diálogo.
            const int anchoForm = 340;
            // The extra height is one line of the form font plus 2 px of spacing, measured on
            // "Xgjq" so that ascenders and descenders are counted. For example, a 15 px
            // measurement gives a client height of 364 + 17 = 381, while a non-trial license keeps
            // 364.
            int alturaExtraLinea = PluginState.LicenciaEsPrueba
                ? TextRenderer.MeasureText("Xgjq", Font).Height + 2
                : 0;
            ClientSize = new System.Drawing.Size(anchoForm, 364 + alturaExtraLinea);

            var flowBtns = new FlowLayoutPanel
            {
                Dock          = DockStyle.Bottom,
                Height        = 46,
                Padding       = new System.Windows.Forms.Padding(0, 8, 0, 0),
                FlowDirection = FlowDirection.RightToLeft
            };

            var panel = new FlowLayoutPanel
            {
                Dock          = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents  = false,
                AutoSize      = true,
                Padding       = new System.Windows.Forms.Padding(16, 16, 16, 0)
            };

            // The logo is optional: when the SVG cannot be rasterized, Rasterizado returns null,
            // no picture box is added and the title moves to the top.
            var logo = BrandIcons.Rasterizado(BrandIcons.Logo, 56);
            if (logo != null)
            {
                var pic = new PictureBox
                {
                    Image    = ConvertirABitmap(logo),
                    SizeMode = PictureBoxSizeMode.CenterImage,
                    Size     = new System.Drawing.Size(56, 56),
                    Margin   = new System.Windows.Forms.Padding(0, 0, 0, 10)
                };
                panel.Controls.Add(pic);
            }

            var lblTitulo = new Label
            {
                Text      = "SelraRix CAD",
                Font      = new System.Drawing.Font(Font.FontFamily, 13f, FontStyle.Bold),
                AutoSize  = true,
                Margin    = new System.Windows.Forms.Padding(0, 0, 0, 4)
            };

            var lblVersion = new Label
            {
                Text     = "Versión " + ObtenerVersion(),
                AutoSize = true,
                Margin   = new System.Windows.Forms.Padding(0, 0, 0, 4)
            };

            // Línea de estado de la licencia: licencia de compra, licencia
            // de prueba con fecha de vencimiento, o "sin activar".
            string estadoLicencia;
            if (PluginState.LicenciaActiva)
            {
                // The trial branch relies on LicenciaVence having a value whenever
                // LicenciaEsPrueba is true, because .Value on a null date throws while the dialog
                // is being built. Its newline makes the status two lines, which matches the extra
                // height measured above.
                if (!PluginState.LicenciaEsPrueba)
                    estadoLicencia = $"Licencia: {PluginState.CorreoLicencia}";
                else
                    estadoLicencia =
                        $"Prueba: {PluginState.CorreoLicencia}\n" +
                        $"Hasta el {Licencia.FechaLegible(PluginState.LicenciaVence!.Value)}";
            }
            else
            {
                estadoLicencia = "Sin activar — usa el botón \"Activar\"";
            }

            var lblLicencia = new Label
            {
                Text     = estadoLicencia,
                AutoSize = true,
                Margin   = new System.Windows.Forms.Padding(0, 0, 0, 12)
            };

            // A MaximumSize of width 300 (340 minus 40) and height 0 lets the auto-sized label
            // wrap at that width with no height limit, leaving room for the panel's 16 px side
            // padding.
            var lblDescripcion = new Label
            {
                Text    = "Ubica y visualiza sondeos geotécnicos,\nproyéctalos en secciones transversales.\nCompatible con AutoCAD/Civil 3D 2021–2026.",
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(anchoForm - 40, 0)
            };

            // The gray ForeColor also serves as a marker: AplicarTemaRecursivo sets only the
            // background of gray labels, so the footer stays gray in any theme.
            var lblFooter = new Label
            {
                Text      = "© SelraRix",
                ForeColor = System.Drawing.Color.Gray,
                AutoSize  = true,
                Margin    = new System.Windows.Forms.Padding(0, 10, 0, 0)
            };

            panel.Controls.Add(lblTitulo);
            panel.Controls.Add(lblVersion);
            panel.Controls.Add(lblLicencia);
            panel.Controls.Add(lblDescripcion);
            panel.Controls.Add(lblFooter);

            var btnClose = new Button
            {
                Text         = "Cerrar",
                DialogResult = DialogResult.OK,
                Size         = new System.Drawing.Size(90, 30),
                FlatStyle    = FlatStyle.Flat
            };

            flowBtns.Controls.Add(btnClose);
            // The Fill panel is added before the Bottom strip. WinForms docks controls from the
            // back of the z-order, so the strip claims its 46 px first and the panel fills the
            // remaining space instead of sliding under it.
            Controls.Add(panel);
            Controls.Add(flowBtns);

            // Close is both the accept and the cancel button, so Enter and Esc both close the
            // dialog with DialogResult.OK.
            AcceptButton = btnClose;
            CancelButton = btnClose;
            AplicarTema();
        }

        // Lee la versión de la metadata del ensamblado (AssemblyInformationalVersion),
        // sin el sufijo "+<commit>". Si la metadata no está disponible o viene en blanco,
        // usa la versión del ensamblado, o "—" si tampoco está.
        private static string ObtenerVersion()
        {
            var raw = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;

            if (string.IsNullOrEmpty(raw))
                return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "—";

            // The text after '+' is dropped, so "1.4.2+abc123" becomes "1.4.2"; a value without
            // '+' is returned unchanged.
            int plus = raw.IndexOf('+');
            return plus < 0 ? raw : raw.Substring(0, plus);
        }

        private static System.Drawing.Bitmap? ConvertirABitmap(ImageSource imagen)
        {
            // Only a BitmapSource can be PNG-encoded. Any other ImageSource gives null and leaves
            // the PictureBox empty; the RenderTargetBitmap that Rasterizado returns qualifies.
            if (imagen is not BitmapSource bs) return null;
            using var ms = new MemoryStream();
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bs));
            enc.Save(ms);
            ms.Position = 0;
            using var bmpTemp = new System.Drawing.Bitmap(ms);
            // GDI+ needs the stream behind a Bitmap to stay open while the bitmap is used. Both ms
            // and bmpTemp are disposed on return, so the copy is what keeps the image usable.
            return new System.Drawing.Bitmap(bmpTemp); // copia independiente del stream
        }

        private void AplicarTema()
        {
            var t = Tema.Actual();
            BackColor = t.Bg;
            ForeColor = t.Fg;
            foreach (Control c in Controls) AplicarTemaRecursivo(c, t);
        }

        private void AplicarTemaRecursivo(Control c, Tema t)
        {
            // Buttons get the button palette and are not descended into; the return stops the
            // generic Bg/Fg below from overwriting BtnBg.
            if (c is Button btn)
            {
                btn.BackColor = t.BtnBg;
                btn.ForeColor = t.Fg;
                btn.FlatAppearance.BorderColor = t.Border;
                return;
            }
            if (c is Label lbl && lbl.ForeColor == System.Drawing.Color.Gray)
            {
                lbl.BackColor = t.Bg;
                return;
            }
            c.BackColor = t.Bg;
            c.ForeColor = t.Fg;
            // Containers such as the two flow panels are themed and then walked, so the labels and
            // picture box inside them are reached.
            foreach (Control child in c.Controls) AplicarTemaRecursivo(child, t);
        }
    }
}
