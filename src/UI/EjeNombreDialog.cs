/*
 * Builds a fixed-size modal dialog with a label, a text box prefilled with a default name, and
 * OK/Cancel buttons, all colored from the current theme. The caller shows it, checks for an OK
 * result, then reads NombreElegido.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SelraRix.AutoCAD.UI;

/// <summary>Diálogo modal Windows Forms para elegir el nombre de una nueva
/// línea de sección.</summary>
public class EjeNombreDialog : Form
{
    private readonly TextBox _txtNombre;
    private readonly Button _btnOk;
    private readonly Button _btnCancelar;

    /// <summary>
    /// Trimmed on every read, so "  Eje A " comes back as "Eje A".
    /// </summary>
    public string NombreElegido => _txtNombre.Text.Trim();

    public EjeNombreDialog(string nombreDefault)
    {
        Text = "Nueva línea de sección";
        var icn = BrandIcons.LogoIcon();
        // When LogoIcon returns null, the form keeps its default icon.
        if (icn != null) Icon = icn;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(320, 130);
        Font = new Font("Segoe UI", 9f);

        var lblNombre = new Label
        {
            Text = "Nombre:",
            Location = new Point(12, 16),
            Size = new Size(100, 22),
            TextAlign = ContentAlignment.MiddleLeft,
        };

        _txtNombre = new TextBox
        {
            Text = nombreDefault,
            Location = new Point(12, 40),
            Size = new Size(296, 24),
            BorderStyle = BorderStyle.FixedSingle,
        };

        _btnOk = new Button
        {
            Text = "OK",
            Size = new Size(90, 30),
            Location = new Point(140, 82),
            FlatStyle = FlatStyle.Flat,
        };
        // OK has no DialogResult of its own, so the dialog closes only through this handler, which
        // can reject blank input. Enter also lands here because OK is the AcceptButton.
        _btnOk.Click += (_, _) =>
        {
            // Whitespace-only text counts as blank, which matches the trim in NombreElegido, so an
            // accepted name is never empty.
            if (string.IsNullOrWhiteSpace(_txtNombre.Text))
            {
                _txtNombre.Focus();
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        };

        // Cancel carries DialogResult.Cancel, so clicking it or pressing Escape closes the modal
        // dialog without a handler.
        _btnCancelar = new Button
        {
            Text = "Cancelar",
            Size = new Size(90, 30),
            Location = new Point(236, 82),
            FlatStyle = FlatStyle.Flat,
            DialogResult = DialogResult.Cancel,
        };

        Controls.Add(lblNombre);
        Controls.Add(_txtNombre);
        Controls.Add(_btnOk);
        Controls.Add(_btnCancelar);
        AcceptButton = _btnOk;
        CancelButton = _btnCancelar;

        // Tema consistente
        var tema = Tema.Actual();
        BackColor = tema.Bg;
        ForeColor = tema.Fg;
        lblNombre.BackColor = tema.Bg;
        lblNombre.ForeColor = tema.Fg;
        _txtNombre.BackColor = tema.GridBg;
        _txtNombre.ForeColor = tema.Fg;
        _btnOk.BackColor = tema.Accent;
        _btnOk.ForeColor = Color.White;
        _btnOk.FlatAppearance.BorderColor = tema.Accent;
        _btnCancelar.BackColor = tema.BtnBg;
        _btnCancelar.ForeColor = tema.Fg;
        _btnCancelar.FlatAppearance.BorderColor = tema.Border;

        // Focus and selection are set once the form is visible, so typing replaces the default
        // name.
        Shown += (_, _) =>
        {
            _txtNombre.Focus();
            _txtNombre.SelectAll();
        };
    }
}
