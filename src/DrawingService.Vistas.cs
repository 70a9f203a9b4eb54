using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelraRix.AutoCAD.Codigos;
using SelraRix.AutoCAD.Drawing;
using SelraRix.AutoCAD.Models;

namespace SelraRix.AutoCAD;

/// <summary>
/// Vistas de sección: los bloques "SelraRix_section_{handleLinea}_{n}". Cada una es el corte 2D de su línea:
/// marco con grilla de cotas y abscisas, título, los sondeos ubicados en planta dentro del buffer, los puntos de
/// referencia y las superficies. El origen del bloque es la esquina inferior izquierda del marco (abscisa 0,
/// cota inferior); la configuración va en la definición (<see cref="VistaSeccionStore"/>).
/// </summary>
public static partial class DrawingService
{
    /// <summary>Vista nueva de la línea en <paramref name="punto"/> (WCS), con la config por defecto y el primer
    /// estilo del dibujo. Devuelve el nombre del bloque, o "" si la línea no es una línea de sección.</summary>
    public static string CrearVistaSeccion(Document doc, ObjectId linea, Point3d punto)
    {
        var estilos = EstilosStore.AsegurarPredeterminados(doc);
        var db = doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var cfg = ConfigVistaNueva(tr, linea, VistaSeccionConfig.Default.BufferAncho, estilos[0].Nombre,
            new List<SuperficieConfig>(), estilos);
        // Returning without Commit discards the open transaction.
        if (cfg == null) return "";
        var (nombre, defId) = CrearDefinicionVista(tr, db, linea, cfg, estilos);
        BloqueBuilder.InsertarEnModelo(tr, db, defId, punto);
        tr.Commit();
        return nombre;
    }

