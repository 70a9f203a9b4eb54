/*
 * Stores the plugin's settings inside the DWG, as Xrecords in one sub-dictionary of the Named
 * Objects Dictionary, with one Xrecord per settings group. Each Guardar method locks the document
 * and opens a transaction. It gets the sub-dictionary through ObtenerOCrearDiccionario, builds a
 * ResultBuffer, then either replaces the data of the existing Xrecord or adds a new one, and
 * commits. Each Leer method takes only a Database and does not lock it; it returns null when the
 * sub-dictionary, the key or enough data is missing. Values are decoded by position, so the field
 * order in each writer must match its reader, and several records start with a short version
 * value.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using SelraRix.AutoCAD.Drawing;

namespace SelraRix.AutoCAD;

/// <summary>
/// Almacena y lee todos los datos del plugin dentro del documento DWG mediante
/// Xrecords en el NOD (Named Objects Dictionary). Tanto la ruta del Excel como
/// las opciones de visualización (ej/NF y dimensiones de layout) se persisten
/// de forma independiente.
/// </summary>
public static class DocumentStore
{
    /// <summary>
    /// Every key below lives under this one sub-dictionary of the NOD, so renaming it makes readers
    /// miss all data already saved in existing drawings.
    /// </summary>
    private const string DictName = "SelraRix";
    private const string KeyRutaExcel = "RutaExcel";
    private const string KeyOpciones = "Opciones";
    private const string KeyConfig = "Config";
    private const string KeyUbicacion = "Ubicacion";
    /// <summary>
    /// Written as the first value of the Config record with type code 70; LeerConfig tells the
    /// formats apart by that type code, not by this number.
    /// </summary>
    private const short ConfigVersion = 1;

    // ── Ruta del Excel ──────────────────────────────────────────────────

    public static void GuardarRutaExcel(Document doc, string ruta)
    {
        // Declared before the transaction, so the transaction is disposed first and the document
        // lock is released last, when the method exits.
        using var docLock = doc.LockDocument();
        var db = doc.Database;
        using var tr = db.TransactionManager.StartTransaction();

        var dict = ObtenerOCrearDiccionario(tr, db);

        if (dict.Contains(KeyRutaExcel))
        {
            var xrec = (Xrecord)tr.GetObject(dict.GetAt(KeyRutaExcel), OpenMode.ForWrite);
            // Type code 1 holds text, and assigning Data replaces the whole previous content of
            // the record.
            xrec.Data = new ResultBuffer(new TypedValue(1, ruta));
        }
        else
        {
            var xrec = new Xrecord();
            xrec.Data = new ResultBuffer(new TypedValue(1, ruta));
            dict.SetAt(KeyRutaExcel, xrec);
            // The Xrecord is first attached to the dictionary and then registered with the
            // transaction; nothing is saved unless Commit runs, because disposing an uncommitted
            // transaction aborts it.
            tr.AddNewlyCreatedDBObject(xrec, add: true);
        }

        tr.Commit();
    }

    public static string? LeerRutaExcel(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        // Each early exit still commits the read-only transaction before returning, so a drawing
        // without the sub-dictionary simply yields null.
        if (!nod.Contains(DictName)) { tr.Commit(); return null; }

        var dict = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);
        if (!dict.Contains(KeyRutaExcel)) { tr.Commit(); return null; }

        var xrec = (Xrecord)tr.GetObject(dict.GetAt(KeyRutaExcel), OpenMode.ForRead);
        var arr = xrec.Data?.AsArray();
        tr.Commit();
        // Only the first stored value is used; if it is not a string, the result is null rather
        // than an exception.
        return arr is { Length: > 0 } ? arr[0].Value as string : null;
    }

    // ── Opciones de visualización ────────────────────────────────────────

    /// <summary>
    /// Guarda las opciones de visualización (flags, campos y escalas máximas).
    /// </summary>
    public static void GuardarOpciones(Document doc, PerfilOpciones opts)
    {
        using var docLock = doc.LockDocument();
        var db = doc.Database;
        using var tr = db.TransactionManager.StartTransaction();

        var dict = ObtenerOCrearDiccionario(tr, db);

        // Positions: two flags (code 70), three field names (code 1), two scales (code 40), then
        // MostrarMaterial as the eighth value. Null names are written as empty strings and null
        // scales as NaN, and LeerOpciones maps both back to null.
        var rb = new ResultBuffer(
            new TypedValue(70, (short)(opts.DibujarEje ? 1 : 0)),
            new TypedValue(70, (short)(opts.DibujarNivelFreatico ? 1 : 0)),
            new TypedValue(1, opts.CampoGrafica1 ?? ""),
            new TypedValue(1, opts.CampoGrafica2 ?? ""),
            new TypedValue(1, opts.CampoLabels ?? ""),
            new TypedValue(40, opts.EscalaMaxGrafica1 ?? double.NaN),
            new TypedValue(40, opts.EscalaMaxGrafica2 ?? double.NaN),
            new TypedValue(70, (short)(opts.MostrarMaterial ? 1 : 0))
        );

        if (dict.Contains(KeyOpciones))
        {
            var xrec = (Xrecord)tr.GetObject(dict.GetAt(KeyOpciones), OpenMode.ForWrite);
            xrec.Data = rb;
        }
        else
        {
            var xrec = new Xrecord { Data = rb };
            dict.SetAt(KeyOpciones, xrec);
            tr.AddNewlyCreatedDBObject(xrec, add: true);
        }

        tr.Commit();
    }

    public static PerfilOpciones? LeerOpciones(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!nod.Contains(DictName)) { tr.Commit(); return null; }

        var dict = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);
        if (!dict.Contains(KeyOpciones)) { tr.Commit(); return null; }

        var xrec = (Xrecord)tr.GetObject(dict.GetAt(KeyOpciones), OpenMode.ForRead);
        var arr = xrec.Data?.AsArray();
        tr.Commit();

        // A record with fewer than seven values is treated as if no options were saved at all.
        if (arr is null || arr.Length < 7) return null;

        // A seven-value record, which has no MostrarMaterial entry, yields MostrarMaterial = true;
        // with eight values it is true only when the stored flag is 1.
        return new PerfilOpciones
        {
            DibujarEje             = Convert.ToInt16(arr[0].Value) == 1,
            DibujarNivelFreatico   = Convert.ToInt16(arr[1].Value) == 1,
            CampoGrafica1          = StrOrNull(2, arr),
            CampoGrafica2          = StrOrNull(3, arr),
            CampoLabels            = StrOrNull(4, arr),
            EscalaMaxGrafica1      = DoubleOrNull(5, arr),
            EscalaMaxGrafica2      = DoubleOrNull(6, arr),
            MostrarMaterial        = arr.Length < 8 || Convert.ToInt16(arr[7].Value) == 1
        };
    }

    private static string? StrOrNull(int i, TypedValue[] a)
    {
        var v = a[i].Value as string;
        // Empty and null both become null, so an empty field name saved as "" is read back as
        // null.
        return string.IsNullOrEmpty(v) ? null : v;
    }

    private static double? DoubleOrNull(int i, TypedValue[] a)
    {
        // NaN is the marker for "no scale": a null EscalaMaxGrafica1 is stored as NaN and read
        // back as null, while 25.0 round-trips as 25.0.
        var d = Convert.ToDouble(a[i].Value);
        return double.IsNaN(d) ? null : d;
    }

    // ── Config de layout (11 campos) ─────────────────────────────────────

    /// <summary>
    /// Persiste PerfilLayout como Xrecord en el NOD con VERSIÓN PRIMERO.
    /// </summary>
    public static void GuardarConfig(Document doc, PerfilLayout layout)
    {
        using var docLock = doc.LockDocument();
        var db = doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var dict = ObtenerOCrearDiccionario(tr, db);

        // Version at index 0, then eleven doubles at indices 1 to 11; these indices must stay in
        // step with the g(...) calls in LeerConfig.
        var rb = new ResultBuffer(
            new TypedValue(70, ConfigVersion),
            new TypedValue(40, layout.AnchoEje),
            new TypedValue(40, layout.AnchoColumnaEstratigrafica),
            new TypedValue(40, layout.AnchoNF),
            new TypedValue(40, layout.AnchoGrafica1),
            new TypedValue(40, layout.AnchoGrafica2),
            new TypedValue(40, layout.AnchoLabels),
            new TypedValue(40, layout.EspacioEntreComponentes),
            new TypedValue(40, layout.DivisionEje),
            new TypedValue(40, layout.SubdivisionEje),
            new TypedValue(40, layout.AnchoBarra),
            new TypedValue(40, layout.AltoTextoLabels)
        );

        if (dict.Contains(KeyConfig))
        {
            var xrec = (Xrecord)tr.GetObject(dict.GetAt(KeyConfig), OpenMode.ForWrite);
            xrec.Data = rb;
        }
        else
        {
            var xrec = new Xrecord { Data = rb };
            dict.SetAt(KeyConfig, xrec);
            tr.AddNewlyCreatedDBObject(xrec, add: true);
        }

        tr.Commit();
    }

    /// <summary>
    /// Lee solo la config (PerfilLayout) — para reconstrucciones.
    /// </summary>
    public static PerfilLayout? LeerConfig(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!nod.Contains(DictName)) { tr.Commit(); return null; }

        var dict = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);
        if (!dict.Contains(KeyConfig)) { tr.Commit(); return null; }

        var xrec = (Xrecord)tr.GetObject(dict.GetAt(KeyConfig), OpenMode.ForRead);
        var arr  = xrec.Data?.AsArray();
        tr.Commit();

        // An empty record gives null, so arr[0] below is always present.
        if (arr is null || arr.Length < 1) return null;

        // Indices past the end of the record take the fallback. For example, a record of length 8
        // fills indices 8 to 11 (DivisionEje, SubdivisionEje, AnchoBarra, AltoTextoLabels) from
        // PerfilLayout.Default.
        double g(int i, double fallback) => i < arr.Length ? Convert.ToDouble(arr[i].Value) : fallback;

        // Campo arr[0]: código 70 (short) para formato nuevo, código 40 para viejo.
        // Formato nuevo: arr[0]=versión, arr[1..11]=campos.
        // Formato viejo: arr[0]=AnchoColumnaEstratigrafica.
        var def = PerfilLayout.Default;

        // Only the type code is checked, not the version number, so any first value with code 70
        // is decoded with this layout. In the other branch, only AnchoColumnaEstratigrafica is set
        // from the record, and every other property is left as the PerfilLayout initializer gives
        // it.
        if (arr[0].TypeCode == 70) // nuevo porque versión es 70
        {
            return new PerfilLayout
            {
                AnchoEje                     = g(1, def.AnchoEje),
                AnchoColumnaEstratigrafica = g(2, def.AnchoColumnaEstratigrafica),
                AnchoNF                     = g(3, def.AnchoNF),
                AnchoGrafica1               = g(4, def.AnchoGrafica1),
                AnchoGrafica2               = g(5, def.AnchoGrafica2),
                AnchoLabels                 = g(6, def.AnchoLabels),
                EspacioEntreComponentes     = g(7, def.EspacioEntreComponentes),
                DivisionEje                 = g(8, def.DivisionEje),
                SubdivisionEje              = g(9, def.SubdivisionEje),
                AnchoBarra                  = g(10, def.AnchoBarra),
                AltoTextoLabels             = g(11, def.AltoTextoLabels),
            };
        }
        else
        {
            // Formato viejo: solo se recupera AnchoColumnaEstratigrafica desde arr[0].
            return new PerfilLayout
            {
                AnchoColumnaEstratigrafica = Convert.ToDouble(arr[0].Value),
            };
        }
    }

    // ── Ubicación ──────────────────────────────────────────────────────

    public static void GuardarUbicacionConfig(Document doc, UbicacionConfig cfg)
    {
        using var docLock = doc.LockDocument();
        var db = doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var dict = ObtenerOCrearDiccionario(tr, db);

        // Five values: version, RadioPunto, the coordinates flag as 0 or 1, then the two text
        // heights, in the order LeerUbicacionConfig expects for version 6 and later.
        var rb = new ResultBuffer(
            new TypedValue(70, UbicacionVersion),
            new TypedValue(40, cfg.RadioPunto),
            new TypedValue(70, (short)(cfg.MostrarCoordenadasEnEtiqueta ? 1 : 0)),
            new TypedValue(40, cfg.AltoTextoPrincipal),
            new TypedValue(40, cfg.AltoTextoCoordenadas)
        );

        if (dict.Contains(KeyUbicacion))
        {
            var xrec = (Xrecord)tr.GetObject(dict.GetAt(KeyUbicacion), OpenMode.ForWrite);
            xrec.Data = rb;
        }
        else
        {
            var xrec = new Xrecord { Data = rb };
            dict.SetAt(KeyUbicacion, xrec);
            tr.AddNewlyCreatedDBObject(xrec, add: true);
        }

        tr.Commit();
    }

    /// <summary>
    /// Written as the first value; LeerUbicacionConfig uses the compact five-value layout only when
    /// this is at least 6.
    /// </summary>
    private const short UbicacionVersion = 6;

    public static UbicacionConfig? LeerUbicacionConfig(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!nod.Contains(DictName)) { tr.Commit(); return null; }
        var dict = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);
        if (!dict.Contains(KeyUbicacion)) { tr.Commit(); return null; }
        var xrec = (Xrecord)tr.GetObject(dict.GetAt(KeyUbicacion), OpenMode.ForRead);
        var arr  = xrec.Data?.AsArray();
        tr.Commit();
        // With two to four values and no usable layout below, only RadioPunto is taken from the
        // record.
        if (arr is null || arr.Length < 2) return null;

        // Formato actual (v6):
        //   arr[0]: versión (70-short)
        //   arr[1]: RadioPunto
        //   arr[2]: MostrarCoordenadasEnEtiqueta (70)
        //   arr[3]: AltoTextoPrincipal
        //   arr[4]: AltoTextoCoordenadas
        // Se conserva la lectura de formatos previos más largos, donde estos
        // tres valores son los últimos campos del registro.
        var cfg = new UbicacionConfig
        {
            RadioPunto = Convert.ToDouble(arr[1].Value),
        };
        // A first value without code 70 counts as version 0, which sends the record to the legacy
        // branch.
        int version = arr[0].TypeCode == 70 ? Convert.ToInt16(arr[0].Value) : 0;
        // Both conditions are needed: a version-6 record with fewer than five values falls through
        // to the length check below.
        if (version >= 6 && arr.Length >= 5)
        {
            cfg.MostrarCoordenadasEnEtiqueta = Convert.ToInt16(arr[2].Value) != 0;
            cfg.AltoTextoPrincipal           = Convert.ToDouble(arr[3].Value);
            cfg.AltoTextoCoordenadas         = Convert.ToDouble(arr[4].Value);
        }
        else if (arr.Length >= 9)
        {
            // Older, longer records keep the three values at the end. With n = 10, the flag is
            // read from index 7 and the heights from indices 8 and 9.
            int n = arr.Length;
            cfg.MostrarCoordenadasEnEtiqueta = Convert.ToInt16(arr[n - 3].Value) != 0;
            cfg.AltoTextoPrincipal           = Convert.ToDouble(arr[n - 2].Value);
            cfg.AltoTextoCoordenadas         = Convert.ToDouble(arr[n - 1].Value);
        }
        // When neither branch applies, the flag and text heights keep the defaults that
        // UbicacionConfig itself provides.
        return cfg;
    }

    // ── Excluidos (sondeos persisten entre syncs) ──────────────────────

    private const string KeyExcluidos = "Excluidos";
    /// <summary>
    /// Written as the first value of the record; LeerExcluidos skips it and does not check it.
    /// </summary>
    private const short ExcluidosVersion = 1;

    /// <summary>
    /// Xrecord con lista de IDProyecto de sondeos excluidos del dibujo.
    /// Persiste entre SYNCs: si estaban excluidos y el sondeo sigue en Excel,
    /// vuelven a no dibujarse.
    /// </summary>
    public static void GuardarExcluidos(Document doc, IEnumerable<string> nombres)
    {
        using var docLock = doc.LockDocument();
        var db = doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var dict = ObtenerOCrearDiccionario(tr, db);

        var typedValues = new List<TypedValue>
        {
            new(70, ExcluidosVersion),
        };
        // Each name becomes one code-1 value, in the order given and with duplicates kept; an
        // empty sequence stores a record that holds only the version.
        foreach (var n in nombres) typedValues.Add(new TypedValue(1, n));
        var rb = new ResultBuffer(typedValues.ToArray());

        if (dict.Contains(KeyExcluidos))
        {
            var xrec = (Xrecord)tr.GetObject(dict.GetAt(KeyExcluidos), OpenMode.ForWrite);
            xrec.Data = rb;
        }
        else
        {
            var xrec = new Xrecord { Data = rb };
            dict.SetAt(KeyExcluidos, xrec);
            tr.AddNewlyCreatedDBObject(xrec, add: true);
        }
        tr.Commit();
    }

    public static HashSet<string>? LeerExcluidos(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!nod.Contains(DictName)) { tr.Commit(); return null; }
        var dict = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);
        if (!dict.Contains(KeyExcluidos)) { tr.Commit(); return null; }
        var xrec = (Xrecord)tr.GetObject(dict.GetAt(KeyExcluidos), OpenMode.ForRead);
        var arr  = xrec.Data?.AsArray();
        tr.Commit();

        // An empty record gives null, but a record with only the version gives an empty set, so
        // callers can tell "never saved" apart from "nothing excluded".
        if (arr is null || arr.Length <= 0) return null;
        // arr[0]: versión (70); resto: nombres (código 1).
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Starts at 1 to skip the version. Non-string values are ignored, and the set compares
        // case-insensitively, so names that differ only in case end up as one entry.
        for (int i = 1; i < arr.Length; i++)
        {
            if (arr[i].Value is string s) set.Add(s);
        }
        return set;
    }

    // ── Privado ──────────────────────────────────────────────────────────

    private static DBDictionary ObtenerOCrearDiccionario(Transaction tr, Database db)
    {
        // The NOD is opened for write even when the sub-dictionary already exists, which is why
        // each caller holds the document lock first.
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);

        if (nod.Contains(DictName))
            return (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForWrite);

        // The new dictionary is added to the NOD under DictName and then registered with the
        // caller's transaction, so it is saved only if that transaction commits.
        var dict = new DBDictionary();
        nod.SetAt(DictName, dict);
        tr.AddNewlyCreatedDBObject(dict, add: true);
        return dict;
    }
}
