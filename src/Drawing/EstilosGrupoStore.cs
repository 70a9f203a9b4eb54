/*
 * Keeps per-drawing group styles in one Xrecord inside a sub-dictionary of the drawing's named
 * objects dictionary, and reads them back as EstiloGrupo values. The record is a version short
 * followed by string-key/value pairs with keys G0N, G0C, G0S, G1N and so on. Reading starts each
 * group from GruposSondeo.Predeterminado and overrides only the stored colour and symbol;
 * GuardarUno reads, replaces one group and rewrites the whole record through Guardar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace SelraRix.AutoCAD.Drawing;

/// <summary>
/// Los estilos del plano guardados dentro del DWG, en el diccionario con
/// nombre <c>SelraRix</c>. Lo que es color de un plano concreto queda en
/// ese plano y no contamina la plantilla del equipo.
/// </summary>
/// <remarks>
/// El registro guarda, para cada grupo, su nombre, el color (sólo si no es
/// el predeterminado) y el símbolo.
/// </remarks>
public static class EstilosGrupoStore
{
    const string DictName = "SelraRix";
    const string Key = "EstilosGrupo";
    const short Version = 1;

    static string Clave(int i, string campo) => $"G{i}{campo}";

    public static List<EstiloGrupo> Leer(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var r = Leer(tr, db);
        tr.Commit();
        return r;
    }

    /// <summary>
    /// Con transacción prestada: así se puede leer dentro de una transacción
    /// que ya esté abierta.
    /// </summary>
    public static List<EstiloGrupo> Leer(Transaction tr, Database db)
    {
        List<EstiloGrupo> resultado = new();
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!nod.Contains(DictName)) return resultado;
        var sub = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);
        if (!sub.Contains(Key)) return resultado;
        var xr = (Xrecord)tr.GetObject(sub.GetAt(Key), OpenMode.ForRead);
        TypedValue[]? data = xr.Data?.AsArray();
        // Without the leading code 70 entry the record counts as empty; the version value itself
        // is not compared.
        if (data == null || data.Length == 0 || data[0].TypeCode != 70) return resultado;

        Dictionary<string, object> campos = new(StringComparer.Ordinal);
        // Pairs are a string key then any value; reading stops at the first non-string key and a
        // trailing key without a value is ignored.
        for (int i = 1; i + 1 < data.Length; i += 2)
        {
            if (data[i].TypeCode != 1) break;
            campos[data[i].Value as string ?? ""] = data[i + 1].Value;
        }

        // Groups are read by consecutive index from 0 and the loop ends at the first missing name
        // key, so a gap hides every later group; a blank name skips only its own index.
        for (int i = 0; campos.ContainsKey(Clave(i, "N")); i++)
        {
            string grupo = XrecordConversores.TextoONull(campos[Clave(i, "N")]);
            if (string.IsNullOrWhiteSpace(grupo)) continue;
            var estilo = GruposSondeo.Predeterminado(grupo);
            if (campos.TryGetValue(Clave(i, "C"), out var color) && color != null)
            {
                // The colour is packed as 0xRRGGBB: 0x336699 gives R 51, G 102, B 153.
                int rgb = Convert.ToInt32(color, CultureInfo.InvariantCulture);
                estilo.ColorPorDefecto = false;
                estilo.R = (byte)((rgb >> 16) & 0xFF);
                estilo.G = (byte)((rgb >> 8) & 0xFF);
                estilo.B = (byte)(rgb & 0xFF);
            }
            // The symbol must be a short naming a defined SimboloPunto; otherwise the default
            // symbol stays.
            if (campos.TryGetValue(Clave(i, "S"), out var s) && s is short simbolo
                && Enum.IsDefined(typeof(SimboloPunto), (int)simbolo))
            {
                estilo.Simbolo = (SimboloPunto)simbolo;
            }
            resultado.Add(estilo);
        }
        return resultado;
    }

    public static void Guardar(Document doc, IEnumerable<EstiloGrupo> estilos)
    {
        using var _ = doc.LockDocument();
        var db = doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
        DBDictionary sub;
        if (nod.Contains(DictName))
            sub = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForWrite);
        else
        {
            // A new sub-dictionary must be stored in the named objects dictionary and registered
            // with the transaction before commit.
            sub = new DBDictionary();
            nod.SetAt(DictName, sub);
            tr.AddNewlyCreatedDBObject(sub, true);
        }

        List<TypedValue> tv = new() { new TypedValue(70, Version) };
        int i = 0;
        foreach (var e in estilos)
        {
            tv.Add(new TypedValue(1, Clave(i, "N")));
            tv.Add(new TypedValue(1, e.Grupo));
            // Colour is written only when not default; the reader keeps the default when the C key
            // is absent.
            if (!e.ColorPorDefecto)
            {
                tv.Add(new TypedValue(1, Clave(i, "C")));
                tv.Add(new TypedValue(90, (e.R << 16) | (e.G << 8) | e.B));
            }
            tv.Add(new TypedValue(1, Clave(i, "S")));
            tv.Add(new TypedValue(70, (short)e.Simbolo));
            i++;
        }
        ResultBuffer rb = new(tv.ToArray());
        // The whole record is replaced, so any group missing from the list is dropped.
        if (sub.Contains(Key))
            ((Xrecord)tr.GetObject(sub.GetAt(Key), OpenMode.ForWrite)).Data = rb;
        else
        {
            var xr = new Xrecord { Data = rb };
            sub.SetAt(Key, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }
        tr.Commit();
    }

    /// <summary>
    /// Guarda (sustituyendo si ya lo había) el estilo de un grupo en este
    /// plano.
    /// </summary>
    public static void GuardarUno(Document doc, EstiloGrupo estilo)
    {
        // Group names match case-insensitively, and the replacement style moves to the end of the
        // list.
        var existentes = Leer(doc.Database);
        existentes.RemoveAll(e => string.Equals(e.Grupo, estilo.Grupo, StringComparison.OrdinalIgnoreCase));
        existentes.Add(estilo);
        Guardar(doc, existentes);
    }
}
