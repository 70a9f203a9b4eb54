namespace SelraRix.AutoCAD.Drawing;

/// <summary>
/// Estilo visual de un material en un plano de corte.
/// </summary>
public class MaterialEstilo
{
    /// <summary>
    /// The defaults give a mid-grey SOLID fill, so a style with only a name set still draws.
    /// </summary>
    public string Nombre { get; set; } = "";

    /// <summary>Color RGB del relleno del patrón.</summary>
    public byte R { get; set; } = 128;
    public byte G { get; set; } = 128;
    public byte B { get; set; } = 128;

    /// <summary>
    /// Nombre del patrón de sombreado AutoCAD (ej. ANSI31, SOLID, GRAVEL).
    /// </summary>
    public string Patron { get; set; } = "SOLID";

    /// <summary>Escala del patrón de sombreado.</summary>
    public double Escala { get; set; } = 0.005;
}
