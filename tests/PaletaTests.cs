/*
 * Tests the boreholes palette and how the plug-in handles its blocks in a drawing. The tests cover
 * several behaviors: the palette tree lists the boreholes by group and follows the active document
 * through NEW and CLOSE. Connecting a different Excel file to a drawing that already has profiles
 * applies the answer chosen in CambioProyectoDialog. A bad path or a file that is not a workbook
 * leaves the connection unchanged, and disconnecting keeps the blocks. The block inventory counts
 * only inserted plug-in blocks. Two helpers support the tests: Bloques lists the plug-in's block
 * definitions, and Bloque creates definitions with or without a reference.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelraRix.AutoCAD;
using SelraRix.AutoCAD.Drawing;
using SelraRix.AutoCAD.UI;

namespace SelraRix.Tests;

[Collection("AutoCAD")]
public class PaletaTests
{
    /// <summary>Nombres de las definiciones de bloque del plug-in, ordenados.</summary>
    private static List<string> Bloques(Document doc)
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var r = new List<string>();
        foreach (ObjectId id in (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead))
        {
            string n = ((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name;
            // Only definitions whose names start with NombreBloque.Prefijo are kept, so blocks
            // unrelated to the plug-in are ignored.
            if (n.StartsWith(NombreBloque.Prefijo)) r.Add(n);
        }
        tr.Commit();
        // Ordinal order makes the expected arrays fixed. For example, "SelraRix_NA01_profile_S-02"
        // sorts before "SelraRix_profile_S-01" because 'N' comes before 'p'.
        return r.OrderBy(n => n, StringComparer.Ordinal).ToList();
    }

    /// <summary>Una definición con un círculo y, si <paramref name="insertado"/>, una referencia en el modelo.</summary>
    private static void Bloque(Document doc, string nombre, bool insertado = true)
    {
        var db = doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        // The block table is opened for write because the new record is added to it. The record is
        // then registered with the transaction before the circle is appended to it.
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        var btr = new BlockTableRecord { Name = nombre };
        bt.Add(btr);
        tr.AddNewlyCreatedDBObject(btr, true);
        var c = new Circle(Point3d.Origin, Vector3d.ZAxis, 1);
        btr.AppendEntity(c);
        tr.AddNewlyCreatedDBObject(c, true);
        // Without a reference in the model, the definition exists but counts as not inserted.
        if (insertado) Soporte.Agregar(tr, db, new BlockReference(Point3d.Origin, btr.ObjectId));
        tr.Commit();
    }

    /// <summary>
    /// Only the direct children of the given collection are read, not deeper levels.
    /// </summary>
    private static List<string> Textos(TreeNodeCollection nodos) => nodos.Cast<TreeNode>().Select(n => n.Text).ToList();

    [Fact]
    public void Paleta_ListaLosSondeosPorGrupo_YSigueAlDibujoActivo()
    {
        Soporte.Arrancar();
        // The palette is cleared so the assertions below check the one that the SELRARIX command
        // sets.
        PluginApp.Paleta = null;
        string ruta = Soporte.ConectarPlantilla();

        Anfitrion.Ejecutar("SELRARIX");
        var arbol = Soporte.Todos<TreeView>(PluginApp.Paleta.Control).Last();
        var todos = arbol.Nodes.Cast<TreeNode>().Single();
        Assert.Equal("Todos", todos.Text);
        Assert.Equal(GruposSondeo.Agrupar(PluginState.Sondeos).Select(g => g.Nombre), Textos(todos.Nodes));
        Assert.Equal(PluginState.Sondeos.Count, todos.Nodes.Cast<TreeNode>().Sum(g => g.Nodes.Count));

        Anfitrion.Ejecutar("NEW");
        // DoEvents processes queued window messages, so the palette can react to the document
        // change before the assertions run.
        Application.DoEvents();
        Assert.Null(PluginState.RutaExcelActual);
        Assert.Empty(PluginState.Sondeos);
        Assert.Empty(arbol.Nodes);

        // Closing the new drawing returns to the first one. Its stored Excel path is read back, so
        // the template's 6 boreholes reload in the same tree.
        Anfitrion.Ejecutar("CLOSE");
        Application.DoEvents();
        Assert.Equal(ruta, PluginState.RutaExcelActual);
        Assert.Equal(6, PluginState.Sondeos.Count);
        Assert.Equal("Todos", arbol.Nodes[0].Text);
    }

    [Theory]
    [InlineData(AccionContenidoPrevio.Sustituir, true, new[] { "SelraRix_NA01_profile_S-02", "SelraRix_profile_S-01" })]
    [InlineData(AccionContenidoPrevio.Marcar, true, new[] { "SelraRix_NA01_profile_S-01", "SelraRix_NA01_profile_S-02" })]
    [InlineData(AccionContenidoPrevio.Eliminar, true, new string[0])]
    [InlineData(AccionContenidoPrevio.Cancelar, false, new[] { "SelraRix_profile_S-01", "SelraRix_profile_S-02" })]
    public void Conectar_OtroExcelAUnDibujoConPerfiles_AplicaLaRespuesta(AccionContenidoPrevio accion, bool conecta, string[] bloques)
    {
        var doc = Soporte.Arrancar();
        string anterior = Soporte.ConectarPlantilla();
        // This draws profiles for the first two template boreholes, S-01 and S-02, before the
        // other file is connected.
        DrawingService.DibujarEnFila(doc, PluginState.Sondeos.Take(2).ToList(), Point3d.Origin, PluginState.Opciones);
        // El Excel nuevo solo trae S-01.
        string nuevo = Path.Combine(Path.GetTempPath(), $"selrarix_{Guid.NewGuid():N}.xlsx");
        ExcelPlantilla.CrearProyecto(nuevo, "Otro");
        ExcelPlantilla.AgregarSondeos(nuevo, new[] { new ExcelPlantilla.SondeoNuevo("S-01", 0, 0, 0) });
        var control = new SondeosPaletteControl();

        // The handler runs when Conectar shows the dialog. It checks the radio button whose Tag
        // equals the action and accepts, or presses Cancel for Cancelar.
        Soporte.Dialogo<CambioProyectoDialog>(d =>
        {
            if (accion == AccionContenidoPrevio.Cancelar) { d.CancelButton.PerformClick(); return; }
            foreach (var r in Soporte.Todos<RadioButton>(d))
                r.Checked = Equals(r.Tag, accion);
            d.AcceptButton.PerformClick();
        });
        Assert.Equal(conecta, control.Conectar(nuevo));

        Assert.Equal(bloques, Bloques(doc).Where(n => n.Contains("profile")));
        string conectado = conecta ? nuevo : anterior;
        // Both the in-memory path and the path stored in the drawing's database must name the same
        // file.
        Assert.Equal((conectado, conectado), (PluginState.RutaExcelActual, DocumentStore.LeerRutaExcel(doc.Database)));
        Assert.Equal(conecta ? 1 : 6, PluginState.Sondeos.Count);
    }

    [Fact]
    public void Conectar_RutaInvalidaOArchivoQueNoEsUnLibro_DaSuMensajeYNoCambiaNada()
    {
        var doc = Soporte.Arrancar();
        string ruta = Soporte.ConectarPlantilla();
        var control = new SondeosPaletteControl();
        string rutaNoLibro = Path.Combine(Path.GetTempPath(), $"selrarix_{Guid.NewGuid():N}.xlsx");
        File.WriteAllText(rutaNoLibro, "no es un libro");

        // A missing file and a file that is not a workbook fail with different exception types.
        // After both failures, the drawing still points at the template with its 6 boreholes.
        var falta = Assert.Throws<FileNotFoundException>(() => control.Conectar("/no/existe.xlsx"));
        Assert.Equal("No se encuentra el archivo '/no/existe.xlsx'.", falta.Message);
        var malo = Assert.Throws<InvalidOperationException>(() => control.Conectar(rutaNoLibro));
        Assert.Contains("no es un libro de Excel", malo.Message);
        Assert.Equal((ruta, 6), (DocumentStore.LeerRutaExcel(doc.Database), PluginState.Sondeos.Count));
    }

    [Fact]
    public void Desconectar_QuitaElExcelDelDibujoYDejaLosBloques()
    {
        var doc = Soporte.Arrancar();
        Soporte.ConectarPlantilla();
        Bloque(doc, NombreBloque.Perfil("S-01"));
        var control = new SondeosPaletteControl();

        control.Desconectar();

        Assert.Equal((null, 0), (PluginState.RutaExcelActual, PluginState.Sondeos.Count));
        // After disconnecting, the stored path reads back as an empty string, while PluginState
        // holds null.
        Assert.Equal("", DocumentStore.LeerRutaExcel(doc.Database));
        Assert.Equal(new[] { "SelraRix_profile_S-01" }, Bloques(doc));
    }

    [Fact]
    public void InventariarBloques_CuentaSoloLoInsertadoDelExcel()
    {
        var doc = Soporte.Arrancar();
        // None of these three count as content: a section, the reference point, and a profile that
        // is defined but not inserted.
        Bloque(doc, NombreBloque.Seccion("1A", 1));
        Bloque(doc, NombreBloque.PuntoReferencia);
        Bloque(doc, NombreBloque.Perfil("C"), insertado: false);
        Assert.False(DrawingService.InventariarBloques(doc.Database).TieneContenido);

        Bloque(doc, NombreBloque.Perfil("A"));
        Bloque(doc, NombreBloque.Punto("B"));
        // A name with the NA01 marker is listed under SinSoporte, and "SelraRix_Viejo" is listed
        // under Heredados. Only A and B count as boreholes.
        Bloque(doc, "SelraRix_NA01_profile_D");
        Bloque(doc, "SelraRix_Viejo");
        var inv = DrawingService.InventariarBloques(doc.Database);

        Assert.True(inv.TieneContenido);
        // The borehole names are sorted before comparing, so the order the inventory returns them
        // in does not matter.
        Assert.Equal(new[] { "A", "B" }, inv.Sondeos.OrderBy(s => s));
        Assert.Equal(new[] { "SelraRix_profile_A" }, inv.Perfiles);
        Assert.Equal(new[] { "SelraRix_point_B" }, inv.Puntos);
        Assert.Equal(new[] { "SelraRix_NA01_profile_D" }, inv.SinSoporte);
        Assert.Equal(new[] { "SelraRix_Viejo" }, inv.Heredados);
    }
}
