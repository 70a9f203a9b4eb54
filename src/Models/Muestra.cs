namespace SelraRix.AutoCAD.Models;

/// <summary>
/// Muestra de un sondeo (hoja samples): tramo de profundidad y los valores de
/// las columnas libres, por nombre de columna sin distinguir mayúsculas.
/// </summary>
public class Muestra
{
    public double ProfInicial { get; set; }
    public double ProfFinal { get; set; }

    public Dictionary<string, double> Numeros { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Textos { get; } = new(StringComparer.OrdinalIgnoreCase);

    public double? GetNumero(string campo) =>
        Numeros.TryGetValue(campo, out double v) ? v : null;

    public string? GetTexto(string campo) =>
        Textos.TryGetValue(campo, out string? t) ? t : null;
}
