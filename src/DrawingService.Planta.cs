using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelraRix.AutoCAD.Codigos;
using SelraRix.AutoCAD.Drawing;
using SelraRix.AutoCAD.Drawing.Components;
using SelraRix.AutoCAD.Models;

namespace SelraRix.AutoCAD;

/// <summary>
/// Anotaciones de planta: puntos de ubicación de los sondeos, tabla de
/// coordenadas y convenciones de materiales. Cada una es un bloque propio
/// (<see cref="NombreBloque"/>) que se rehace entero al actualizarse.
/// </summary>
public static partial class DrawingService
{
    // ── Puntos de ubicación ────────────────────────────────────────────

    /// <summary>
    /// Si el dibujo ya tiene puntos de ubicación, (re)dibuja el de cada sondeo
    /// con coordenadas, los recién agregados incluidos.
    /// </summary>
    public static void ActualizarPuntosSiExisten(Document doc, ref int total)
    {
        // This only checks that some point is placed. Once one exists, every sondeo with
        // coordinates is drawn, including ones never placed.
        if (SondeosUbicadosEnPlanta(doc.Database).Count > 0) total += DibujarPuntosPlanta(doc, _ => true);
    }

    /// <summary>Nombres (tal cual en el Excel) de los sondeos con su punto insertado en planta.</summary>
    public static HashSet<string> SondeosUbicadosEnPlanta(Transaction tr, Database db)
    {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var ubicados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in PluginState.Sondeos)
        {
            string nombre = NombreBloque.Punto(s.Nombre);
            // A definition left with no live references does not count as placed.
            if (bt.Has(nombre) && ReferenciasVigentes(tr, bt[nombre]).Count > 0)
                ubicados.Add(s.Nombre);
        }
        return ubicados;
    }

    /// <summary>Lo mismo, en una transacción propia.</summary>
    private static HashSet<string> SondeosUbicadosEnPlanta(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var ubicados = SondeosUbicadosEnPlanta(tr, db);
        tr.Commit();
        return ubicados;
    }

    /// <summary>Vuelve a trazar los puntos ya ubicados de un grupo, con su color y símbolo actuales.</summary>
    public static void RedibujarPuntosDeGrupo(Document doc, string grupo)
    {
        var ubicados = SondeosUbicadosEnPlanta(doc.Database);
        DibujarPuntosPlanta(doc, s => ubicados.Contains(s.Nombre)
            && string.Equals(s.Grupo, grupo, StringComparison.OrdinalIgnoreCase));
        doc.Editor.Regen();
    }

    /// <summary>
    /// Dibuja o actualiza el bloque de punto de cada sondeo con coordenadas que
    /// cumpla <paramref name="incluir"/>, con una referencia en (Este, Norte).
    /// Devuelve cuántos dibujó.
    /// </summary>
    internal static int DibujarPuntosPlanta(Document doc, Func<Sondeo, bool> incluir)
    {
        var db = doc.Database;
        // The config is read before the lock and outside this transaction.
        var cfg = ConfigPlanta(db);
        var excluidos = DocumentStore.LeerExcluidos(db) ?? new HashSet<string>();
        using var docLock = doc.LockDocument();
        using var tr = db.TransactionManager.StartTransaction();
        var estilos = EstilosGrupoStore.Leer(tr, db);
        var styles = TextStyleManager.Registrar(tr, db);
        int n = 0;
        foreach (var s in PluginState.Sondeos)
        {
            // Sondeos missing a coordinate, excluded ones and those the filter rejects are skipped
            // and not counted.
            if (s.Easting is not { } este || s.Northing is not { } norte
                || excluidos.Contains(s.Nombre) || !incluir(s)) continue;

            // The definition is redrawn each time, so the current group style and plan config
            // always apply.
            var defId = RehacerBloque(tr, db, NombreBloque.Punto(s.Nombre), btr =>
                PuntoUbicacionComponent.Dibujar(tr, btr, styles, s, GruposSondeo.Estilo(estilos, s.Grupo),
                    cfg.RadioPunto, cfg.AltoTextoPrincipal, cfg.MostrarCoordenadasEnEtiqueta,
                    cfg.AltoTextoCoordenadas));

            var posicion = new Point3d(este, norte, 0);
            var refs = ReferenciasVigentes(tr, defId);
            // Existing references are moved back to (Este, Norte) in world coordinates rather than
            // kept where they were. A new one is inserted only when there is none.
            if (refs.Count == 0) BloqueBuilder.InsertarEnModelo(tr, db, defId, posicion);
            foreach (var id in refs)
                ((BlockReference)tr.GetObject(id, OpenMode.ForWrite)).Position = posicion;
            n++;
        }
        tr.Commit();
        return n;
    }

    /// <summary>
    /// Nombre sugerido para el próximo sondeo: el último existente (o el último
    /// creado en esta tanda) con su número final incrementado, saltando los usados.
    /// </summary>
    public static string SiguienteNombreSondeo(IEnumerable<string> yaCreados)
    {
        var nombres = PluginState.Sondeos.Select(s => s.Nombre).Concat(yaCreados)
            .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList();
        var usados = new HashSet<string>(nombres, StringComparer.OrdinalIgnoreCase);

        // The lazy prefix leaves every trailing digit to the number, so "S10" gives "S" and "10".
        // With no names, the "S-0" default matches, so nombres.Last() is only reached when the
        // list is not empty. The last name wins, and names from this batch come after the Excel
        // ones.
        var m = Regex.Match(nombres.LastOrDefault() ?? "S-0", @"^(.*?)(\d+)$");
        // A name without trailing digits gets "-" and a count from 0, so "Norte" gives "Norte-1".
        string prefijo = m.Success ? m.Groups[1].Value : nombres.Last() + "-";
        string digitos = m.Success ? m.Groups[2].Value : "0";
        long numero = long.Parse(digitos);
        string candidato;
        // The format pads to the old digit count: "S-007" gives "S-008" and "S-99" gives "S-100".
        // Names compare case-insensitively, so an existing "s-008" makes it move on to "S-009".
        // Trailing digits beyond the range of long make long.Parse throw.
        do candidato = prefijo + (++numero).ToString(new string('0', digitos.Length));
        while (usados.Contains(candidato));
        return candidato;
    }

    // ── Tabla de coordenadas ───────────────────────────────────────────

    public static void DibujarTablaCoordenadas(Document doc, Point3d punto)
    {
        var db = doc.Database;
        double alto = ConfigPlanta(db).AltoTextoCoordenadas;
        using var tr = db.TransactionManager.StartTransaction();
        // The check comes before RehacerBloque, so an existing table is not emptied when nothing
        // is placed.
        if (SondeosUbicadosEnPlanta(tr, db).Count == 0)
            throw new InvalidOperationException("no hay sondeos ubicados en planta; ubicalos con Edit Location.");
        var defId = RehacerBloque(tr, db, NombreBloque.TablaCoordenadas(),
            btr => DibujarFilasCoordenadas(tr, db, btr, alto));
        // punto is in UCS and is converted to world coordinates before inserting.
        BloqueBuilder.InsertarEnModelo(tr, db, defId, punto.TransformBy(doc.Editor.CurrentUserCoordinateSystem));
        tr.Commit();
    }

    public static void ActualizarTablaCoordSiExiste(Document doc, ref int total)
    {
        var db = doc.Database;
        double alto = ConfigPlanta(db).AltoTextoCoordenadas;
        RehacerSiExiste(db, NombreBloque.TablaCoordenadas(),
            (tr, btr) => DibujarFilasCoordenadas(tr, db, btr, alto), ref total);
    }

    /// <summary>
    /// Una fila por sondeo ubicado en planta: nombre, N, E, cota y progresiva,
    /// ordenadas por progresiva. La progresiva es la abscisa de cada sondeo
    /// proyectado sobre la recta que une el primer y el último sondeo ubicado
    /// (en el orden del Excel), medida desde el primero.
    /// </summary>
    private static void DibujarFilasCoordenadas(Transaction tr, Database db, BlockTableRecord btr, double alto)
    {
        var ubicados = SondeosUbicadosEnPlanta(tr, db);
        var sondeos = PluginState.Sondeos
            .Where(s => ubicados.Contains(s.Nombre) && s.Easting.HasValue && s.Northing.HasValue).ToList();
        Point2d Planta(Sondeo s) => new(s.Easting!.Value, s.Northing!.Value);
        var abscisas = sondeos.Count == 0 ? new Dictionary<Sondeo, double>() : ProyeccionSeccion
            .Proyectar(Planta(sondeos[0]), Planta(sondeos[sondeos.Count - 1]), double.MaxValue, sondeos)
            .ToDictionary(p => p.Sondeo, p => p.Abscisa);
        // A sondeo missing from the projection gets a progresiva of 0.
        double Progresiva(Sondeo s) => abscisas.TryGetValue(s, out var a) ? a : 0;

        var filas = new List<string[]> { new[] { "Sondeo", "N", "E", "Cota", "Progresiva" } };
        foreach (var s in sondeos.OrderBy(Progresiva))
            filas.Add(new[]
            {
                s.Nombre,
                PuntoUbicacionComponent.FormatearValor(s.Northing, ""),
                PuntoUbicacionComponent.FormatearValor(s.Easting, ""),
                PuntoUbicacionComponent.FormatearValor(s.Elevacion, ""),
                PuntoUbicacionComponent.FormatearValor(Progresiva(s), ""),
            });

        // Origen en la esquina superior izquierda; anchos en alturas de texto.
        double[] anchos = { 8 * alto, 10 * alto, 10 * alto, 7 * alto, 9 * alto };
        // Example: alto 2 gives column widths of 16, 20, 20, 14 and 18 (88 in all) and rows 4
        // high, growing downward from y = 0.
        double altoFila = 2 * alto;
        double ancho = anchos.Sum();
        var styles = TextStyleManager.Registrar(tr, db);

        // filas.Count rows, the header included, need one more horizontal line than rows.
        for (int f = 0; f <= filas.Count; f++)
            Agregar(tr, btr, new Line(new Point3d(0, -f * altoFila, 0), new Point3d(ancho, -f * altoFila, 0)));
        double x = 0;
        for (int c = 0; c <= anchos.Length; c++)
        {
            Agregar(tr, btr, new Line(new Point3d(x, 0, 0), new Point3d(x, -filas.Count * altoFila, 0)));
            if (c < anchos.Length) x += anchos[c];
        }

        for (int f = 0; f < filas.Count; f++)
        {
            x = 0;
            for (int c = 0; c < anchos.Length; c++)
            {
                // Each baseline sits half a text height above the row's bottom line and half a
                // text height in from the column's left line.
                Agregar(tr, btr, new DBText
                {
                    TextString = filas[f][c],
                    Height = alto,
                    TextStyleId = styles.Dato,
                    Position = new Point3d(x + alto / 2, -(f + 1) * altoFila + alto / 2, 0),
                });
                x += anchos[c];
            }
        }
    }

    // ── Convenciones ───────────────────────────────────────────────────

    public static void DibujarConvenciones(Document doc, Point3d punto, AlcanceConvenciones alcance)
    {
        var db = doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var defId = RehacerBloque(tr, db, NombreBloque.Leyenda(),
            btr => DibujarMuestrasMateriales(tr, db, btr, alcance));
        // Each call inserts a new reference, and existing references also show the redrawn
        // definition.
        BloqueBuilder.InsertarEnModelo(tr, db, defId, punto.TransformBy(doc.Editor.CurrentUserCoordinateSystem));
        tr.Commit();
    }

    /// <summary>
    /// Si el dibujo tiene la leyenda, la rehace con los materiales actuales del
    /// Excel. Se rehace con <see cref="AlcanceConvenciones.Todos"/>, el alcance con
    /// el que la dibuja TLCONVENCIONES.
    /// </summary>
    public static void ActualizarLeyendaSiExiste(Document doc, ref int total)
    {
        var db = doc.Database;
        RehacerSiExiste(db, NombreBloque.Leyenda(),
            (tr, btr) => DibujarMuestrasMateriales(tr, db, btr, AlcanceConvenciones.Todos), ref total);
    }

    /// <summary>
    /// Una muestra (rectángulo con el sombreado del material) y su nombre por
    /// material, de arriba abajo, a la altura de texto de los perfiles.
    /// Todos: los de la hoja de materiales más los litotipos de los sondeos;
    /// Actuales: sólo los litotipos presentes en los sondeos.
    /// </summary>
    private static void DibujarMuestrasMateriales(Transaction tr, Database db, BlockTableRecord btr,
        AlcanceConvenciones alcance)
    {
        var presentes = PluginState.Sondeos.SelectMany(s => s.Capas).Select(c => c.Tipo);
        var materiales = (alcance == AlcanceConvenciones.Todos
                ? PluginState.Materiales.Keys.Concat(presentes)
                : presentes)
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        double alto = PluginState.Layout.AltoTextoDato;
        var styles = TextStyleManager.Registrar(tr, db);

        for (int i = 0; i < materiales.Count; i++)
        {
            string nombre = materiales[i];
            // Rows step by 3 * alto. Each box is 2 * alto high and 4 * alto wide, with the name
            // starting at x = 5 * alto. Example: alto 2 and i = 1 give a box from y = -10 to y =
            // -6.
            double yArriba = -i * 3 * alto;
            double yAbajo = yArriba - 2 * alto;
            var borde = new Polyline();
            borde.AddVertexAt(0, new Point2d(0, yAbajo), 0, 0, 0);
            borde.AddVertexAt(1, new Point2d(4 * alto, yAbajo), 0, 0, 0);
            borde.AddVertexAt(2, new Point2d(4 * alto, yArriba), 0, 0, 0);
            borde.AddVertexAt(3, new Point2d(0, yArriba), 0, 0, 0);
            borde.Closed = true;
            // The border must be in the database before the hatch, because AppendLoop takes its
            // ObjectId.
            Agregar(tr, btr, borde);
            SombrearMaterial(tr, btr, borde, nombre);

            Agregar(tr, btr, new DBText
            {
                TextString = nombre,
                Height = alto,
                TextStyleId = styles.Dato,
                Position = new Point3d(5 * alto, yAbajo + alto / 2, 0),
            });
        }
    }

    /// <summary>
    /// Sombrea un contorno ya agregado con el patrón y el color del material, como la columna de los
    /// perfiles; un material sin estilo va sólido en su color por defecto.
    /// </summary>
    private static void SombrearMaterial(Transaction tr, BlockTableRecord btr, Polyline borde, string material)
    {
        // A material missing from the sheet, or with a null entry, is drawn solid in its default
        // colour.
        if (!PluginState.Materiales.TryGetValue(material, out var mat) || mat == null)
        {
            var (r, g, b) = HatchPatterns.DefaultColorFor(material);
            mat = new MaterialEstilo { Nombre = material, R = r, G = g, B = b, Patron = "SOLID" };
        }
        var h = Agregar(tr, btr, new Hatch());
        h.SetDatabaseDefaults();
        // The hatch is not associative, so it does not follow later changes to the border.
        h.Associative = false;
        h.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { borde.ObjectId });
        h.SetHatchPattern(HatchPatternType.PreDefined, mat.Patron);
        // A zero or negative Escala uses 0.005, and the result is then kept within 0.001..10.
        // Example: Escala 50 gives 10.
        h.PatternScale = Math.Max(0.001, Math.Min(10.0, mat.Escala <= 0 ? 0.005 : mat.Escala));
        h.Color = Color.FromRgb(mat.R, mat.G, mat.B);
        h.EvaluateHatch(true);
    }

    // ── Comunes de planta ──────────────────────────────────────────────

    /// <summary>Medidas de los puntos guardadas en el dibujo; si no hay, las de la sesión.</summary>
    private static UbicacionConfig ConfigPlanta(Database db) =>
        DocumentStore.LeerUbicacionConfig(db) ?? PluginState.Ubicacion;

    /// <summary>
    /// Crea la definición <paramref name="nombre"/> o vacía la existente, la
    /// dibuja con <paramref name="dibujar"/> y avisa a sus referencias.
    /// </summary>
    private static ObjectId RehacerBloque(Transaction tr, Database db, string nombre,
        Action<BlockTableRecord> dibujar)
    {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        bool existia = bt.Has(nombre);
        BlockTableRecord btr;
        if (existia)
        {
            btr = (BlockTableRecord)tr.GetObject(bt[nombre], OpenMode.ForWrite);
            // The ids are copied first so erasing does not change the collection being enumerated.
            // The definition keeps its ObjectId, so its references still point to it.
            foreach (var id in btr.Cast<ObjectId>().ToList())
                tr.GetObject(id, OpenMode.ForWrite).Erase();
        }
        else
        {
            bt.UpgradeOpen();
            btr = new BlockTableRecord { Name = nombre };
            bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);
        }
        dibujar(btr);
        // A freshly created definition has no references to notify.
        if (existia) BloqueBuilder.NotificarReferencias(tr, btr);
        return btr.ObjectId;
    }

    /// <summary>
    /// Si el dibujo tiene la definición <paramref name="nombre"/>, la rehace con
    /// <paramref name="dibujar"/> y la suma a <paramref name="total"/>.
    /// </summary>
    private static void RehacerSiExiste(Database db, string nombre, Action<Transaction, BlockTableRecord> dibujar,
        ref int total)
    {
        using var tr = db.TransactionManager.StartTransaction();
        // Returning without Commit disposes the transaction, which aborts it, and nothing has been
        // changed at that point.
        if (!((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead)).Has(nombre)) return;
        RehacerBloque(tr, db, nombre, btr => dibujar(tr, btr));
        tr.Commit();
        // total counts rebuilt definitions, not their references.
        total++;
    }

    /// <summary>Agrega la entidad a la definición y a la transacción.</summary>
    private static T Agregar<T>(Transaction tr, BlockTableRecord btr, T entidad) where T : Entity
    {
        btr.AppendEntity(entidad);
        tr.AddNewlyCreatedDBObject(entidad, true);
        return entidad;
    }

    /// <summary>Referencias vigentes (no borradas) de una definición.</summary>
    private static List<ObjectId> ReferenciasVigentes(Transaction tr, ObjectId defId)
    {
        var btr = (BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead);
        // Only direct references are returned.
        return btr.GetBlockReferenceIds(true, false).Cast<ObjectId>().Where(id => !id.IsErased).ToList();
    }
}
