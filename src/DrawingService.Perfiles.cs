using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelraRix.AutoCAD.Codigos;
using SelraRix.AutoCAD.Drawing;
using SelraRix.AutoCAD.Drawing.Components;
using SelraRix.AutoCAD.Models;

namespace SelraRix.AutoCAD;

/// <summary>Perfiles de sondeo: dibujar, dibujar en fila y actualizar todos los bloques.</summary>
public static partial class DrawingService
{
    /// <summary>Hueco entre dos perfiles de una fila, en metros de mundo.</summary>
    private const double HuecoFilaPerfiles = 1.0;

    /// <summary>
    /// Dibuja el perfil del sondeo como bloque <see cref="NombreBloque.Perfil"/>. Con
    /// <see cref="ModoBloque.Nuevo"/> crea la definición si falta y coloca una referencia en
    /// <paramref name="punto"/> (SCP); con <see cref="ModoBloque.Actualizar"/> rehace la definición
    /// en su sitio y las referencias que ya hay muestran los datos nuevos.
    /// </summary>
    public static void DibujarPerfil(Document doc, Sondeo sondeo, Point3d punto, PerfilOpciones opciones, ModoBloque modo)
    {
        var db = doc.Database;
        string nombre = NombreBloque.Perfil(sondeo.Nombre);
        using var tr = db.TransactionManager.StartTransaction();
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // Actualizar always redraws the definition, while Nuevo redraws it only when it is
        // missing, so inserting an existing profile again reuses its current contents.
        if (modo == ModoBloque.Actualizar || !bt.Has(nombre))
            RehacerBloque(tr, db, nombre, btr => DibujarComponentesPerfil(tr, db, btr, sondeo, opciones));

        // Actualizar inserts nothing, which is why RedibujarPerfiles can pass Point3d.Origin.
        if (modo == ModoBloque.Nuevo)
            new BloqueBuilder(tr, db, nombre).InsertarReferenciaExistente(punto);
        tr.Commit();
    }

    /// <summary>La columna siempre; eje, nivel freático, gráficas y labels según las opciones.</summary>
    private static void DibujarComponentesPerfil(Transaction tr, Database db, BlockTableRecord btr,
        Sondeo sondeo, PerfilOpciones opciones)
    {
        var ctx = new DrawContext(tr, btr, PluginState.Layout, opciones,
            TextStyleManager.Registrar(tr, db), sondeo.ProfundidadMax);
        var pos = ctx.Posiciones;

        new ColumnaEstratigraficaComponent().Dibujar(ctx, sondeo);
        if (opciones.DibujarEje)
            new EjeProfundidadComponent().Dibujar(ctx, sondeo);
        if (pos.NFActivo)
            new NivelFreaticoComponent().Dibujar(ctx, sondeo);
        if (pos.Grafica1Activa)
            new GraficaBarrasComponent(opciones.CampoGrafica1!, opciones.EscalaMaxGrafica1,
                pos.XGrafica1Ini, pos.XGrafica1Fin, Color.FromColorIndex(ColorMethod.ByAci, 30)).Dibujar(ctx, sondeo);
        if (pos.Grafica2Activa)
            new GraficaBarrasComponent(opciones.CampoGrafica2!, opciones.EscalaMaxGrafica2,
                pos.XGrafica2Ini, pos.XGrafica2Fin, Color.FromColorIndex(ColorMethod.ByAci, 3)).Dibujar(ctx, sondeo);
        if (pos.LabelsActivos)
            new LabelsComponent(opciones.CampoLabels!, pos.XLabelsIni, pos.XLabelsFin).Dibujar(ctx, sondeo);
    }

    /// <summary>
    /// Perfiles uno al lado del otro desde <paramref name="origen"/> (SCP), cada uno corrido su ancho
    /// más un hueco. Se saltan los sondeos excluidos del dibujo.
    /// </summary>
    public static void DibujarEnFila(Document doc, List<Sondeo> sondeos, Point3d origen, PerfilOpciones opciones)
    {
        var excluidos = DocumentStore.LeerExcluidos(doc.Database) ?? new HashSet<string>();
        var pos = new LayoutPosiciones(PluginState.Layout, opciones);
        // The step is the layout width plus the gap. Example: XTotalIzq -2 and XTotalDer 6 give a
        // step of 9.
        double paso = pos.XTotalDer - pos.XTotalIzq + HuecoFilaPerfiles;

        double x = origen.X;
        foreach (var sondeo in sondeos.Where(s => !excluidos.Contains(s.Nombre)))
        {
            DibujarPerfil(doc, sondeo, new Point3d(x, origen.Y, origen.Z), opciones, ModoBloque.Nuevo);
            // x advances only for profiles that are drawn, so excluded sondeos leave no gap.
            x += paso;
        }
    }

