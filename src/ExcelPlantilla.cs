using ClosedXML.Excel;

namespace SelraRix.AutoCAD;

/// <summary>
/// Genera el Excel de proyecto a partir de la plantilla vacía que va embebida
/// en el plugin, y escribe sondeos recién dibujados en un Excel existente.
/// </summary>
public static class ExcelPlantilla
{
    private const string RecursoVacia = "SelraRix.PlantillaVacia.xlsx";

    /// <summary>Sondeo recién dibujado, con coordenadas ya en capa Excel.</summary>
    public readonly struct SondeoNuevo
    {
        public readonly string Nombre;
        public readonly double Este, Norte, Cota;

        public SondeoNuevo(string nombre, double este, double norte, double cota)
        {
            Nombre = nombre;
            Este = este;
            Norte = norte;
            Cota = cota;
        }
    }

    /// <summary>
    /// Crea un Excel de proyecto nuevo en <paramref name="ruta"/> con la
    /// plantilla sin datos (coordenadas a cero), dando nombre y un id fresco
    /// a la hoja info.
    /// </summary>
    public static void CrearProyecto(string ruta, string nombre)
    {
        if (string.IsNullOrWhiteSpace(ruta))
            throw new ArgumentException("Indique dónde guardar el archivo del proyecto.");

        // The embedded template is copied byte for byte to the target path, replacing any existing
        // file there, and then reopened from disk to be edited.
        using (Stream? fuente = typeof(ExcelPlantilla).Assembly
                   .GetManifestResourceStream(RecursoVacia)
               ?? throw new InvalidOperationException(
                   "No se encontró la plantilla vacía embebida."))
        using (FileStream destino = File.Create(ruta)) fuente.CopyTo(destino);

        using var libro = new XLWorkbook(ruta);
        var info = libro.Worksheet("info");
        EscribirCampo(info, "project_name", nombre);
        EscribirCampo(info, "project_id", NuevoId());
        libro.Save();
    }

    /// <summary>
    /// Añade filas en la hoja boreholes del Excel indicado. Solo rellena las
    /// columnas que se puedan derivar del dibujo; los campos no conocidos se
    /// dejan vacíos para completar a mano.
    /// </summary>
    public static void AgregarSondeos(string ruta, IReadOnlyList<SondeoNuevo> sondeos)
    {
        // An empty list returns before opening the file, so it is left untouched.
        if (sondeos.Count == 0) return;

        using var libro = new XLWorkbook(ruta);
        var ws = libro.Worksheets.FirstOrDefault(h =>
                     string.Equals(h.Name, "boreholes", StringComparison.OrdinalIgnoreCase))
                 ?? throw new InvalidOperationException(
                     "El Excel no tiene la hoja 'boreholes'.");

        Dictionary<string, int> cols = ExcelReader.MapColumnas(ws);
        // Columnas mínimas sin las que la fila queda inútil al volver a leer.
        var faltan = new[]{ "name", "easting", "northing", "elevation" }
            .Where(c => !cols.ContainsKey(c)).ToList();
        // Throws before any cell is written, so nothing is saved.
        if (faltan.Count > 0)
            throw new InvalidOperationException(
                "A la hoja 'boreholes' le faltan columnas necesarias para crear un sondeo: "
                + string.Join(", ", faltan) + ".");

        // Appends after the last used row but never above ExcelReader.FilaDatos, so header rows
        // are not overwritten. For example, last used row 3 with FilaDatos 5 starts at 5; last
        // used row 12 starts at 13.
        int fila = Math.Max((ws.LastRowUsed()?.RowNumber() ?? 0) + 1, ExcelReader.FilaDatos);
        foreach (SondeoNuevo s in sondeos)
        {
            ws.Cell(fila, cols["name"])     .SetValue(s.Nombre);
            ws.Cell(fila, cols["easting"])  .SetValue(s.Este);
            ws.Cell(fila, cols["northing"]) .SetValue(s.Norte);
            ws.Cell(fila, cols["elevation"]).SetValue(s.Cota);
            // depth_total is optional and gets 0 only when the column exists.
            if (cols.TryGetValue("depth_total", out int cProf)) ws.Cell(fila, cProf).SetValue(0d);
            fila++;
        }
        libro.Save();
    }

    /// <summary>
    /// "TL-" plus the first 8 hex characters of a new GUID, uppercased, giving 11 characters.
    /// </summary>
    private static string NuevoId() =>
        "TL-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();

    /// <summary>Escribe un campo par clave/valor en la hoja info, por su nombre.</summary>
    private static void EscribirCampo(IXLWorksheet ws, string campo, string valor)
    {
        // Matches column 1, trimmed and case-insensitive; only the first matching row is written.
        foreach (IXLRow fila in ws.RowsUsed())
            if (string.Equals(fila.Cell(1).GetString().Trim(), campo,
                              StringComparison.OrdinalIgnoreCase))
            {
                fila.Cell(2).SetValue(valor);
                return;
            }

        // No existía la fila: se añade al final.
        int nueva = (ws.LastRowUsed()?.RowNumber() ?? 1) + 1;
        ws.Cell(nueva, 1).SetValue(campo);
        ws.Cell(nueva, 2).SetValue(valor);
    }
}
