/*
 * Builds a themed modal form whose Resultado starts from a clone of the initial configuration, so
 * it is set even when the dialog is cancelled. The color swatch and the "Cambiar…" button both
 * open a color picker that updates _color. Each "…" button opens a layer picker over the shared
 * layer list and writes the choice into its text box. Aceptar requires a main layer, then rebuilds
 * Resultado from the trimmed fields and _color before closing with OK.
 */
using System.Drawing;
using System.Windows.Forms;
using SelraRix.AutoCAD.Drawing;

namespace SelraRix.AutoCAD.UI;

/// <summary>Diálogo modal para crear o editar una <see cref="SuperficieConfig"/>: nombre, color de la línea y capas.</summary>
public class SuperficieDialog : Form
{
    private readonly TextBox _txtNombre;
    private readonly TextBox _txtCapa1;
    private readonly TextBox _txtCapa2;
    private readonly Panel _swatch;
    /// <summary>
    /// Holds the caller's list by reference, not a copy; every "…" button passes it to the layer
    /// picker.
    /// </summary>
    private readonly List<string> _capas;
    /// <summary>
    /// Working color: it starts from the initial R, G and B, changes only when the color dialog
    /// returns OK, and is copied into Resultado on accept.
    /// </summary>
    private Color _color;

    /// <summary>Superficie resultante; válida solo si <c>DialogResult</c> es OK.</summary>
    public SuperficieConfig Resultado { get; private set; }

