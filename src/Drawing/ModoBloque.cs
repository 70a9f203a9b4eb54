using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelraRix.AutoCAD.Drawing.Components;
using SelraRix.AutoCAD.Models;

namespace SelraRix.AutoCAD.Drawing;

/// <summary>Qué hacer ante un bloque de sondeo ya colocado en el punto.</summary>
public enum ModoBloque
{
    /// <summary>Colocar uno nuevo.</summary>
    Nuevo,
    /// <summary>Sustituir los que hubiera para ese sondeo.</summary>
    Actualizar,
}
