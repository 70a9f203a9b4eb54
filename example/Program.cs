// Hace el papel de AutoCAD: abre un dibujo en el anfitrión del stand-in, carga el plug-in SelraRix como
// lo cargaría AutoCAD (comandos e IExtensionApplication.Initialize) y atiende la línea de comandos
// leyendo la entrada estándar hasta su fin. No pone ninguna licencia.
using System;
using Autodesk.AutoCAD.ApplicationServices;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Anfitrion.Iniciar();
        Anfitrion.CargarPlugin(typeof(SelraRix.AutoCAD.PluginApp).Assembly);
        Anfitrion.Correr();
    }
}
