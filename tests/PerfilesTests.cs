/*
 * Exercises borehole profile drawing end to end inside a running AutoCAD host. It covers the
 * TLDIBUJAR and TLDIBUJARGRUPO commands, direct DrawingService calls, the style dialog and the
 * TLACTUALIZARBD refresh. Each test starts the host and connects the template project through
 * Soporte, and Conectado then puts the test's own options and the default layout into the shared
 * static PluginState. Results are read back from the drawing as block references, texts and
 * entities of the profile block, or through DocumentStore for persisted settings. Prompt answers
 * must be queued with Anfitrion.Responder before the command that consumes them runs.
 */
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ClosedXML.Excel;
using SelraRix.AutoCAD;
using SelraRix.AutoCAD.Drawing;
using SelraRix.AutoCAD.UI;

namespace SelraRix.Tests;

/// <summary>
/// The shared "AutoCAD" xUnit collection keeps these tests from running in parallel with the other
/// host-driven classes, since they all mutate the same host and static PluginState.
/// </summary>
[Collection("AutoCAD")]
public class PerfilesTests
{
    /// <summary>
    /// Block name of the S-01 profile, whose definition the tests open to inspect texts and
    /// entities.
    /// </summary>
    private static readonly string PerfilS01 = NombreBloque.Perfil("S-01");

    private static Document Conectado(PerfilOpciones opciones)
    {
        var doc = Soporte.Arrancar();
        Soporte.ConectarPlantilla();
        // Assigned after connecting, so the options and layout used by the next draw are the
        // test's own and not whatever an earlier test left in the static state.
        PluginState.Opciones = opciones;
        PluginState.Layout = PerfilLayout.Default;
        return doc;
    }

    [Fact]
    public void TlDibujar_PerfilEnElPuntoYDespuesOtraReferencia()
    {
        Soporte.Arrancar();
        Anfitrion.Ejecutar("TLDIBUJAR");
        // Before any project is connected, the command reports the missing project.
        Assert.Contains("No hay ningún proyecto conectado", Anfitrion.Salida);

        var doc = Conectado(new PerfilOpciones());
        Anfitrion.Ejecutar("TLDIBUJAR");
        // Once connected, the next missing precondition reported is a selected borehole.
        Assert.Contains("No hay ningún sondeo seleccionado", Anfitrion.Salida);

        // The options object is replaced whole: one chart field and one labels field, with every
        // other option at its default.
        PluginState.Opciones = new PerfilOpciones { CampoGrafica1 = "N SPT", CampoLabels = "SUCS" };
        PluginState.SondeoSeleccionado = PluginState.Sondeos.First(s => s.Nombre == "S-01");
        Anfitrion.Responder("10,20");
        Anfitrion.Ejecutar("TLDIBUJAR");
        // The second run with a new point adds a second reference to the same profile block, and
        // the output announces it as a new reference.
        Anfitrion.Responder("40,20");
        Anfitrion.Ejecutar("TLDIBUJAR");

        Assert.Contains("Nueva referencia", Anfitrion.Salida);
        // Both references use the one PerfilS01 definition and sit exactly at the answered points
        // with Z = 0.
        Assert.Equal(new[] { (PerfilS01, new Point3d(10, 20, 0)), (PerfilS01, new Point3d(40, 20, 0)) },
            Soporte.Referencias(doc).Select(r => (r.Name, r.Position)));
        var textos = Soporte.Textos(doc, PerfilS01);
        // 4 capas + la franja del agua + 4 barras, todas con relleno; eje, nivel, valores y labels.
        Assert.Equal(9, Soporte.Entidades(doc, PerfilS01).OfType<Hatch>().Count());
        // As the theory below ties them, "12.0" comes with the axis and "3.20" with the water
        // level; "42" and "GP" come from the chart and labels fields set above.
        Assert.Contains("12.0", textos);
        Assert.Contains("3.20", textos);
        Assert.Contains("42", textos);
        Assert.Contains("GP", textos);
    }

    /// <summary>
    /// Each row switches components independently; every optional text must appear exactly when its
    /// flag is true or its field is non-null.
    /// </summary>
    [Theory]
    [InlineData(false, false, null, null, null)]
    [InlineData(true, true, "N SPT", "Humedad", "SUCS")]
    [InlineData(false, true, null, "Humedad", null)]
    public void DibujarPerfil_DibujaLosComponentesQueLasOpcionesPiden(bool eje, bool nf, string g1, string g2, string labels)
    {
        var opciones = new PerfilOpciones
        {
            DibujarEje = eje, DibujarNivelFreatico = nf, CampoGrafica1 = g1, CampoGrafica2 = g2, CampoLabels = labels,
        };
        var doc = Conectado(opciones);
        DrawingService.DibujarPerfil(doc, PluginState.Sondeos[0], Point3d.Origin, opciones, ModoBloque.Nuevo);

        var textos = Soporte.Textos(doc, PerfilS01);
        Assert.Contains("S-01", textos);                     // la columna, siempre
        Assert.Equal(eje, textos.Contains("12.0"));
        Assert.Equal(nf, textos.Contains("3.20"));
        Assert.Equal(g1 != null, textos.Contains("N SPT"));
        Assert.Equal(g2 != null, textos.Contains("Humedad"));
        Assert.Equal(labels != null, textos.Contains("SUCS"));
    }

