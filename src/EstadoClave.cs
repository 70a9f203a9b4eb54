using System.Security.Cryptography;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace SelraRix.AutoCAD;

/// <summary>Resultado de la comprobación de una clave de licencia.</summary>
internal enum EstadoClave
{
    /// <summary>Clave no válida.</summary>
    Invalida,
    /// <summary>Clave válida indefinidamente.</summary>
    Permanente,
    /// <summary>Clave de prueba vigente.</summary>
    PruebaVigente,
    /// <summary>Clave de prueba agotada o caducada.</summary>
    PruebaVencida,
}
