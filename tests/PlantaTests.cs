/*
 * Checks the plan-view features: one point block per borehole placed at its easting and northing,
 * per-group point styles, adding boreholes from the command line, and the coordinates table and
 * legend blocks. Every test starts the host, connects the template project and runs
 * Soporte.Ubicar, which can edit the location dialog through a callback. Block contents are
 * reduced to short strings or to text rows, so assertions compare plain lists. TLACTUALIZARBD is
 * run to check that a redraw keeps the stored styles and picks up changed data.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelraRix.AutoCAD;
using SelraRix.AutoCAD.Drawing;
using SelraRix.AutoCAD.Models;
using SelraRix.AutoCAD.UI;

namespace SelraRix.Tests;

[Collection("AutoCAD")]
public class PlantaTests
{
    /// <summary>Piezas de la definición de un bloque, descritas; null si no existe.</summary>
    private static List<string> Piezas(Document doc, string bloque) =>
        Soporte.Entidades(doc, bloque)?.ConvertAll(e => e switch
        {
            DBText t => "texto " + t.TextString,
            Circle c => $"círculo {c.Radius:0.##}",
            Hatch h => $"hatch {h.PatternName} {h.Color.Red},{h.Color.Green},{h.Color.Blue}",
            _ => e.GetType().Name,
        });

    /// <summary>Textos de un bloque, fila a fila de arriba abajo.</summary>
    private static List<string[]> Filas(Document doc, string bloque) =>
        Soporte.Entidades(doc, bloque).OfType<DBText>().GroupBy(t => Math.Round(t.Position.Y, 6)).OrderByDescending(g => g.Key)
            .Select(g => g.OrderBy(t => t.Position.X).Select(t => t.TextString).ToArray()).ToList();

    /// <summary>
    /// Insertion points of every reference to one block, used to count and locate inserts.
    /// </summary>
    private static List<Point3d> Referencias(Document doc, string bloque) =>
        Soporte.Referencias(doc).Where(b => b.Name == bloque).Select(b => b.Position).ToList();

    [Fact]
    public void EditLocation_PuntoPorSondeoConCoordenadas_RedibujaAlCambiar_YAvisaSinCoordenadas()
    {
        var doc = Soporte.Arrancar();
        Soporte.ConectarPlantilla();
        Soporte.Ubicar();

        // S-01's point is inserted at its own easting and northing.
        Assert.Equal(new[] { new Point3d(500120, 4600080, 0) }, Referencias(doc, NombreBloque.Punto("S-01")));
        Assert.Single(Referencias(doc, NombreBloque.Punto("S-05")));
        // S-06 has no coordinates, so it gets no point definition and is named in the output.
        Assert.Null(Piezas(doc, NombreBloque.Punto("S-06")));
        Assert.Contains("Sin coordenadas, no se ubican: S-06.", Anfitrion.Salida);
        // Only circles and texts are compared; the default point is a 0.75 radius circle plus the
        // name.
        Assert.Equal(new[] { "círculo 0.75", "texto S-01" }, Piezas(doc, NombreBloque.Punto("S-01")).Where(p => p.StartsWith("c") || p.StartsWith("t")));

        // The second pass sets the first numeric box to 2 and ticks the only checkbox, which adds
        // easting and elevation lines to the label.
        Soporte.Ubicar(d =>
        {
            d.Controls.OfType<FlatNumericUpDown>().First().Value = 2;
            d.Controls.OfType<CheckBox>().Single().Checked = true;
        });
        var piezas = Piezas(doc, NombreBloque.Punto("S-01"));
        Assert.Contains("círculo 1.5", piezas);
        Assert.Contains("texto E 500120", piezas);
        Assert.Contains("texto Elev 104.2 m", piezas);
        // The redraw changes the block content but adds no second insert.
        Assert.Single(Referencias(doc, NombreBloque.Punto("S-01")));
        // The new radius and label flag reach both the shared state and the drawing.
        Assert.Equal((2d, true), (PluginState.Ubicacion.RadioPunto, DocumentStore.LeerUbicacionConfig(doc.Database).MostrarCoordenadasEnEtiqueta));
    }

    [Fact]
    public void EstiloDeGrupo_CambiaColorYSimboloDeSusPuntos_YLosConservaAlActualizar()
    {
        var doc = Soporte.Arrancar();
        Soporte.ConectarPlantilla();
        Soporte.Ubicar();

        Soporte.Dialogo<GrupoEstiloDialog>(d => d.AcceptButton.PerformClick());
        // A style for the "Completados" group with a custom colour and a square symbol; the dialog
        // is accepted by the callback registered just above.
        using (var dlg = new GrupoEstiloDialog(new EstiloGrupo { Grupo = "Completados", ColorPorDefecto = false, R = 200, G = 10, B = 5, Simbolo = SimboloPunto.Cuadrado }))
            dlg.ShowDialog();

        void Comprobar()
        {
            // S-01 is in Completados, so its symbol becomes a solid hatch in RGB 200,10,5 with no
            // circle, while S-04 keeps the default circle.
            var completado = Piezas(doc, NombreBloque.Punto("S-01"));
            Assert.Contains("hatch SOLID 200,10,5", completado);
            Assert.DoesNotContain(completado, p => p.StartsWith("círculo"));
            Assert.Contains("círculo 0.75", Piezas(doc, NombreBloque.Punto("S-04")));
        }
        Comprobar();
        // The style is stored in the drawing, so a data refresh redraws the points with it.
        Anfitrion.Ejecutar("TLACTUALIZARBD");
        Comprobar();
    }

    [Fact]
    public void SondeoNuevo_DosEnUnaTanda_VanAlLibroAlPlanoYALaTabla_YRechazaNombreRepetido()
    {
        var doc = Soporte.Arrancar();
        Anfitrion.Ejecutar("SELRARIX");
        string ruta = Soporte.ConectarPlantilla();
        Soporte.Ubicar();
        Anfitrion.Responder("0,0");
        // The coordinates table is drawn first, so the new boreholes must also be added to it.
        Anfitrion.Ejecutar("TLTABLACOORD");

        // The first borehole is entered with two empty answers and a point and becomes S-07;
        // "s-01" is then rejected, X-1 is entered with elevation 98.5, and ^C ends the batch.
        Anfitrion.Responder("", "", "500400,4600300", "s-01", "X-1", "98.5", "500000,4600000", "^C");
        Anfitrion.Ejecutar("TLSONDEONUEVO");

        // The duplicate check ignores case: "s-01" clashes with the existing S-01.
        Assert.Contains("Ya hay un sondeo llamado 's-01'", Anfitrion.Salida);
        // Reloading from the workbook proves both new boreholes were written there, appended after
        // the template's six.
        ExcelReader.CargarEnEstado(ruta);
        Assert.Equal(new[] { "S-07", "X-1" }, PluginState.Sondeos.Select(s => s.Nombre).Skip(6));
        Assert.Equal(new[] { new Point3d(500400, 4600300, 0) }, Referencias(doc, NombreBloque.Punto("S-07")));
        Assert.Single(Referencias(doc, NombreBloque.Punto("X-1")));
        var nombres = Filas(doc, NombreBloque.TablaCoordenadas()).Select(f => f[0]).ToList();
        Assert.Contains("S-07", nombres);
        Assert.Contains("X-1", nombres);
    }

    [Fact]
    public void TablaYConvenciones_ConLosValoresDelLibro_OrdenPorProgresiva_ColorPorDefecto_YActualizar()
    {
        var doc = Soporte.Arrancar();
        Soporte.ConectarPlantilla();
        Soporte.Ubicar();
        // En otro orden en el libro: la tabla sigue la progresiva (recta del primero al último: S-01 → S-03).
        var s = PluginState.Sondeos;
        // Workbook order is shuffled, but the table must follow the chainage along the line from
        // the first borehole to the last.
        PluginState.Sondeos = new List<Sondeo> { s[0], s[3], s[1], s[4], s[2], s[5] };
        // Turba is a material the template does not define, so the legend needs a default colour
        // for it.
        s[0].Capas.Add(new Capa { ProfInicial = 12, ProfFinal = 13, Tipo = "Turba" });

        Anfitrion.Responder("10,20");
        Anfitrion.Ejecutar("TLTABLACOORD");
        Anfitrion.Responder("50,20");
        Anfitrion.Ejecutar("TLCONVENCIONES");

        var filas = Filas(doc, NombreBloque.TablaCoordenadas());
        Assert.Equal(new[] { "Sondeo", "N", "E", "Cota", "Progresiva" }, filas[0]);
        // S-01 starts the line, so its chainage is 0.
        Assert.Equal(new[] { "S-01", "4600080", "500120", "104.2", "0" }, filas[1]);
        // Five data rows: S-06, which has no coordinates, is left out.
        Assert.Equal(new[] { "S-01", "S-02", "S-03", "S-04", "S-05" }, filas.Skip(1).Select(f => f[0]));
        Assert.Equal(new[] { new Point3d(10, 20, 0) }, Referencias(doc, NombreBloque.TablaCoordenadas()));

        var (r, g, b) = HatchPatterns.DefaultColorFor("Turba");
        var leyenda = Piezas(doc, NombreBloque.Leyenda());
        // Template materials keep their own patterns and colours, and Turba is appended as a solid
        // hatch in its default colour.
        Assert.Equal(new[] { "hatch EARTH 150,120,90", "hatch CLAY 196,150,100", "hatch DOTS 200,185,140",
                "hatch AR-SAND 235,210,140", "hatch GRAVEL 180,180,170", "hatch ANSI31 130,130,140", $"hatch SOLID {r},{g},{b}" },
            leyenda.Where(p => p.StartsWith("hatch")));
        Assert.Equal(new[] { "Relleno", "Arcilla", "Limo", "Arena", "Grava", "Roca", "Turba" },
            Filas(doc, NombreBloque.Leyenda()).Select(f => f.Single()));

        // Only the in-memory data changes here; the refresh must redraw the table elevation and
        // the Arena hatch colour from it.
        s[0].Elevacion = 99;
        PluginState.Materiales["Arena"].R = 1;
        Anfitrion.Ejecutar("TLACTUALIZARBD");
        Assert.Equal("99", Filas(doc, NombreBloque.TablaCoordenadas())[1][3]);
        Assert.Contains("hatch AR-SAND 1,210,140", Piezas(doc, NombreBloque.Leyenda()));
    }
}
