/*
 * Mirrors the shared PluginState in two trees: the connected Excel's sondeos by group, and the
 * drawing's section lines with their views, reference points and view styles. Connecting,
 * disconnecting, reloading or switching drawings first rewrites PluginState and the path stored in
 * the drawing. Then RefrescarArbol rebuilds every branch and ProyectoCambio tells listeners. Most
 * tree actions do no drawing work here: they leave a selection in PluginState and queue a command
 * on the active document. Tree state must therefore be loaded before the refresh.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelraRix.AutoCAD.Drawing;
using SelraRix.AutoCAD.Models;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SelraRix.AutoCAD.UI;

/// <summary>
/// Contenido de la paleta: los sondeos del Excel conectado por grupo, y las secciones del
/// dibujo (líneas con sus vistas, puntos de referencia y estilos de vista). También conecta
/// el dibujo con su Excel y sigue al documento activo.
/// </summary>
public class SondeosPaletteControl : UserControl
{
    /// <summary>
    /// Kept as a field so RefrescarArbol can lock or unlock the sections panel after each state
    /// change.
    /// </summary>
    private readonly CollapsiblePanel _panelSecciones;
    private readonly TreeView _arbolSondeos;
    /// <summary>
    /// The three root nodes are created once and never replaced: the click handlers identify a node
    /// by comparing its parent with them, so refreshes clear only their children.
    /// </summary>
    private readonly TreeNode _ramaLineas;
    private readonly TreeNode _ramaPuntosRef;
    private readonly TreeNode _ramaEstilos;

    /// <summary>Cambió el proyecto conectado (conexión, desconexión, recarga o cambio de dibujo).</summary>
    public event Action? ProyectoCambio;

    /// <summary>
    /// Order matters: the trees and panels exist before the handle is created, and the handle
    /// exists before the first load, which refreshes the trees.
    /// </summary>
    public SondeosPaletteControl()
    {
        var tema = Tema.Actual();
        Font = new Font("Segoe UI", 9f);
        BackColor = tema.Bg;
        ForeColor = tema.Fg;
        AutoScroll = true;

        _arbolSondeos = Arbol();
        _arbolSondeos.NodeMouseDoubleClick += ArbolSondeos_DobleClic;
        _arbolSondeos.NodeMouseClick += ArbolSondeos_Clic;

        var arbolSecciones = Arbol();
        _ramaLineas = arbolSecciones.Nodes.Add("Ir a la sección");
        _ramaPuntosRef = arbolSecciones.Nodes.Add("Puntos de referencia");
        _ramaEstilos = arbolSecciones.Nodes.Add("Estilos de vista");
        arbolSecciones.NodeMouseDoubleClick += ArbolSecciones_DobleClic;
        arbolSecciones.NodeMouseClick += ArbolSecciones_Clic;

        // The numbers are the initial heights passed to CollapsiblePanel; the sondeos panel is
        // added second so it ends up above.
        _panelSecciones = Seccion("Secciones", 240, arbolSecciones, tema);
        // Con Dock = Top el último agregado queda arriba.
        Controls.Add(_panelSecciones);
        Controls.Add(Seccion("Sondeos", 300, _arbolSondeos, tema));

        // Con el handle creado, PluginApp le puede pasar el cambio de documento aunque la
        // paleta esté oculta.
        CreateHandle();
        // With no drawing open, Doc() is null and the load leaves everything empty.
        RecargarDesdeDocumento(Doc()?.Database);
    }

    /// <summary>
    /// HideSelection = false keeps the selected node highlighted while the palette lacks focus.
    /// </summary>
    private static TreeView Arbol() =>
        new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, HideSelection = false };

    private static CollapsiblePanel Seccion(string titulo, int alto, TreeView arbol, Tema tema)
    {
        var panel = new CollapsiblePanel(titulo, alto);
        panel.Content.Controls.Add(arbol);
        panel.ApplyColors(tema.Bg, tema.Fg, tema.HeaderBg, tema.HeaderFg, tema.Border);
        arbol.BackColor = tema.GridBg;   // las listas, con el fondo de las listas
        return panel;
    }

    /// <summary>
    /// Every handler starts from this and returns when it is null.
    /// </summary>
    private static Document? Doc() => Application.DocumentManager.MdiActiveDocument;

    /// <summary>
    /// Messages are dropped when no drawing is active.
    /// </summary>
    private static void Log(string msg) => Doc()?.Editor.WriteMessage($"\n[SelraRix] {msg}\n");

    // ── Conexión con el Excel ─────────────────────────────────────────────

    /// <summary>
    /// Conecta el dibujo activo al Excel. Si el dibujo ya tiene sondeos dibujados pregunta qué
    /// hacer con ellos; devuelve false si se cancela. Los errores de lectura se propagan.
    /// </summary>
    public bool Conectar(string ruta)
    {
        var doc = Doc() ?? throw new InvalidOperationException("No hay ningún dibujo abierto.");
        // Lo leído antes, por si se cancela.
        var previo = (PluginState.Sondeos, PluginState.Proyecto, PluginState.Materiales,
                      PluginState.Unidades, PluginState.CamposNumericos, PluginState.CamposTexto);
        if (!File.Exists(ruta)) throw new FileNotFoundException($"No se encuentra el archivo '{ruta}'.", ruta);
        // The new workbook is loaded into PluginState before the dialog, so the dialog can compare
        // what is drawn with the new sondeos; a read error leaves through here as documented.
        ExcelReader.CargarEnEstado(ruta);

        // The database is modified from the palette, outside a command, so AutoCAD requires the
        // document lock. Migrar runs first so the inventory sees names in the current schema.
        using (doc.LockDocument())
        {
            Migrar(doc);
            var inv = DrawingService.InventariarBloques(doc.Database);
            // Cancelar is only a placeholder; when nothing is drawn no dialog is shown and the
            // value goes unused.
            var accion = AccionContenidoPrevio.Cancelar;
            if (inv.TieneContenido)
            {
                using (var dlg = new CambioProyectoDialog(inv, PluginState.Sondeos))
                {
                    dlg.ShowDialog();
                    accion = dlg.Accion;
                }
                // Only the PluginState fields are rolled back; the drawing's stored path and
                // RutaExcelActual have not been touched yet at this point.
                if (accion == AccionContenidoPrevio.Cancelar)
                {
                    (PluginState.Sondeos, PluginState.Proyecto, PluginState.Materiales,
                     PluginState.Unidades, PluginState.CamposNumericos, PluginState.CamposTexto) = previo;
                    return false;
                }
            }

            // The path is stored in the drawing only after the user has chosen, so a cancel keeps
            // the previous connection.
            PluginState.RutaExcelActual = ruta;
            DocumentStore.GuardarRutaExcel(doc, ruta);
            if (inv.TieneContenido) AplicarAccion(doc, inv, accion);
        }

        // Tree refresh and notification happen after the lock is released.
        RefrescarArbol();
        ProyectoCambio?.Invoke();
        Log($"Conectado a '{ruta}': {PluginState.Sondeos.Count} sondeo(s).");
        return true;
    }

    /// <summary>Lo que se eligió en <see cref="CambioProyectoDialog"/> para lo ya dibujado.</summary>
    private static void AplicarAccion(Document doc, DrawingService.InventarioDibujo inv, AccionContenidoPrevio accion)
    {
        var db = doc.Database;
        // Holds every plan and profile block from the inventory plus the legend and
        // coordinate-table names, whether or not those two exist in the drawing.
        var anteriores = inv.Puntos.Concat(inv.Perfiles)
            .Append(NombreBloque.Leyenda()).Append(NombreBloque.TablaCoordenadas()).ToList();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            switch (accion)
            {
                case AccionContenidoPrevio.Sustituir:
                    // Replace keeps the blocks whose sondeo name, after NombreBloque.Sanear,
                    // appears in the new Excel, ignoring case. The rest are marked; for example,
                    // blocks for S1 and S2 with a new Excel holding only S1 leave S2's blocks
                    // marked.
                    var nuevos = new HashSet<string>(
                        PluginState.Sondeos.Select(s => NombreBloque.Sanear(s.Nombre)), StringComparer.OrdinalIgnoreCase);
                    MarcadoSinSoporte.Marcar(tr, db,
                        inv.Puntos.Concat(inv.Perfiles).Where(n => !nuevos.Contains(NombreBloque.Analizar(n)!.Resto)),
                        "El Excel conectado no trae este sondeo");
                    break;
                // Mark tags every earlier block, including legend and table, without erasing
                // anything.
                case AccionContenidoPrevio.Marcar:
                    MarcadoSinSoporte.Marcar(tr, db, anteriores, "De un Excel conectado antes");
                    break;
                case AccionContenidoPrevio.Eliminar:
                    // Names missing from the block table are skipped, so the legend and table
                    // names are harmless when never drawn.
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    foreach (string nombre in anteriores.Where(bt.Has))
                    {
                        var btr = (BlockTableRecord)tr.GetObject(bt[nombre], OpenMode.ForWrite);
                        // Every direct insertion is erased before its definition; the definition
                        // is erased last.
                        foreach (ObjectId refId in btr.GetBlockReferenceIds(true, false))
                            tr.GetObject(refId, OpenMode.ForWrite).Erase();
                        btr.Erase();
                    }
                    break;
            }
            tr.Commit();
        }
        // Runs after the commit so the update sees the marks just written; only Replace keeps
        // blocks meant to be refreshed.
        if (accion == AccionContenidoPrevio.Sustituir) DrawingService.ActualizarTodosLosBloques(doc);
        doc.Editor.Regen();
    }

    /// <summary>Quita el Excel del dibujo activo; los bloques dibujados se quedan.</summary>
    public void Desconectar()
    {
        var doc = Doc();
        // An empty path is stored so the next load of this drawing finds no Excel; drawn blocks
        // are left as they are.
        if (doc != null) DocumentStore.GuardarRutaExcel(doc, "");
        VaciarProyecto();
        RefrescarArbol();
        ProyectoCambio?.Invoke();
    }

    /// <summary>Vuelve a leer el Excel conectado.</summary>
    public void RecargarExcel()
    {
        string? ruta = PluginState.RutaExcelActual;
        // Read errors from CargarEnEstado are not caught here; callers such as ActualizarBloques
        // catch and log them.
        if (string.IsNullOrEmpty(ruta)) throw new InvalidOperationException("No hay ningún Excel conectado.");
        ExcelReader.CargarEnEstado(ruta);
        RefrescarArbol();
        ProyectoCambio?.Invoke();
    }

    /// <summary>
    /// Sigue al dibujo activo: su Excel, sus opciones y configuraciones, y la migración de los
    /// dibujos de versiones anteriores. Con null lo deja todo vacío.
    /// </summary>
    public void RecargarDesdeDocumento(Database? db)
    {
        // Defaults first; each stored value replaces its default only when the drawing holds one,
        // because ?? keeps the default on null.
        VaciarProyecto();
        PluginState.Opciones = new PerfilOpciones();
        PluginState.Layout = PerfilLayout.Default;
        PluginState.Ubicacion = UbicacionConfig.Default;
        if (db != null)
        {
            PluginState.Opciones = DocumentStore.LeerOpciones(db) ?? PluginState.Opciones;
            PluginState.Layout = DocumentStore.LeerConfig(db) ?? PluginState.Layout;
            PluginState.Ubicacion = DocumentStore.LeerUbicacionConfig(db) ?? PluginState.Ubicacion;

            string? ruta = DocumentStore.LeerRutaExcel(db);
            if (!string.IsNullOrEmpty(ruta))
            {
                // La ruta queda aunque no se pueda leer: el diálogo de conexión avisa que falta.
                PluginState.RutaExcelActual = ruta;
                try { ExcelReader.CargarEnEstado(ruta); }
                catch (Exception ex) { Log($"No se pudo leer el Excel de este dibujo ({ruta}): {ex.Message}"); }
            }

            // Migration needs the Document and its lock, so it runs only when db belongs to the
            // active document.
            var doc = Doc();
            if (doc != null && doc.Database == db)
                using (doc.LockDocument()) Migrar(doc);
        }
        RefrescarArbol();
        ProyectoCambio?.Invoke();
    }

    /// <summary>Pasa al esquema actual las líneas de sección y los bloques de versiones anteriores.</summary>
    private static void Migrar(Document doc)
    {
        // Section lines go first, then blocks. MigracionEsquema works against the sondeos
        // currently in PluginState, so in Conectar it sees the newly loaded Excel.
        int lineas = LineaSeccion.Migrar(doc);
        if (lineas > 0) Log($"{lineas} línea(s) de sección pasadas al formato actual.");
        var r = MigracionEsquema.Migrar(doc, PluginState.Sondeos);
        if (r.Migrados.Count > 0)
            Log($"{r.Migrados.Count} bloque(s) renombrados al formato actual: {string.Join(", ", r.Migrados)}.");
        if (r.NoResueltos.Count > 0)
            Log($"{r.NoResueltos.Count} bloque(s) de una versión anterior sin resolver: {string.Join(", ", r.NoResueltos)}.");
    }

    /// <summary>
    /// New collections rather than cleared ones, with case-insensitive keys as the rest of the
    /// plugin expects; the drawing selections are reset too so no stale Sondeo survives.
    /// </summary>
    private static void VaciarProyecto()
    {
        PluginState.RutaExcelActual = null;
        PluginState.Proyecto = null;
        PluginState.Sondeos = new List<Sondeo>();
        PluginState.Materiales = new Dictionary<string, MaterialEstilo>(StringComparer.OrdinalIgnoreCase);
        PluginState.Unidades = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        PluginState.CamposNumericos = new List<string>();
        PluginState.CamposTexto = new List<string>();
        PluginState.SondeoSeleccionado = null;
        PluginState.SondeosADibujar = new List<Sondeo>();
    }

    /// <summary>Abre el Excel conectado con el programa del sistema.</summary>
    public void VerProyecto()
    {
        string? ruta = PluginState.RutaExcelActual;
        if (string.IsNullOrEmpty(ruta)) { Log("No hay ningún Excel conectado."); return; }
        if (!File.Exists(ruta)) { Log($"No se encuentra el Excel conectado: {ruta}"); return; }
        // UseShellExecute opens the file with the program the system associates with it; any
        // failure is only logged.
        try { Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true }); }
        catch (Exception ex) { Log($"No se pudo abrir '{ruta}': {ex.Message}"); }
    }

    /// <summary>Relee el Excel y encola la actualización de todos los bloques del dibujo.</summary>
    public void ActualizarBloques()
    {
        var doc = Doc();
        if (doc == null) return;
        // If the reload fails, the update command is not queued, so blocks are never rebuilt from
        // stale data.
        try { RecargarExcel(); }
        catch (Exception ex) { Log($"No se pudo releer el Excel: {ex.Message}"); return; }
        PluginCommands.Encolar(doc, "TLACTUALIZARBD");
    }

    /// <summary>Encuadra la vista en los sondeos que tienen coordenadas.</summary>
    public void EncuadrarSondeos()
    {
        var doc = Doc();
        // Only sondeos with both coordinates count; when none have them the view is left
        // unchanged.
        var conXY = PluginState.Sondeos.Where(s => s.Easting.HasValue && s.Northing.HasValue).ToList();
        if (doc == null || conXY.Count == 0) return;
        Encuadrar(doc, new Extents3d(
            new Point3d(conXY.Min(s => s.Easting!.Value), conXY.Min(s => s.Northing!.Value), 0),
            new Point3d(conXY.Max(s => s.Easting!.Value), conXY.Max(s => s.Northing!.Value), 0)));
    }

    /// <summary>Centra la vista en planta sobre <paramref name="ext"/>, con un margen.</summary>
    private static void Encuadrar(Document doc, Extents3d ext)
    {
        using ViewTableRecord vista = doc.Editor.GetCurrentView();
        vista.CenterPoint = new Point2d((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2);
        // The size is the extent plus 20%, with a floor of 10 units per axis. For a spread of 100
        // by 4 the view is 120 wide and 12 high; a single sondeo gives a 12 by 12 view centred on
        // it.
        vista.Width = Math.Max(ext.MaxPoint.X - ext.MinPoint.X, 10) * 1.2;
        vista.Height = Math.Max(ext.MaxPoint.Y - ext.MinPoint.Y, 10) * 1.2;
        doc.Editor.SetCurrentView(vista);
    }

    // ── Árbol ─────────────────────────────────────────────────────────────

    private void RefrescarArbol()
    {
        RefrescarRamaSondeos();
        RefrescarRamaSecciones();
        RefrescarRamaPuntosRef();
        RefrescarRamaEstilos();
        // Las secciones piden licencia y un Excel conectado.
        bool bloquear = !PluginState.LicenciaActiva || string.IsNullOrEmpty(PluginState.RutaExcelActual);
        if (_panelSecciones.Locked != bloquear)
        {
            _panelSecciones.SetLocked(bloquear);
            if (!bloquear) _panelSecciones.SetExpanded(true);
        }
    }

    /// <summary>"Todos" y debajo los grupos con sus sondeos; el Tag de "Todos" y de cada grupo es la lista a dibujar.</summary>
    private void RefrescarRamaSondeos()
    {
        // BeginUpdate and EndUpdate keep the tree from repainting for every node added.
        _arbolSondeos.BeginUpdate();
        _arbolSondeos.Nodes.Clear();
        if (PluginState.Sondeos.Count > 0)
        {
            var todos = _arbolSondeos.Nodes.Add("Todos");
            // Tags decide what a double-click draws: a copy of all sondeos here, the member list
            // on each group, and the Sondeo itself on each leaf.
            todos.Tag = PluginState.Sondeos.ToList();
            foreach (var (grupo, miembros) in GruposSondeo.Agrupar(PluginState.Sondeos))
            {
                var nodoGrupo = todos.Nodes.Add(grupo);
                nodoGrupo.Tag = miembros;
                foreach (var s in miembros)
                    nodoGrupo.Nodes.Add(s.Nombre).Tag = s;
            }
            todos.ExpandAll();
        }
        _arbolSondeos.EndUpdate();
    }

    /// <summary>Las líneas de sección del dibujo, cada una con sus vistas.</summary>
    public void RefrescarRamaSecciones()
    {
        _ramaLineas.Nodes.Clear();
        var doc = Doc();
        if (doc == null) return;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
        foreach (var par in SeccionStore.Enumerar(tr, doc.Database))
        {
            // Line nodes carry the line's ObjectId; view nodes carry the block name, showing the
            // stored view name when there is one and the block name otherwise.
            var nodoLinea = _ramaLineas.Nodes.Add(par.Config.Nombre);
            nodoLinea.Tag = par.Id;
            foreach (string bloque in DrawingService.EnumerarVistas(doc, par.Id))
            {
                string nombre = VistaSeccionStore.Leer(tr, bt[bloque])?.Nombre ?? bloque;
                nodoLinea.Nodes.Add(nombre).Tag = bloque;
            }
        }
        tr.Commit();
        _ramaLineas.ExpandAll();
    }

    /// <summary>Los puntos de referencia del dibujo.</summary>
    public void RefrescarRamaPuntosRef()
    {
        _ramaPuntosRef.Nodes.Clear();
        var doc = Doc();
        if (doc == null) return;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        foreach (var p in PuntoReferenciaStore.Enumerar(tr, doc.Database))
            _ramaPuntosRef.Nodes.Add($"{p.Rotulo} ({p.Cota:0.###})").Tag = p;
        tr.Commit();
        _ramaPuntosRef.Expand();
    }

    /// <summary>Los estilos de vista del dibujo (los predeterminados si no guardó ninguno).</summary>
    public void RefrescarRamaEstilos()
    {
        _ramaEstilos.Nodes.Clear();
        var doc = Doc();
        if (doc == null) return;
        // These nodes carry no Tag; the style is looked up again by name when double-clicked.
        foreach (var estilo in EstilosStore.LeerConPredeterminados(doc.Database))
            _ramaEstilos.Nodes.Add(estilo.Nombre);
        _ramaEstilos.Expand();
    }

    private void ArbolSondeos_DobleClic(object? sender, TreeNodeMouseClickEventArgs e)
    {
        var doc = Doc();
        if (doc == null || e.Button != MouseButtons.Left) return;
        switch (e.Node.Tag)
        {
            case Sondeo s:
                PluginState.SondeoSeleccionado = s;
                PluginCommands.Encolar(doc, "TLDIBUJAR");
                break;
            case List<Sondeo> miembros:
                PluginState.SondeosADibujar = miembros;
                PluginCommands.Encolar(doc, "TLDIBUJARGRUPO");
                break;
        }
    }

    // Clic derecho en un grupo: su estilo de puntos en planta.
    private void ArbolSondeos_Clic(object? sender, TreeNodeMouseClickEventArgs e)
    {
        var doc = Doc();
        if (doc == null || e.Button != MouseButtons.Right || e.Node.Parent == null || e.Node.Tag is not List<Sondeo>) return;
        // The style is found by the node text, which is the group name.
        var estilo = GruposSondeo.Estilo(EstilosGrupoStore.Leer(doc.Database), e.Node.Text);
        using var dlg = new GrupoEstiloDialog(estilo);
        dlg.ShowDialog();
    }

    private void ArbolSecciones_DobleClic(object? sender, TreeNodeMouseClickEventArgs e)
    {
        var doc = Doc();
        if (doc == null || e.Button != MouseButtons.Left) return;
        // The node's role follows from its parent: line, view under a line, reference point or
        // style.
        var padre = e.Node.Parent;
        if (padre == _ramaLineas)
            IrA(doc, (ObjectId)e.Node.Tag);
        else if (padre?.Parent == _ramaLineas)
            IrAVista(doc, (string)e.Node.Tag);
        else if (padre == _ramaPuntosRef)
        {
            var p = (PuntoReferencia)e.Node.Tag;
            using (var dlg = new PuntoReferenciaDialog(p.Id, p.Rotulo, p.Cota)) dlg.ShowDialog();
            RefrescarRamaPuntosRef();
        }
        else if (padre == _ramaEstilos)
        {
            var estilos = EstilosStore.LeerConPredeterminados(doc.Database);
            var estilo = EstilosStore.Buscar(estilos, e.Node.Text);
            // The style may have been removed since the branch was built; the branch is rebuilt
            // instead of opening a dialog.
            if (estilo == null) { RefrescarRamaEstilos(); return; }
            using var dlg = new EstiloDialog(estilo, estilos, estilo);
            dlg.ShowDialog();
        }
    }

    // Clic derecho en una línea: colocar una vista de ella.
    private void ArbolSecciones_Clic(object? sender, TreeNodeMouseClickEventArgs e)
    {
        var doc = Doc();
        // Only nodes directly under the lines branch hold an ObjectId, so other nodes are ignored.
        if (doc == null || e.Button != MouseButtons.Right || e.Node.Parent != _ramaLineas) return;
        PluginState.LineaSeccionPreseleccionada = (ObjectId)e.Node.Tag;
        PluginCommands.Encolar(doc, "TLVISTASECCION");
    }

    private void IrA(Document doc, ObjectId id)
    {
        // The line may have been erased after the branch was built; the branch is then rebuilt.
        if (id.IsErased) { Log("Esa sección ya no está en el dibujo."); RefrescarRamaSecciones(); return; }
        Extents3d ext;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            ext = ((Entity)tr.GetObject(id, OpenMode.ForRead)).GeometricExtents;
            tr.Commit();
        }
        Encuadrar(doc, ext);
    }

    private void IrAVista(Document doc, string bloque)
    {
        // The first live insertion of the view block is enough to frame it; a block with no
        // insertions is reported instead.
        ObjectId referencia = ObjectId.Null;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
            if (bt.Has(bloque))
                foreach (ObjectId id in ((BlockTableRecord)tr.GetObject(bt[bloque], OpenMode.ForRead)).GetBlockReferenceIds(true, false))
                { referencia = id; break; }
            tr.Commit();
        }
        if (referencia.IsNull) { Log("Esa vista ya no está insertada en el dibujo."); RefrescarRamaSecciones(); return; }
        IrA(doc, referencia);
    }
}
