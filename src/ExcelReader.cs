using System.Globalization;
using ClosedXML.Excel;
using SelraRix.AutoCAD.Drawing;
using SelraRix.AutoCAD.Models;

namespace SelraRix.AutoCAD;

/// <summary>
/// Lee el Excel del proyecto y lo carga en <see cref="PluginState"/>. Todas las
/// hojas de datos tienen el encabezado en la fila 1, las unidades en la 2 y los
/// datos desde la 3: boreholes (obligatoria), layers, samples, water_levels y
/// materials (opcionales: si faltan quedan vacías). La hoja info da el proyecto.
/// No convierte unidades: guarda las que declara la fila 2.
/// </summary>
public static class ExcelReader
{
    private const int FilaUnidades = 2;
    internal const int FilaDatos = 3;

    /// <summary>Encabezado de la fila 1 (sin espacios, sin distinguir mayúsculas) → número de columna.</summary>
    public static Dictionary<string, int> MapColumnas(IXLWorksheet ws)
    {
        var cols = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (IXLCell celda in ws.Row(1).CellsUsed())
        {
            string titulo = celda.GetString().Trim();
            if (titulo.Length > 0 && !cols.ContainsKey(titulo))
                cols[titulo] = celda.Address.ColumnNumber;
        }
        return cols;
    }