    [Fact]
    public void TlDibujarGrupo_FilaDePerfilesSinLosExcluidos()
    {
        var doc = Conectado(new PerfilOpciones());
        // Exclusions are stored in the drawing, not in the dialog's result, so S-02 is still among
        // the six chosen but gets no reference.
        DocumentStore.GuardarExcluidos(doc, new[] { "S-02" });
        // Registered before ShowDialog, which blocks until the modal dialog closes; the callback
        // just presses Dibujar with the dialog's default scope.
        Soporte.Dialogo<DrawProfileScopeDialog>(d => Soporte.Clic(d, "Dibujar"));
        using (var dlg = new DrawProfileScopeDialog(PluginState.Sondeos))
        {
            dlg.ShowDialog();
            PluginState.SondeosADibujar = dlg.SondeosElegidos;
        }
        Anfitrion.Responder("0,0");
        Anfitrion.Ejecutar("TLDIBUJARGRUPO");

        var refs = Soporte.Referencias(doc);
        Assert.Equal(6, PluginState.SondeosADibujar.Count);                          // "Todos", en el orden del diálogo
        Assert.Equal(PluginState.SondeosADibujar.Where(s => s.Nombre != "S-02").Select(s => NombreBloque.Perfil(s.Nombre)),
            refs.Select(r => r.Name));
        var pos = new LayoutPosiciones(PerfilLayout.Default, PluginState.Opciones);
        // Step between profiles is the full layout width plus a 1-unit gap; for example, a width
        // of 20 would give X = 0, 21, 42, 63, 84 for the five drawn profiles.
        double paso = pos.XTotalDer - pos.XTotalIzq + 1.0;
        // Rounding to 9 decimals absorbs floating error from multiplying the step.
        Assert.Equal(Enumerable.Range(0, 5).Select(i => Math.Round(i * paso, 9)), refs.Select(r => Math.Round(r.Position.X, 9)));
    }

    [Fact]
    public void EditProfile_CambiaLosPerfilesDibujadosYQuedaEnElDibujo()
    {
        var doc = Conectado(new PerfilOpciones());
        DrawingService.DibujarPerfil(doc, PluginState.Sondeos[0], Point3d.Origin, PluginState.Opciones, ModoBloque.Nuevo);

        Soporte.Dialogo<StyleProfileDialog>(d =>
        {
            // The controls are private fields, so they are reached by reflection by their exact
            // field names; a rename in the dialog breaks this lookup at run time.
            T Campo<T>(string nombre) => (T)typeof(StyleProfileDialog).GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(d);
            Campo<CheckBox>("_chkEje").Checked = false;
            Campo<ComboBox>("_cmbGrafica1").SelectedItem = "N SPT";
            Campo<FlatNumericUpDown>("_numColumna").Value = 2m;
            Soporte.Clic(d, "Guardar");
        });
        // Saving in the dialog must redraw the S-01 profile already in the drawing, not only store
        // the new options.
        using (var dlg = new StyleProfileDialog()) dlg.ShowDialog();

        var textos = Soporte.Textos(doc, PerfilS01);
        Assert.DoesNotContain("12.0", textos);
        Assert.Contains("N SPT", textos);
        // The first polyline in the block is taken as a stratigraphic layer; its width must match
        // the new column width of 2.
        var capa = Soporte.Entidades(doc, PerfilS01).OfType<Polyline>().First().GeometricExtents;
        Assert.Equal(2.0, capa.MaxPoint.X - capa.MinPoint.X, 6);

        // The changes must also be persisted in the drawing, both options and layout.
        var opciones = DocumentStore.LeerOpciones(doc.Database);
        Assert.False(opciones.DibujarEje);
        Assert.Equal("N SPT", opciones.CampoGrafica1);
        Assert.Equal(2.0, DocumentStore.LeerConfig(doc.Database).AnchoColumnaEstratigrafica);
    }

    [Fact]
    public void TlActualizarBd_RehaceLosPerfilesYMarcaLosQueYaNoEstan()
    {
        var doc = Conectado(new PerfilOpciones());
        string ruta = PluginState.RutaExcelActual;
        // Draws S-01 and S-05 side by side so that one profile is updated and the other loses its
        // data.
        DrawingService.DibujarEnFila(doc, PluginState.Sondeos.Where(s => s.Nombre is "S-01" or "S-05").ToList(),
            Point3d.Origin, PluginState.Opciones);

        using (var libro = new XLWorkbook(ruta))
        {
            libro.Worksheet("layers").Cell(3, 3).Value = 2.0;            // S-01: Relleno hasta 2 m
            libro.Worksheet("layers").Cell(4, 2).Value = 2.0;
            libro.Worksheet("boreholes").Row(7).Delete();                // S-05
            // The workbook is edited and saved on disk, and the next line reloads it into
            // PluginState, so the refresh works from the edited data.
            libro.Save();
        }
        ExcelReader.CargarEnEstado(ruta);
        Anfitrion.Ejecutar("TLACTUALIZARBD");
        Anfitrion.Ejecutar("TLACTUALIZARBD");                           // el ya marcado no se vuelve a marcar

        var relleno = Soporte.Entidades(doc, PerfilS01).OfType<Polyline>().First().GeometricExtents;
        // With the fill ending at 2 m depth and the profile drawn downward from Y = 0, the lowest
        // point of the first polyline is Y = -2.
        Assert.Equal(-2.0, relleno.MinPoint.Y, 6);
        // S-05 is gone from the workbook, so its reference is kept but renamed into generation 01
        // of the unsupported form and gets a "SIN SOPORTE" text; the second refresh leaves it at
        // NA01 rather than NA02.
        string marcado = "SelraRix_NA01_profile_S-05";
        Assert.Equal(new[] { PerfilS01, marcado }, Soporte.Referencias(doc).Select(r => r.Name));
        Assert.Contains("SIN SOPORTE", Soporte.Textos(doc, marcado));
    }
}
