namespace SelraRix.AutoCAD.Drawing;

/// <summary>
/// Identificador de las etiquetas del complemento dentro del propio dibujo.
///
/// <para>
/// Todos los bloques del complemento empiezan por <see cref="Prefijo"/>, seguido
/// del tipo y de una cola saneada.
/// </para>
/// </summary>
public static class NombreBloque
{
    /// <summary>Inicio común de todos los bloques del complemento.</summary>
    public const string Prefijo = "SelraRix_";

    /// <summary>Perfil estratigráfico de un sondeo.</summary>
    public const string TipoPerfil = "profile";

    /// <summary>Punto de un sondeo sobre un elemento de referencia.</summary>
    public const string TipoPunto = "point";

    /// <summary>Porción de línea que un sondeo proyecta sobre su sección.</summary>
    public const string TipoSeccion = "section";

    /// <summary>Leyenda de colores de la estratigrafía.</summary>
    public const string TipoLeyenda = "legend";

    /// <summary>Tabla de coordenadas de los sondeos.</summary>
    public const string TipoCoords = "coords";

    /// <summary>
    /// Marca de los símbolos cuyo soporte ya no existe en el dibujo.
    ///
    /// <para>
    /// La marca va <i>delante</i> del tipo y lleva dentro la generación: así el
    /// nombre sigue empezando por <see cref="Prefijo"/>, <see cref="Analizar"/>
    /// lo reconoce y el <c>Resto</c> se conserva entero.
    /// </para>
    /// </summary>
    private const string MarcaSinSoporte = "NA";

    /// <summary>
    /// Punto de referencia de encuadre: un bloque propio del dibujo, con nombre fijo
    /// para que las herramientas lo encuentren.
    /// </summary>
    public const string PuntoReferencia = "SelraRix_PointRef";

