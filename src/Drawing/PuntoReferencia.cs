using Autodesk.AutoCAD.DatabaseServices;

namespace SelraRix.AutoCAD.Drawing;

/// <summary>
/// Punto al que se ancla la proyección de un sondeo.
///
/// <para>
/// La cota viaja como un dato tipado y el punto se identifica por su
/// identificador, no por lo que diga <c>Z</c>.
/// </para>
/// </summary>
public sealed class PuntoReferencia
{
    /// <summary>Identificador del punto dentro del dibujo.</summary>
    public ObjectId Id { get; set; }

    /// <summary>Cota del sondeo.</summary>
    public double Cota { get; set; }

    /// <summary>Coordenada X del punto en mundo.</summary>
    public double X { get; set; }

    /// <summary>Coordenada Y del punto en mundo.</summary>
    public double Y { get; set; }

    /// <summary>Rótulo del punto.</summary>
    public string Rotulo { get; set; } = "";
}
