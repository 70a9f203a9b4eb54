using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using SelraRix.AutoCAD.Drawing;
using SelraRix.AutoCAD.UI;
using Exception = System.Exception;

namespace SelraRix.AutoCAD
{
    public class PluginCommands
    {
        /// <summary>
        /// Encola un comando para que AutoCAD lo ejecute en cuanto su línea de comandos esté libre, sin
        /// interrumpirlo. Sirve para que el comando de abrir la paleta no se "salte" al que encola en el mismo
        /// clic (un SendStringToExecute nuevo corta al anterior antes de que se ejecute).
        /// </summary>
        internal static void Encolar(Document doc, string comando) =>
            doc?.SendStringToExecute("\u0003\u0003" + comando + " ", true, false, false);

        /// <summary>COMMAND: SELRARIX — muestra la paleta del plugin.</summary>
        [CommandMethod("SELRARIX")]
        public void MostrarPaleta()
        {
            // The license is checked before anything else, including the active-document check.
            if (!Licencia.Exigir()) { return; }
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null) { return; }
            AsegurarPaletaVisible();
        }

        private static void AsegurarPaletaVisible()
        {
            // The palette is created once and reused; later calls only make it visible again.
            if (PluginApp.Paleta == null) { PluginApp.Paleta = new SondeosPalette(); }
            PluginApp.Paleta.Visible = true;
        }

        /// <summary>COMMAND: TLDIBUJAR — dibuja el sondeo seleccionado en la paleta.</summary>
        [CommandMethod("TLDIBUJAR")]
        public void DibujarPerfilInteractivo()
        {
            if (!Licencia.Exigir()) { return; }
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return; }
            Editor editor = doc.Editor;
            Database db = doc.Database;

            // An empty project and a missing selection are reported separately. Only the second
            // opens the palette, since a sondeo is chosen there.
            if (PluginState.Sondeos.Count == 0)
            {
                editor.WriteMessage("\n[SelraRix] No hay ningún proyecto conectado. Usa el botón 'Connection' para cargar un Excel.\n");
                return;
            }

            var sondeo = PluginState.SondeoSeleccionado;
            if (sondeo == null)
            {
                AsegurarPaletaVisible();
                editor.WriteMessage("\n[SelraRix] No hay ningún sondeo seleccionado. En el panel SelraRix, haz doble clic sobre un sondeo del árbol para dibujarlo.\n");
                return;
            }

            string nombreBloque = NombreBloque.Perfil(sondeo.Nombre);

            // Miramos ANTES de dibujar si ya existe la definición del bloque (dibujar al lado de una ya existente
            // no la recrea, así que después no lo podríamos distinguir).
            bool yaExisteDef;
            // This read-only transaction is committed before the point prompt, so no transaction
            // is open while the user is picking.
            using (Transaction probe = db.TransactionManager.StartTransaction())
            {
                yaExisteDef = ((BlockTable)probe.GetObject(db.BlockTableId, OpenMode.ForRead)).Has(nombreBloque);
                probe.Commit();
            }

            // El botón Draw manda COMMAND TLDIBUJAR y el plugin decide solo, con el nombre del
            // sondeo: si su bloque ya está definido (ya se dibujó o se importó un .dwg) pide el
            // punto y crea una referencia nueva; si no, dibuja el perfil completo. Un .dwg solo
            // DEFINE el bloque — para dibujarlo hay que referenciarlo con el nombre que espera
            // el plugin, porque los números de línea, cotas y divisiones son atributos que están
            // en las referencias, no en la definición.
            PromptPointResult pr = editor.GetPoint(new PromptPointOptions(
                $"\nClic para insertar el perfil '{sondeo.Nombre}': "));
            // A cancelled point prompt returns before anything is drawn or written.
            if (pr.Status != PromptStatus.OK) { return; }

