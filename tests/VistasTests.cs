/*
 * Integration tests for section views, run against the simulated AutoCAD host. Each test starts
 * from Preparar: the sample template is connected, its boreholes are placed in plan, contour
 * entities and reference points are added, and section line S-1 is created. A test registers its
 * Soporte.Dialogo handlers and queues prompt answers with Anfitrion.Responder before calling
 * Anfitrion.Ejecutar, because the command blocks on each modal dialog until a handler acts on it.
 * Results are read back from the block definition's texts, the stored VistaSeccionConfig and the
 * model-space block references.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelraRix.AutoCAD;
using SelraRix.AutoCAD.Drawing;
using SelraRix.AutoCAD.UI;

namespace SelraRix.Tests;

/// <summary>
/// Every test resets and mutates the static PluginState and the shared host, so the collection runs
/// them one at a time.
/// </summary>
[Collection("AutoCAD")]
public class VistasTests
{
    /// <summary>
    /// Plantilla conectada con sus sondeos ubicados en planta; curvas de nivel que cruzan la sección (dos polilíneas y
    /// una línea en "Curvas", una polilínea en "Otra"); PR-1 a 6 m de la línea y PR-2 a 72 m; la línea S-1, que pasa
    /// a menos de 4 m de los cinco sondeos con coordenadas (S-03 es el único a más de 2.5 m).
    /// </summary>
    private static (Document Doc, ObjectId Linea) Preparar()
    {
        // Arrancar clears the plug-in state and sets an active license. It has to run before
        // ConectarPlantilla, which loads the template into that state.
        var doc = Soporte.Arrancar();
        Soporte.ConectarPlantilla();
        // Accepts the location dialog unchanged, so the template boreholes get plan positions for
        // the section buffer to test against.
        Soporte.Ubicar();
        var db = doc.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // The layers must exist before any entity is assigned to them.
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            foreach (string nombre in new[] { "Curvas", "Otra" })
            {
                var capa = new LayerTableRecord { Name = nombre };
                lt.Add(capa);
                tr.AddNewlyCreatedDBObject(capa, true);
            }
            // Builds a 400 m north-south contour whose elevation is its level. For example,
            // Curva(500150, 105, "Curvas") runs from (500150, 4600000) to (500150, 4600400) at
            // elevation 105.
            Polyline Curva(double x, double cota, string capa)
            {
                var pl = new Polyline { Layer = capa, Elevation = cota };
                pl.AddVertexAt(0, new Point2d(x, 4600000), 0, 0, 0);
                pl.AddVertexAt(1, new Point2d(x, 4600400), 0, 0, 0);
                return pl;
            }
            // Three "Curvas" entities (levels 105 and 102, plus a Line at 103.5) cross S-1. The
            // "Otra" contour at level 50 lets the surface test show that only the picked layer is
            // used.
            foreach (Entity e in new Entity[]
            {
                Curva(500150, 105, "Curvas"), Curva(500350, 102, "Curvas"), Curva(500200, 50, "Otra"),
                new Line(new Point3d(500250, 4600000, 103.5), new Point3d(500250, 4600400, 103.5)) { Layer = "Curvas" },
            })
                Soporte.Agregar(tr, db, e);
            // PR-1 (level 106) is the only reference point close enough to fall inside the default
            // buffer.
            PuntoReferenciaStore.Crear(tr, db, new Point3d(500230, 4600160, 0), 106, "PR-1");
            PuntoReferenciaStore.Crear(tr, db, new Point3d(500230, 4600260, 0), 99, "PR-2");
            tr.Commit();
        }
        // The line runs 290 m east and 230 m north, so it is about 370.14 m long. That length
        // gives the 75 station labels, 0 to 370 every 5 m.
        return (doc, DrawingService.CrearDefinicionSeccion(doc, new Point3d(500100, 4600065, 0),
            new Point3d(500390, 4600295, 0), new SeccionConfig { Nombre = "S-1" }));
    }

    /// <summary>Nombres de sondeo y rótulos de puntos de referencia dibujados en la vista.</summary>
    private static string Dentro(Document doc, string bloque) =>
        string.Join(" ", Soporte.Textos(doc, bloque).Where(t => t.StartsWith("S-0") || t.StartsWith("PR")));

    /// <summary>
    /// Reads the configuration stored on the view's block definition.
    /// </summary>
    private static VistaSeccionConfig Config(Document doc, string bloque)
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        return VistaSeccionStore.Leer(tr, ((BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead))[bloque]);
    }

    /// <summary>
    /// Single also asserts that the view has exactly one reference in model space.
    /// </summary>
    private static BlockReference Vista(Document doc, string bloque) => Soporte.Referencias(doc).Single(b => b.Name == bloque);

    [Fact]
    public void VistaSeccion_DibujaLoQueTomaElBuffer_ElDialogoLoCambia_AvisaLaSegunda_YRechazaLoQueNoEsLinea()
    {
        var (doc, linea) = Preparar();
        // The name of the first view of this line.
        string bloque = NombreBloque.Seccion(Soporte.H(linea), 1);
        // Captured inside the handler, so it records the view as drawn before the dialog makes any
        // change.
        List<string> alCrear = null;
        var listas = new List<string>();
        Soporte.Dialogo<SeccionDialog>(d =>
        {
            alCrear = Soporte.Textos(doc, bloque);
            listas.Add(Dentro(doc, bloque));
            // Keeps only the first word of each list item, so an item such as "PR-1 …" compares as
            // "PR-1".
            string Listas() => string.Join(" ", Soporte.Todos<ListBox>(d).SelectMany(l => l.Items.Cast<object>()).Select(o => o.ToString().Split(' ')[0]));
            listas.Add(Listas());
            // The control with minimum 0.1 is the buffer. Setting it to 5 removes S-03 and PR-1
            // from the lists, and the reference list then shows an item starting "(ninguno".
            Soporte.Todos<FlatNumericUpDown>(d).Single(n => n.Minimum == 0.1m).Value = 5;
            listas.Add(Listas());
            Soporte.Clic(d, "Guardar");
        });
        Anfitrion.Responder(Soporte.H(linea), "1000,2000");
        Anfitrion.Ejecutar("TLVISTASECCION");

        // Grilla automática: de 83.1 (fondo de S-05) a 106 (PR-1), redondeada a 2 m y uno más a cada lado; abscisas
        // cada 5 m a lo largo de los 370 m; el título es el nombre de la línea.
        Assert.Equal(Enumerable.Range(40, 15).Select(i => (2 * i).ToString()), alCrear.Take(15));
        // The texts follow a fixed order: 15 elevation labels (80 to 108), then 75 station labels,
        // then the title at index 15 + 75 = 90.
        Assert.Equal(Enumerable.Range(0, 75).Select(i => (5 * i).ToString()), alCrear.Skip(15).Take(75));
        Assert.Equal("S-1", alCrear[90]);
        Assert.Contains("NF 3.2", alCrear);
        Assert.Equal(new[]
        {
            "S-01 S-02 S-03 S-04 S-05 PR-1 106", "S-01 S-02 S-03 S-04 S-05 PR-1", "S-01 S-02 S-04 S-05 (ninguno",
        }, listas);
        // Saving redraws the view with the narrower buffer, so the S-03 and PR-1 texts are gone.
        Assert.Equal("S-01 S-02 S-04 S-05", Dentro(doc, bloque));
        Assert.Equal(new Point3d(1000, 2000, 0), Vista(doc, bloque).Position);

        // A second view is requested and its dialog canceled. The output still reports two views
        // for the line.
        Soporte.Dialogo<SeccionDialog>(d => d.CancelButton.PerformClick());
        Anfitrion.Responder(Soporte.H(linea), "0,0");
        Anfitrion.Ejecutar("TLVISTASECCION");
        Assert.Contains("esta línea tiene ahora 2 vistas", Anfitrion.Salida);

        // Answers with a reference point's handle, which the command must refuse. Enumerar needs
        // an open transaction.
        using (var tr = doc.Database.TransactionManager.StartTransaction())
            Anfitrion.Responder(Soporte.H(PuntoReferenciaStore.Enumerar(tr, doc.Database).First().Id));
        Anfitrion.Ejecutar("TLVISTASECCION");
        Assert.Contains("no es una línea de sección de SelraRix", Anfitrion.Salida);

        // Actualizar todo redibuja las vistas: un sondeo que sale del Excel sale también del corte.
        PluginState.Sondeos.RemoveAll(s => s.Nombre == "S-02");
        // Updating redraws from PluginState.Sondeos, so removing S-02 from memory is enough to
        // remove it from the section.
        Anfitrion.Ejecutar("TLACTUALIZARBD");
        Assert.Equal("S-01 S-04 S-05", Dentro(doc, bloque));
    }

    [Fact]
    public void SeccionEditar_GuardaNombreEstiloCotasManualesYSuperficie_YSinLineaAvisa()
    {
        var (doc, linea) = Preparar();
        // Creates the view directly, with no command and no dialog.
        string bloque = DrawingService.CrearVistaSeccion(doc, linea, Point3d.Origin);
        ObjectId vista = Vista(doc, bloque).ObjectId;
        Soporte.Dialogo<SeccionDialog>(d =>
        {
            // The name field is the editable text box showing "S-1".
            Soporte.Todos<TextBox>(d).First(t => t.Text == "S-1" && !t.ReadOnly).Text = "Corte A";
            Soporte.Todos<DarkComboBox>(d).Single().SelectedIndex = 1;   // Sección 1:200: grilla de 10 × 5 m
            Soporte.Todos<RadioButton>(d).First(r => r.Text.StartsWith("Manual")).Checked = true;
            // The two controls with minimum −100000 are the manual top and bottom elevations, in
            // that order.
            var cotas = Soporte.Todos<FlatNumericUpDown>(d).Where(n => n.Minimum == -100000m).ToList();
            cotas[0].Value = 110;
            cotas[1].Value = 90;
            // Nested handlers: each one is registered before the click that opens its dialog
            // ("Agregar", then "…").
            Soporte.Dialogo<SuperficieDialog>(s =>
            {
                Soporte.Todos<TextBox>(s).First().Text = "Terreno";
                Soporte.Dialogo<CapaPickerDialog>(c =>
                {
                    // The filter "Curv" leaves "Curvas" to accept, which is stored as the main
                    // layer with no secondary layer.
                    Soporte.Todos<TextBox>(c).Single().Text = "Curv";
                    c.AcceptButton.PerformClick();
                });
                Soporte.Clic(s, "…");
                s.AcceptButton.PerformClick();
            });
            Soporte.Todos<DarkTabControl>(d).Single().SelectedIndex = 2;   // Superficies
            Soporte.Clic(d, "Agregar");
            Soporte.Clic(d, "Guardar");
        });
        // The edit command takes the view's block reference, not the line.
        Anfitrion.Responder(Soporte.H(vista));
        Anfitrion.Ejecutar("TLSECCIONEDITAR");

        var cfg = Config(doc, bloque);
        Assert.Equal(("Corte A", "Sección 1:200", true, 110.0, 90.0), (cfg.Nombre, cfg.Estilo, cfg.ElevacionManual, cfg.CotaSuperior, cfg.CotaInferior));
        Assert.Equal(("Terreno", "Curvas", null), (cfg.Superficies.Single().Nombre, cfg.Superficies.Single().CapaPrincipal, cfg.Superficies.Single().CapaSecundaria));
        var textos = Soporte.Textos(doc, bloque);
        // With the manual range 90 to 110 and a 5 m vertical grid, there are five elevation
        // labels.
        Assert.Equal(new[] { "90", "95", "100", "105", "110" }, textos.Take(5));
        Assert.Contains("Corte A", textos);
        Assert.Contains("Terreno", textos);
        // La superficie pasa por los cruces con las curvas de "Curvas" (no la de "Otra"): abscisa y cota − 90.
        var sup = Soporte.Entidades(doc, bloque).OfType<Polyline>().Last();
        // Stations come from the crossing easting. For example, at x = 500150: 50/290 × 370.14 ≈
        // 63.816, and 105 − 90 = 15. The contour at 500200 is on "Otra", so it adds no vertex.
        Assert.Equal(new[] { (63.816, 15.0), (191.449, 13.5), (319.082, 12.0) },
            Enumerable.Range(0, sup.NumberOfVertices).Select(i => (Math.Round(sup.GetPoint2dAt(i).X, 3), Math.Round(sup.GetPoint2dAt(i).Y, 3))));

        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            // After the line is erased, the view can no longer resolve its line, and the command
            // warns instead of opening the dialog.
            tr.GetObject(linea, OpenMode.ForWrite).Erase();
            tr.Commit();
        }
        Assert.True(DrawingService.ResolverLineaDeVista(doc.Database, bloque).IsNull);
        Anfitrion.Responder(Soporte.H(vista));
        Anfitrion.Ejecutar("TLSECCIONEDITAR");
        Assert.Contains("Esta vista de sección ya no tiene su línea de sección", Anfitrion.Salida);
    }

    [Fact]
    public void Estilos_NuevoCopiarYEditar_ElRenombradoSigueEnLasVistasQueLoUsan()
    {
        var (doc, linea) = Preparar();
        string v1 = DrawingService.CrearVistaSeccion(doc, linea, Point3d.Origin);
        string v2 = DrawingService.CrearVistaSeccion(doc, linea, new Point3d(0, -100, 0));
        Soporte.Dialogo<SeccionDialog>(d =>
        {
            // Before each button that opens a style dialog, a handler for that dialog is queued:
            // "Nuevo", then "Copiar", then "Editar…".
            Soporte.Dialogo<EstiloDialog>(e => Soporte.Clic(e, "Guardar"));
            Soporte.Clic(d, "Nuevo");
            Soporte.Dialogo<EstiloDialog>(e => Soporte.Clic(e, "Guardar"));
            Soporte.Clic(d, "Copiar");
            Soporte.Todos<DarkComboBox>(d).Single().SelectedIndex = 0;
            Soporte.Dialogo<EstiloDialog>(e =>
            {
                // Renames the first stock style and sets its vertical exaggeration to 2.
                Soporte.Todos<TextBox>(e).First(t => t.Text == "Sección 1:100").Text = "Mi estilo";
                Soporte.Todos<FlatNumericUpDown>(e).First().Value = 2;   // exageración vertical
                Soporte.Clic(e, "Guardar");
            });
            Soporte.Clic(d, "Editar…");
            // The section dialog is canceled, yet the style changes saved in EstiloDialog remain.
            d.CancelButton.PerformClick();
        });
        // Opened directly for v1, so ShowDialog returns only when the handler cancels it.
        using (var dlg = new SeccionDialog(v1)) dlg.ShowDialog();

        // The new styles, "Estilo" and "Estilo (1)", come after the three stock styles.
        Assert.Equal(new[] { "Mi estilo", "Sección 1:200", "Sección 1:500", "Estilo", "Estilo (1)" },
            EstilosStore.Leer(doc.Database).Select(e => e.Nombre));
        foreach (string v in new[] { v1, v2 })
        {
            // Both views use the renamed style, so each shows the new name and the 1H:2V label.
            Assert.Equal(("Mi estilo", 2.0), (Config(doc, v).Estilo, Config(doc, v).Tamanos.EscalaVertical));
            Assert.Contains("Escala 1H:2V", Soporte.Textos(doc, v));
        }
    }

    [Fact]
    public void MultiVista_DosDeTresLineasConSuBuffer_PorFilasYPorColumnas_YRechazaBufferBajoElMinimo()
    {
        var (doc, l1) = Preparar();
        DrawingService.CrearDefinicionSeccion(doc, new Point3d(500100, 4600100, 0), new Point3d(500200, 4600100, 0), new SeccionConfig { Nombre = "S-2" });
        ObjectId l3 = DrawingService.CrearDefinicionSeccion(doc, new Point3d(500100, 4600300, 0), new Point3d(500300, 4600300, 0), new SeccionConfig { Nombre = "S-3" });
        var rechazos = new List<bool>();
        (Extents3d, Extents3d) Generar(int sentido, string origen, int n)
        {
            Soporte.Dialogo<MultiVistaDialog>(d =>
            {
                var g = Soporte.Todos<DataGridView>(d).Single();
                // Unchecking row 2 leaves S-2 out, so only two of the three lines get views.
                g.Rows[2].Cells[0].Value = false;
                g.CurrentCell = g.Rows[1].Cells[2];
                g.BeginEdit(true);
                // A buffer of 0.05 is below the minimum. Generation is refused: the dialog stays
                // open and row 1 shows an error, which rechazos records.
                g.EditingControl.Text = "0.05";
                Soporte.Clic(d, "Generar vistas");
                rechazos.Add(d.Visible && g.Rows[1].ErrorText.Length > 0);
                g.EditingControl.Text = "5";
                g.EndEdit();
                // Row 3's buffer of 30 is the value read back for l3.
                g.Rows[3].Cells[2].Value = "30";
                Soporte.Todos<DarkComboBox>(d).Single().SelectedIndex = sentido;
                Soporte.Clic(d, "Generar vistas");
            });
            Anfitrion.Responder(origen);
            Anfitrion.Ejecutar("TLMULTIVISTA");
            // n is the view index for each line; the second call creates each line's second view.
            string b1 = NombreBloque.Seccion(Soporte.H(l1), n), b3 = NombreBloque.Seccion(Soporte.H(l3), n);
            Assert.Equal((5.0, 30.0), (Config(doc, b1).BufferAncho, Config(doc, b3).BufferAncho));
            return (Vista(doc, b1).GeometricExtents, Vista(doc, b3).GeometricExtents);
        }
        // Rounding absorbs floating-point noise in the extents.
        double R(double v) => Math.Round(v, 6);

        var (a, b) = Generar(0, "0,0", 1);
        // Direction 0 places the views in a row from the origin. b starts 20 units to the right of
        // a, with the bottoms aligned and the higher top at y = 0.
        Assert.Equal((0.0, 0.0), (R(a.MinPoint.X), R(Math.Max(a.MaxPoint.Y, b.MaxPoint.Y))));
        Assert.Equal((R(a.MaxPoint.X + 20), R(a.MinPoint.Y)), (R(b.MinPoint.X), R(b.MinPoint.Y)));

        (a, b) = Generar(1, "0,-500", 2);
        // Direction 1 stacks the views from (0, −500). Both start at x = 0, and b's top is 20
        // units below a's bottom.
        Assert.Equal((0.0, 0.0, -500.0), (R(a.MinPoint.X), R(b.MinPoint.X), R(a.MaxPoint.Y)));
        Assert.Equal(R(a.MinPoint.Y - 20), R(b.MaxPoint.Y));
        Assert.Equal(new[] { true, true }, rechazos);
        Assert.Contains("2 vista(s) de sección generadas", Anfitrion.Salida);
    }
}