    /// <summary>Caracteres que AutoCAD prohíbe en un nombre de bloque.</summary>
    private static readonly char[] Prohibidos = { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' };

    /// <summary>
    /// Indica si el nombre corresponde al bloque de referencia de encuadre: un
    /// bloque propio del dibujo, no el de un sondeo.
    /// </summary>
    public static bool EsDelDibujo(string nombre) =>
        string.Equals(nombre, PuntoReferencia, StringComparison.OrdinalIgnoreCase);

    /// <summary>Nombre del bloque de perfil estratigráfico de un sondeo.</summary>
    public static string Perfil(string sondeo) => Componer(TipoPerfil, sondeo);

    /// <summary>Nombre del bloque del punto de un sondeo sobre un elemento de referencia.</summary>
    public static string Punto(string sondeo) => Componer(TipoPunto, sondeo);

    /// <summary>
    /// Nombre de la línea de sección que proyecta un sondeo.
    ///
    /// <para>
    /// <paramref name="handleLinea"/> pertenece al dibujo y <paramref name="n"/> al
    /// orden de la lista, así que la cola no
    /// compromete al nombre del sondeo.
    /// </para>
    /// </summary>
    public static string Seccion(string handleLinea, int n) =>
        Componer(TipoSeccion, $"{handleLinea}_{n}");

    /// <summary>
    /// Nombre del bloque de la leyenda de colores. Una leyenda por dibujo.
    /// </summary>
    public static string Leyenda() => Prefijo + TipoLeyenda;

    /// <summary>
    /// Nombre del bloque de la tabla de coordenadas. Una tabla por dibujo.
    /// </summary>
    public static string TablaCoordenadas() => Prefijo + TipoCoords;

    /// <summary>
    /// Prefijo de toda etiqueta de un tipo: <c>SelraRix_profile_</c> y similares.
    /// </summary>
    public static string PrefijoDe(string tipo) => Prefijo + tipo + "_";

    /// <summary>
    /// Nombre de un bloque degenerado sin soporte: <c>SelraRix_NA02_section_42BA7_2</c>.
    ///
    /// <para>
    /// La generación va <i>dentro</i> de la marca, no detrás del tipo, y el
    /// nombre sigue empezando por <c>SelraRix_</c>, así que
    /// <see cref="Analizar"/> lo sigue reconociendo.
    /// </para>
    /// </summary>
    /// <param name="partes">Forma y contenido de origen del símbolo.</param>
    /// <param name="generacion">Uno más que el del símbolo que se relevó, o 1 a partir de la forma bonita.</param>
    public static string SinSoporte(Partes partes, int generacion) =>
        $"{Prefijo}{MarcaSinSoporte}{generacion:00}_{partes.Tipo}" +
        (partes.Resto.Length == 0 ? "" : "_" + partes.Resto);

    /// <summary>
    /// Descompone un nombre de bloque propio del complemento.
    ///
    /// <para>
    /// Devuelve <c>null</c> si <paramref name="nombreBloque"/> no es de los nuestros:
    /// el llamador debe retirarse sin tocarlo.
    /// </para>
    /// </summary>
    public static Partes? Analizar(string nombreBloque)
    {
        if (string.IsNullOrEmpty(nombreBloque)) return null;

        // The prefix test ignores case, so selrarix_profile_S1 parses too.
        if (!nombreBloque.StartsWith(Prefijo, StringComparison.OrdinalIgnoreCase))
            return null;

        var resto = nombreBloque[Prefijo.Length..];

        // Marcado como sin soporte: va ANTES del tipo para que el nombre siga
        // empezando por SelraRix_.
        int? generacion = null;
        // Only a first segment of NA followed by digits counts as a mark. A leading underscore
        // (corte 0) or a plain type name leaves resto unchanged. For example,
        // SelraRix_NA02_section_42BA7_2 gives generation 2 and resto section_42BA7_2.
        int corte = resto.IndexOf('_');
        if (corte > 0 && LeerGeneracion(resto[..corte]) is { } gen)
        {
            generacion = gen;
            resto = resto[(corte + 1)..];
        }

        // The type ends at the next underscore. With none, the whole rest is the type and the tail
        // is empty, as in SelraRix_legend.
        int underscore = resto.IndexOf('_');
        string tipo = underscore < 0 ? resto : resto[..underscore];
        string cola = underscore < 0 ? string.Empty : resto[(underscore + 1)..];

        // SelraRix_PointRef also returns null here, since PointRef is not a known type.
        if (!TiposConocidos.Contains(tipo, StringComparer.OrdinalIgnoreCase))
            return null;

        // The type comes back lower-cased whatever case the name used, while the tail keeps its
        // case.
        return new Partes(tipo.ToLowerInvariant(), cola, generacion);
    }

    /// <summary>
    /// Analizar reads this list, so adding a type here makes its names parse, and the migration
    /// then skips them as already current.
    /// </summary>
    private static readonly string[] TiposConocidos =
    {
        TipoPerfil, TipoPunto, TipoSeccion, TipoLeyenda, TipoCoords
    };

    /// <summary>
    /// Descodifica el tramo <i>generación</i> de una marca de sin soporte: la marca
    /// seguida sólo de dígitos, tal como lo escribe <see cref="SinSoporte"/>.
    /// </summary>
    /// <param name="tramo">Trozo tras el prefijo y antes del tipo, con la marca incluida.</param>
    private static int? LeerGeneracion(string tramo)
    {
        if (!tramo.StartsWith(MarcaSinSoporte, StringComparison.OrdinalIgnoreCase))
            return null;

        var digitos = tramo[MarcaSinSoporte.Length..];
        // NA with no digits, or with a non-digit after it, is not a mark, so SelraRix_NA_profile_x
        // is rejected because its type would be NA.
        if (digitos.Length == 0 || !digitos.All(char.IsDigit))
            return null;

        // Any number of digits is read. SinSoporte pads to two (2 becomes NA02), but NA7 and NA123
        // are read as 7 and 123.
        return int.Parse(digitos);
    }

    /// <summary>
    /// Resultado de <see cref="Analizar"/>: tipo canónico y tramo libre.
    ///
    /// <para>
    /// <see cref="Generacion"/> lleva la generación cuando el bloque se ha
    /// degenerado sin soporte.
    /// </para>
    /// </summary>
    public sealed class Partes
    {
        public Partes(string tipo, string resto, int? generacion = null)
        {
            Tipo = tipo;
            Resto = resto;
            Generacion = generacion;
        }

        /// <summary>Tipo en minúsculas.</summary>
        public string Tipo { get; }

        /// <summary>Lo que sigue al tipo.</summary>
        public string Resto { get; }

        /// <summary>Generación de la marca de sin soporte, si la hay.</summary>
        public int? Generacion { get; }

        /// <summary>Si el bloque lleva la marca de sin soporte.</summary>
        public bool SinSoporte => Generacion.HasValue;
    }

    /// <summary>Sólo se sanea la cola: sanear todo el nombre pisaría el prefijo.</summary>
    private static string Componer(string tipo, string cola) => Prefijo + tipo + "_" + Sanear(cola);

    /// <summary>Sustituye por un guion los caracteres prohibidos y de control.</summary>
    public static string Sanear(string valor)
    {
        // Null or empty becomes a single dash, so a composed name never ends in a bare underscore:
        // Perfil("") gives SelraRix_profile_-.
        if (string.IsNullOrEmpty(valor))
            return "-";

        var sb = new System.Text.StringBuilder(valor.Length);
        // Each character maps to exactly one, so S1/A becomes S1-A. Different inputs can give the
        // same result, as S1/A and S1:A both do.
        foreach (char c in valor)
            sb.Append(Prohibidos.Contains(c) || char.IsControl(c) ? '-' : c);
        return sb.ToString();
    }
}
