using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using SelraRix.AutoCAD;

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
            PluginState.Sondeos = new List<AutoCAD.Models.Sondeo>();
            PluginState.SondeosADibujar = new List<AutoCAD.Models.Sondeo>();
            PluginState.SondeoSeleccionado = null;
            PluginState.RutaExcelActual = null;
            PluginState.Proyecto = null;
            var doc = Anfitrion.Iniciar();
            Anfitrion.CargarPlugin(typeof(PluginApp).Assembly);
            PluginState.LicenciaActiva = true;
            PluginState.LicenciaEsPrueba = false;
            PluginState.LicenciaVence = null;
            return doc;
        }

        /// <summary>La plantilla de ejemplo guardada en un archivo temporal y cargada como proyecto conectado.</summary>
        public static string ConectarPlantilla()
        {
            string ruta = Path.Combine(Path.GetTempPath(), $"selrarix_{Guid.NewGuid():N}.xlsx");
            using (var s = typeof(PluginApp).Assembly.GetManifestResourceStream("SelraRix.PlantillaExcel.xlsx"))
            using (var f = File.Create(ruta)) s.CopyTo(f);
            ExcelReader.CargarEnEstado(ruta);
            PluginState.RutaExcelActual = ruta;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            DocumentStore.GuardarRutaExcel(doc, ruta);
            return ruta;
        }

        /// <summary>Ejecuta <paramref name="accion"/> sobre el próximo diálogo modal de tipo T que se abra.</summary>
        public static void Dialogo<T>(Action<T> accion) where T : Form
        {
            var reloj = new Timer { Interval = 50 };
            reloj.Tick += (_, _) =>
            {
                var f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
                if (f == null) return;
                reloj.Stop();
                reloj.Dispose();
                accion(f);
            };
            reloj.Start();
        }
    }
}