    public SuperficieDialog(SuperficieConfig inicial, List<string> capasDisponibles)
    {
        _capas = capasDisponibles;
        Resultado = inicial.Clonar();
        // The three-component FromArgb gives an opaque color, so alpha is never edited or stored.
        _color = Color.FromArgb(inicial.R, inicial.G, inicial.B);

        // Se le aplica el tema activo (claro u oscuro).
        Tema tema = Tema.Actual();

        // Etiqueta de formulario alineada a las cajas de texto de la izquierda.
        Label Etiqueta(int y, string texto) => new()
        {
            Location = new Point(12, y + 3),
            Size = new Size(126, 20),
            Text = texto
        };

        Text = "Superficie";
        Icon? logoIcono = BrandIcons.LogoIcon();
        if (logoIcono != null)
            Icon = logoIcono;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        // Cada capa se elige escribiendo en su caja o con el botón “…” (lista con búsqueda).
        ClientSize = new Size(420, 190);
        Font = new Font("Segoe UI", 9F);
        BackColor = tema.Bg;
        ForeColor = tema.Fg;

        Controls.Add(Etiqueta(14, "Nombre:"));
        _txtNombre = Campo(14, inicial.Nombre, tema);
        Controls.Add(_txtNombre);

        Controls.Add(Etiqueta(48, "Color de la línea:"));
        _swatch = new Panel
        {
            Location = new Point(140, 48),
            Size = new Size(60, 24),
            BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle,
            BackColor = _color,
            Cursor = Cursors.Hand
        };
        // Clicking the swatch itself opens the same picker as the "Cambiar…" button.
        _swatch.Click += (_, _) => ElegirColor();
        Controls.Add(_swatch);

        Button btnColor = new()
        {
            Text = "Cambiar…",
            Location = new Point(208, 47),
            Size = new Size(88, 26),
            FlatStyle = FlatStyle.Flat,
            BackColor = tema.BtnBg,
            ForeColor = tema.Fg
        };
        btnColor.FlatAppearance.BorderColor = tema.Border;
        btnColor.Click += (_, _) => ElegirColor();
        Controls.Add(btnColor);

        Controls.Add(Etiqueta(82, "Capa de curvas:"));
        _txtCapa1 = Campo(82, inicial.CapaPrincipal, tema);
        Controls.Add(_txtCapa1);
        Controls.Add(BotonElegir(81, _txtCapa1));

        Controls.Add(Etiqueta(116, "Capa 2 (opcional):"));
        // A null second layer shows as an empty box, and Aceptar turns an empty box back into
        // null.
        _txtCapa2 = Campo(116, inicial.CapaSecundaria ?? "", tema);
        Controls.Add(_txtCapa2);
        Controls.Add(BotonElegir(115, _txtCapa2));

        Button btnAceptar = new()
        {
            Text = "Aceptar",
            Location = new Point(228, 152),
            Size = new Size(90, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = tema.Accent,
            ForeColor = Color.White
        };
        btnAceptar.FlatAppearance.BorderColor = tema.Accent;
        btnAceptar.Click += (_, _) => Aceptar();

        // Cancel closes through the button's DialogResult and leaves Resultado as the initial
        // clone. Aceptar has no DialogResult of its own and sets OK only after validation, so a
        // failed check keeps the dialog open.
        Button btnCancelar = new()
        {
            Text = "Cancelar",
            Location = new Point(324, 152),
            Size = new Size(90, 30),
            FlatStyle = FlatStyle.Flat,
            DialogResult = DialogResult.Cancel,
            BackColor = tema.BtnBg,
            ForeColor = tema.Fg
        };
        btnCancelar.FlatAppearance.BorderColor = tema.Border;

        Controls.Add(btnAceptar);
        Controls.Add(btnCancelar);

        // Enter runs Aceptar's checks and Esc cancels.
        AcceptButton = btnAceptar;
        CancelButton = btnCancelar;
    }

    /// <summary>Botón “…” para elegir la capa por nombre mediante el diálogo de búsqueda.</summary>
    private Button BotonElegir(int y, TextBox destino)
    {
        Tema tema = Tema.Actual();
        // x=348 places the button after its 200-wide text box, which spans 140 to 340, leaving an
        // 8-pixel gap.
        Button btn = new()
        {
            Text = "…",
            Location = new Point(348, y),
            Size = new Size(36, 26),
            FlatStyle = FlatStyle.Flat,
            BackColor = tema.BtnBg,
            ForeColor = tema.Fg
        };
        btn.FlatAppearance.BorderColor = tema.Border;
        btn.Click += (_, _) =>
        {
            // The picker is seeded with the box's trimmed text and is disposed once its modal loop
            // returns.
            using var dlg = new CapaPickerDialog(_capas, destino.Text.Trim());
            // An OK with an empty choice is ignored, so it never clears a layer already typed.
            if (dlg.ShowDialog(this) == DialogResult.OK && dlg.CapaElegida.Length > 0)
                destino.Text = dlg.CapaElegida;
        };
        return btn;
    }

    private void ElegirColor()
    {
        using var cd = new ColorDialog { Color = _color, FullOpen = true };
        // Cancelling the color dialog leaves both _color and the swatch unchanged.
        if (cd.ShowDialog(this) != DialogResult.OK) return;
        _color = cd.Color;
        _swatch.BackColor = _color;
    }

    private void Aceptar()
    {
        string capa1 = _txtCapa1.Text.Trim();
        // Only the main layer is checked; an empty name is accepted.
        if (capa1.Length == 0)
        {
            MessageBox.Show(this,
                "Indicá al menos la capa de curvas de nivel.",
                "SelraRix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string capa2 = _txtCapa2.Text.Trim();
        // Resultado is replaced, not edited. For example, a second-layer box holding only spaces
        // trims to "" and is stored as null.
        Resultado = new SuperficieConfig
        {
            Nombre = _txtNombre.Text.Trim(),
            CapaPrincipal = capa1,
            CapaSecundaria = capa2.Length == 0 ? null : capa2,
            R = _color.R,
            G = _color.G,
            B = _color.B
        };
        // Setting DialogResult on a modal form already ends ShowDialog, and Close follows it.
        DialogResult = DialogResult.OK;
        Close();
    }

    // Se le aplica el tema activo (claro u oscuro).
    private static TextBox Campo(int y, string valor, Tema tema)
    {
        // Text boxes use the window's Bg and Fg rather than the grid colors, so they blend into
        // the form in both themes.
        var box = new TextBox
        {
            Location = new Point(140, y),
            Size = new Size(200, 24),
            BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle,
            Text = valor
        };
        box.BackColor = tema.Bg;
        box.ForeColor = tema.Fg;
        return box;
    }
}
