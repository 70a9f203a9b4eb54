namespace SelraRix.AutoCAD.Drawing;

/// <summary>
/// Medidas fijas en papel del dibujo. Altura de texto 3,5 mm, altura de
/// título 5 mm, separaciones 25 mm (título) y 15 mm (valores).
/// </summary>
internal static class MedidasPapel
{
    /// <summary>
    /// Values are in metres, so 0.0035 is 3.5 mm.
    /// </summary>
    public const double Texto = 0.0035;
    public const double Titulo = 0.005;
    public const double SeparacionTitulo = 0.025;
    public const double SeparacionValores = 0.015;

    // Factores respecto de la altura de texto.
    public const double FactorTitulo = 5.0 / 3.5;
    /// <summary>
    /// For example, 25/3.5 ≈ 7.14 text heights.
    /// </summary>
    public const double FactorSeparacionTitulo = 25.0 / 3.5;
    public const double FactorSeparacionValores = 15.0 / 3.5;

    /// <summary>Ajuste de la separación.</summary>
    public const double AjusteSeparacion = 0.5;
}
