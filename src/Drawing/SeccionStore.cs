using Autodesk.AutoCAD.DatabaseServices;

namespace SelraRix.AutoCAD.Drawing;

/// <summary>
/// La config de cada línea de sección vive en el diccionario de extensión de la propia
/// entidad, en un Xrecord: nombre (texto) y altura de texto (real). Tener ese Xrecord es lo
/// que hace de una entidad una línea de sección, también de las polilíneas del régimen viejo.
/// </summary>
public static class SeccionStore
{
    internal const string Capa = "TL-Secciones";
    private const string Clave = "SelraRix_Seccion";

    /// <summary>Crea la capa de las secciones si falta.</summary>
    public static void AsegurarCapa(Transaction tr, Database db)
    {
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // The table is upgraded for write only when the layer has to be added.
        if (lt.Has(Capa)) return;
        lt.UpgradeOpen();
        var capa = new LayerTableRecord { Name = Capa };
        lt.Add(capa);
        tr.AddNewlyCreatedDBObject(capa, true);
    }

    /// <summary>Escribe la config en el diccionario de extensión de la línea.</summary>
    public static void Guardar(Transaction tr, ObjectId id, SeccionConfig cfg) =>
        GuardarEnExtension(tr, id, Clave, new ResultBuffer(
            new TypedValue((int)DxfCode.Text, cfg.Nombre ?? ""),
            new TypedValue((int)DxfCode.Real, cfg.AlturaTexto)));

    /// <summary>
    /// Config de la línea, o null si el id no es una línea de sección (nulo, borrado, otra
    /// entidad). Los llamadores lo usan como "¿es una línea?", así que nunca lanza.
    /// </summary>
    public static SeccionConfig? Leer(Transaction tr, ObjectId id)
    {
        try
        {
            // Index 0 must be the name and index 1 the height, the order Guardar writes them in.
            // Fewer than two values counts as no config.
            if (LeerDeExtension(tr, id, Clave) is not { Length: >= 2 } datos) return null;
            return new SeccionConfig
            {
                Nombre = datos[0].Value as string ?? "",
                AlturaTexto = XrecordConversores.ADoublePositivo(datos[1].Value, SeccionConfig.Default.AlturaTexto),
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Escribe el Xrecord <paramref name="clave"/> en el diccionario de extensión del objeto, creándolo si falta.</summary>
    internal static void GuardarEnExtension(Transaction tr, ObjectId id, string clave, ResultBuffer datos)
    {
        DBObject obj = tr.GetObject(id, OpenMode.ForWrite);
        // The dictionary is created on the first write. An existing Xrecord keeps its ObjectId and
        // only its Data is replaced.
        if (obj.ExtensionDictionary.IsNull) obj.CreateExtensionDictionary();
        var dic = (DBDictionary)tr.GetObject(obj.ExtensionDictionary, OpenMode.ForWrite);
        if (dic.Contains(clave))
        {
            ((Xrecord)tr.GetObject(dic.GetAt(clave), OpenMode.ForWrite)).Data = datos;
            return;
        }

        var xr = new Xrecord { Data = datos };
        // SetAt gives the Xrecord its owner before it is added to the transaction.
        dic.SetAt(clave, xr);
        tr.AddNewlyCreatedDBObject(xr, true);
    }

    /// <summary>Datos del Xrecord <paramref name="clave"/> del objeto; null si el objeto no está o no lo tiene.</summary>
    internal static TypedValue[]? LeerDeExtension(Transaction tr, ObjectId id, string clave)
    {
        // A null or erased id returns null without opening anything. An Xrecord with no data also
        // gives null.
        if (id.IsNull || id.IsErased) return null;
        DBObject obj = tr.GetObject(id, OpenMode.ForRead);
        if (obj.ExtensionDictionary.IsNull) return null;
        var dic = (DBDictionary)tr.GetObject(obj.ExtensionDictionary, OpenMode.ForRead);
        return dic.Contains(clave) ? ((Xrecord)tr.GetObject(dic.GetAt(clave), OpenMode.ForRead)).Data?.AsArray() : null;
    }

    /// <summary>Las líneas de sección (bloques) del espacio modelo, con su config.</summary>
    public static IEnumerable<(ObjectId Id, SeccionConfig Config)> Enumerar(Transaction tr, Database db)
    {
        var lineas = new List<(ObjectId Id, SeccionConfig Config)>();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            // Parece excludes the old-regime polylines and only checks that a dictionary exists,
            // so Leer is still needed to require the Xrecord itself.
            if (tr.GetObject(id, OpenMode.ForRead) is Entity e && LineaSeccion.Parece(e) && Leer(tr, id) is { } cfg)
            {
                lineas.Add((id, cfg));
            }
        }

        return lineas;
    }
}
