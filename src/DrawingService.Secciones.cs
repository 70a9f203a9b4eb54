using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelraRix.AutoCAD.Drawing;

namespace SelraRix.AutoCAD;

/// <summary>Líneas de sección: crearlas, guardar su config y mantener sus nombres únicos.</summary>
public static partial class DrawingService
{
    /// <summary>Primer nombre "S-n" que no usa ninguna línea ni vista de sección.</summary>
    public static string SiguienteNombreEje(Document doc)
    {
        HashSet<string> usados = NombresDeSecciones(doc.Database);
        for (int n = 1; ; n++)
        {
            string nombre = "S-" + n;
            if (!usados.Contains(nombre)) return nombre;
        }
    }

    /// <summary><paramref name="deseado"/> si está libre entre líneas y vistas; si no, una variante libre.</summary>
    public static string NombreSeccionLibre(Document doc, string deseado) =>
        VarianteLibre(deseado, NombresDeSecciones(doc.Database));

    /// <summary>Crea la línea de sección entre p1 y p2 (WCS) y devuelve su referencia.</summary>
    public static ObjectId CrearDefinicionSeccion(Document doc, Point3d p1, Point3d p2, SeccionConfig cfg)
    {
        Database db = doc.Database;
        using Transaction tr = db.TransactionManager.StartTransaction();
        ObjectId id = LineaSeccion.Crear(tr, db, p1, p2, cfg);
        tr.Commit();
        return id;
    }

    /// <summary>Guarda la config en la línea y rehace su bloque (rótulo y triángulos).</summary>
    public static void GuardarConfigSeccion(Document doc, ObjectId lineaId, SeccionConfig cfg)
    {
        using Transaction tr = doc.Database.TransactionManager.StartTransaction();
        SeccionStore.Guardar(tr, lineaId, cfg);
        LineaSeccion.AplicarConfig(tr, lineaId, cfg);
        tr.Commit();
    }

    /// <summary>
    /// Renombra las líneas cuyo nombre repite el de otra línea; <paramref name="idQueCede"/> es
    /// la que cede. El nombre nuevo queda libre también entre las vistas. Devuelve cuántas cambió.
    /// </summary>
    public static int DesambiguarNombresSecciones(Document doc, ObjectId idQueCede = default)
    {
        Database db = doc.Database;
        HashSet<string> ocupados = NombresDeSecciones(db);
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int cambios = 0;
        using Transaction tr = db.TransactionManager.StartTransaction();
        // La que cede va al final: las demás conservan su nombre.
        foreach ((ObjectId id, SeccionConfig cfg) in SeccionStore.Enumerar(tr, db).OrderBy(l => l.Id == idQueCede))
        {
            if (string.IsNullOrWhiteSpace(cfg.Nombre) || vistos.Add(cfg.Nombre)) continue;
            cfg.Nombre = VarianteLibre(cfg.Nombre, ocupados);
            ocupados.Add(cfg.Nombre);
            vistos.Add(cfg.Nombre);
            SeccionStore.Guardar(tr, id, cfg);
            LineaSeccion.AplicarConfig(tr, id, cfg);
            cambios++;
        }

        tr.Commit();
        return cambios;
    }

    /// <summary>Nombres de las líneas de sección y de las vistas de sección del dibujo.</summary>
    private static HashSet<string> NombresDeSecciones(Database db)
    {
        var nombres = new HashSet<string>(ConfigsDeVistas(db).Select(v => v.Cfg.Nombre),
            StringComparer.OrdinalIgnoreCase);
        using Transaction tr = db.TransactionManager.StartTransaction();
        foreach (var par in SeccionStore.Enumerar(tr, db)) nombres.Add(par.Config.Nombre);
        tr.Commit();
        return nombres;
    }

    private static string VarianteLibre(string deseado, HashSet<string> usados)
    {
        if (!usados.Contains(deseado)) return deseado;
        for (int n = 2; ; n++)
        {
            string nombre = $"{deseado} ({n})";
            if (!usados.Contains(nombre)) return nombre;
        }
    }
}
