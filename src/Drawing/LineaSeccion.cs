using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using SelraRix.AutoCAD.Codigos;

namespace SelraRix.AutoCAD.Drawing;

/// <summary>
/// Linea seccion = referencia a un bloque anonimo propio en la capa TL-Secciones: una
/// polilinea horizontal + triangulo a cada extremo + rotulo. Su posicion y angulo viven en
/// el BlockTransform; nombre y altura de texto, en la config guardada aparte.
/// </summary>
public static class LineaSeccion
{
    // Proporciones de los triangulos respecto a la altura de texto: la referencia es 3/4 del texto.
    private const double MedioBaseRel = 0.6;
    private const double AlturaRel = 1.0;
    private const double HuecoRel = 0.15;
    private const double FactorTriangulo = 0.75;

    /// <summary>Crea la linea entre p1 y p2 y guarda su config. El angulo sale de la direccion p1-&gt;p2.</summary>
    public static ObjectId Crear(Transaction tr, Database db, Point3d p1, Point3d p2,
        SeccionConfig cfg)
    {
        // The layer has to exist before Layer is assigned below, because AutoCAD rejects an
        // unknown layer name.
        SeccionStore.AsegurarCapa(tr, db);
        ObjectId btrId = NuevoBloque(tr, db);
        Llenar(tr, db, btrId, p1.DistanceTo(p2), cfg.Nombre, new Medidas(cfg.AlturaTexto));

        // Local X runs along p1->p2. Only the XY direction sets the rotation, and the Z of p2 is
        // not used.
        BlockReference br = new(p1, btrId)
        {
            Rotation = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X),
            Layer = SeccionStore.Capa,
        };
        BlockTableRecord space = (BlockTableRecord)tr.GetObject(
            SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        space.AppendEntity(br);
        tr.AddNewlyCreatedDBObject(br, true);

        // The reference must already be in the database, since Guardar opens it by ObjectId to
        // attach the extension dictionary that Parece looks for.
        SeccionStore.Guardar(tr, br.ObjectId, cfg);
        return br.ObjectId;
    }