            try
            {
                // With an existing definition only a new reference is created. The definition is
                // neither rebuilt nor redrawn.
                if (yaExisteDef)
                {
                    using Transaction tr = db.TransactionManager.StartTransaction();
                    var builder = new BloqueBuilder(tr, db, nombreBloque);
                    builder.InsertarReferenciaExistente(pr.Value);
                    // Without the commit the new reference would be discarded when the transaction
                    // is disposed.
                    tr.Commit();
                    editor.WriteMessage($"\n[SelraRix] Nueva referencia de '{nombreBloque}' insertada.\n");
                }
                else
                {
                    // ModoBloque.Nuevo is used because the probe above found no definition with
                    // this name.
                    DrawingService.DibujarPerfil(doc, sondeo, pr.Value, PluginState.Opciones, ModoBloque.Nuevo);
                    editor.WriteMessage($"\n[SelraRix] Perfil '{sondeo.Nombre}' creado como bloque '{nombreBloque}'.\n");
                }
                editor.Regen();
            }
            catch (Exception ex)
            {
                editor.WriteMessage($"\n[SelraRix] Error al dibujar: {ex.Message}\n");
            }
        }

        /// <summary>COMMAND: TLDIBUJARGRUPO — dibuja en fila todos los sondeos del grupo seleccionado en la paleta.</summary>
        [CommandMethod("TLDIBUJARGRUPO")]
        public void DibujarGrupoInteractivo()
        {
            if (!Licencia.Exigir()) { return; }
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return; }
            Editor editor = doc.Editor;

            if (PluginState.Sondeos.Count == 0)
            {
                editor.WriteMessage("\n[SelraRix] No hay ningún proyecto conectado. Usa el botón 'Connection' para cargar un Excel.\n");
                return;
            }

            var grupo = PluginState.SondeosADibujar;
            // An empty group is treated as no selection, and the palette is shown so that one can
            // be chosen.
            if (grupo.Count == 0)
            {
                AsegurarPaletaVisible();
                editor.WriteMessage("\n[SelraRix] No hay ningún grupo seleccionado. En el panel SelraRix, haz doble clic sobre 'Todos' o sobre un grupo del árbol.\n");
                return;
            }

            PromptPointResult pr = editor.GetPoint(new PromptPointOptions(
                $"\nClic para insertar {grupo.Count} perfil(es) en fila: "));
            if (pr.Status != PromptStatus.OK) { return; }

            try
            {
                DrawingService.DibujarEnFila(doc, grupo, pr.Value, PluginState.Opciones);
                editor.Regen();
                editor.WriteMessage($"\n[SelraRix] {grupo.Count} perfil(es) insertado(s) en fila.\n");
            }
            catch (Exception ex)
            {
                editor.WriteMessage($"\n[SelraRix] Error al dibujar el grupo: {ex.Message}\n");
            }
        }

        /// <summary>COMMAND: TLCONVENCIONES — inserta el bloque ya armado con las convenciones dibujadas en el Excel.</summary>
        [CommandMethod("TLCONVENCIONES")]
        public void DibujarConvencionesInteractivo()
        {
            if (!Licencia.Exigir()) { return; }
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return; }
            Editor editor = doc.Editor;

            PromptPointResult pr = editor.GetPoint(new PromptPointOptions("\nClic para insertar las convenciones: "));
            if (pr.Status != PromptStatus.OK) { return; }

            try
            {
                DrawingService.DibujarConvenciones(doc, pr.Value, AlcanceConvenciones.Todos);
                editor.Regen();
                editor.WriteMessage("\n[SelraRix] Convenciones dibujadas.\n");
            }
            catch (Exception ex)
            {
                editor.WriteMessage($"\n[SelraRix] Error al dibujar convenciones: {ex.Message}\n");
            }
        }

        /// <summary>COMMAND: TLACTUALIZARBD — reactualiza todos los bloques existentes en el dibujo sin dibujar nuevos.</summary>
        [CommandMethod("TLACTUALIZARBD")]
        public void ActualizarTodosLosBloques()
        {
            if (!Licencia.Exigir()) { return; }
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return; }
            // Blocks are updated first, because the update can rewrite section names that the
            // reconciliation then has to resolve.
            DrawingService.ActualizarTodosLosBloques(doc);
            ReconciliarSecciones(doc);
        }

        /// <summary>
        /// COMMAND: TLTABLACOORD — inserta la tabla de coordenadas de los sondeos
        /// ya dibujados: N, E, cota y progresiva de cada uno, ordenada por progresiva.
        /// </summary>
        [CommandMethod("TLTABLACOORD")]
        public void DibujarTablaCoordenadasInteractivo()
        {
            if (!Licencia.Exigir()) { return; }
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return; }
            Editor editor = doc.Editor;

            PromptPointResult pr = editor.GetPoint(
                new PromptPointOptions("\nClic para insertar la tabla de coordenadas: "));
            if (pr.Status != PromptStatus.OK) { return; }

            try
            {
                DrawingService.DibujarTablaCoordenadas(doc, pr.Value);
                editor.Regen();
                editor.WriteMessage("\n[SelraRix] Tabla de coordenadas dibujada.\n");
            }
            catch (Exception ex)
            {
                editor.WriteMessage($"\n[SelraRix] Error al dibujar la tabla de coordenadas: {ex.Message}\n");
            }
        }

        /// <summary>
        /// Tras un comando de actualización en bloque: resuelve los nombres de sección duplicados que
        /// pudieran haber quedado en el dibujo (edición directa a los atributos, o el formato mostrado
        /// distinto a los datos del Excel) y refresca el árbol de la paleta ("Ir a la sección").
        /// </summary>
        private static void ReconciliarSecciones(Document doc, ObjectId idQueCede = default)
        {
            try
            {
                // Section and view renames are summed, and Regen runs only if at least one name
                // changed.
                int cambios = DrawingService.DesambiguarNombresSecciones(doc, idQueCede)
                            + DrawingService.DesambiguarNombresVistas(doc);
                if (cambios > 0) { doc.Editor.Regen(); }
            }
            catch (Exception ex)
            {
                doc.Editor.WriteMessage($"\n[SelraRix] Error resolviendo nombres de sección: {ex.Message}\n");
            }
            // The palette's section branch is refreshed even if disambiguation threw. The call is
            // outside the try block.
            PluginApp.Paleta?.Control.RefrescarRamaSecciones();
        }

        /// <summary>
        /// COMMAND: TLSONDEONUEVO — agrega un sondeo nuevo al Excel conectado y lo dibuja. Pregunta nombre,
        /// cota de boca (opcional) y la ubicación (un clic). Agrega varios de corrido: Enter en el nombre
        /// para terminar. Usa los botones "Connection"/"Create Projectbook" de la paleta antes de esto.
        /// </summary>
        [CommandMethod("TLSONDEONUEVO")]
        public void CrearSondeo()
        {
            if (!Licencia.Exigir()) { return; }
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return; }
            Editor editor = doc.Editor;

            string rutaExcel = PluginState.RutaExcelActual;
            if (string.IsNullOrEmpty(rutaExcel))
            {
                editor.WriteMessage("\n[SelraRix] No hay ningún proyecto conectado. Usá Connection para conectar o crear uno.\n");
                return;
            }
            if (!System.IO.File.Exists(rutaExcel))
            {
                editor.WriteMessage("\n[SelraRix] No se encuentra el Excel conectado: " + rutaExcel + "\n");
                return;
            }
            var panel = PluginApp.Paleta?.Control;
            // The palette control is required because it reloads the Excel after each new sondeo.
            if (panel == null)
            {
                editor.WriteMessage("\n[SelraRix] Abrí la paleta de SelraRix (Tool Space) antes de crear sondeos.\n");
                return;
            }

            var creados = new List<ExcelPlantilla.SondeoNuevo>();
            while (true)
            {
                // The suggestion also counts the names created in this batch. That matters if the
                // reload after a write failed and PluginState.Sondeos does not yet contain them.
                string sugerido = DrawingService.SiguienteNombreSondeo(creados.Select(n => n.Nombre));
                PromptResult pr = editor.GetString(new PromptStringOptions($"\nNombre del sondeo <{sugerido}>: ")
                    { AllowSpaces = true });
                if (pr.Status != PromptStatus.OK) { break; }   // Enter/Esc cierra la tanda

                string nombre = (pr.StringResult ?? "").Trim();
                // A blank or whitespace-only answer takes the suggested name.
                if (nombre.Length == 0) { nombre = sugerido; }
                // Names are compared case-insensitively against both the loaded project and this
                // batch. A clash re-prompts without ending the batch.
                if (PluginState.Sondeos.Any(s => string.Equals(s.Nombre, nombre, StringComparison.OrdinalIgnoreCase))
                    || creados.Any(n => string.Equals(n.Nombre, nombre, StringComparison.OrdinalIgnoreCase)))
                {
                    editor.WriteMessage($"\n[SelraRix] Ya hay un sondeo llamado '{nombre}'. Probá con otro nombre.\n");
                    continue;
                }

                var prCota = editor.GetDouble(new PromptDoubleOptions("\nCota de boca <0>: ")
                    { AllowNone = true, AllowNegative = true, AllowZero = true });
                // Esc ends the batch, while Enter (None) takes cota 0.
                if (prCota.Status == PromptStatus.Cancel) { break; }
                double cota = prCota.Status == PromptStatus.OK ? prCota.Value : 0;

                PromptPointResult prPt = editor.GetPoint(new PromptPointOptions($"\nUbicación de {nombre}: ")
                    { UseBasePoint = false });
                if (prPt.Status != PromptStatus.OK) { break; }
                // GetPoint returns UCS coordinates. The point is transformed to WCS so that the
                // X/Y written to the Excel are world coordinates, whatever UCS is active.
                Point3d pt = prPt.Value.TransformBy(editor.CurrentUserCoordinateSystem);

                var nuevo = new ExcelPlantilla.SondeoNuevo(nombre, pt.X, pt.Y, cota);
                try
                {
                    // The row is written to the Excel first. If the write fails, the loop stops
                    // and this name is not recorded, but earlier names in the batch are already
                    // saved.
                    ExcelPlantilla.AgregarSondeos(rutaExcel, new[] { nuevo });
                }
                catch (Exception ex)
                {
                    editor.WriteMessage($"\n[SelraRix] No se pudo escribir en el Excel: {ex.Message}\n" +
                        $"Si lo tenés abierto en Excel, cerralo y volvé a ejecutar el " +
                        $"comando. '{nombre}' no se creó.\n");
                    break;
                }
                // The name is recorded only after a successful write. The final summary and the
                // next suggestion therefore reflect only rows that are in the Excel.
                creados.Add(nuevo);

                // Cargar la fila nueva y dibujarla
                try
                {
                    // The Excel is reloaded before drawing so that the new row is part of the
                    // loaded project. A failure here leaves the row saved but not drawn.
                    panel.RecargarExcel();
                    int t = 0;
                    DrawingService.ActualizarPuntosSiExisten(doc, ref t);
                    editor.UpdateScreen();
                }
                catch (Exception ex)
                {
                    editor.WriteMessage($"\n[SelraRix] {nombre} quedó guardado en el Excel, pero no " +
                        $"se pudo dibujar: {ex.Message}\nUsá Update al terminar.\n");
                }
                editor.WriteMessage($"\n[SelraRix] {nombre} en ({pt.X:0.###}, {pt.Y:0.###}), cota {cota:0.###}.\n");
            }

            // The summary and the table refresh run only when at least one row was written.
            if (creados.Count == 0) { return; }   // Escape en el primero: no se creó nada
            editor.WriteMessage($"\n[SelraRix] {creados.Count} sondeo(s) agregado(s) al Excel: " +
                $"{string.Join(", ", creados.Select(n => n.Nombre))}.\n" +
                $"Completá su estratigrafía y ensayos en la planilla.\n");

            // El sondeo nuevo tiene coordenada propia → la tabla la suma, si ya estaba dibujada.
            try
            {
                int t = 0;
                // The coordinate table is refreshed once for the whole batch rather than after
                // each point.
                DrawingService.ActualizarTablaCoordSiExiste(doc, ref t);
                editor.Regen();
            }
            catch (Exception ex)
            {
                editor.WriteMessage("\n[SelraRix] No se pudo refrescar la tabla de coordenadas: " +
                    ex.Message + "\nUsá Update.\n");
            }
        }

        /// <summary>
        /// COMMAND: TLPUNTOREF — coloca un punto de referencia (PR). Pregunta rótulo, cota y ubicación de cada
        /// uno; Enter en el rótulo termina. Aparece en las vistas de sección que lo alcancen.
        /// </summary>
        [CommandMethod("TLPUNTOREF")]
        public void CrearPuntoReferencia()
        {
            if (!Licencia.Exigir()) { return; }
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return; }
            Editor editor = doc.Editor;
            Database db = doc.Database;

            int creados = 0;
            while (true)
            {
                PromptResult pr = editor.GetString(new PromptStringOptions("\nRótulo del punto: ") { AllowSpaces = true });
                if (pr.Status != PromptStatus.OK) { break; }                       // Enter / Esc cierra la tanda
                // An empty label is accepted; only the location prompt changes wording.
                string rotulo = (pr.StringResult ?? "").Trim();

                var prCota = editor.GetDouble(new PromptDoubleOptions("\nCota <0>: ")
                    { AllowNone = true, AllowNegative = true, AllowZero = true });
                if (prCota.Status == PromptStatus.Cancel) { break; }               // Esc cierra la tanda
                double cota = prCota.Status == PromptStatus.OK ? prCota.Value : 0;

                PromptPointResult prPt = editor.GetPoint(new PromptPointOptions(
                    rotulo.Length > 0 ? $"\nUbicación de {rotulo}: " : "\nUbicación del punto: ")
                    { UseBasePoint = false });
                if (prPt.Status != PromptStatus.OK) { break; }                     // Esc cierra la tanda
                Point3d pt = prPt.Value.TransformBy(editor.CurrentUserCoordinateSystem);

                try
                {
                    using Transaction tr = db.TransactionManager.StartTransaction();
                    PuntoReferenciaStore.Crear(tr, db, pt, cota, rotulo);
                    tr.Commit();
                    // The count rises only after the commit. A failed placement reports the error
                    // and the batch goes on with the next point.
                    creados++;
                }
                catch (Exception ex)
                {
                    editor.WriteMessage("\n[SelraRix] No se pudo colocar el punto: " + ex.Message + "\n");
                }
            }

            // Regen and the palette refresh are skipped when no point was placed.
            if (creados > 0)
            {
                editor.WriteMessage($"\n[SelraRix] {creados} punto(s) de referencia colocado(s). " +
                    $"Usá Update para que aparezcan en las vistas de sección que los alcancen.\n");
                editor.Regen();
                PluginApp.Paleta?.Control.RefrescarRamaPuntosRef();   // Sections → Reference Points
            }
        }

        /// <summary>
        /// COMMAND: TLCOTACURVAS — asigna cotas a curvas de nivel (o cualquier polilínea) tocándolas una a
        /// una: primero pregunta la cota de base (y el sentido de la subida), y de ahí en más cada curva que
        /// se señale sube/baja el delta respecto de la anterior. Las curvas que ya tienen cotas variables
        /// no se tocan.
        /// </summary>
        [CommandMethod("TLCOTACURVAS")]
        public void AsignarCotaCurvas()
        {
            if (!Licencia.Exigir()) { return; }
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return; }
            Editor editor = doc.Editor;
            Database db = doc.Database;

            // Cota base: la de la primera curva. Las siguientes son base + Δ, dirección según el sentido.
            var prBase = editor.GetDouble(new PromptDoubleOptions("\nCota de la primera curva: ")
                { AllowNegative = true, AllowZero = true });
            if (prBase.Status != PromptStatus.OK) { return; }

            var prSentido = new PromptKeywordOptions("\nSentido [Subir/Bajar] <" + (_cotaCurvasSube ? "Subir" : "Bajar") + ">: ")
                { AllowNone = true };
            prSentido.Keywords.Add("Subir");
            prSentido.Keywords.Add("Bajar");
            PromptResult rSent = editor.GetKeywords(prSentido);
            if (rSent.Status == PromptStatus.Cancel) { return; }
            // Enter (status None) keeps the previous direction. The choice is stored in a static
            // field, so it is also the default the next time the command runs.
            if (rSent.Status == PromptStatus.OK) { _cotaCurvasSube = rSent.StringResult == "Subir"; }

            var prDelta = editor.GetDouble(new PromptDoubleOptions(
                $"\nDelta entre curvas <{_cotaCurvasDelta:0.###}>: ") { AllowNone = true, AllowNegative = false, AllowZero = false });
            if (prDelta.Status == PromptStatus.Cancel) { return; }
            if (prDelta.Status == PromptStatus.OK) { _cotaCurvasDelta = prDelta.Value; }

            var prMarcar = new PromptKeywordOptions("\nMarcar en rojo las curvas ajustadas [Si/No] <" +
                (_cotaCurvasMarcar ? "Si" : "No") + ">: ") { AllowNone = true };
            prMarcar.Keywords.Add("Si");
            prMarcar.Keywords.Add("No");
            PromptResult rMarcar = editor.GetKeywords(prMarcar);
            if (rMarcar.Status == PromptStatus.Cancel) { return; }
            if (rMarcar.Status == PromptStatus.OK) { _cotaCurvasMarcar = rMarcar.StringResult == "Si"; }
            bool marcar = _cotaCurvasMarcar;

            // The step carries the sign and the delta is always positive. With base 100, delta 2
            // and Bajar, the series is 100, 98, 96 and so on.
            double paso = (_cotaCurvasSube ? _cotaCurvasDelta : -_cotaCurvasDelta);
            double cota = prBase.Value;
            // Cada ajuste guarda su desplazamiento y el color previo para que Deshacer restaure la curva
            // tal cual estaba.
            var pila = new Stack<(ObjectId Id, double Desplaza, Color ColorPrevio)>();

            while (true)
            {
                var peo = new PromptEntityOptions($"\nCurva de cota {cota:0.###} [Saltar/Deshacer]: ");
                peo.SetRejectMessage("\nTiene que ser una curva (polilínea, línea, arco, spline...).");
                peo.AddAllowedClass(typeof(Curve), false);
                peo.Keywords.Add("Saltar");
                peo.Keywords.Add("Deshacer");
                PromptEntityResult per = editor.GetEntity(peo);

                if (per.Status == PromptStatus.Keyword)
                {
                    if (per.StringResult == "Saltar")
                    {
                        // A Saltar entry has a null Id and zero displacement. Deshacer on it only
                        // steps the cota back and touches no entity.
                        pila.Push((ObjectId.Null, 0, null));   // para que Deshacer no pierda la cuenta
                        cota += paso;
                    }
                    else if (pila.Count > 0)
                    {
                        var anterior = pila.Pop();
                        // The curve may have been erased since it was adjusted. In that case only
                        // the cota rolls back. A null ColorPrevio means the curve was not
                        // recolored, so its color stays as it is.
                        if (!anterior.Id.IsNull && !anterior.Id.IsErased) { DeshacerAjusteCurva(db, anterior.Id, anterior.Desplaza, anterior.ColorPrevio); }
                        cota -= paso;
                    }
                    // Un Deshacer vacío no avanza la serie: el ancla de la curva que falta es la misma.
                    continue;
                }
                // Esc or Enter ends the command. Adjustments already committed stay in place, and
                // the undo stack is discarded with them.
                if (per.Status != PromptStatus.OK) { break; }

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var curva = (Curve)tr.GetObject(per.ObjectId, OpenMode.ForRead);
                    // Una curva que ya tiene cotas distintas es un ancla: no la movemos.
                    Extents3d ext = curva.GeometricExtents;
                    // A curve whose extents span more than 1e-6 in Z counts as an anchor and is
                    // left alone. The series does not advance for it, because the continue skips
                    // the cota increment at the end of the loop.
                    if (ext.MaxPoint.Z - ext.MinPoint.Z > 1e-6)
                    {
                        editor.WriteMessage("\nEsa curva ya tiene cotas variables; no se toca. Elegí otra.");
                        tr.Commit();
                        continue;
                    }

                    // The shift is measured from the curve's lowest Z, which equals its only Z
                    // because the check above rejected sloped curves. For example, with cota 105 a
                    // curve at Z=3 moves by +102, and one at Z=0 moves by +105.
                    double desplaza = cota - ext.MinPoint.Z;   // levanta/baja lo necesario
                    // The curve was opened ForRead for the extents check. It has to be upgraded
                    // before it can be moved or recolored.
                    curva.UpgradeOpen();
                    curva.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, desplaza)));
                    Color previo = null;
                    if (marcar)
                    {
                        previo = curva.Color;
                        // ACI index 1 is applied only when marking is on. The previous color is
                        // captured first so that Deshacer can restore it.
                        curva.Color = Color.FromColorIndex(ColorMethod.ByAci, 1);
                    }
                    tr.Commit();
                    // The entry is pushed only after the commit, so the undo stack holds only
                    // adjustments that actually reached the drawing.
                    pila.Push((per.ObjectId, desplaza, previo));
                }
                cota += paso;
            }
        }

        /// <summary>COMMAND: TLLINEASECCION — creá una línea de sección.</summary>
        [CommandMethod("TLLINEASECCION")]
        public void CrearLineaSeccionInteractivo()
        {
            if (!Licencia.Exigir()) { return; }
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return; }
            Editor editor = doc.Editor;

            using (var dlgNombre = new EjeNombreDialog(DrawingService.SiguienteNombreEje(doc)))
            {
                if (dlgNombre.ShowDialog() != DialogResult.OK) { return; }   // cancelar ni se pregunta por los puntos
                // NombreSeccionLibre may return a different name when the chosen one is taken. The
                // ordinal comparison tells the user when that happens.
                string nombreEje = DrawingService.NombreSeccionLibre(doc, dlgNombre.NombreElegido);
                if (!string.Equals(nombreEje, dlgNombre.NombreElegido, StringComparison.Ordinal))
                {
                    editor.WriteMessage($"\n[SelraRix] Ya existe una sección '{dlgNombre.NombreElegido}' — se usará '{nombreEje}'.\n");
                }

                // Puntos inicio y fin
                PromptPointResult pr1 = editor.GetPoint(new PromptPointOptions("\nPunto inicial de la línea de sección: "));
                if (pr1.Status != PromptStatus.OK) { return; }

                var prOpts2 = new PromptPointOptions("\nPunto final de la línea de sección: ")
                {
                    UseBasePoint = true,
                    BasePoint = pr1.Value,
                };
                PromptPointResult pr2 = editor.GetPoint(prOpts2);
                if (pr2.Status != PromptStatus.OK) { return; }

                try
                {
                    // Both points are converted with the same UCS matrix, so the line keeps the
                    // direction the user picked on screen.
                    Matrix3d scp = editor.CurrentUserCoordinateSystem;
                    Point3d p1 = pr1.Value.TransformBy(scp);
                    Point3d p2 = pr2.Value.TransformBy(scp);
                    var cfg = new SeccionConfig { Nombre = nombreEje };
                    ObjectId lineaId = DrawingService.CrearDefinicionSeccion(doc, p1, p2, cfg);
                    editor.Regen();
                    // The new line's id is passed as idQueCede when the duplicate names are
                    // resolved.
                    ReconciliarSecciones(doc, lineaId);
                    editor.WriteMessage($"\n[SelraRix] Línea de sección '{nombreEje}' creada. Usa 'Section View' para generar una vista.\n");
                }
                catch (Exception ex)
                {
                    editor.WriteMessage($"\n[SelraRix] Error creando la línea de sección: {ex.Message}\n");
                }
            }
        }

        /// <summary>COMMAND: TLVISTASECCION — generá la vista 2D de una sección a partir de su línea.</summary>
        [CommandMethod("TLVISTASECCION")]
        public void CrearVistaSeccionInteractivo()
        {
            if (!Licencia.Exigir()) { return; }
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return; }
            Editor editor = doc.Editor;

            // Si vino de un clic derecho sobre una línea de sección, ya tenemos su id: no pedimos nada.
            ObjectId linea = PluginState.LineaSeccionPreseleccionada;
            // The preselection is cleared before anything else. A cancelled or failed run then
            // cannot hand the same line to a later TLVISTASECCION.
            PluginState.LineaSeccionPreseleccionada = ObjectId.Null;

            // A preselected id may have been erased since the right-click. In that case, or when
            // nothing was preselected, the user is asked to pick a line.
            if (linea.IsNull || linea.IsErased)
            {
                var peo = new PromptEntityOptions("\nSeleccione la línea de sección: ");
                peo.SetRejectMessage("\n[SelraRix] Debe seleccionar una línea de sección (capa TL-Secciones).");
                // The filter admits any block reference. SeccionStore.Leer below is what decides
                // whether it is a section line.
                peo.AddAllowedClass(typeof(BlockReference), true);
                PromptEntityResult per = editor.GetEntity(peo);
                if (per.Status != PromptStatus.OK) { return; }
                linea = per.ObjectId;
            }

            // Verificar que la entidad elegida es una línea de sección de SelraRix.
            bool esLinea;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                esLinea = SeccionStore.Leer(tr, linea) != null;
                tr.Commit();
            }
            if (!esLinea)
            {
                editor.WriteMessage("\n[SelraRix] La entidad seleccionada no es una línea de sección de SelraRix.\n");
                return;
            }

            // Punto de inserción
            PromptPointResult pr = editor.GetPoint(
                new PromptPointOptions("\nClic para insertar la vista de sección: "));
            if (pr.Status != PromptStatus.OK) { return; }

            try
            {
                Point3d insertPt = pr.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                // El nombre nuevo se escribe en la línea, así que el candidato también cuenta los de las vistas.
                DrawingService.DesambiguarNombresSecciones(doc);
                string bloque = DrawingService.CrearVistaSeccion(doc, linea, insertPt);
                editor.Regen();
                // Reconciling runs after the view is created, in addition to the disambiguation
                // done before it.
                ReconciliarSecciones(doc);
                // Avisar si ya había otras vistas de esta línea: no las comparten, cada una pide las suyas.
                int total = DrawingService.EnumerarVistas(doc, linea).Count;
                if (total > 1)
                {
                    editor.WriteMessage("\n[SelraRix] Vista de sección insertada — esta línea tiene ahora " +
                        $"{total} vistas, cada una con su propia configuración (buffer, grilla y topografía).\n");
                }
                // Abrir el editor de propiedades de la vista recién creada
                if (!string.IsNullOrEmpty(bloque))
                {
                    using (var dlg = new SeccionDialog(bloque))
                    {
                        dlg.ShowDialog();
                    }
                    // The dialog may change the view's settings, so names are reconciled again
                    // after it closes.
                    ReconciliarSecciones(doc);
                }
            }
            catch (Exception ex)
            {
                editor.WriteMessage($"\n[SelraRix] Error dibujando la vista de sección: {ex.Message}\n");
            }
        }

        /// <summary>COMMAND: TLMULTIVISTA — genera varias vistas de sección a la vez, una por línea del dibujo, en una grilla.</summary>
        [CommandMethod("TLMULTIVISTA")]
        public void CrearVistasEnLoteInteractivo()
        {
            if (!Licencia.Exigir()) { return; }
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return; }
            Editor editor = doc.Editor;
            Database db = doc.Database;

            var lineas = new List<(ObjectId Id, string Nombre)>();
            var estilos = new List<EstiloVista>();
            var capas = new List<string>();
            // Lines, styles and layer names are all read in one transaction. That transaction is
            // committed before the modal dialog opens.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (var par in SeccionStore.Enumerar(tr, db))
                {
                    // A blank name is shown as "(sin nombre)" in the dialog only; the line's
                    // stored configuration is not changed.
                    string nombre = string.IsNullOrWhiteSpace(par.Config.Nombre) ? "(sin nombre)" : par.Config.Nombre;
                    lineas.Add((par.Id, nombre));
                }
                estilos = EstilosStore.LeerConPredeterminados(tr, db);
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId lid in lt)
                {
                    capas.Add(((LayerTableRecord)tr.GetObject(lid, OpenMode.ForRead)).Name);
                }
                // Layers are listed case-insensitively sorted for the dialog.
                capas.Sort(StringComparer.OrdinalIgnoreCase);
                tr.Commit();
            }
            if (lineas.Count == 0)
            {
                editor.WriteMessage("\n[SelraRix] Este dibujo no tiene líneas de sección. Usá 'Section Line' para crear la primera.\n");
                return;
            }

            // La lista de capas del dibujo sale de AutoCAD (toda su tabla), no de los sondeos.
            List<MultiVistaDialog.LineaElegida> seleccion;
            List<SuperficieConfig> superficieVistas;
            DisposicionVistas disposicion;
            using (var dlg = new MultiVistaDialog(lineas, estilos, capas))
            {
                // Cancelling the dialog ends the command before the insertion point is asked for.
                if (dlg.ShowDialog() != DialogResult.OK) { return; }
                seleccion = dlg.Seleccion;
                superficieVistas = dlg.Superficies;
                disposicion = dlg.Disposicion;
            }

            PromptPointResult pr = editor.GetPoint(
                new PromptPointOptions($"\nClic para la esquina superior izquierda de las {seleccion.Count} vista(s): "));
            if (pr.Status != PromptStatus.OK) { return; }

            try
            {
                // The upper-left corner is converted from UCS to WCS before the grid is laid out.
                Point3d origen = pr.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                // Los nombres nuevos se escriben en las líneas; el candidato del lote tiene que contarlos.
                DrawingService.DesambiguarNombresSecciones(doc);
                int creadas = DrawingService.CrearVistasEnLote(doc,
                    seleccion.ConvertAll(e => (e.LineaId, e.Buffer, e.Estilo)), superficieVistas, disposicion, origen);
                editor.Regen();
                ReconciliarSecciones(doc);
                editor.WriteMessage(creadas > 0
                    ? $"\n[SelraRix] {creadas} vista(s) de sección generadas.\n"
                    : "\n[SelraRix] No se generó ninguna vista.\n");
            }
            catch (Exception ex)
            {
                editor.WriteMessage($"\n[SelraRix] Error generando las vistas de sección: {ex.Message}\n");
            }
        }

        // ── Editar los ajustes de una sección existente ──────────────

        /// <summary>
        /// Abre el editor de una sección ya dibujada, a partir de su línea o de una de sus vistas: desde una
        /// línea se editan los ajustes de la línea; desde una vista, los de esa vista. Al cerrar, reconcilia
        /// los nombres de las secciones.
        /// </summary>
        private void AbrirEditorSeccion()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return; }
            Editor editor = doc.Editor;

            var pe = new PromptEntityOptions("\nSeleccione la línea o la vista de la sección a editar: ");
            pe.SetRejectMessage("\n[SelraRix] Debe seleccionar una línea o una vista de sección de SelraRix.");
            pe.AddAllowedClass(typeof(BlockReference), true);
            PromptEntityResult r = editor.GetEntity(pe);
            if (r.Status != PromptStatus.OK) { return; }

            Database db = doc.Database;
            ObjectId lineaId = ObjectId.Null;
            string bloqueVista = null;
            bool esVista = false;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // A section line is recognised first. Otherwise the selected block is resolved by
                // its definition name, both to tell whether it is a view and to find its line.
                if (SeccionStore.Leer(tr, r.ObjectId) != null)
                {
                    lineaId = r.ObjectId;
                }
                else if (tr.GetObject(r.ObjectId, OpenMode.ForRead) is BlockReference referencia)
                {
                    var definicion = (BlockTableRecord)tr.GetObject(referencia.BlockTableRecord, OpenMode.ForRead);
                    esVista = DrawingService.EsBloqueDeSeccion(definicion.Name);
                    lineaId = DrawingService.ResolverLineaDeVista(db, definicion.Name);
                    if (esVista) { bloqueVista = definicion.Name; }
                }
                tr.Commit();
            }

            // A view whose line cannot be resolved gets its own message. Any other unrecognised
            // block is reported as not a section entity.
            if (lineaId.IsNull)
            {
                editor.WriteMessage(esVista
                    ? "\n[SelraRix] Esta vista de sección ya no tiene su línea de sección (se eliminó del dibujo), así que no hay configuración que editar. Borre la vista y cree una línea nueva.\n"
                    : "\n[SelraRix] La entidad seleccionada no es una línea ni una vista de sección de SelraRix.\n");
                return;
            }

            if (bloqueVista != null)
            {
                using (var dlg = new SeccionDialog(bloqueVista)) { dlg.ShowDialog(); }
            }
            else
            {
                using (var dlg = new LineaSeccionDialog(lineaId)) { dlg.ShowDialog(); }
            }
            // Either dialog may rename a section, so names are reconciled after it closes.
            ReconciliarSecciones(doc);
        }

        /// <summary>COMMAND: TLSECCIONEDITAR — editá los parámetros de una línea/vista de sección ya dibujada.</summary>
        [CommandMethod("TLSECCIONEDITAR")]
        public void EditarSeccionInteractivo()
        {
            if (!Licencia.Exigir()) { return; }
            AbrirEditorSeccion();
        }

        /// <summary>
        /// These defaults live in static fields. They persist across runs of TLCOTACURVAS and
        /// across documents for the rest of the AutoCAD session.
        /// </summary>
        private static bool _cotaCurvasSube = true;
        private static double _cotaCurvasDelta = 1;
        private static bool _cotaCurvasMarcar = true;

        /// <summary>Devuelve una curva ajustada por TLCOTACURVAS a su cota y color previos.</summary>
        internal static void DeshacerAjusteCurva(Database db, ObjectId id, double dz, Color colorPrevio)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var entidad = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                // The same displacement is applied with the opposite sign, which returns the curve
                // to the Z it had before the adjustment.
                entidad.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, -dz)));
                // A null color means the adjustment did not recolor the curve, so the current
                // color is kept.
                if (colorPrevio != null) { entidad.Color = colorPrevio; }
                tr.Commit();
            }
        }
    }
}
