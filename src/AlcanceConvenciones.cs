using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System.Security.Cryptography;

namespace SelraRix.AutoCAD;

/// <summary>Alcance de las convenciones a procesar.</summary>
public enum AlcanceConvenciones
{
    /// <summary>Todas las convenciones.</summary>
    Todos,
    /// <summary>Sólo las actuales.</summary>
    Actuales,
}