    /// <summary>
    /// Una linea de seccion es una referencia a bloque en la capa de secciones que ademas
    /// tiene diccionario de extension.
    /// </summary>
    public static bool Parece(Entity e)
    {
        // Only the presence of an extension dictionary is checked, not the section Xrecord itself;
        // Enumerar adds that check through Leer.
        return e is BlockReference
               && !e.ExtensionDictionary.IsNull
               && string.Equals(e.Layer, SeccionStore.Capa, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Extremos en coordenadas del dibujo, a partir del largo del bloque y su BlockTransform.</summary>
    public static bool Extremos(Transaction tr, ObjectId lineaId, out Point2d p1, out Point2d p2)
    {
        p1 = p2 = Point2d.Origin;
        if (lineaId.IsNull || lineaId.IsErased)
        {
            return false;
        }

        if (tr.GetObject(lineaId, OpenMode.ForRead) is not BlockReference br)
        {
            return false;
        }

        double largo = LargoLocal(tr, br);
        if (largo < 1e-9)
        {
            return false;
        }

        // BlockTransform carries the insertion point, rotation and scale, so local (largo, 0)
        // lands on the far end. Example: position (10, 5), rotation 90 degrees, largo 4 and unit
        // scale give p2 = (10, 9).
        Matrix3d m = br.BlockTransform;
        Point3d a = Point3d.Origin.TransformBy(m);
        Point3d b = new Point3d(largo, 0.0, 0.0).TransformBy(m);
        p1 = new Point2d(a.X, a.Y);
        p2 = new Point2d(b.X, b.Y);
        return true;
    }

    /// <summary>Extremos y medidas de la propia entidad, leyendo su config en una transaccion propia.</summary>
    public static bool Medir(BlockReference br, out Point3d a, out Point3d b,
        out double largoLocal, out string nombre, out Medidas medidas)
    {
        a = b = Point3d.Origin;
        largoLocal = 0.0;
        nombre = "";
        medidas = new Medidas(1.0);

        Database db = br.Database;
        // Database is null for an entity that is not database-resident, and then there is nothing
        // to read.
        if (db is null)
        {
            return false;
        }

        try
        {
            using Transaction tr = db.TransactionManager.StartTransaction();
            // A missing config falls back to the default, so this measures even lines that Leer
            // would not recognise.
            SeccionConfig cfg = SeccionStore.Leer(tr, br.ObjectId) ?? SeccionConfig.Default;
            nombre = cfg.Nombre;
            medidas = new Medidas(cfg.AlturaTexto);
            largoLocal = LargoLocal(tr, br);
            // The transaction only reads. br is the caller's object, so BlockTransform stays
            // readable after the commit.
            tr.Commit();
            if (largoLocal < 1e-9)
            {
                return false;
            }

            Matrix3d m = br.BlockTransform;
            a = Point3d.Origin.TransformBy(m);
            b = new Point3d(largoLocal, 0.0, 0.0).TransformBy(m);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Longitud de la polilinea del bloque (extremo horizontal en x = largo).</summary>
    private static double LargoLocal(Transaction tr, BlockReference br)
    {
        // Llenar puts vertex 0 at the origin and vertex 1 at (largo, 0), so the X of vertex 1 is
        // the length. Solids and text are skipped, and with no two-vertex polyline the result is
        // 0, which callers treat as "not a line".
        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
        foreach (ObjectId id in btr)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is Polyline pl && pl.NumberOfVertices == 2)
            {
                return pl.GetPoint3dAt(1).X;
            }
        }

        return 0.0;
    }

    /// <summary>Redimensiona el bloque al largo indicado y re-centra marcas y texto.</summary>
    public static void Reconstruir(BlockReference br, double largoLocal)
    {
        Database db = br.Database;
        if (db is null)
        {
            return;
        }

        using Transaction tr = db.TransactionManager.StartTransaction();
        try
        {
            SeccionConfig cfg = SeccionStore.Leer(tr, br.ObjectId) ?? SeccionConfig.Default;
            // This must run before Ajustar or Llenar, because editing a definition shared with a
            // copy would resize every reference that uses it.
            ObjectId btrId = AsegurarBloquePropio(tr, br);
            Medidas m = new(cfg.AlturaTexto);
            if (!Ajustar(tr, btrId, largoLocal, cfg.Nombre, m))
            {
                // Material anterior al regimen: se rehace por completo.
                Llenar(tr, db, btrId, largoLocal, cfg.Nombre, m);
            }

            br.RecordGraphicsModified(true);
            tr.Commit();
        }
        catch
        {
            // Aborting also undoes any switch to a private definition made by
            // AsegurarBloquePropio.
            tr.Abort();
        }
    }

    /// <summary>
    /// Reaplica la config al bloque dentro de la transaccion dada: nombre del rotulo y
    /// medidas segun la altura de texto.
    /// </summary>
    public static void AplicarConfig(Transaction tr, ObjectId lineaId, SeccionConfig cfg)
    {
        // The caller owns the transaction. Nothing is committed or aborted here, so edits made
        // before an exception remain in it.
        try
        {
            if (tr.GetObject(lineaId, OpenMode.ForRead) is not BlockReference br)
            {
                return;
            }

            if (!Parece(br))
            {
                return;
            }

            double largo = LargoLocal(tr, br);
            if (largo < 1e-9)
            {
                return;
            }

            ObjectId btrId = AsegurarBloquePropio(tr, br);
            Medidas m = new(cfg.AlturaTexto);
            if (!Ajustar(tr, btrId, largo, cfg.Nombre, m))
            {
                Llenar(tr, br.Database, btrId, largo, cfg.Nombre, m);
            }

            br.RecordGraphicsModified(true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Blindaje del bloque anonimo: si otra referencia comparte la definicion (copy, array,
    /// mirror...), se le da un bloque propio antes de tocar nada; asi sus medidas dejan de
    /// ir enganchadas al original.
    /// </summary>
    private static ObjectId AsegurarBloquePropio(Transaction tr, BlockReference br)
    {
        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
        // The count includes br itself, so 1 or less means no other direct reference shares the
        // definition.
        if (btr.GetBlockReferenceIds(true, true).Count <= 1)
        {
            return br.BlockTableRecord;
        }

        // The new definition is empty, so the Ajustar that follows finds no polyline and returns
        // false, and Llenar draws it from scratch. The old definition stays with the other
        // references.
        ObjectId nuevo = NuevoBloque(tr, br.Database);
        if (!br.IsWriteEnabled)
        {
            br.UpgradeOpen();
        }

        br.BlockTableRecord = nuevo;
        return nuevo;
    }

    private static ObjectId NuevoBloque(Transaction tr, Database db)
    {
        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        // A name of "*U" asks AutoCAD for a new anonymous block, and the database gives it its own
        // unique *U name, so each line can own its definition.
        BlockTableRecord btr = new() { Name = "*U" };
        ObjectId id = bt.Add(btr);
        tr.AddNewlyCreatedDBObject(btr, true);
        return id;
    }

    /// <summary>
    /// Rellena la definicion, quitando antes lo que tuviera: horizontal + triangulo a cada
    /// extremo + rotulo. El rotulo va debajo de la linea.
    /// </summary>
    private static void Llenar(Transaction tr, Database db, ObjectId btrId, double largo,
        string nombre, Medidas m)
    {
        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForWrite);
        foreach (ObjectId id in btr)
        {
            tr.GetObject(id, OpenMode.ForWrite).Erase();
        }

        Polyline pl = new();
        pl.AddVertexAt(0, Point2d.Origin, 0, 0, 0);
        pl.AddVertexAt(1, new Point2d(largo, 0.0), 0, 0, 0);
        Agregar(tr, db, btr, pl);
        Agregar(tr, db, btr, Triangulo(m.MedioBase, m));
        // Centres at MedioBase and largo - MedioBase keep each triangle's base within 0..largo,
        // with one corner on each end. When largo is less than 2 * MedioBase, the two triangles
        // overlap.
        Agregar(tr, db, btr, Triangulo(largo - m.MedioBase, m));
        if (nombre.Length > 0)
        {
            AgregarTexto(tr, db, btrId, nombre, m);
        }
    }

    private static void AgregarTexto(Transaction tr, Database db, ObjectId btrId, string nombre,
        Medidas m)
    {
        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForWrite);
        DBText txt = new();
        Agregar(tr, db, btr, txt);
        ColocarTexto(txt, nombre, m, EstiloRotulo(tr, db));
    }

    private static ObjectId EstiloRotulo(Transaction tr, Database db)
    {
        return TextStyleManager.Registrar(tr, db).Dato;
    }

    private static void ColocarTexto(DBText txt, string nombre, Medidas m, ObjectId estilo)
    {
        if (!txt.IsWriteEnabled)
        {
            txt.UpgradeOpen();
        }

        txt.TextString = nombre;
        txt.TextStyleId = estilo;
        txt.Height = m.Texto;
        // With default justification, Position is the left baseline point. The text sits below y =
        // 0 by its height plus the gap, on the opposite side from the triangles. Example: height
        // 2.5 gives y = -2.78125.
        txt.Position = new Point3d(0.0, -(m.Texto + m.Hueco), 0.0);
    }

    private static void Agregar(Transaction tr, Database db, BlockTableRecord btr, Entity e)
    {
        e.SetDatabaseDefaults(db);
        // With layer 0 and ByBlock colour, the parts take the layer and colour of the reference,
        // which Crear puts on the sections layer.
        e.Layer = "0";
        e.ColorIndex = 0; // BYBLOCK
        btr.AppendEntity(e);
        tr.AddNewlyCreatedDBObject(e, true);
    }

    private static Solid Triangulo(double x, Medidas m)
    {
        return new Solid(new Point3d(x - m.MedioBase, m.Hueco, 0.0),
            new Point3d(x + m.MedioBase, m.Hueco, 0.0),
            new Point3d(x, m.Hueco + m.Altura, 0.0));
    }

    /// <summary>
    /// Ajusta una definicion YA hecha por este regimen: mueve el extremo de la polilinea y
    /// los dos primeros triangulos (ordenados por su primer vertice) a sus posiciones nuevas,
    /// y pone, ajusta o quita el rotulo. false = material anterior a este regimen: sin
    /// tocar, y que lo rehaga Llenar.
    /// </summary>
    private static bool Ajustar(Transaction tr, ObjectId btrId, double largo, string nombre,
        Medidas m)
    {
        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
        Polyline? pl = null;
        DBText? txt = null;
        List<Solid> tris = new();
        foreach (ObjectId id in btr)
        {
            switch (tr.GetObject(id, OpenMode.ForRead))
            {
                case Polyline p when p.NumberOfVertices == 2:
                    pl = p;
                    break;
                case Solid so:
                    tris.Add(so);
                    break;
                case DBText t:
                    txt = t;
                    break;
            }
        }

        // Everything so far was opened for read, so returning false here leaves the definition
        // untouched.
        if (pl is null || tris.Count < 2)
        {
            return false;
        }

        pl.UpgradeOpen();
        pl.SetPointAt(1, new Point2d(largo, 0.0));
        // Sorting by the X of the first vertex sends the leftmost solid to the start end and the
        // next one to the far end. Solids beyond the second are left as they are.
        tris.Sort((a, b) => a.GetPointAt(0).X.CompareTo(b.GetPointAt(0).X));
        Colocar(tris[0], m.MedioBase, m);
        Colocar(tris[1], largo - m.MedioBase, m);
        if (nombre.Length > 0)
        {
            if (txt is null)
            {
                AgregarTexto(tr, pl.Database, btrId, nombre, m);
            }
            else
            {
                ColocarTexto(txt, nombre, m, EstiloRotulo(tr, pl.Database));
            }
        }
        else if (txt is not null)
        {
            // Era con nombre y ahora no: se borra el rotulo.
            txt.UpgradeOpen();
            txt.Erase();
        }

        return true;
    }

    private static void Colocar(Solid tri, double x, Medidas m)
    {
        tri.UpgradeOpen();
        tri.SetPointAt(0, new Point3d(x - m.MedioBase, m.Hueco, 0.0));
        tri.SetPointAt(1, new Point3d(x + m.MedioBase, m.Hueco, 0.0));
        tri.SetPointAt(2, new Point3d(x, m.Hueco + m.Altura, 0.0));
        // The fourth point equals the third, so the four-point Solid shows as a triangle, the same
        // shape Triangulo builds from three points.
        tri.SetPointAt(3, new Point3d(x, m.Hueco + m.Altura, 0.0));
    }

    /// <summary>
    /// Migracion del dibujo: las polilineas del regimen viejo en la capa de secciones que
    /// tienen config pasan a bloque. La config y el handle se recogen ANTES de borrar la
    /// original, y las vistas que apuntaban al handle viejo se renombran al nuevo.
    /// Devuelve las migradas.
    /// </summary>
    public static int Migrar(Document doc)
    {
        Database db = doc.Database;
        using Transaction tr = db.TransactionManager.StartTransaction();
        // Lines are collected first and converted afterwards, because Crear appends to model space
        // and the loop must not change the block it is enumerating.
        List<(ObjectId Id, Point3d A, Point3d B, SeccionConfig Cfg, string Handle)> viejas = new();
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(
                     SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Polyline pl || pl.NumberOfVertices < 2)
            {
                continue;
            }

            if (!string.Equals(pl.Layer, SeccionStore.Capa, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            SeccionConfig? cfg = SeccionStore.Leer(tr, id);
            if (cfg is null)
            {
                continue;
            }

            viejas.Add((id, pl.GetPoint3dAt(0), pl.GetPoint3dAt(1), cfg, pl.Handle.ToString()));
        }

        if (viejas.Count == 0)
        {
            tr.Commit();
            return 0;
        }

        foreach ((ObjectId id, Point3d a, Point3d b, SeccionConfig cfg, string handle) in viejas)
        {
            // Only the first two vertices carry over, and Crear writes the config onto the new
            // reference.
            ObjectId nuevoId = Crear(tr, db, a, b, cfg);
            string nuevoHandle = tr.GetObject(nuevoId, OpenMode.ForRead).Handle.ToString();
            // The old handle was captured during the scan, and the polyline is erased only after
            // the views point to the new handle.
            ReapuntarVistas(tr, db, handle, nuevoHandle);
            tr.GetObject(id, OpenMode.ForWrite).Erase();
        }

        tr.Commit();
        return viejas.Count;
    }

    /// <summary>
    /// Renombra los bloques de vista de seccion cuyo nombre lleva el handle viejo
    /// ("{handle}_{n}") para que lleven el handle nuevo, conservando el numero.
    /// </summary>
    private static void ReapuntarVistas(Transaction tr, Database db, string handleViejo,
        string handleNuevo)
    {
        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        List<(ObjectId Id, string Nuevo)> renombres = new();
        foreach (ObjectId id in bt)
        {
            NombreBloque.Partes? p = NombreBloque.Analizar(((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name);
            if (p?.Tipo != NombreBloque.TipoSeccion)
            {
                continue;
            }

            // Resto has the form "{handle}_{n}" and is split at the first underscore; an index of
            // 0 or -1 means there is no handle or no separator. Example: Resto "2A4_3" with old
            // handle "2A4" becomes NombreBloque.Seccion(new handle, 3).
            int guion = p.Resto.IndexOf('_');
            if (guion <= 0
                || !string.Equals(p.Resto[..guion], handleViejo, StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(p.Resto[(guion + 1)..], out int n))
            {
                continue;
            }

            renombres.Add((id, NombreBloque.Seccion(handleNuevo, n)));
        }

        // The renames are applied after the scan rather than while the block table is being
        // enumerated.
        foreach ((ObjectId id, string nuevo) in renombres)
        {
            ((BlockTableRecord)tr.GetObject(id, OpenMode.ForWrite)).Name = nuevo;
        }
    }

    /// <summary>
    /// Medidas del trazado derivadas de la altura de texto; una altura no positiva cuenta
    /// como 1.
    /// </summary>
    public readonly struct Medidas
    {
        public readonly double Texto;
        public readonly double MedioBase;
        public readonly double Altura;
        public readonly double Hueco;

        public Medidas(double alturaTexto)
        {
            if (alturaTexto <= 0.0)
            {
                alturaTexto = 1.0;
            }

            Texto = alturaTexto;
            // Example: height 2.5 gives an anchor of 1.875, MedioBase 1.125, Altura 1.875 and
            // Hueco 0.28125. A non-positive height gives an anchor of 0.75.
            double anclaje = alturaTexto * FactorTriangulo;
            MedioBase = MedioBaseRel * anclaje;
            Altura = AlturaRel * anclaje;
            Hueco = HuecoRel * anclaje;
        }
    }
}
