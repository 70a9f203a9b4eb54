using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace SelraRix.AutoCAD.Drawing;

/// <summary>Referencias de una definición de bloque ya existente en el dibujo.</summary>
public class BloqueBuilder
{
    private readonly Transaction _tr;
    private readonly Database _db;
    private readonly string _nombreBloque;

    public BloqueBuilder(Transaction tr, Database db, string nombreBloque)
    {
        _tr = tr;
        _db = db;
        _nombreBloque = nombreBloque;
    }

    /// <summary>
    /// Inserta en el espacio modelo una referencia de la definición en <paramref name="punto"/> (SCP),
    /// con las referencias de atributo que pidan sus definiciones de atributo.
    /// </summary>
    public void InsertarReferenciaExistente(Point3d punto)
    {
        var bt = (BlockTable)_tr.GetObject(_db.BlockTableId, OpenMode.ForRead);
        var def = (BlockTableRecord)_tr.GetObject(bt[_nombreBloque], OpenMode.ForRead);
        var scp = Application.DocumentManager.MdiActiveDocument?.Editor.CurrentUserCoordinateSystem ?? Matrix3d.Identity;
        var referencia = InsertarEnModelo(_tr, _db, def.ObjectId, punto.TransformBy(scp));

        foreach (ObjectId id in def)
        {
            if (_tr.GetObject(id, OpenMode.ForRead) is not AttributeDefinition ad || ad.Constant) continue;
            var atributo = new AttributeReference();
            atributo.SetAttributeFromBlock(ad, referencia.BlockTransform);
            referencia.AttributeCollection.AppendAttribute(atributo);
            _tr.AddNewlyCreatedDBObject(atributo, true);
        }
    }

    /// <summary>Agrega al espacio modelo una referencia de <paramref name="defId"/> en <paramref name="punto"/> (WCS).</summary>
    internal static BlockReference InsertarEnModelo(Transaction tr, Database db, ObjectId defId, Point3d punto)
    {
        var modelo = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var referencia = new BlockReference(punto, defId);
        modelo.AppendEntity(referencia);
        tr.AddNewlyCreatedDBObject(referencia, true);
        return referencia;
    }

    /// <summary>Hace que cada referencia de la definición se redibuje tras cambiarla o renombrarla.</summary>
    public static void NotificarReferencias(Transaction tr, BlockTableRecord btr)
    {
        foreach (ObjectId id in btr.GetBlockReferenceIds(true, false))
            ((BlockReference)tr.GetObject(id, OpenMode.ForWrite)).RecordGraphicsModified(true);
    }
}
