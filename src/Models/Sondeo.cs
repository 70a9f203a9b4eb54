namespace SelraRix.AutoCAD.Models;

/// <summary>
/// Sondeo leído de la hoja boreholes del Excel, con sus capas, muestras y niveles
/// freáticos. Igualdad por referencia: se usa como clave de diccionario.
/// </summary>
public class Sondeo
{
    public string Nombre { get; set; } = "";

    /// <summary>Coordenadas y cota de boca; null si la celda está vacía.</summary>
    public double? Easting { get; set; }
    public double? Northing { get; set; }
    public double? Elevacion { get; set; }

    /// <summary>Profundidad total (depth_total, o la de la capa más profunda si falta).</summary>
    public double ProfundidadMax { get; set; }

    /// <summary>Grupo resuelto con <c>GruposSondeo.Resolver</c>.</summary>
    public string Grupo { get; set; } = "";

    public List<Capa> Capas { get; } = new();
    public List<Muestra> Muestras { get; } = new();

    /// <summary>Profundidades del agua, de la más somera a la más profunda.</summary>
    public List<double> NivelesFreaticos { get; } = new();
}
