using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using SelraRix.AutoCAD;
using SelraRix.AutoCAD.UI;

namespace SelraRix.Tests
{
    // Todas las pruebas comparten el anfitrión y el estado estático del plug-in: una sola colección, en serie.
    [CollectionDefinition("AutoCAD", DisableParallelization = true)]
    public class ColeccionAutoCAD { }

    internal static class Soporte
    {
        /// <summary>Anfitrión nuevo con un dibujo, el plug-in cargado y la licencia puesta por la prueba.</summary>
        public static Document Arrancar()
        {
            // PluginState is static and shared by every test. It is emptied before the host
            // starts, so no test inherits boreholes, a selection, an Excel path or a project from
            // the previous one.
            PluginState.Sondeos = new List<AutoCAD.Models.Sondeo>();
            PluginState.SondeosADibujar = new List<AutoCAD.Models.Sondeo>();
            PluginState.SondeoSeleccionado = null;
            PluginState.RutaExcelActual = null;
            PluginState.Proyecto = null;
            var doc = Anfitrion.Iniciar();
            Anfitrion.CargarPlugin(typeof(PluginApp).Assembly);
            // The test sets the license itself after the plug-in loads: active, not a trial, no
            // expiry.
            PluginState.LicenciaActiva = true;
            PluginState.LicenciaEsPrueba = false;
            PluginState.LicenciaVence = null;
            return doc;
        }

        /// <summary>La plantilla de ejemplo guardada en un archivo temporal y cargada como proyecto conectado.</summary>
        public static string ConectarPlantilla()
        {
            string ruta = Plantilla();
            ExcelReader.CargarEnEstado(ruta);
            PluginState.RutaExcelActual = ruta;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The path is stored in the document as well as in PluginState, so the document stays
            // linked to the connected Excel file.
            DocumentStore.GuardarRutaExcel(doc, ruta);
            return ruta;
        }

        /// <summary>La plantilla de ejemplo guardada en un archivo temporal.</summary>
        public static string Plantilla()
        {
            // A GUID in the name gives each call its own file, so tests never overwrite each
            // other's copy.
            string ruta = Path.Combine(Path.GetTempPath(), $"selrarix_{Guid.NewGuid():N}.xlsx");
            // The template ships as an embedded resource of the plug-in. It is copied to disk
            // because CargarEnEstado is given a file path.
            using (var s = typeof(PluginApp).Assembly.GetManifestResourceStream("SelraRix.PlantillaExcel.xlsx"))
            using (var f = File.Create(ruta)) s.CopyTo(f);
            return ruta;
        }

        /// <summary>Edit Location: el diálogo, con sus valores o los que fije <paramref name="cambiar"/>.</summary>
        public static void Ubicar(Action<UbicacionDialog> cambiar = null)
        {
            // The handler is armed before ShowDialog, which blocks until the form closes. The
            // timer then acts from inside the modal loop.
            Dialogo<UbicacionDialog>(d =>
            {
                cambiar?.Invoke(d);
                d.AcceptButton.PerformClick();
            });
            using var dlg = new UbicacionDialog();
            dlg.ShowDialog();
        }

        /// <summary>Ejecuta <paramref name="accion"/> sobre el próximo diálogo modal de tipo T que se abra.</summary>
        public static void Dialogo<T>(Action<T> accion) where T : Form
        {
            // This is a WinForms timer, so ticks run in the message loop that the modal dialog
            // keeps pumping. It checks every 50 ms until the form appears.
            var reloj = new Timer { Interval = 50 };
            reloj.Tick += (_, _) =>
            {
                // Only visible forms match, so a form that has been created but not yet shown is
                // skipped.
                var f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
                if (f == null) return;
                // The timer stops before the action runs, so it cannot tick again while the action
                // opens another modal dialog.
                reloj.Stop();
                reloj.Dispose();
                accion(f);
            };
            reloj.Start();
        }

        /// <summary>Todos los controles de tipo T dentro de <paramref name="c"/>, a cualquier profundidad.</summary>
        public static IEnumerable<T> Todos<T>(Control c) where T : Control =>
            c.Controls.Cast<Control>().SelectMany(h => (h is T t ? new[] { t } : new T[0]).Concat(Todos<T>(h)));

        /// <summary>
        /// Throws if no button has exactly this text.
        /// </summary>
        public static void Clic(Control c, string texto) => Todos<Button>(c).First(b => b.Text == texto).PerformClick();

        public static string H(ObjectId id) => id.Handle.ToString();

        /// <summary>Entidades de la definición de bloque; null si no existe.</summary>
        public static List<Entity> Entidades(Document doc, string bloque)
        {
            using var tr = doc.Database.TransactionManager.StartTransaction();
            var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
            // Returns null rather than an empty list, so Textos throws on a missing block instead
            // of passing silently.
            if (!bt.Has(bloque)) return null;
            return ((BlockTableRecord)tr.GetObject(bt[bloque], OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
        }

        public static List<string> Textos(Document doc, string bloque) =>
            Entidades(doc, bloque).OfType<DBText>().Select(t => t.TextString).ToList();

        /// <summary>Referencias a bloque del espacio modelo.</summary>
        public static List<BlockReference> Referencias(Document doc)
        {
            using var tr = doc.Database.TransactionManager.StartTransaction();
            return ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead))
                .Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>().ToList();
        }

        /// <summary>Agrega <paramref name="e"/> al espacio modelo dentro de <paramref name="tr"/>.</summary>
        public static ObjectId Agregar(Transaction tr, Database db, Entity e)
        {
            ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite)).AppendEntity(e);
            // The new entity must be registered with the transaction, or it is not committed with
            // it.
            tr.AddNewlyCreatedDBObject(e, true);
            return e.ObjectId;
        }
    }
}