    /// <summary>
    /// Lee el Excel de <paramref name="ruta"/> y reemplaza los sondeos, el proyecto,
    /// los materiales, las unidades y los campos de muestras de PluginState. Si
    /// algo falla, el estado queda como estaba.
    /// </summary>
    public static void CargarEnEstado(string ruta)
    {
        // Lectura compartida: el usuario puede tener el archivo abierto en Excel.
        using var flujo = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        XLWorkbook libro;
        try { libro = new XLWorkbook(flujo); }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"'{Path.GetFileName(ruta)}' no es un libro de Excel (.xlsx) legible.", ex);
        }

        using (libro)
        {
            var unidades = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var numericos = new List<string>();
            var textos = new List<string>();

            var porNombre = new Dictionary<string, Sondeo>(StringComparer.OrdinalIgnoreCase);
            List<Sondeo> sondeos = LeerSondeos(libro, unidades, porNombre);

            LeerCapas(libro, porNombre, unidades);
            LeerMuestras(libro, porNombre, unidades, numericos, textos);
            LeerNiveles(libro, porNombre, unidades);

            foreach (Sondeo s in sondeos)
            {
                if (s.ProfundidadMax <= 0 && s.Capas.Count > 0)
                    s.ProfundidadMax = s.Capas.Max(c => c.ProfFinal);
                s.NivelesFreaticos.Sort();
            }

            Proyecto proyecto = LeerProyecto(libro);
            Dictionary<string, MaterialEstilo> materiales = LeerMateriales(libro);
            PluginState.Sondeos = sondeos;
            PluginState.Proyecto = proyecto;
            PluginState.Materiales = materiales;
            PluginState.Unidades = unidades;
            PluginState.CamposNumericos = numericos;
            PluginState.CamposTexto = textos;
        }
    }

    /// <summary>Los sondeos en el orden de la hoja; también los deja en <paramref name="porNombre"/>.</summary>
    private static List<Sondeo> LeerSondeos(
        XLWorkbook libro, Dictionary<string, string> unidades, Dictionary<string, Sondeo> porNombre)
    {
        IXLWorksheet ws = Hoja(libro, "boreholes")
            ?? throw new InvalidOperationException("El Excel no tiene la hoja 'boreholes'.");
        var cols = Columnas(ws, "name", "easting", "northing", "elevation");
        bool hayGrupo = cols.TryGetValue("group", out int cGrupo);
        cols.TryGetValue("status", out int cEstado);
        cols.TryGetValue("depth_total", out int cProf);
        if (cProf > 0) Unidad(unidades, "profundidad", ws.Cell(FilaUnidades, cProf));

        var sondeos = new List<Sondeo>();
        foreach (IXLRow fila in Filas(ws))
        {
            string nombre = Texto(fila, cols["name"]);
            // Sin nombre no hay sondeo; un nombre repetido vale la primera vez.
            if (nombre.Length == 0 || porNombre.ContainsKey(nombre)) continue;
            var sondeo = new Sondeo
            {
                Nombre = nombre,
                Easting = Numero(fila.Cell(cols["easting"])),
                Northing = Numero(fila.Cell(cols["northing"])),
                Elevacion = Numero(fila.Cell(cols["elevation"])),
                ProfundidadMax = cProf > 0 ? Numero(fila.Cell(cProf)) ?? 0 : 0,
                Grupo = GruposSondeo.Resolver(hayGrupo, Texto(fila, cGrupo), Texto(fila, cEstado)),
            };
            sondeos.Add(sondeo);
            porNombre[nombre] = sondeo;
        }
        return sondeos;
    }

    private static void LeerCapas(
        XLWorkbook libro, Dictionary<string, Sondeo> porNombre, Dictionary<string, string> unidades)
    {
        if (Hoja(libro, "layers") is not { } ws) return;
        var cols = Columnas(ws, "borehole", "depth_from", "depth_to", "lithology");
        Unidad(unidades, "profundidad", ws.Cell(FilaUnidades, cols["depth_from"]));

        foreach (IXLRow fila in Filas(ws))
            if (porNombre.TryGetValue(Texto(fila, cols["borehole"]), out Sondeo s))
                s.Capas.Add(new Capa
                {
                    ProfInicial = Numero(fila.Cell(cols["depth_from"])) ?? 0,
                    ProfFinal = Numero(fila.Cell(cols["depth_to"])) ?? 0,
                    Tipo = Texto(fila, cols["lithology"]),
                });
    }

    /// <summary>
    /// Muestras: además del tramo, cada columna libre es un campo. Es numérico si
    /// tiene algún valor y todos son números; si no, de texto.
    /// </summary>
    private static void LeerMuestras(
        XLWorkbook libro, Dictionary<string, Sondeo> porNombre, Dictionary<string, string> unidades,
        List<string> numericos, List<string> textos)
    {
        if (Hoja(libro, "samples") is not { } ws) return;
        var cols = Columnas(ws, "borehole", "depth_from", "depth_to");
        Unidad(unidades, "descargaprof", ws.Cell(FilaUnidades, cols["depth_from"]));

        var fijas = new[] { cols["borehole"], cols["depth_from"], cols["depth_to"] };
        var filas = Filas(ws).ToList();
        var campos = new List<(string Nombre, int Col, bool Numerico)>();
        foreach (var par in cols.Where(p => !fijas.Contains(p.Value)).OrderBy(p => p.Value))
        {
            var llenas = filas.Select(f => f.Cell(par.Value)).Where(c => !c.IsEmpty()).ToList();
            bool numerico = llenas.Count > 0 && llenas.All(c => c.DataType == XLDataType.Number);
            (numerico ? numericos : textos).Add(par.Key);
            Unidad(unidades, par.Key, ws.Cell(FilaUnidades, par.Value));
            campos.Add((par.Key, par.Value, numerico));
        }

        foreach (IXLRow fila in filas)
        {
            if (!porNombre.TryGetValue(Texto(fila, cols["borehole"]), out Sondeo s)) continue;
            var m = new Muestra
            {
                ProfInicial = Numero(fila.Cell(cols["depth_from"])) ?? 0,
                ProfFinal = Numero(fila.Cell(cols["depth_to"])) ?? 0,
            };
            foreach (var (nombre, col, numerico) in campos)
            {
                IXLCell celda = fila.Cell(col);
                if (celda.IsEmpty()) continue;
                if (numerico) m.Numeros[nombre] = celda.GetDouble();
                else m.Textos[nombre] = celda.GetFormattedString().Trim();
            }
            s.Muestras.Add(m);
        }
    }

    private static void LeerNiveles(
        XLWorkbook libro, Dictionary<string, Sondeo> porNombre, Dictionary<string, string> unidades)
    {
        if (Hoja(libro, "water_levels") is not { } ws) return;
        var cols = Columnas(ws, "borehole", "depth");
        Unidad(unidades, "nivelagua", ws.Cell(FilaUnidades, cols["depth"]));

        foreach (IXLRow fila in Filas(ws))
            if (porNombre.TryGetValue(Texto(fila, cols["borehole"]), out Sondeo s)
                && Numero(fila.Cell(cols["depth"])) is double prof)
                s.NivelesFreaticos.Add(prof);
    }

    /// <summary>Materiales: nombre, color "R,G,B", patrón de sombreado y su escala.</summary>
    private static Dictionary<string, MaterialEstilo> LeerMateriales(XLWorkbook libro)
    {
        var materiales = new Dictionary<string, MaterialEstilo>(StringComparer.OrdinalIgnoreCase);
        if (Hoja(libro, "materials") is not { } ws) return materiales;
        var cols = Columnas(ws, "name");
        cols.TryGetValue("color", out int cColor);
        cols.TryGetValue("pattern", out int cPatron);
        cols.TryGetValue("scale", out int cEscala);

        foreach (IXLRow fila in Filas(ws))
        {
            string nombre = Texto(fila, cols["name"]);
            if (nombre.Length == 0) continue;
            var mat = new MaterialEstilo { Nombre = nombre };
            string[] rgb = Texto(fila, cColor).Split(',');
            if (rgb.Length == 3 && byte.TryParse(rgb[0], out byte r)
                && byte.TryParse(rgb[1], out byte g) && byte.TryParse(rgb[2], out byte b))
            {
                mat.R = r; mat.G = g; mat.B = b;
            }
            string patron = Texto(fila, cPatron);
            if (patron.Length > 0) mat.Patron = patron;
            if (cEscala > 0 && Numero(fila.Cell(cEscala)) is double escala && escala > 0) mat.Escala = escala;
            materiales[nombre] = mat;
        }
        return materiales;
    }

    /// <summary>Hoja info: clave en A, valor en B (project_name, project_id).</summary>
    private static Proyecto LeerProyecto(XLWorkbook libro)
    {
        var proyecto = new Proyecto();
        if (Hoja(libro, "info") is not { } ws) return proyecto;
        foreach (IXLRow fila in ws.RowsUsed())
        {
            string clave = Texto(fila, 1);
            if (string.Equals(clave, "project_name", StringComparison.OrdinalIgnoreCase))
                proyecto.Nombre = Texto(fila, 2);
            else if (string.Equals(clave, "project_id", StringComparison.OrdinalIgnoreCase))
                proyecto.Id = Texto(fila, 2);
        }
        return proyecto;
    }

    private static IXLWorksheet? Hoja(XLWorkbook libro, string nombre) =>
        libro.Worksheets.FirstOrDefault(h => string.Equals(h.Name, nombre, StringComparison.OrdinalIgnoreCase));

    /// <summary>Columnas de la hoja; error claro si falta alguna de las necesarias.</summary>
    private static Dictionary<string, int> Columnas(IXLWorksheet ws, params string[] necesarias)
    {
        Dictionary<string, int> cols = MapColumnas(ws);
        var faltan = necesarias.Where(c => !cols.ContainsKey(c)).ToList();
        if (faltan.Count > 0)
            throw new InvalidOperationException(
                $"A la hoja '{ws.Name}' le faltan columnas necesarias: {string.Join(", ", faltan)}.");
        return cols;
    }

    private static IEnumerable<IXLRow> Filas(IXLWorksheet ws) =>
        ws.RowsUsed().Where(f => f.RowNumber() >= FilaDatos);

    /// <summary>Texto de la celda sin espacios; "" si la columna no existe (0).</summary>
    private static string Texto(IXLRow fila, int col) => col > 0 ? fila.Cell(col).GetString().Trim() : "";

    /// <summary>Número de la celda (también escrito como texto con punto decimal); null si está vacía.</summary>
    private static double? Numero(IXLCell celda) =>
        celda.DataType == XLDataType.Number ? celda.GetDouble()
        : double.TryParse(celda.GetString().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v
        : null;

    /// <summary>Unidad declarada en la fila 2; vale la primera hoja que la declara.</summary>
    private static void Unidad(Dictionary<string, string> unidades, string clave, IXLCell celda)
    {
        string unidad = celda.GetString().Trim();
        if (unidad.Length > 0 && !unidades.ContainsKey(clave)) unidades[clave] = unidad;
    }
}
