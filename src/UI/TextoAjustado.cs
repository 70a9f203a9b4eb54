using System.Drawing;
using System.Windows.Forms;

namespace SelraRix.AutoCAD.UI;

/// <summary>
/// Ajusta la altura de una etiqueta al número de líneas que realmente gasta su texto
/// con el ancho actual. Las etiquetas se hacen multilínea por el botón "?" de ayuda,
/// y el contenido de esas ayudas crece a lo largo de la vida del addin.
///
/// La medida se hace con <see cref="TextRenderer"/>, el mismo motor GDI que pinta
/// una etiqueta WinForms, con ajuste de línea por palabras.
/// </summary>
internal static class TextoAjustado
{
    /// <summary>Margen descontado al ancho útil de la etiqueta al medir.</summary>
    private const int MargenMedida = 8;

    /// <summary>Holgura añadida al alto medido.</summary>
    private const int Holgura = 4;

    public static void AjustarAlto(Label lbl)
    {
        // A height of 0 leaves the height unbounded, so only the width decides wrapping. Example:
        // a 300‑wide label is measured at 292. Three lines of 15 give 45 + 4 = 49. Call it after
        // Text, Font and Width are final.
        lbl.Height = TextRenderer.MeasureText(
            lbl.Text,
            lbl.Font,
            new Size(lbl.Width - MargenMedida, 0),
            TextFormatFlags.WordBreak).Height + Holgura;
    }
}
