/*
 * Tests that ExcelReader.CargarEnEstado turns a workbook into PluginState, and that ExcelPlantilla
 * writes workbooks the reader reads back. Each test builds its own workbook with ClosedXML in a
 * temporary folder owned by the test instance. The tests cover several things: which sheets and
 * columns are read, how case, blanks and missing values are handled, how samples are split into
 * numeric and text fields, and which errors the reader raises. When loading fails, the tests also
 * check that the existing state objects are left in place.
 */
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using SelraRix.AutoCAD;
using SelraRix.AutoCAD.Drawing;

namespace SelraRix.Tests;

/// <summary>
/// Tests in the same xUnit collection do not run in parallel, which matters because PluginState is
/// static and shared by every test.
/// </summary>
[Collection("AutoCAD")]
public class ExcelReaderTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder under a fresh
    /// Guid, and Dispose removes that folder with all its files.
    /// </summary>
    private readonly string _carpeta = Path.Combine(Path.GetTempPath(), "selrarix-excel-" + Guid.NewGuid().ToString("N"));

    public ExcelReaderTests()
    {
        Directory.CreateDirectory(_carpeta);
        // Every test in this class starts with the license flag set to active, whatever an earlier
        // test left there.
        PluginState.LicenciaActiva = true;
    }

    public void Dispose() => Directory.Delete(_carpeta, true);

    /// <summary>Libro con una hoja por entrada: fila 1 encabezado, fila 2 unidades, datos desde la 3.</summary>
    private string Libro(params (string Hoja, object[][] Filas)[] hojas)
    {
        // Each call gets a new file name, so several workbooks can live in one test's folder.
        string ruta = Path.Combine(_carpeta, Guid.NewGuid().ToString("N") + ".xlsx");
        using var libro = new XLWorkbook();
        foreach (var (hoja, filas) in hojas)
        {
            var ws = libro.AddWorksheet(hoja);
            for (int f = 0; f < filas.Length; f++)
                for (int c = 0; c < filas[f].Length; c++)
                    ws.Cell(f + 1, c + 1).Value = filas[f][c] switch
                    {
                        null => Blank.Value,
                        string s => s,
                        object n => Convert.ToDouble(n),
                    };
        }
        // The workbook is saved before the using declaration disposes it at the end of the method.
        libro.SaveAs(ruta);
        return ruta;
    }

    /// <summary>
    /// F only packs its arguments into an array, so F() is an empty row, used below for a units row
    /// with nothing in it.
    /// </summary>
    private static object[] F(params object[] celdas) => celdas;

    [Fact]
    public void CargarEnEstado_LeeTodasLasHojas()
    {
        // The data tests several cases at once. The layer for "p-1" is in lower case, X-9 has no
        // borehole row, and P-2 has no coordinates and no group. The water levels are in reverse
        // order, and the Arena material has an empty color and pattern.
        string ruta = Libro(
            ("info", new[] { F("project_name", "Puente"), F("project_id", "TL-12345678") }),
            ("boreholes", new[]
            {
                F("Name", "easting", "northing", "elevation", "depth_total", "group"),
                F(null, "m", "m", "m", "ft", null),
                F("P-1", 500100.5, 4600200, 102.5, 0, "Fase 1"),
                F("P-2", null, null, null, 20, null),
            }),
            ("layers", new[]
            {
                F("borehole", "depth_from", "depth_to", "lithology"), F(null, "ft", "ft", null),
                F("p-1", 0, 3, "Arcilla"), F("P-1", 3, 7.5, null), F("X-9", 0, 1, "Arena"),
            }),
            ("samples", new[]
            {
                F("borehole", "depth_from", "depth_to", "N SPT", "Humedad", "SUCS"), F(null, "m", "m", "golpes", "%", null),
                F("P-1", 1, 1.5, 12, 21.5, "CL"), F("P-1", 4, 4.5, 30, null, "SM"),
            }),
            ("water_levels", new[] { F("borehole", "depth"), F(null, "m"), F("P-1", 5.2), F("P-1", 2.1) }),
            ("materials", new[]
            {
                F("name", "color", "pattern", "scale"), F(null, "R,G,B", null, null),
                F("Arcilla", "196, 150, 100", "CLAY", 0.01), F("Arena", "", "", null),
            }));

        ExcelReader.CargarEnEstado(ruta);

        Assert.Equal("Puente", PluginState.Proyecto.Nombre);
        Assert.Equal("TL-12345678", PluginState.Proyecto.Id);
        Assert.Equal(new[] { "P-1", "P-2" }, PluginState.Sondeos.Select(s => s.Nombre));
        var p1 = PluginState.Sondeos[0];
        var p2 = PluginState.Sondeos[1];
        // P-1 keeps its coordinates exactly as written in the sheet, with 4600200 read as a
        // double.
        Assert.Equal((500100.5, 4600200d, 102.5), (p1.Easting.Value, p1.Northing.Value, p1.Elevacion.Value));
        Assert.Null(p2.Easting);
        Assert.Null(p2.Elevacion);
        Assert.Equal(7.5, p1.ProfundidadMax);   // depth_total 0: la capa más profunda
        // When depth_total is non-zero it is kept, even for P-2, which has no layers.
        Assert.Equal(20d, p2.ProfundidadMax);
        // A blank group cell gives GruposSondeo.SinGrupo rather than an empty string.
        Assert.Equal(("Fase 1", GruposSondeo.SinGrupo), (p1.Grupo, p2.Grupo));
        // Layers attach to boreholes without regard to case, so "p-1" joins P-1. The layer with a
        // null lithology has type "", and the X-9 row is not added to either borehole.
        Assert.Equal(new[] { "Arcilla", "" }, p1.Capas.Select(c => c.Tipo));
        // The water levels come back in ascending order (2.1, 5.2), not in sheet order (5.2, 2.1).
        Assert.Equal(new[] { 2.1, 5.2 }, p1.NivelesFreaticos);
        Assert.Empty(p2.Capas);

        // The sample columns after depth_from and depth_to are split into numeric and text fields,
        // each in column order.
        Assert.Equal(new[] { "N SPT", "Humedad" }, PluginState.CamposNumericos);
        Assert.Equal(new[] { "SUCS" }, PluginState.CamposTexto);
        var m = p1.Muestras[1];
        Assert.Equal((4d, 4.5), (m.ProfInicial, m.ProfFinal));
        // Field lookups ignore case, and an empty cell in a numeric field gives null, not zero.
        Assert.Equal(30d, m.GetNumero("n spt"));
        Assert.Null(m.GetNumero("Humedad"));
        Assert.Equal("SM", m.GetTexto("sucs"));
        Assert.Equal("golpes", PluginState.Unidades["N SPT"]);
        // Units are stored by column name for sample fields, and under the keys "profundidad" and
        // "nivelagua" for depths and water levels. The depth unit comes out as ft even though the
        // samples sheet says m.
        Assert.Equal("ft", PluginState.Unidades["profundidad"]);
        Assert.Equal("m", PluginState.Unidades["nivelagua"]);

        // Material names are looked up without regard to case. The color "196, 150, 100" is parsed
        // even with spaces after the commas, and an empty pattern becomes "SOLID".
        var arcilla = PluginState.Materiales["ARCILLA"];
        Assert.Equal(((byte)196, (byte)150, (byte)100, "CLAY", 0.01), (arcilla.R, arcilla.G, arcilla.B, arcilla.Patron, arcilla.Escala));
        Assert.Equal("SOLID", PluginState.Materiales["Arena"].Patron);
    }

    [Fact]
    public void PlantillaDeEjemplo_CargaSondeosPorEstadoConDatos()
    {
        // The bounds are loose so the test does not depend on the exact content of the sample
        // template. It only requires that every layer type has a material entry.
        ExcelReader.CargarEnEstado(Soporte.Plantilla());

        Assert.InRange(PluginState.Sondeos.Count, 4, 6);
        Assert.Contains(PluginState.Sondeos, s => s.Grupo == "Completados");
        Assert.Contains(PluginState.Sondeos, s => s.Muestras.Count > 0 && s.NivelesFreaticos.Count > 0);
        Assert.All(PluginState.Sondeos.SelectMany(s => s.Capas), c => Assert.True(PluginState.Materiales.ContainsKey(c.Tipo)));
        Assert.True(PluginState.CamposNumericos.Count >= 2 && PluginState.CamposTexto.Count >= 1);
    }

    [Fact]
    public void HojasOpcionalesAusentes_QuedanVacias()
    {
        // The workbook has only the boreholes sheet, with an empty units row and no depth_total
        // column. The depth is then 0, and the project name stays null.
        string ruta = Libro(("boreholes", new[] { F("name", "easting", "northing", "elevation"), F(), F("A", 1, 2, 3) }));

        ExcelReader.CargarEnEstado(ruta);

        var a = Assert.Single(PluginState.Sondeos);
        Assert.Empty(a.Capas);
        Assert.Empty(a.NivelesFreaticos);
        Assert.Equal(0d, a.ProfundidadMax);
        Assert.Null(PluginState.Proyecto.Nombre);
        Assert.Empty(PluginState.Materiales);
        Assert.Empty(PluginState.CamposNumericos);
    }

    [Theory]
    [InlineData("datos", "name,easting,northing,elevation", "no tiene la hoja 'boreholes'")]
    [InlineData("boreholes", "name,easting,elevation", "le faltan columnas necesarias")]
    public void SinHojaOColumnaNecesaria_ErrorClaroYEstadoIntacto(string hoja, string columnas, string mensaje)
    {
        // Each case has a single header row: either the sheet is not named "boreholes", or the
        // northing column is missing.
        string ruta = Libro((hoja, new[] { columnas.Split(',').Cast<object>().ToArray() }));
        var previos = PluginState.Sondeos;

        var leer = Assert.Throws<InvalidOperationException>(() => ExcelReader.CargarEnEstado(ruta));
        // ExcelPlantilla.AgregarSondeos must reject the same workbook with the same message as the
        // reader.
        var agregar = Assert.Throws<InvalidOperationException>(() =>
            ExcelPlantilla.AgregarSondeos(ruta, new[] { new ExcelPlantilla.SondeoNuevo("S", 0, 0, 0) }));

        Assert.Contains(mensaje, leer.Message);
        Assert.Contains(mensaje, agregar.Message);
        if (hoja == "boreholes") Assert.Contains("northing", leer.Message);
        // Assert.Same checks that the borehole list object was never replaced, not just that it
        // holds equal items.
        Assert.Same(previos, PluginState.Sondeos);
    }

    [Fact]
    public void MaterialesSinColumnaNecesaria_NoCambiaNadaDelEstado()
    {
        // The boreholes and info sheets are valid, but the materials sheet has no name column. The
        // whole load must fail before any of them reach PluginState.
        string ruta = Libro(("boreholes", new[] { F("name", "easting", "northing", "elevation"), F(), F("A", 1, 2, 3) }),
            ("info", new[] { F("project_name", "Nuevo") }), ("materials", new[] { F("color") }));
        var previos = (PluginState.Sondeos, PluginState.Proyecto, PluginState.Materiales);

        Assert.Throws<InvalidOperationException>(() => ExcelReader.CargarEnEstado(ruta));

        // The tuple compares each item with its own Equals, so none of the three state values may
        // change after the failed load.
        Assert.Equal(previos, (PluginState.Sondeos, PluginState.Proyecto, PluginState.Materiales));
    }

    [Fact]
    public void ArchivoQueNoEsExcel_ErrorClaro()
    {
        // The .xlsx extension alone is not enough: the plain-text content must still give the
        // reader's own message.
        string ruta = Path.Combine(_carpeta, "notas.xlsx");
        File.WriteAllText(ruta, "no es un libro");

        var ex = Assert.Throws<InvalidOperationException>(() => ExcelReader.CargarEnEstado(ruta));
        Assert.Contains("no es un libro de Excel", ex.Message);
    }

    [Fact]
    public void CrearProyectoYAgregarSondeos_SeLeenDeVuelta()
    {
        string ruta = Path.Combine(_carpeta, "Obra Norte.xlsx");
        ExcelPlantilla.CrearProyecto(ruta, "Obra Norte");

        ExcelReader.CargarEnEstado(ruta);
        Assert.Equal("Obra Norte", PluginState.Proyecto.Nombre);
        // The generated project Id is TL- followed by exactly eight uppercase hexadecimal digits.
        Assert.Matches(new Regex("^TL-[0-9A-F]{8}$"), PluginState.Proyecto.Id);
        Assert.Empty(PluginState.Sondeos);

        // Two separate appends to the same file come back in the order they were added, and the
        // project name written by CrearProyecto survives both.
        ExcelPlantilla.AgregarSondeos(ruta, new[] { new ExcelPlantilla.SondeoNuevo("SN-1", 500010.5, 4600020.25, 98.4) });
        ExcelPlantilla.AgregarSondeos(ruta, new[] { new ExcelPlantilla.SondeoNuevo("SN-2", 500050, 4600060, 97) });
        ExcelReader.CargarEnEstado(ruta);

        Assert.Equal(new[] { "SN-1", "SN-2" }, PluginState.Sondeos.Select(s => s.Nombre));
        var s1 = PluginState.Sondeos[0];
        Assert.Equal((500010.5, 4600020.25, 98.4), (s1.Easting.Value, s1.Northing.Value, s1.Elevacion.Value));
        Assert.Equal("Obra Norte", PluginState.Proyecto.Nombre);
    }
}
