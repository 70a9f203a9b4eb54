// Parte del stand-in de AutoCAD: Autodesk.AutoCAD.ApplicationServices.Core.Application, la aplicación
// anfitriona (documentos, eventos Idle y de variables de sistema, variables de sistema).
using System;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static event EventHandler? Idle;
        public static event SystemVariableChangedEventHandler? SystemVariableChanged;

        public static object GetSystemVariable(string name) =>
            string.Equals(name, "COLORTHEME", StringComparison.OrdinalIgnoreCase)
                ? (short)1
                : throw new ArgumentException("Variable de sistema desconocida en el stand-in: " + name);

        internal static void LanzarIdle() => Idle?.Invoke(null, EventArgs.Empty);

        // Al reiniciar el anfitrión se sueltan los manejadores de Idle que el plug-in anterior dejó puestos.
        internal static void Reiniciar()
        {
            Idle = null;
            DocumentManager.Reiniciar();
        }
    }
}
