/*
 * Covers section lines and what goes with them: creating and naming lines with TLLINEASECCION,
 * editing name and text height, reshaping by grips, reference points, setting elevations on
 * contour polylines, reading stored section data and resolving name clashes. The helpers build a
 * section line from the origin to (10,0), flat test polylines, and a per-line summary of stored
 * name, layer and block pieces. Commands are driven by answers queued with Anfitrion.Responder,
 * where Soporte.H gives an entity's handle as a selection answer, and by Soporte.Dialogo callbacks
 * registered before the dialog they edit is shown.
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
public class SeccionesTests
{
    /// <summary>
    /// Creates a section line directly, skipping the command's prompts, and returns the id of its
    /// block reference, which Lineas and the grip tests open.
    /// </summary>
    private static ObjectId Linea(Document doc, string nombre) =>
        DrawingService.CrearDefinicionSeccion(doc, Point3d.Origin, new Point3d(10, 0, 0), new SeccionConfig { Nombre = nombre });

    /// <summary>
    /// Two-vertex polyline from (0,y) to (10,y) at elevation 0; colour 256 is ByLayer, and passing
    /// another colour shows whether a command changes it.
    /// </summary>
    private static Polyline Plana(double y, short color = 256)
    {
        var pl = new Polyline { ColorIndex = color };
        pl.AddVertexAt(0, new Point2d(0, y), 0, 0, 0);
        pl.AddVertexAt(1, new Point2d(10, y), 0, 0, 0);
        return pl;
    }

    private static T Abrir<T>(Document doc, ObjectId id) where T : DBObject
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        return (T)tr.GetObject(id, OpenMode.ForRead);
    }

    /// <summary>Por línea de sección: su nombre guardado, su capa y las piezas de su bloque.</summary>
    private static Dictionary<ObjectId, (string Nombre, string Capa, string Piezas)> Lineas(Document doc)
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        // Keyed by reference id; each entity of the line's block becomes its class name, except
        // texts, which become their content plus height, so a default line reads "AcDbPolyline,
        // AcDbSolid, AcDbSolid, S-1 2.5".
        return SeccionStore.Enumerar(tr, doc.Database).ToDictionary(l => l.Id, l =>
        {
            var br = (BlockReference)tr.GetObject(l.Id, OpenMode.ForRead);
            var piezas = Soporte.Entidades(doc, br.Name)
                .Select(e => e is DBText t ? $"{t.TextString} {t.Height:0.##}" : e.ObjectId.ObjectClass.Name);
            return (l.Config.Nombre, br.Layer, string.Join(", ", piezas));
        });
    }

    [Fact]
    public void LineaSeccion_OfreceNombreLibre_CreaBloque_RenombraRepetido_YCancelarNoPidePuntos()
    {
        var doc = Soporte.Arrancar();
        var ofrecidos = new List<string>();
        // Records the name the dialog proposes, then accepts it unchanged.
        Soporte.Dialogo<EjeNombreDialog>(d => { ofrecidos.Add(d.NombreElegido); d.AcceptButton.PerformClick(); });
        Anfitrion.Responder("0,0", "20,0");
        Anfitrion.Ejecutar("TLLINEASECCION");
        Assert.Equal(("S-1", "TL-Secciones", "AcDbPolyline, AcDbSolid, AcDbSolid, S-1 2.5"), Lineas(doc).Values.Single());

        Soporte.Dialogo<EjeNombreDialog>(d =>
        {
            ofrecidos.Add(d.NombreElegido);
            // "s-1" clashes with S-1 when case is ignored, so it is accepted with a warning and
            // stored as "s-1 (2)".
            d.Controls.OfType<TextBox>().First().Text = "s-1";
            d.AcceptButton.PerformClick();
        });
        Anfitrion.Responder("0,5", "20,5");
        Anfitrion.Ejecutar("TLLINEASECCION");
        // The second dialog proposed S-2, the next free name.
        Assert.Equal(new[] { "S-1", "S-2" }, ofrecidos);
        Assert.Contains("se usará 's-1 (2)'", Anfitrion.Salida);
        Assert.Equal(new[] { "S-1", "s-1 (2)" }, Lineas(doc).Values.Select(x => x.Nombre));

        // Output is cleared so the prompt check below sees only the cancelled run.
        Anfitrion.LimpiarSalida();
        Soporte.Dialogo<EjeNombreDialog>(d => d.CancelButton.PerformClick());
        Anfitrion.Ejecutar("TLLINEASECCION");
        // Cancelling the name dialog ends the command before any point is asked for, and no line
        // is added.
        Assert.DoesNotContain("Punto inicial", Anfitrion.Salida);
        Assert.Equal(2, Lineas(doc).Count);
    }

    [Fact]
    public void SeccionEditar_CambiaNombreYAltura_OAvisaSiNoEsSeccion()
    {
        var doc = Soporte.Arrancar();
        ObjectId id = Linea(doc, "A");
        Soporte.Dialogo<LineaSeccionDialog>(d =>
        {
            d.Controls.OfType<TextBox>().First().Text = "Eje B";
            // The first numeric box is the text height, raised from 2.5 to 5.
            d.Controls.OfType<FlatNumericUpDown>().First().Value = 5;
            Soporte.Clic(d, "Guardar");
        });
        Anfitrion.Responder(Soporte.H(id));
        Anfitrion.Ejecutar("TLSECCIONEDITAR");
        Assert.Equal(("Eje B", "TL-Secciones", "AcDbPolyline, AcDbSolid, AcDbSolid, Eje B 5"), Lineas(doc)[id]);

        ObjectId punto;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            // A reference point is committed so the command can select it by handle and reject it.
            punto = PuntoReferenciaStore.Crear(tr, doc.Database, new Point3d(1, 1, 0), 0, "");
            tr.Commit();
        }
        Anfitrion.Responder(Soporte.H(punto));
        Anfitrion.Ejecutar("TLSECCIONEDITAR");
        Assert.Contains("no es una línea ni una vista de sección", Anfitrion.Salida);
    }

    [Fact]
    public void Grips_ExtremoGiraYEstiraSobreElOtro_MedioTraslada()
    {
        var doc = Soporte.Arrancar();
        ObjectId id = Linea(doc, "A");
        (Point2d, Point2d) Extremos()
        {
            using var tr = doc.Database.TransactionManager.StartTransaction();
            Assert.True(LineaSeccion.Extremos(tr, id, out Point2d a, out Point2d b));
            // Rounded to 6 decimals so rotated endpoints compare exactly.
            return (new Point2d(Math.Round(a.X, 6), Math.Round(a.Y, 6)), new Point2d(Math.Round(b.X, 6), Math.Round(b.Y, 6)));
        }

        // Grip 2 is an end: dragging (10,0) to (0,20) turns and stretches the line about the other
        // end at the origin.
        Anfitrion.Responder(Soporte.H(id), "2", "0,20");
        Anfitrion.Ejecutar("GRIPS");
        Assert.Equal((new Point2d(0, 0), new Point2d(0, 20)), Extremos());

        // Grip 1 is the middle: moving the midpoint (0,10) to (5,10) shifts both ends by (5,0).
        Anfitrion.Responder(Soporte.H(id), "1", "5,10");
        Anfitrion.Ejecutar("GRIPS");
        Assert.Equal((new Point2d(5, 0), new Point2d(5, 20)), Extremos());

        // Un bloque de otra forma (le falta un triángulo) se rehace entero, sin dejar lo viejo debajo.
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            // Deletes one solid from the block definition so the block no longer has the shape of
            // a section line.
            ObjectId btr = ((BlockReference)tr.GetObject(id, OpenMode.ForRead)).BlockTableRecord;
            ((BlockTableRecord)tr.GetObject(btr, OpenMode.ForRead)).Cast<ObjectId>()
                .Select(e => tr.GetObject(e, OpenMode.ForWrite)).OfType<Solid>().First().Erase();
            tr.Commit();
        }
        Anfitrion.Responder(Soporte.H(id), "2", "5,30");
        Anfitrion.Ejecutar("GRIPS");
        // After the next grip edit the block holds exactly one polyline, two solids and the label
        // again.
        Assert.Equal("AcDbPolyline, AcDbSolid, AcDbSolid, A 2.5", Lineas(doc)[id].Piezas);
    }

    [Fact]
    public void PuntoRef_DosEnUnaTanda_YElDialogoCambiaUno()
    {
        var doc = Soporte.Arrancar();
        // The first point gets label PR-1, elevation 101.5 and a 3D pick at Z = 7; the second
        // takes two empty answers and point 7,8; ^C ends the batch.
        Anfitrion.Responder("PR-1", "101.5", "3,4,7", "", "", "7,8", "^C");
        Anfitrion.Ejecutar("TLPUNTOREF");
        List<PuntoReferencia> Puntos()
        {
            using var tr = doc.Database.TransactionManager.StartTransaction();
            return PuntoReferenciaStore.Enumerar(tr, doc.Database).OrderBy(p => p.X).ToList();
        }
        var pts = Puntos();
        // Empty answers leave an empty label and elevation 0.
        Assert.Equal(new[] { ("PR-1", 101.5, 3.0, 4.0), ("", 0.0, 7.0, 8.0) }, pts.Select(p => (p.Rotulo, p.Cota, p.X, p.Y)));
        // The pick's Z of 7 is not used; the reference is inserted at Z = 0.
        Assert.Equal(0, Abrir<BlockReference>(doc, pts[0].Id).Position.Z);

        Soporte.Dialogo<PuntoReferenciaDialog>(d =>
        {
            var textos = d.Controls.OfType<TextBox>().ToList();
            textos[0].Text = "PR-9";
            // Written in the current culture so the decimal separator matches what the dialog
            // parses.
            textos[1].Text = 99.25.ToString(System.Globalization.CultureInfo.CurrentCulture);
            Soporte.Clic(d, "Guardar");
        });
        // The second point in X order is edited through its dialog.
        using (var dlg = new PuntoReferenciaDialog(pts[1].Id, pts[1].Rotulo, pts[1].Cota)) dlg.ShowDialog();
        Assert.Equal(("PR-9", 99.25), (Puntos()[1].Rotulo, Puntos()[1].Cota));
    }

    [Fact]
    public void CotaCurvas_SubeMarcaSaltaDeshaceYRechazaVariables()
    {
        var doc = Soporte.Arrancar();
        ObjectId c1, c2, c3, variable;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            c1 = Soporte.Agregar(tr, doc.Database, Plana(0));
            c2 = Soporte.Agregar(tr, doc.Database, Plana(5));
            c3 = Soporte.Agregar(tr, doc.Database, Plana(10, 3));
            variable = Soporte.Agregar(tr, doc.Database, new Line(new Point3d(0, 20, 0), new Point3d(10, 20, 3)));
            tr.Commit();
        }
        // Start at 100 going up by 2, with marking on: c1 gets 100, Saltar skips 102, c2 gets 104,
        // the sloped line is refused, c3 gets the next value and Deshacer restores it.
        Anfitrion.Responder("100", "Subir", "2", "Si", Soporte.H(c1), "Saltar", Soporte.H(c2), Soporte.H(variable), Soporte.H(c3), "Deshacer", "^C");
        Anfitrion.Ejecutar("TLCOTACURVAS");
        Assert.Contains("ya tiene cotas variables", Anfitrion.Salida);
        var curvas = new[] { c1, c2, c3 }.Select(c => Abrir<Polyline>(doc, c)).Select(p => (p.Elevation, p.ColorIndex));
        // Marked curves are coloured 1, and the undone c3 gets back both elevation 0 and colour 3.
        Assert.Equal(new[] { (100.0, (short)1), (104.0, (short)1), (0.0, (short)3) }, curvas);
        // The refused line keeps its end at Z = 3.
        Assert.Equal(3, Abrir<Line>(doc, variable).EndPoint.Z);
    }

    [Fact]
    public void Leer_DevuelveNullParaLoQueNoEsLinea_YLaPolilineaViejaSeLee()
    {
        var doc = Soporte.Arrancar();
        ObjectId borrada = Linea(doc, "B");
        // The transaction is never committed, so every change below is discarded when it is
        // disposed.
        using var tr = doc.Database.TransactionManager.StartTransaction();
        ObjectId suelta = Soporte.Agregar(tr, doc.Database, Plana(0));
        // The layer must exist before a polyline can be placed on it.
        SeccionStore.AsegurarCapa(tr, doc.Database);
        var vieja = Plana(3);
        vieja.Layer = "TL-Secciones";
        Soporte.Agregar(tr, doc.Database, vieja);
        // A polyline on the section layer with an empty extension dictionary, which stores no
        // section data.
        vieja.CreateExtensionDictionary();
        ObjectId punto = PuntoReferenciaStore.Crear(tr, doc.Database, new Point3d(1, 1, 0), 0, "");
        tr.GetObject(borrada, OpenMode.ForWrite).Erase();

        // A null id, an erased line, a loose polyline, the empty one and a reference point all
        // read as null.
        foreach (ObjectId id in new[] { ObjectId.Null, borrada, suelta, vieja.ObjectId, punto })
            Assert.Null(SeccionStore.Leer(tr, id));
        // Updating fails on an entity that is not a reference point.
        Assert.False(PuntoReferenciaStore.Actualizar(tr, suelta, "x", 1));
        // Saving a config onto the bare polyline makes it readable as a section.
        SeccionStore.Guardar(tr, vieja.ObjectId, new SeccionConfig { Nombre = "Vieja" });
        Assert.Equal("Vieja", SeccionStore.Leer(tr, vieja.ObjectId).Nombre);
    }

    [Fact]
    public void Desambiguar_CedeLaIndicada_RehaceSuRotulo_YLasVistasCuentan()
    {
        var doc = Soporte.Arrancar();
        ObjectId a1 = Linea(doc, "A"), a2 = Linea(doc, "a");
        Linea(doc, "A (2)");
        // Passing a1 makes that line give way: "a" keeps its name, and since "A (2)" is taken, a1
        // becomes "A (3)"; the count of renamed lines is returned.
        Assert.Equal(1, DrawingService.DesambiguarNombresSecciones(doc, a1));
        Assert.Equal("a", Lineas(doc)[a2].Nombre);
        Assert.Equal(("A (3)", "TL-Secciones", "AcDbPolyline, AcDbSolid, AcDbSolid, A (3) 2.5"), Lineas(doc)[a1]);
        // With no clashes left, nothing is renamed.
        Assert.Equal(0, DrawingService.DesambiguarNombresSecciones(doc));

        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var vista = new BlockTableRecord { Name = NombreBloque.Seccion("FF", 1) };
            ((BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForWrite)).Add(vista);
            tr.AddNewlyCreatedDBObject(vista, true);
            // A section view block with the stored name S-1 takes part in naming just like a line
            // does.
            VistaSeccionStore.Guardar(tr, vista.ObjectId, new VistaSeccionConfig { Nombre = "S-1" });
            tr.Commit();
        }
        Assert.Equal("S-2", DrawingService.SiguienteNombreEje(doc));
        // "S-1" is taken by the view, so the free name becomes "S-1 (2)".
        Assert.Equal("S-1 (2)", DrawingService.NombreSeccionLibre(doc, "S-1"));
    }
}
