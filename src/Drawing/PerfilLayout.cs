namespace SelraRix.AutoCAD.Drawing;

/// <summary>
/// Geometría de la estampación de un perfil, expresada en metros de mundo.
///
/// <para>
/// Cada columna tiene un ancho con nombre y el layout descuenta sus propios
/// márgenes.
/// </para>
/// </summary>
public class PerfilLayout
{
    /// <summary>Layout con los valores por defecto.</summary>
    public static PerfilLayout Default => new PerfilLayout();

    /// <summary>Factor de exageración vertical.</summary>
    public double EscalaVertical { get; init; } = 1.0;

    // ── Esquema de columnas ──────────────────────────────────────────────────

    /// <summary>Regla con los números de profundidad.</summary>
    public double AnchoEje { get; init; } = 1.0;

    /// <summary>Columna del litotipo y del dibujo de la columna estratigráfica.</summary>
    public double AnchoColumnaEstratigrafica { get; init; } = 1.0;

    /// <summary>Banda del nivel freático.</summary>
    public double AnchoNF { get; init; } = 0.3;

    /// <summary>Primera gráfica.</summary>
    public double AnchoGrafica1 { get; init; } = 2.0;

    /// <summary>Segunda gráfica.</summary>
    public double AnchoGrafica2 { get; init; } = 2.0;

    /// <summary>Columna de labels a la derecha de todo.</summary>
    public double AnchoLabels { get; init; } = 1.0;

    /// <summary>Separación entre componentes.</summary>
    public double EspacioEntreComponentes { get; init; } = 0.3;

    // ── Eje, barras y textos ─────────────────────────────────────────────────

    /// <summary>Intervalo del eje numérico.</summary>
    public double DivisionEje { get; init; } = 1.0;

    /// <summary>Subdivisión del eje.</summary>
    public double SubdivisionEje { get; init; } = 0.2;

    /// <summary>Ancho de las marcas de escala de las gráficas, en metros.</summary>
    public double AnchoBarra { get; init; } = 0.25;

    /// <summary>Alto de la banda del título sobre la estratigrafía.</summary>
    public double AltoTitulo { get; init; } = 0.8;

    /// <summary>Alto del texto del título.</summary>
    public double AltoTextoTitulo { get; init; } = 0.5;

    /// <summary>Subtítulos: columna estratigráfica, caudales, leyendas de gráfica.</summary>
    public double AltoTextoSubtitulo { get; init; } = 0.22;

    /// <summary>Valores junto a cada punto de una gráfica.</summary>
    public double AltoTextoDato { get; init; } = 0.18;

    /// <summary>Textos de las labels.</summary>
    public double AltoTextoLabels { get; init; } = 0.18;
}
