using Autodesk.AutoCAD.DatabaseServices;

namespace SelraRix.AutoCAD.Drawing;

/// <summary>
/// Decisiones del ingeniero que dimensionan el perfil, reunidas en un único diálogo.
/// </summary>
public class PerfilOpciones
{
    /// <summary>
    /// Propiedad del sondeo cuya curva va en la primera gráfica.
    /// <c>null</c> dibuja la muesca sin curva.
    /// </summary>
    public string? CampoGrafica1 { get; set; }

    /// <summary>Segunda magnitud. <c>null</c> no crea la segunda gráfica.</summary>
    public string? CampoGrafica2 { get; set; }

    /// <summary>
    /// Texto al lado de cada punto. <c>null</c> deja la columna de labels vacía pero
    /// reservada: cambiar esta decisión no es cambiar el ancho del perfil.
    /// </summary>
    public string? CampoLabels { get; set; }

    /// <summary>Eje numérico entre la estratigrafía y el nivel freático.</summary>
    public bool DibujarEje { get; set; } = true;

    /// <summary>Cota del agua sobre la columna.</summary>
    public bool DibujarNivelFreatico { get; set; } = true;

    /// <summary>Litotipo de cada estrato, junto al dibujo de su material.</summary>
    public bool MostrarMaterial { get; set; } = true;

    /// <summary>
    /// Escala del eje de cada gráfica en la unidad de su campo.
    /// <c>null</c> la escala al máximo de sus sondeos.
    /// </summary>
    public double? EscalaMaxGrafica1 { get; set; }

    /// <summary>Ídem de la segunda gráfica.</summary>
    public double? EscalaMaxGrafica2 { get; set; }
}
