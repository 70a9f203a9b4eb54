namespace SelraRix.AutoCAD.Drawing;

/// <summary>
/// Disposición de los símbolos en los perfiles: horizontales o verticales.
/// </summary>
public enum SentidoApilado
{
    /// <summary>
    /// Listed first, so default(SentidoApilado) is Horizontal.
    /// </summary>
    Horizontal,
    Vertical
}
