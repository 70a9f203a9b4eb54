namespace SelraRix.AutoCAD.Models;

/// <summary>Capa de la columna estratigráfica (hoja layers).</summary>
public class Capa
{
    public double ProfInicial { get; set; }
    public double ProfFinal { get; set; }

    /// <summary>Litología; clave de <c>PluginState.Materiales</c>. Nunca null.</summary>
    public string Tipo { get; set; } = "";
}