    /// <summary>
    /// Rehace con los datos del Excel todos los bloques del complemento que hay en el dibujo, sin
    /// dibujar nuevos. Los de sondeos que ya no están en el Excel se marcan sin soporte; los ya
    /// marcados no se tocan.
    /// </summary>
    public static void ActualizarTodosLosBloques(Document doc)
    {
        var editor = doc.Editor;
        // Without a connected Excel, nothing is marked or redrawn.
        if (string.IsNullOrEmpty(PluginState.RutaExcelActual))
        {
            editor.WriteMessage("\n[SelraRix] No hay ningún proyecto conectado. Usa el botón 'Connection' para cargar un Excel.\n");
            return;
        }

        using var bloqueo = doc.LockDocument();
        // Marking runs before the redraws, and the redraws skip names flagged SinSoporte.
        var marcados = MarcarSinSoporteSondeosQuitados(doc);
        int total = RedibujarPerfiles(doc);
        ActualizarPuntosSiExisten(doc, ref total);
        ActualizarTablaCoordSiExiste(doc, ref total);
        ActualizarLeyendaSiExiste(doc, ref total);
        total += RedibujarVistasDeSeccion(doc);

        editor.WriteMessage($"\n[SelraRix] {total} bloque(s) actualizado(s).\n");
        if (marcados.Count > 0)
            editor.WriteMessage($"\n[SelraRix] {marcados.Count} bloque(s) sin soporte en el Excel: {string.Join(", ", marcados)}.\n");
        editor.Regen();
    }

    /// <summary>Rehace en su sitio cada perfil dibujado de un sondeo del Excel; devuelve cuántos.</summary>
    internal static int RedibujarPerfiles(Document doc)
    {
        // Block names compare case-insensitively, as AutoCAD block names do, and a later sondeo
        // with the same block name replaces an earlier one.
        var porBloque = new Dictionary<string, Sondeo>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in PluginState.Sondeos) porBloque[NombreBloque.Perfil(s.Nombre)] = s;

        // The names are read once up front, and each DibujarPerfil then runs in its own
        // transaction.
        var aRehacer = NombresDeBloques(doc.Database)
            .Where(n => NombreBloque.Analizar(n) is { Tipo: NombreBloque.TipoPerfil, SinSoporte: false } && porBloque.ContainsKey(n))
            .ToList();
        foreach (string nombre in aRehacer)
            DibujarPerfil(doc, porBloque[nombre], Point3d.Origin, PluginState.Opciones, ModoBloque.Actualizar);
        return aRehacer.Count;
    }

    /// <summary>Marca los perfiles y puntos cuyo sondeo ya no está en el Excel; devuelve los nombres nuevos.</summary>
    private static List<string> MarcarSinSoporteSondeosQuitados(Document doc)
    {
        var db = doc.Database;
        var conSoporte = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in PluginState.Sondeos)
        {
            conSoporte.Add(NombreBloque.Perfil(s.Nombre));
            conSoporte.Add(NombreBloque.Punto(s.Nombre));
        }
        // Only profile and point blocks are checked. A name counts as supported when it is either
        // block of a current sondeo.
        var quitados = NombresDeBloques(db).Where(n =>
            NombreBloque.Analizar(n) is { SinSoporte: false } p
            && (p.Tipo == NombreBloque.TipoPerfil || p.Tipo == NombreBloque.TipoPunto)
            && !conSoporte.Contains(n)).ToList();
        // No transaction is opened when nothing needs marking.
        if (quitados.Count == 0) return new List<string>();

        using var tr = db.TransactionManager.StartTransaction();
        var resultado = MarcadoSinSoporte.Marcar(tr, db, quitados, "El sondeo ya no está en el Excel");
        tr.Commit();
        return resultado.Marcados;
    }

    /// <summary>Vuelve a dibujar cada vista de sección con su propia configuración.</summary>
    private static int RedibujarVistasDeSeccion(Document doc)
    {
        var vistas = ConfigsDeVistas(doc.Database)
            .Where(v => NombreBloque.Analizar(v.Bloque)?.SinSoporte == false).ToList();
        foreach (var (nombre, cfg) in vistas)
            GuardarConfigYRedibujarVista(doc, nombre, cfg);
        return vistas.Count;
    }

    /// <summary>Nombres de todas las definiciones de bloque del dibujo.</summary>
    private static List<string> NombresDeBloques(Database db)
    {
        var nombres = new List<string>();
        using var tr = db.TransactionManager.StartTransaction();
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId id in bt)
            nombres.Add(((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name);
        tr.Commit();
        return nombres;
    }
}
