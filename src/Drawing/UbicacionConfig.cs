namespace SelraRix.AutoCAD.Drawing;

/// <summary>
/// Medidas de los puntos de ubicación en planta (símbolo y textos), en unidades
/// del dibujo. Se guarda en el dibujo con <see cref="DocumentStore.GuardarUbicacionConfig"/>.
/// </summary>
public class UbicacionConfig
{
    /// <summary>Medio lado del símbolo (la cruz llega a este radio).</summary>
    public double RadioPunto { get; set; } = 1.0;

    /// <summary>Coordenadas E, N y cota bajo el nombre del sondeo.</summary>
    public bool MostrarCoordenadasEnEtiqueta { get; set; }

    public double AltoTextoPrincipal { get; set; } = 1.75;

    public double AltoTextoCoordenadas { get; set; } = 1.25;

    public static UbicacionConfig Default => new UbicacionConfig();
}