    /// <summary>Los bloques de vista de la línea que tienen alguna referencia en el dibujo.</summary>
    public static List<string> EnumerarVistas(Document doc, ObjectId linea)
    {
        var db = doc.Database;
        // The trailing underscore keeps handle "1A" from matching views of handle "1A3". The match
        // ignores case.
        string prefijo = linea.Handle + "_";
        var vistas = new List<string>();
        using var tr = db.TransactionManager.StartTransaction();
        foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
        {
            var btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            if (NombreBloque.Analizar(btr.Name) is { Tipo: NombreBloque.TipoSeccion } p
                && p.Resto.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase)
                && ReferenciasVigentes(tr, id).Count > 0)
                vistas.Add(btr.Name);
        }
        tr.Commit();
        return vistas;
    }

    public static bool EsBloqueDeSeccion(string nombreBloque) =>
        NombreBloque.Analizar(nombreBloque)?.Tipo == NombreBloque.TipoSeccion;

    /// <summary>La línea de sección de la vista (el handle de su nombre); ObjectId.Null si ya no está.</summary>
    public static ObjectId ResolverLineaDeVista(Database db, string nombreBloque)
    {
        if (NombreBloque.Analizar(nombreBloque) is not { Tipo: NombreBloque.TipoSeccion } partes) return ObjectId.Null;
        // The handle is the hex text before the first underscore of the rest of the name. An empty
        // handle is rejected.
        int guion = partes.Resto.IndexOf('_');
        if (guion <= 0
            || !long.TryParse(partes.Resto[..guion], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long h)
            || !db.TryGetObjectId(new Handle(h), out ObjectId id) || id.IsErased)
            return ObjectId.Null;
        using var tr = db.TransactionManager.StartTransaction();
        // The handle must still point to an object carrying section data, not just to any live
        // object.
        bool esLinea = SeccionStore.Leer(tr, id) != null;
        tr.Commit();
        return esLinea ? id : ObjectId.Null;
    }

    /// <summary>Guarda la config en la definición de la vista y la redibuja (si su línea sigue en el dibujo).</summary>
    public static void GuardarConfigYRedibujarVista(Document doc, string nombreBloque, VistaSeccionConfig vista)
    {
        var db = doc.Database;
        // Resolved before the transaction starts because ResolverLineaDeVista runs its own
        // transaction.
        ObjectId lineaId = ResolverLineaDeVista(db, nombreBloque);
        var estilos = EstilosStore.LeerConPredeterminados(db);
        using var tr = db.TransactionManager.StartTransaction();
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // Returning without Commit leaves the drawing unchanged when the block does not exist.
        if (!bt.Has(nombreBloque)) return;
        // When the line is gone, the config is still saved but the existing geometry is kept as
        // is.
        if (!lineaId.IsNull)
            RehacerBloque(tr, db, nombreBloque, btr => DibujarVista(tr, db, btr, lineaId, vista, estilos));
        VistaSeccionStore.Guardar(tr, bt[nombreBloque], vista);
        tr.Commit();
    }

    /// <summary>
    /// Lleva a las vistas los estilos renombrados (viejo → nuevo), los cambiados (copia sus tamaños y redibuja) y
    /// los eliminados (quedan sin estilo, con sus tamaños). Devuelve cuántas vistas cambiaron.
    /// </summary>
    public static int ReconciliarEstilos(Document doc, Dictionary<string, string> renombres,
        IEnumerable<string> estilosCambiados, IEnumerable<string>? eliminados)
    {
        var estilos = EstilosStore.LeerConPredeterminados(doc.Database);
        var cambiados = new HashSet<string>(estilosCambiados, StringComparer.OrdinalIgnoreCase);
        var quitados = new HashSet<string>(eliminados ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var aRedibujar = new List<(string Bloque, VistaSeccionConfig Cfg)>();
        foreach (var (bloque, cfg) in ConfigsDeVistas(doc.Database))
        {
            bool cambia = false;
            // The rename is applied first, so the deletion and change checks below see the style's
            // new name.
            if (renombres.TryGetValue(cfg.Estilo, out string nuevo)) { cfg.Estilo = nuevo; cambia = true; }
            // A deleted style leaves the view with no style. Its copied sizes stay in the config.
            if (quitados.Contains(cfg.Estilo)) { cfg.Estilo = ""; cambia = true; }
            else if (cambiados.Contains(cfg.Estilo) && EstilosStore.Buscar(estilos, cfg.Estilo) is { } e)
            {
                cfg.CopiarTamanosDe(e);
                cambia = true;
            }
            if (cambia) aRedibujar.Add((bloque, cfg));
        }
        // Redrawing happens after enumeration because each call opens and commits its own
        // transaction.
        foreach (var (bloque, cfg) in aRedibujar) GuardarConfigYRedibujarVista(doc, bloque, cfg);
        return aRedibujar.Count;
    }

    /// <summary>Renombra las vistas cuyo nombre repite el de otra vista (la más nueva cede), a un nombre libre
    /// entre líneas y vistas. Devuelve cuántas cambió.</summary>
    public static int DesambiguarNombresVistas(Document doc)
    {
        HashSet<string> ocupados = NombresDeSecciones(doc.Database);
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var renombradas = new List<(string Bloque, VistaSeccionConfig Cfg)>();
        foreach (var (bloque, cfg) in ConfigsDeVistas(doc.Database))
        {
            // vistos.Add returns false on a repeated name, so the first view met in block table
            // order keeps it. Blank names are never renamed.
            if (string.IsNullOrWhiteSpace(cfg.Nombre) || vistos.Add(cfg.Nombre)) continue;
            cfg.Nombre = VarianteLibre(cfg.Nombre, ocupados);
            // Marking the new name as taken keeps later duplicates from choosing it too.
            ocupados.Add(cfg.Nombre);
            vistos.Add(cfg.Nombre);
            renombradas.Add((bloque, cfg));
        }
        foreach (var (bloque, cfg) in renombradas) GuardarConfigYRedibujarVista(doc, bloque, cfg);
        return renombradas.Count;
    }

    /// <summary>Una vista por línea, con su buffer y estilo y las superficies comunes, colocadas con
    /// <paramref name="disposicion"/> desde <paramref name="origen"/> (esquina superior izquierda, WCS).</summary>
    public static int CrearVistasEnLote(Document doc, List<(ObjectId LineaId, double Buffer, string Estilo)> lineas,
        List<SuperficieConfig> superficies, DisposicionVistas disposicion, Point3d origen)
    {
        var estilos = EstilosStore.AsegurarPredeterminados(doc);
        var db = doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var creadas = new List<(ObjectId Def, Extents3d Caja)>();
        foreach (var (lineaId, buffer, estilo) in lineas)
        {
            // Lines without section data are skipped. The returned count covers only the views
            // actually created.
            if (ConfigVistaNueva(tr, lineaId, buffer, estilo, superficies, estilos) is not { } cfg) continue;
            var (_, defId) = CrearDefinicionVista(tr, db, lineaId, cfg, estilos);
            // Seeding the extents with the origin means the box always contains the block base
            // point. Labels at negative X or Y extend it.
            var caja = new Extents3d(Point3d.Origin, Point3d.Origin);
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead))
                caja.AddExtents(((Entity)tr.GetObject(id, OpenMode.ForRead)).GeometricExtents);
            creadas.Add((defId, caja));
        }
        // Colocar receives width and height in creation order, and posiciones is read back by the
        // same index.
        var posiciones = disposicion.Colocar(creadas.ConvertAll(c =>
            (c.Caja.MaxPoint.X - c.Caja.MinPoint.X, c.Caja.MaxPoint.Y - c.Caja.MinPoint.Y)));
        for (int i = 0; i < creadas.Count; i++)
        {
            Point3d min = creadas[i].Caja.MinPoint;
            BloqueBuilder.InsertarEnModelo(tr, db, creadas[i].Def,
                new Point3d(origen.X + posiciones[i].X - min.X, origen.Y + posiciones[i].Y - min.Y, origen.Z));
        }
        tr.Commit();
        return creadas.Count;
    }

    // ── Comunes de vistas ──────────────────────────────────────────────

    /// <summary>Config de una vista nueva de la línea (lleva su nombre); null si no es una línea de sección.</summary>
    private static VistaSeccionConfig? ConfigVistaNueva(Transaction tr, ObjectId linea, double buffer, string estilo,
        List<SuperficieConfig> superficies, List<EstiloVista> estilos)
    {
        if (SeccionStore.Leer(tr, linea) is not { } lineaCfg) return null;
        var cfg = VistaSeccionConfig.Default;
        if (!string.IsNullOrWhiteSpace(lineaCfg.Nombre)) cfg.Nombre = lineaCfg.Nombre;
        // A null style is stored as an empty string.
        cfg.Estilo = estilo ?? "";
        cfg.BufferAncho = buffer;
        // Each view gets its own copies, so the shared batch list is never modified through a
        // view.
        cfg.Superficies = superficies.ConvertAll(s => s.Clonar());
        // An unknown style leaves the default sizes in place.
        if (EstilosStore.Buscar(estilos, cfg.Estilo) is { } e) cfg.CopiarTamanosDe(e);
        return cfg;
    }

    /// <summary>Crea, dibuja y configura la definición con el primer número libre para esa línea.</summary>
    private static (string Nombre, ObjectId Def) CrearDefinicionVista(Transaction tr, Database db, ObjectId linea,
        VistaSeccionConfig cfg, List<EstiloVista> estilos)
    {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        int n = 1;
        while (bt.Has(NombreBloque.Seccion(linea.Handle.ToString(), n))) n++;
        string nombre = NombreBloque.Seccion(linea.Handle.ToString(), n);
        ObjectId defId = RehacerBloque(tr, db, nombre, btr => DibujarVista(tr, db, btr, linea, cfg, estilos));
        VistaSeccionStore.Guardar(tr, defId, cfg);
        return (nombre, defId);
    }

    /// <summary>Las vistas del dibujo (nombre de bloque y config guardada).</summary>
    private static List<(string Bloque, VistaSeccionConfig Cfg)> ConfigsDeVistas(Database db)
    {
        var vistas = new List<(string, VistaSeccionConfig)>();
        using var tr = db.TransactionManager.StartTransaction();
        foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
        {
            string nombre = ((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name;
            if (EsBloqueDeSeccion(nombre) && VistaSeccionStore.Leer(tr, id) is { } cfg) vistas.Add((nombre, cfg));
        }
        tr.Commit();
        return vistas;
    }

    /// <summary>Dibuja el contenido de la vista en <paramref name="btr"/>.</summary>
    private static void DibujarVista(Transaction tr, Database db, BlockTableRecord btr, ObjectId lineaId,
        VistaSeccionConfig cfg, List<EstiloVista> estilos)
    {
        // If the line's endpoints cannot be read, the block is left empty.
        if (!LineaSeccion.Extremos(tr, lineaId, out Point2d p1, out Point2d p2)) return;
        EstiloVista e = cfg.Resolver(estilos);
        double largo = p1.GetDistanceTo(p2);

        // Lo que entra en el corte: sondeos ubicados en planta, puntos de referencia, cruces con las curvas.
        var ubicados = SondeosUbicadosEnPlanta(tr, db);
        var sondeos = ProyeccionSeccion.Proyectar(p1, p2, cfg.BufferAncho, PluginState.Sondeos)
            .Where(p => p.Dentro && p.Sondeo.Elevacion.HasValue && ubicados.Contains(p.Sondeo.Nombre)).ToList();
        var puntos = PuntoReferenciaStore.Enumerar(tr, db)
            .Select(p => (P: p, Proy: ProyeccionSeccion.ProyectarPunto(p1, p2, cfg.BufferAncho, new Point2d(p.X, p.Y))))
            .Where(x => x.Proy.Dentro).ToList();
        var superficies = cfg.Superficies.Select(s => (S: s, Cruces: CrucesConCurvas(tr, db, p1, p2, s))).ToList();

        // Rango de cotas: manual, o el de los datos redondeado a la separación vertical (como lo estima el diálogo).
        double pasoY = Math.Max(e.SeparacionY, 0.01), pasoX = Math.Max(e.SeparacionX, 0.01);
        // Both the collar elevation and the bottom elevation of each borehole count toward the
        // range, so whole columns fit inside it.
        var cotas = sondeos.SelectMany(p => new[] { p.Sondeo.Elevacion!.Value, p.Sondeo.Elevacion!.Value - p.Sondeo.ProfundidadMax })
            .Concat(puntos.Select(x => x.P.Cota)).Concat(superficies.SelectMany(s => s.Cruces.Select(c => c.Cota))).ToList();
        double inf = 0, sup = 10;
        // The manual range is used only when it is a valid interval. Otherwise the data decide,
        // and with no data the range stays 0 to 10.
        if (cfg.ElevacionManual && cfg.CotaSuperior > cfg.CotaInferior) (inf, sup) = (cfg.CotaInferior, cfg.CotaSuperior);
        else if (cotas.Count > 0)
            (inf, sup) = (Math.Floor(cotas.Min() / pasoY) * pasoY - pasoY, Math.Ceiling(cotas.Max() / pasoY) * pasoY + pasoY);
        double ev = e.EscalaVertical > 0 ? e.EscalaVertical : 1;
        // Converts an elevation to a block Y. For example, with inf=95 and ev=2, an elevation of
        // 100 maps to Y=10, so the frame bottom sits at the block origin.
        double Y(double cota) => (cota - inf) * ev;
        // alto is the full frame height in block units, from inf up to sup.
        double alto = Y(sup), hi = e.AlturaTextoInterno;

        var textos = TextStyleManager.Registrar(tr, db);
        var gris = Color.FromColorIndex(ColorMethod.ByAci, 8);
        var azul = Color.FromColorIndex(ColorMethod.ByAci, 5);
        var blanco = Color.FromColorIndex(ColorMethod.ByAci, 7);
        T Add<T>(T ent) where T : Entity => Agregar(tr, btr, ent);
        void Texto(string s, double h, double x, double y, TextHorizontalMode hm, TextVerticalMode vm, ObjectId estilo, Color? color = null)
        {
            if (string.IsNullOrWhiteSpace(s)) return;
            var t = Add(new DBText
            {
                TextString = s, Height = h, TextStyleId = estilo, Position = new Point3d(x, y, 0),
                HorizontalMode = hm, VerticalMode = vm, AlignmentPoint = new Point3d(x, y, 0),
            });
            if (color != null) t.Color = color;
            // Without AdjustAlignment, the text would stay at Position instead of honoring the
            // non-default alignment.
            t.AdjustAlignment(db);
        }
        string Cifra(double v) => v.ToString("0.##", CultureInfo.CurrentCulture);

        // Marco, grilla de cotas (rótulos a la izquierda) y de abscisas (rótulos abajo), título.
        Add(RectanguloVista(0, 0, largo, alto, blanco));
        // The 1e-9 tolerances keep a bound that is an exact multiple of the step from being
        // dropped by rounding error.
        for (int i = (int)Math.Ceiling(inf / pasoY - 1e-9); i * pasoY <= sup + 1e-9; i++)
        {
            double y = Y(i * pasoY);
            Add(new Line(new Point3d(0, y, 0), new Point3d(largo, y, 0)) { Color = gris });
            Texto(Cifra(i * pasoY), e.AlturaTextoLateral, -e.SeparacionLateral, y,
                TextHorizontalMode.TextRight, TextVerticalMode.TextVerticalMid, textos.Dato);
        }
        for (int i = 0; i * pasoX <= largo + 1e-9; i++)
        {
            double x = i * pasoX;
            Add(new Line(new Point3d(x, 0, 0), new Point3d(x, alto, 0)) { Color = gris });
            Texto(Cifra(x), e.AlturaTextoInferior, x, -e.SeparacionInferior,
                TextHorizontalMode.TextCenter, TextVerticalMode.TextTop, textos.Dato);
        }
        Texto(cfg.Nombre, e.AlturaTextoTitulo, largo / 2, alto + e.SeparacionTitulo,
            TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom, textos.Titulo);
        // The subtitle shows only when the vertical scale is exaggerated.
        if (ev != 1)
            Texto($"Escala 1H:{Cifra(ev)}V", e.AlturaTextoInferior, largo / 2, alto + e.SeparacionSubtitulo,
                TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom, textos.Subtitulo);

        // Sondeos: columna desde la cota de boca hacia abajo, con las capas sombreadas como en los perfiles.
        foreach (var p in sondeos)
        {
            Sondeo s = p.Sondeo;
            // The column is centered on the borehole's abscissa.
            double boca = s.Elevacion!.Value, x0 = p.Abscisa - e.AnchoColumna / 2, x1 = p.Abscisa + e.AnchoColumna / 2;
            // A borehole with no layers is drawn as one outline over its full depth.
            if (s.Capas.Count == 0) Add(RectanguloVista(x0, Y(boca - s.ProfundidadMax), x1, Y(boca), blanco));
            foreach (var capa in s.Capas)
            {
                // Layer depths are measured down from the collar, so ProfInicial gives the upper
                // edge.
                double yTop = Y(boca - capa.ProfInicial), yBot = Y(boca - capa.ProfFinal);
                var borde = Add(RectanguloVista(x0, yBot, x1, yTop, blanco));
                SombrearMaterial(tr, btr, borde, capa.Tipo);
                if (e.MostrarMaterial)
                    Texto(capa.Tipo, hi, x1 + hi / 2, (yTop + yBot) / 2, TextHorizontalMode.TextLeft,
                        TextVerticalMode.TextVerticalMid, textos.Dato);
            }
            if (e.MostrarNombreSondeo)
                Texto(s.Nombre, hi, p.Abscisa, Y(boca) + hi / 2, TextHorizontalMode.TextCenter,
                    TextVerticalMode.TextBottom, textos.Subtitulo);
            // Nivel freático: línea azul y triángulo invertido a la izquierda; la profundidad según el estilo.
            foreach (double nivel in s.NivelesFreaticos)
            {
                double yn = Y(boca - nivel);
                Add(new Line(new Point3d(x0 - hi, yn, 0), new Point3d(x1, yn, 0)) { Color = azul });
                // The apex sits on the water level, half a text height to the left of the column.
                Add(Triangulo(x0 - hi / 2, yn, hi, azul));
                if (e.MostrarProfundidadNF)
                    Texto("NF " + Cifra(nivel), hi, x0 - hi * 1.5, yn, TextHorizontalMode.TextRight,
                        TextVerticalMode.TextVerticalMid, textos.Dato, azul);
            }
        }

        // Puntos de referencia: triángulo con el vértice en su cota, y su rótulo.
        foreach (var (pr, proy) in puntos)
        {
            // The apex sits at the point's elevation, placed at proy.Dt.
            Add(Triangulo(proy.Dt, Y(pr.Cota), hi, blanco));
            if (e.MostrarRotuloPuntoRef)
                Texto($"{pr.Rotulo} {Cifra(pr.Cota)}".Trim(), hi, proy.Dt + hi, Y(pr.Cota) + hi / 2,
                    TextHorizontalMode.TextLeft, TextVerticalMode.TextBottom, textos.Dato);
        }

        // Superficies: la línea por los cruces con sus curvas de nivel, en su color, con su nombre al final.
        foreach (var (s, cruces) in superficies.Where(x => x.Cruces.Count >= 2))
        {
            var color = Color.FromRgb(s.R, s.G, s.B);
            var pl = new Polyline { Color = color };
            for (int i = 0; i < cruces.Count; i++) pl.AddVertexAt(i, new Point2d(cruces[i].Abscisa, Y(cruces[i].Cota)), 0, 0, 0);
            Add(pl);
            if (e.MostrarSuperficie)
                Texto(s.Nombre, hi, cruces[^1].Abscisa + hi / 2, Y(cruces[^1].Cota), TextHorizontalMode.TextLeft,
                    TextVerticalMode.TextVerticalMid, textos.Dato, color);
        }
    }

    /// <summary>
    /// Abscisa y cota de cada cruce de la línea p1-p2 con las curvas de nivel (polilíneas y líneas del espacio
    /// modelo en las capas de la superficie; su cota es la elevación puesta con TLCOTACURVAS), por abscisa.
    /// </summary>
    private static List<(double Abscisa, double Cota)> CrucesConCurvas(Transaction tr, Database db, Point2d p1,
        Point2d p2, SuperficieConfig s)
    {
        // Blank layer names are ignored. If both are blank, no crossings are found.
        var capas = new[] { s.CapaPrincipal, s.CapaSecundaria }.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
        var cruces = new List<(double Abscisa, double Cota)>();
        Vector2d d = p2 - p1;
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            var ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
            if (!capas.Contains(ent.Layer, StringComparer.OrdinalIgnoreCase)) continue;
            List<Point2d> v;
            double cota;
            if (ent is Polyline pl)
            {
                v = Enumerable.Range(0, pl.NumberOfVertices).Select(pl.GetPoint2dAt).ToList();
                // A closed polyline needs its closing segment back to the first vertex. Two-vertex
                // polylines are left as they are.
                if (pl.Closed && v.Count > 2) v.Add(v[0]);
                cota = pl.Elevation;
            }
            else if (ent is Line ln)
            {
                v = new List<Point2d> { new(ln.StartPoint.X, ln.StartPoint.Y), new(ln.EndPoint.X, ln.EndPoint.Y) };
                // A line takes its elevation from the Z of its start point only.
                cota = ln.StartPoint.Z;
            }
            else continue;
            for (int i = 0; i + 1 < v.Count; i++)
            {
                Vector2d t = v[i + 1] - v[i], w = v[i] - p1;
                // Standard segment intersection by 2D cross products. a is the parameter along
                // p1-p2 and b the parameter along the contour segment. For example, with p1=(0,0),
                // p2=(10,0) and a segment from (4,-1) to (4,1): den=20, a=8/20=0.4 and
                // b=10/20=0.5, so the abscissa is 0.4·10=4.
                double den = d.X * t.Y - d.Y * t.X;
                // Parallel or collinear segments give no crossing, even when they overlap the
                // section line.
                if (Math.Abs(den) < 1e-12) continue;
                double a = (w.X * t.Y - w.Y * t.X) / den, b = (w.X * d.Y - w.Y * d.X) / den;
                // Both parameters must lie within [0,1], so the crossing has to fall on the
                // section line and on the segment itself. The abscissa is measured from p1 in
                // drawing units.
                if (a >= 0 && a <= 1 && b >= 0 && b <= 1) cruces.Add((a * d.Length, cota));
            }
        }
        // Sorting by abscissa lets the surface polyline run left to right. A contour crossed
        // several times adds one entry per crossing.
        return cruces.OrderBy(c => c.Abscisa).ToList();
    }

    private static Polyline RectanguloVista(double x0, double y0, double x1, double y1, Color color)
    {
        var pl = new Polyline { Closed = true, Color = color };
        pl.AddVertexAt(0, new Point2d(x0, y0), 0, 0, 0);
        pl.AddVertexAt(1, new Point2d(x1, y0), 0, 0, 0);
        pl.AddVertexAt(2, new Point2d(x1, y1), 0, 0, 0);
        pl.AddVertexAt(3, new Point2d(x0, y1), 0, 0, 0);
        return pl;
    }

    /// <summary>Triángulo invertido de lado <paramref name="lado"/> con el vértice en (x, y).</summary>
    private static Polyline Triangulo(double x, double y, double lado, Color color)
    {
        var pl = new Polyline { Closed = true, Color = color };
        // 0.87 is close to √3/2, the height of an equilateral triangle, with the apex pointing
        // down at (x, y).
        pl.AddVertexAt(0, new Point2d(x - lado / 2, y + lado * 0.87), 0, 0, 0);
        pl.AddVertexAt(1, new Point2d(x + lado / 2, y + lado * 0.87), 0, 0, 0);
        pl.AddVertexAt(2, new Point2d(x, y), 0, 0, 0);
        return pl;
    }
}
