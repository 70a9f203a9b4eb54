using System.Drawing;

namespace SelraRix.AutoCAD.Drawing;

/// <summary>
/// Color por estado del eje de sección, en RGB, como color GDI y como
/// color de AutoCAD.
/// </summary>
public static class EstadoColores
{
    /// <summary>
    /// Input is trimmed and lowercased, so case and spacing don't matter. Null, empty or unknown
    /// states get the default grey.
    /// </summary>
    public static (byte R, byte G, byte B) Rgb(string? estado) => (estado ?? "").Trim().ToLowerInvariant() switch
    {
        "in_progress" => (245, 158, 11),
        "planned" => (30, 136, 229),
        "completed" => (46, 125, 50),
        "paused" => (158, 158, 158),
        "cancelled" => (198, 40, 40),
        _ => (96, 125, 139),
    };

    /// <summary>
    /// Gdi and Acad both read Rgb, so both forms of the colour always match.
    /// </summary>
    public static Color Gdi(string? estado)
    {
        var c = Rgb(estado);
        return Color.FromArgb(c.R, c.G, c.B);
    }

    public static Autodesk.AutoCAD.Colors.Color Acad(string? estado)
    {
        var c = Rgb(estado);
        return Autodesk.AutoCAD.Colors.Color.FromRgb(c.R, c.G, c.B);
    }
}
