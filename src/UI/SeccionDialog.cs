/*
 * Opens a modal editor for a section view that has already been generated. The constructor uses
 * one transaction to read the section line's endpoints, the view's stored configuration, the
 * drawing's layers, styles and reference points, and the boreholes located in plan. It projects
 * the points and boreholes onto the line. It then builds five tabs and a footer holding the buffer
 * width and the Guardar, Actualizar and Cancelar buttons. All edits work on in-memory state: the
 * cloned surface list, the shared style list, and the controls collected in ControlesConfig. The
 * buffer value refilters both read-only lists and puts their counts in the tab headers.
 * GuardarCambios checks the manual elevation range, builds a new VistaSeccionConfig, saves the
 * styles and then the view under a document lock, regenerates, and reads the stored name back into
 * the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelraRix.AutoCAD.Drawing;
using SelraRix.AutoCAD.Models;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SelraRix.AutoCAD.UI
{
    /// <summary>Editor de una Vista de sección ya generada.</summary>
    public class SeccionDialog : Form
    {
        /// <summary>
        /// Name of the view's block. It is the key used to read its stored configuration at open,
        /// to redraw it on save and to read the name back afterwards.
        /// </summary>
        private readonly string _nombreBloque;
        /// <summary>
        /// Endpoints of the section line, filled once in the constructor by LineaSeccion.Extremos
        /// through out parameters. Every projection in this dialog is measured against them.
        /// </summary>
        private readonly Point2d _p1;
        private readonly Point2d _p2;
        /// <summary>
        /// Length of the section line. It is the upper bound of the abscissa filter: an item is
        /// listed only when its abscissa lies between 0 and this value, inclusive.
        /// </summary>
        private readonly double _longitud;

        /// <summary>
        /// Layer names sorted case-insensitively. They are passed unchanged to every
        /// SuperficieDialog.
        /// </summary>
        private List<string> _capasDisponibles;
        /// <summary>
        /// Style list shared with EstiloDialog. The combo's item indices match this list's indices,
        /// which is how EstiloSeleccionado maps SelectedIndex back to a style. After anything may
        /// have changed the list, the combo must be rebuilt with RecargarComboEstilos.
        /// </summary>
        private List<EstiloVista> _estilos;
        /// <summary>
        /// Configuration as it was opened. It is read only when saving with no style selected, to
        /// supply the sizes that configuration resolves to.
        /// </summary>
        private VistaSeccionConfig _cfgInicial;
        /// <summary>
        /// Working copy of the surfaces, cloned from the stored configuration. Row i of the surface
        /// ListView always corresponds to element i here, because RefrescarSuperficies rebuilds the
        /// rows in list order.
        /// </summary>
        private readonly List<SuperficieConfig> _superficies;
        /// <summary>
        /// Every reference point with its abscissa and offset. They are projected with an unlimited
        /// width, so the buffer filter is applied later, when the lists are filled.
        /// </summary>
        private readonly List<(PuntoReferencia P, double Abscisa, double Offset)> _puntosRef = new List<(PuntoReferencia, double, double)>();

        /// <summary>
        /// Projections of only those boreholes whose name appears in _ubicadosEnPlanta, keyed by
        /// the borehole itself.
        /// </summary>
        private readonly Dictionary<Sondeo, ProyeccionSondeo> _proyPorSondeo;
        private readonly HashSet<string> _ubicadosEnPlanta;

        /// <summary>
        /// Holds the controls whose values GuardarCambios reads. The page builders fill it, so it
        /// must exist before they run and it must be filled before anything reads it.
        /// </summary>
        private ControlesConfig _cfgUI;
        /// <summary>
        /// Read-only lists. They are rebuilt in full each time the buffer changes.
        /// </summary>
        private ListBox _lstSondeos;
        private ListBox _lstPuntosRef;

        private ListView _lstSuperficies;

        // Footer persistente
        private Button _btnGuardar;
        /// <summary>
        /// Footer buttons. AplicarTemaRecursivo compares against _btnGuardar by reference to give
        /// it the accent colour.
        /// </summary>
        private Button _btnActualizar;
        private Button _btnCancelar;

        /// <summary>
        /// Theme taken when the dialog is built. It is not refreshed afterwards.
        /// </summary>
        private Tema _tema;

        // Índice de las pestañas construidas en el constructor.
        private const int TabSuperficies = 2;
        /// <summary>
        /// These values must follow the order of the AgregarPagina calls in the constructor. If
        /// pages are reordered, the counts land on the wrong headers. GuardarCambios also assumes
        /// that Elevaciones is page 1.
        /// </summary>
        private const int TabSondeos = 3;
        private const int TabPuntosRef = 4;

        private DarkTabControl _tabs;

        /// <summary>
        /// Reads everything from the drawing first and builds the UI afterwards, so that the page
        /// builders and the filters work from in-memory data only.
        /// </summary>
        public SeccionDialog(string nombreBloque)
        {
            _nombreBloque = nombreBloque;
            // Works on the active document's database. The same document is used again at save
            // time.
            var db = AcApp.DocumentManager.MdiActiveDocument.Database;
            var lineaId = DrawingService.ResolverLineaDeVista(db, nombreBloque);
            VistaSeccionConfig cfg;
            string nombreLinea;
            List<string> capas;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Assigns the readonly endpoint fields through out parameters, which is allowed
                // only inside the constructor.
                LineaSeccion.Extremos(tr, lineaId, out _p1, out _p2);
                // When the line has no stored configuration, the name comes from
                // SeccionConfig.Default.
                nombreLinea = (SeccionStore.Leer(tr, lineaId) ?? SeccionConfig.Default).Nombre;

                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // When the block is not in the block table, or the store returns null, the dialog
                // starts from VistaSeccionConfig.Default.
                var cfgGuardada = bt.Has(nombreBloque)
                    ? VistaSeccionStore.Leer(tr, bt[nombreBloque])
                    : null;
                cfg = cfgGuardada ?? VistaSeccionConfig.Default;
                _ubicadosEnPlanta = DrawingService.SondeosUbicadosEnPlanta(tr, db);

                foreach (var pr in PuntoReferenciaStore.Enumerar(tr, db))
                {
                    // A width of double.MaxValue excludes no point. Only the abscissa and the
                    // offset are kept.
                    var (abs, off, _) = ProyeccionSeccion.ProyectarPunto(_p1, _p2, double.MaxValue, new Point2d(pr.X, pr.Y));
                    _puntosRef.Add((pr, abs, off));
                }
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                capas = new List<string>();
                foreach (ObjectId id in lt)
                    capas.Add(((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name);
                // Case-insensitive ordering, so layers differing only in capitalisation sort next
                // to each other.
                capas.Sort(StringComparer.OrdinalIgnoreCase);
                _estilos = EstilosStore.LeerConPredeterminados(tr, db);
                tr.Commit();
            }
            _capasDisponibles = capas;
            _cfgInicial = cfg;
            _longitud = _p1.GetDistanceTo(_p2);
            // Uses the same unlimited-width projection for the plugin's boreholes, then discards
            // those not located in plan, matching them by name.
            _proyPorSondeo = ProyeccionSeccion.Proyectar(_p1, _p2, double.MaxValue, PluginState.Sondeos)
                .Where(p => _ubicadosEnPlanta.Contains(p.Sondeo.Nombre))
                .ToDictionary(p => p.Sondeo, p => p);
            // Clones each surface, so that editing or removing entries never touches the objects
            // inside _cfgInicial.
            _superficies = cfg.Superficies.ConvertAll(x => x.Clonar());

            // Uses the stored view name, or "(sin nombre)" when that name is blank.
            Text = "Vista de sección · " + (string.IsNullOrWhiteSpace(cfg.Nombre) ? "(sin nombre)" : cfg.Nombre);

            var logo = BrandIcons.LogoIcon();
            if (logo != null) Icon = logo;
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(720, 500);
            MinimumSize = new Size(600, 400);
            Font = new Font("Segoe UI", 9f);

            _tabs = new DarkTabControl { Dock = DockStyle.Fill };
            var pnlInfo = _tabs.AgregarPagina("Información");
            var pnlElev = _tabs.AgregarPagina("Elevaciones");
            var pnlSuperficies = _tabs.AgregarPagina("Superficies");
            var pnlSondeos = _tabs.AgregarPagina("Sondeos");
            var pnlPuntosRef = _tabs.AgregarPagina("Puntos de ref.");

            // Must be created before the page builders, because each one stores its controls here.
            _cfgUI = new ControlesConfig();
            ConstruirPaginaInformacion(pnlInfo, cfg, nombreLinea);
            ConstruirPaginaElevaciones(pnlElev, cfg);
            _lstSuperficies = ConstruirPaginaSuperficies(pnlSuperficies);
            _lstSondeos = ConstruirPaginaLista(pnlSondeos, "Los que el buffer de abajo deja entrar. Solo lectura.");
            _lstPuntosRef = ConstruirPaginaLista(pnlPuntosRef, "Los que el buffer de abajo deja entrar. Solo lectura.");

            // Value is set in the initializer, before the ValueChanged handler is attached, so no
            // refilter runs here. The lists are filled explicitly at the end of the constructor.
            _cfgUI.Buffer = new FlatNumericUpDown
            {
                BorderStyle = BorderStyle.FixedSingle, DecimalPlaces = 2,
                Minimum = 0.1m, Maximum = 100000m, Increment = 1m, Value = (decimal)cfg.BufferAncho
            };
            // Cambiar el buffer afecta las dos listas (cada una filtra por él).
            _cfgUI.Buffer.ValueChanged += (_, _) => { ActualizarListaSondeos(); ActualizarListaPuntosRef(); };

            // Footer content: the buffer on the left and the buttons on the right.
            var footer = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            // RightToLeft flow puts the first button added, Guardar, at the far right.
            var panelBotones = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true, WrapContents = false
            };
            _btnGuardar = new Button { Text = "Guardar", Size = new Size(90, 32), FlatStyle = FlatStyle.Flat };
            _btnGuardar.Click += BtnGuardar_Click;
            _btnActualizar = new Button { Text = "Actualizar", Size = new Size(90, 32), FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 3, 8, 3) };
            _btnActualizar.Click += (_, _) => { GuardarCambios(); };
            // With DialogResult.Cancel, clicking this button closes the modal dialog without
            // calling GuardarCambios.
            _btnCancelar = new Button { Text = "Cancelar", Size = new Size(90, 32), FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 3, 8, 3), DialogResult = DialogResult.Cancel };
            panelBotones.Controls.Add(_btnGuardar);
            panelBotones.Controls.Add(_btnActualizar);
            panelBotones.Controls.Add(_btnCancelar);

            // Buffer (m): a la izquierda del grupo de botones del pie, centrado verticalmente.
            int altoTexto = TextRenderer.MeasureText("Ágy", Font).Height;
            var lblBuffer = new Label
            {
                Text = "Buffer (m):", AutoSize = false, TextAlign = ContentAlignment.MiddleLeft,
                Size = new Size(TextRenderer.MeasureText("Buffer (m):", Font).Width + 8, 32),
                Margin = new Padding(0, 3, 4, 3)
            };
            _cfgUI.Buffer.Size = new Size(90, altoTexto + 8);
            // Centres the numeric box against the 32 px label and buttons, which have a 3 px top
            // margin. For example, with altoTexto 16 the box is 24 px high, and (32 − 24) / 2 + 3
            // = 7 px of top margin puts its centre on theirs.
            _cfgUI.Buffer.Margin = new Padding(0, (32 - (altoTexto + 8)) / 2 + 3, 0, 0);

            var panelBuffer = new FlowLayoutPanel
            {
                Dock = DockStyle.Left, AutoSize = true, WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight
            };
            panelBuffer.Controls.Add(lblBuffer);
            panelBuffer.Controls.Add(_cfgUI.Buffer);

            // The right-docked button panel is added before the left-docked buffer panel. Neither
            // overlaps the other.
            footer.Controls.Add(panelBotones);
            footer.Controls.Add(panelBuffer);

            // Enter runs Guardar and Esc runs Cancelar anywhere in the dialog.
            AcceptButton = _btnGuardar;
            CancelButton = _btnCancelar;

            // Two rows: the tabs take the remaining height and the footer keeps a fixed 56 px.
            var raiz = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2
            };
            raiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            raiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
            raiz.Controls.Add(_tabs, 0, 0);
            raiz.Controls.Add(footer, 0, 1);
            Controls.Add(raiz);

            // Initial fill of the lists, after the buffer control exists. The theme goes last so
            // that every control, including the list items' containers, is already in place.
            ActualizarListaSondeos();
            ActualizarListaPuntosRef();
            RefrescarSuperficies();
            AplicarTema();
        }

        // Ancho (px) que ocupa un texto con la tipografía del diálogo. Sirve para
        // dimensionar columnas y anchos de botón a partir de su contenido y no de
        // un número fijo: un texto cambia y el ancho sigue ajustándose solo.
        private int AnchoTextoUI(string s) =>
            TextRenderer.MeasureText(s, Font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix).Width;

        // Altura de un renglón de campo: la del texto más un margen para que los
        // cuadros de entrada no se recorten.
        private int AltoRenglon => TextRenderer.MeasureText("Ágy", Font).Height + 14;

        /// <summary>
        /// Label that fills its table cell, is vertically centred and has no margin, so that labels
        /// line up with the input boxes beside them.
        /// </summary>
        private static Label Lbl(string s) =>
            new Label { Text = s, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                        Margin = new Padding(0) };

        // ------------------------------------------------------------------
        // Pestaña "Información": nombre, estilo, línea
        // ------------------------------------------------------------------
        private void ConstruirPaginaInformacion(Panel pagina, VistaSeccionConfig cfg, string nombreLinea)
        {
            // The margin keeps the box inside the AltoRenglon row height.
            var txtNombre = new TextBox
            {
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, Text = cfg.Nombre,
                Margin = new Padding(0, 4, 0, 4)
            };
            var cboEstilo = new DarkComboBox { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 4) };
            foreach (var est in _estilos) cboEstilo.Items.Add(est.Nombre);
            // FindIndex returns −1 when the stored style name is missing from the list. The combo
            // is then left with no selection, which GuardarCambios saves as "no style".
            cboEstilo.SelectedIndex = _estilos.FindIndex(e => string.Equals(e.Nombre, cfg.Estilo, StringComparison.OrdinalIgnoreCase));

            var txtLinea = new TextBox
            {
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, ReadOnly = true,
                Text = string.IsNullOrWhiteSpace(nombreLinea) ? "(sin nombre)" : nombreLinea,
                Margin = new Padding(0, 4, 0, 4), TabStop = false
            };

            // Los tres botones sobre el estilo activo, en un renglón a la derecha
            // del combo. El ancho se toma de lo que mide el texto de cada uno: si se
            // renombran, se reacomodan solos.
            var panelBotones = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(6, 3, 0, 3)
            };
            // The 6 px less than the row height matches the panel's 3 px top and bottom margins.
            int altoBoton = AltoRenglon - 6;
            void BotonEstilo(string texto, Action alClic)
            {
                // Width is the text width plus 22 px, but at least 66 px. For example, text
                // measuring 50 px gives a 72 px button.
                var b = new Button
                {
                    Text = texto, Size = new Size(Math.Max(66, AnchoTextoUI(texto) + 22), altoBoton),
                    FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 4, 0)
                };
                b.Click += (_, _) => alClic();
                panelBotones.Controls.Add(b);
            }
            BotonEstilo("Nuevo", () => NuevoEstilo());
            BotonEstilo("Editar…", () => EditarEstiloSeleccionado());
            BotonEstilo("Copiar", () => CopiarEstiloSeleccionado());
            // Lo que ocupan los tres botones más sus márgenes y un margen de fondo:
            // una columna fija del ancho exacto que necesitan y no crece más.
            int anchoBotones = new[] { "Nuevo", "Editar…", "Copiar" }
                .Sum(t => Math.Max(66, AnchoTextoUI(t) + 22) + 4) + 8;

            // Columna de etiquetas con el ancho de la más larga; el resto es del
            // combo y los botones. Todos los renglones miden lo mismo de alto.
            int anchoEtiquetas = new[] { "Nombre de la vista:", "Estilo:", "Línea de sección:" }
                .Max(AnchoTextoUI) + 12;

            // For the button column to fit exactly, anchoBotones must repeat BotonEstilo's width
            // formula. For example, three 66 px buttons give (66 + 4) × 3 + 8 = 218 px.
            var tabla = new TableLayoutPanel
            {
                Dock = DockStyle.Top, ColumnCount = 3, RowCount = 3,
                Height = AltoRenglon * 3, Margin = new Padding(0)
            };
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, anchoEtiquetas));
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, anchoBotones));
            for (int i = 0; i < 3; i++) tabla.RowStyles.Add(new RowStyle(SizeType.Absolute, AltoRenglon));

            tabla.Controls.Add(Lbl("Nombre de la vista:"), 0, 0);
            // The name box and the line box span the button column too, so only the style row is
            // split.
            tabla.Controls.Add(txtNombre, 1, 0); tabla.SetColumnSpan(txtNombre, 2);
            tabla.Controls.Add(Lbl("Estilo:"), 0, 1);
            tabla.Controls.Add(cboEstilo, 1, 1);
            tabla.Controls.Add(panelBotones, 2, 1);
            tabla.Controls.Add(Lbl("Línea de sección:"), 0, 2);
            tabla.Controls.Add(txtLinea, 1, 2); tabla.SetColumnSpan(txtLinea, 2);
            pagina.Controls.Add(tabla);

            // These references are what GuardarCambios and EstiloSeleccionado read later.
            _cfgUI.Nombre = txtNombre;
            _cfgUI.Estilo = cboEstilo;
        }

        // ------------------------------------------------------------------
        // Pestaña "Elevaciones"
        // ------------------------------------------------------------------
        private void ConstruirPaginaElevaciones(Panel pagina, VistaSeccionConfig cfg)
        {
            // Numeric box for an elevation, limited to ±100000 with two decimals.
            FlatNumericUpDown Cota(double valor) => new FlatNumericUpDown
            {
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle,
                DecimalPlaces = 2, Minimum = -100000m, Maximum = 100000m,
                Increment = 1m, Value = (decimal)valor,
                Margin = new Padding(0, 4, 0, 4)
            };

            var rbAuto = new RadioButton
            {
                Text = "Automática: la grilla se ajusta a los datos del corte",
                Dock = DockStyle.Top, Height = AltoRenglon, Checked = !cfg.ElevacionManual
            };
            var rbManual = new RadioButton
            {
                Text = "Manual: la grilla va entre las cotas que se indican",
                Dock = DockStyle.Top, Height = AltoRenglon, Checked = cfg.ElevacionManual
            };

            // En manual la grilla necesita cotas concretas; si el bloque todavía se
            // armó en automático no hay rango guardado, así que ofrecemos el rango
            // calculado sobre los mismos datos con los que se está pintando.
            double supInicial, infInicial;
            // A stored range counts as valid only when the top is above the bottom. Anything else,
            // including two equal zeros, falls back to the estimate.
            if (cfg.CotaSuperior > cfg.CotaInferior)
            {
                supInicial = cfg.CotaSuperior;
                infInicial = cfg.CotaInferior;
            }
            else
            {
                var auto = RangoAutomaticoEstimado(cfg);
                supInicial = auto.Superior;
                infInicial = auto.Inferior;
            }
            var numSup = Cota(supInicial);
            var numInf = Cota(infInicial);

            // Una grilla de ancho fijo para lo numérico: las dos cotas quedan una
            // sobre la otra y alineadas.
            int anchoEtiqCotas = new[] { "Cota superior (m):", "Cota inferior (m):" }.Max(AnchoTextoUI) + 12;

            // The left padding of 22 px indents the elevation boxes under the radio buttons.
            var grillaManual = new TableLayoutPanel
            {
                Dock = DockStyle.Top, ColumnCount = 3, RowCount = 2,
                Height = AltoRenglon * 2, Margin = new Padding(0),
                Padding = new Padding(22, 0, 0, 0)
            };
            grillaManual.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, anchoEtiqCotas));
            grillaManual.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            grillaManual.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            grillaManual.RowStyles.Add(new RowStyle(SizeType.Absolute, AltoRenglon));
            grillaManual.RowStyles.Add(new RowStyle(SizeType.Absolute, AltoRenglon));
            grillaManual.Controls.Add(Lbl("Cota superior (m):"), 0, 0);
            grillaManual.Controls.Add(numSup, 1, 0);
            grillaManual.Controls.Add(Lbl("Cota inferior (m):"), 0, 1);
            grillaManual.Controls.Add(numInf, 1, 1);

            var nota = new Label
            {
                Dock = DockStyle.Top,
                Text = "En manual, lo que quede fuera del rango se dibuja igual, fuera del marco: el plugin no esconde datos."
            };
            // Height of the note when it is wrapped at 560 px, plus 12 px of spacing.
            nota.Height = TextRenderer.MeasureText(nota.Text, Font, new Size(560, int.MaxValue),
                TextFormatFlags.WordBreak).Height + 12;

            // The elevation boxes are enabled only in manual mode. Both radio buttons share one
            // container and switch together, so listening to rbManual is enough.
            void ActualizarEstado() =>
                numSup.Enabled = numInf.Enabled = rbManual.Checked;
            rbManual.CheckedChanged += (_, _) => ActualizarEstado();
            ActualizarEstado();

            // El orden de los controles dentro de Dock=Top define cuál queda arriba;
            // se agregan de abajo hacia arriba para que arriba quede automática.
            pagina.Controls.Add(nota);
            pagina.Controls.Add(grillaManual);
            pagina.Controls.Add(rbManual);
            pagina.Controls.Add(rbAuto);

            // The elevation values are read at save time whatever the mode.
            _cfgUI.ElevManual = rbManual;
            _cfgUI.CotaSuperior = numSup;
            _cfgUI.CotaInferior = numInf;
        }

        // Rango estimado a partir de los sondeos y puntos de referencia dentro del
        // buffer, sin tocar el bloque: sirve para precargar los cuadros de manual.
        private (double Inferior, double Superior) RangoAutomaticoEstimado(VistaSeccionConfig cfg)
        {
            // Uses the stored buffer width, not the footer control, because this runs while the
            // pages are being built and that control does not exist yet. The boundaries are
            // inclusive, the same as in the lists.
            double mitad = cfg.BufferAncho / 2.0;
            var cotas = new List<double>();
            foreach (var p in _proyPorSondeo.Values)
            {
                if (p.Abscisa < 0 || p.Abscisa > _longitud || Math.Abs(p.Offset) > mitad) continue;
                // A borehole with an elevation adds both its top and its bottom, the elevation
                // minus ProfundidadMax. A borehole without an elevation adds nothing.
                if (p.Sondeo.Elevacion is double e) { cotas.Add(e); cotas.Add(e - p.Sondeo.ProfundidadMax); }
            }
            foreach (var (P, Abscisa, Offset) in _puntosRef)
            {
                if (Abscisa < 0 || Abscisa > _longitud || Math.Abs(Offset) > mitad) continue;
                cotas.Add(P.Cota);
            }
            // With nothing inside the buffer, the range offered is 0 to 10.
            if (cotas.Count == 0) return (0, 10);
            // The grid spacing of the resolved style rounds the range outward and adds one extra
            // step at each end. For example, with elevations 12.3 to 27.8 and a step of 5:
            // floor(2.46)·5 − 5 = 5 and ceil(5.56)·5 + 5 = 35, so the range is (5, 35). The step
            // never drops below 0.01.
            double paso = Math.Max(cfg.Resolver(_estilos).SeparacionY, 0.01);
            return (Math.Floor(cotas.Min() / paso) * paso - paso,
                    Math.Ceiling(cotas.Max() / paso) * paso + paso);
        }

        private EstiloVista EstiloSeleccionado()
        {
            // Returns null when nothing is selected or when the index is beyond the list.
            int i = _cfgUI.Estilo.SelectedIndex;
            return i >= 0 && i < _estilos.Count ? _estilos[i] : null;
        }

        // Vuelve a poblar la lista del combo de estilos (por si se renombraron o
        // crearon estilos desde este mismo diálogo) y deja seleccionado el que se
        // pidió.
        private void RecargarComboEstilos(string seleccionar)
        {
            // Rebuilds the items from _estilos so that indices stay aligned with the list. If the
            // requested name is not found, the combo ends up with no selection.
            var combo = _cfgUI.Estilo;
            combo.Items.Clear();
            foreach (var e in _estilos) combo.Items.Add(e.Nombre);
            combo.SelectedIndex = -1;
            combo.SelectedIndex = _estilos.FindIndex(
                e => string.Equals(e.Nombre, seleccionar, StringComparison.OrdinalIgnoreCase));
        }

        // Edita el estilo seleccionado y vuelve a seleccionarlo por el nombre que
        // devuelve el editor.
        private void EditarEstiloSeleccionado()
        {
            // The selected style is passed both as the one to edit and as the original to compare
            // with.
            var actual = EstiloSeleccionado();
            if (actual == null) { Log("No hay ningún estilo seleccionado para editar."); return; }
            using (var d = new EstiloDialog(actual, _estilos, actual))
            {
                // The combo is reloaded using the name from d.Resultado, whatever result the
                // dialog closed with.
                d.ShowDialog(this);
                RecargarComboEstilos(d.Resultado.Nombre);
            }
        }

        // Copia el estilo seleccionado con un nombre libre y abre el editor sobre
        // la copia.
        private void CopiarEstiloSeleccionado()
        {
            var actual = EstiloSeleccionado();
            if (actual == null) { Log("No hay ningún estilo seleccionado para copiar."); return; }
            // The copy starts from a clone of the selected style and takes the first free name
            // that PrimerNombreLibre derives from the original's name. It then goes through the
            // same add flow as a new style.
            var copia = actual.Clonar();
            copia.Nombre = EstilosStore.PrimerNombreLibre(_estilos, actual.Nombre);
            AgregarEstilo(copia);
        }

        private void NuevoEstilo()
        {
            // A blank style whose name is the first free one based on "Estilo".
            AgregarEstilo(new EstiloVista { Nombre = EstilosStore.PrimerNombreLibre(_estilos, "Estilo") });
        }

        // Abre el editor sobre un estilo propuesto, sin original con que comparar.
        // Si al cerrar el estilo figura en la lista queda seleccionado; si no, se
        // vuelve al que estaba seleccionado antes.
        private void AgregarEstilo(EstiloVista propuesto)
        {
            // Remembered so that the previous selection can be restored. When nothing was selected
            // it is "", which matches no style.
            var nombreAntes = EstiloSeleccionado()?.Nombre ?? "";
            using (var d = new EstiloDialog(propuesto, _estilos, null))
            {
                d.ShowDialog(this);
                // The style counts as added only if a style with the result's name is in _estilos
                // once the editor has closed.
                bool agregado = EstilosStore.Buscar(_estilos, d.Resultado.Nombre) != null;
                RecargarComboEstilos(agregado ? d.Resultado.Nombre : nombreAntes);
            }
        }

        // ------------------------------------------------------------------
        // Pestaña "Superficies": lista de superficies
        // ------------------------------------------------------------------
        private ListView ConstruirPaginaSuperficies(Panel pagina)
        {
            // OwnerDraw is set so that column 0 can show a colour swatch. Headers and the other
            // columns still use default drawing through the handlers below.
            var lst = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details, FullRowSelect = true, MultiSelect = false,
                HideSelection = false, HeaderStyle = ColumnHeaderStyle.Nonclickable,
                OwnerDraw = true
            };
            // Empty column holding the swatch that Superficies_DrawSubItem paints.
            lst.Columns.Add("", 26);
            lst.Columns.Add("Nombre", 90);
            lst.Columns.Add("Capa", 110);
            lst.Columns.Add("Capa 2", 90);
            lst.DrawColumnHeader += (_, e) => { e.DrawDefault = true; };
            lst.DrawSubItem += Superficies_DrawSubItem;
            lst.DoubleClick += (_, _) => EditarSuperficie();

            // The fill panel is added before the bottom button strip. WinForms docks later-added
            // controls first, so the strip reserves its 34 px and the list takes the rest.
            var pnl = new Panel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
            pnl.Controls.Add(lst);

            var pnlBotones = new Panel { Dock = DockStyle.Bottom, Height = 34 };
            void Boton(string texto, int x, Action accion)
            {
                var b = new Button
                {
                    Text = texto, Location = new Point(x, 8), Size = new Size(72, 26),
                    FlatStyle = FlatStyle.Flat
                };
                b.Click += (_, _) => accion();
                pnlBotones.Controls.Add(b);
            }
            // Buttons are 72 px wide and placed every 76 px, leaving a 4 px gap.
            Boton("Agregar", 0, () => AgregarSuperficie());
            Boton("Editar", 76, () => EditarSuperficie());
            Boton("Quitar", 152, () => QuitarSuperficie());

            pagina.Controls.Add(pnl);
            pagina.Controls.Add(pnlBotones);
            return lst;
        }

        // ------------------------------------------------------------------
        // Páginas "Sondeos" / "Puntos de ref.": listas filtradas por buffer
        // ------------------------------------------------------------------
        private ListBox ConstruirPaginaLista(Panel pagina, string nota)
        {
            // SelectionMode.None keeps these lists purely informative.
            var lst = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
                                    SelectionMode = SelectionMode.None, IntegralHeight = false };
            var panel = new Panel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
            panel.Controls.Add(lst);

            var aviso = new Label { Text = nota, Dock = DockStyle.Top,
                                    Height = TextRenderer.MeasureText("Ágy", Font).Height + 8,
                                    TextAlign = ContentAlignment.MiddleLeft };
            // Same docking order as the surfaces page: the fill panel first, then the top note.
            pagina.Controls.Add(panel);
            pagina.Controls.Add(aviso);
            return lst;
        }

        /// <summary>
        /// Paints only column 0. It fills a rectangle inset 5 px horizontally and 4 px vertically
        /// with the surface's R, G, B colour and outlines it in grey. Every other cell is left to
        /// default drawing.
        /// </summary>
        private void Superficies_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            if (e.ColumnIndex != 0 || e.Item == null) { e.DrawDefault = true; return; }
            e.DrawBackground();
            if (e.Item.Tag is SuperficieConfig sup)
            {
                var r = new Rectangle(e.Bounds.X + 5, e.Bounds.Y + 4, e.Bounds.Width - 10, e.Bounds.Height - 8);
                using (var brush = new SolidBrush(Color.FromArgb(sup.R, sup.G, sup.B)))
                {
                    e.Graphics.FillRectangle(brush, r);
                    e.Graphics.DrawRectangle(Pens.Gray, r);
                }
            }
        }

        /// <summary>
        /// Rebuilds every row from _superficies in order. Each row's Tag holds its SuperficieConfig
        /// for the swatch painter, and the tab header shows the count.
        /// </summary>
        private void RefrescarSuperficies()
        {
            _lstSuperficies.BeginUpdate();
            _lstSuperficies.Items.Clear();
            foreach (var s in _superficies)
            {
                var item = new ListViewItem("") { Tag = s };
                item.SubItems.Add(string.IsNullOrWhiteSpace(s.Nombre) ? "(sin nombre)" : s.Nombre);
                item.SubItems.Add(s.CapaPrincipal);
                item.SubItems.Add(s.CapaSecundaria ?? "");
                _lstSuperficies.Items.Add(item);
            }
            _lstSuperficies.EndUpdate();
            _tabs.RenombrarPagina(TabSuperficies, $"Superficies ({_superficies.Count})");
        }

        private void AgregarSuperficie()
        {
            // The default name counts the existing surfaces. With 2 already present the new one is
            // "Superficie 3". It is added only when the dialog returns OK.
            var nueva = new SuperficieConfig { Nombre = $"Superficie {_superficies.Count + 1}" };
            using (var d = new SuperficieDialog(nueva, _capasDisponibles))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                _superficies.Add(d.Resultado);
                RefrescarSuperficies();
            }
        }

        /// <summary>
        /// The selected row index is also the list index, because the rows mirror _superficies in
        /// order.
        /// </summary>
        private void EditarSuperficie()
        {
            if (_lstSuperficies.SelectedItems.Count == 0) return;
            int idx = _lstSuperficies.SelectedIndices[0];
            using (var d = new SuperficieDialog(_superficies[idx], _capasDisponibles))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // Replaces the entry with the dialog's result and keeps its position.
                _superficies[idx] = d.Resultado;
                RefrescarSuperficies();
            }
        }

        /// <summary>
        /// Removes by the selected index with no confirmation step.
        /// </summary>
        private void QuitarSuperficie()
        {
            if (_lstSuperficies.SelectedItems.Count == 0) return;
            _superficies.RemoveAt(_lstSuperficies.SelectedIndices[0]);
            RefrescarSuperficies();
        }

        /// <summary>
        /// Keeps the boreholes whose abscissa lies on the line and whose absolute offset is at most
        /// half the buffer, sorted along the line. With a buffer of 20 m, offsets between −10 and
        /// +10 m pass.
        /// </summary>
        private void ActualizarListaSondeos()
        {
            double mitad = (double)_cfgUI.Buffer.Value / 2.0;
            var filtrados = _proyPorSondeo.Values
                .Where(p => p.Abscisa >= 0 && p.Abscisa <= _longitud && Math.Abs(p.Offset) <= mitad)
                .OrderBy(p => p.Abscisa).ToList();

            _lstSondeos.BeginUpdate();
            _lstSondeos.Items.Clear();
            // Tells apart having no located boreholes from having none inside the buffer. The
            // header count uses the filtered count, so it reads 0 while a placeholder line is
            // showing.
            if (_proyPorSondeo.Count == 0)
                _lstSondeos.Items.Add("(ningún sondeo ubicado en planta)");
            else if (filtrados.Count == 0)
                _lstSondeos.Items.Add("(ningún sondeo dentro del buffer)");
            else
                foreach (var p in filtrados)
                    _lstSondeos.Items.Add($"{p.Sondeo.Nombre}   abs {p.Abscisa:0.00} m   offset {p.Offset:+0.00;-0.00} m");
            _lstSondeos.EndUpdate();
            _tabs.RenombrarPagina(TabSondeos, $"Sondeos ({filtrados.Count})");
        }

        /// <summary>
        /// Applies the same inclusive buffer filter as the borehole list, here to the reference
        /// points.
        /// </summary>
        private void ActualizarListaPuntosRef()
        {
            double mitad = (double)_cfgUI.Buffer.Value / 2.0;
            var filtrados = _puntosRef
                .Where(p => p.Abscisa >= 0 && p.Abscisa <= _longitud && Math.Abs(p.Offset) <= mitad)
                .OrderBy(p => p.Abscisa).ToList();

            _lstPuntosRef.BeginUpdate();
            _lstPuntosRef.Items.Clear();
            if (_puntosRef.Count == 0)
                _lstPuntosRef.Items.Add("(el dibujo no tiene puntos de referencia)");
            else if (filtrados.Count == 0)
                _lstPuntosRef.Items.Add("(ninguno dentro del buffer)");
            else
                foreach (var (P, Abscisa, Offset) in filtrados)
                {
                    // A blank label is shown as "(sin rótulo)".
                    string rotulo = string.IsNullOrWhiteSpace(P.Rotulo) ? "(sin rótulo)" : P.Rotulo;
                    _lstPuntosRef.Items.Add($"{rotulo}   abs {Abscisa:0.00} m   cota {P.Cota:0.00} m");
                }
            _lstPuntosRef.EndUpdate();
            _tabs.RenombrarPagina(TabPuntosRef, $"Puntos de ref. ({filtrados.Count})");
        }

        /// <summary>
        /// Closes only after a successful save. A failed validation or save leaves the dialog open.
        /// </summary>
        private void BtnGuardar_Click(object sender, EventArgs e)
        {
            if (GuardarCambios()) Close();
        }

        // Arma la configuración con lo que muestra el formulario, la guarda en el
        // bloque y redibuja la vista. Lo usan Guardar (que después cierra) y
        // Actualizar (que deja el diálogo abierto).
        private bool GuardarCambios()
        {
            // Returns false when no document is active, and the dialog stays open.
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return false;
            // Quitar el foco hace que el control que se estaba editando vuelque su
            // valor antes de leerlo.
            ActiveControl = null;
            // The elevation values are read in both modes, but the range is validated only in
            // manual mode. For example, top 10 and bottom 10 is rejected, and the Elevaciones tab
            // is brought forward.
            bool manual = _cfgUI.ElevManual.Checked;
            double cotaSup = (double)_cfgUI.CotaSuperior.Value;
            double cotaInf = (double)_cfgUI.CotaInferior.Value;
            if (manual && cotaSup <= cotaInf)
            {
                MessageBox.Show(this, "En elevación manual, la cota superior tiene que ser mayor que la inferior.",
                    "Vista de sección", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _tabs.SelectedIndex = 1;
                return false;
            }
            // A blank or whitespace-only name is saved as "Vista".
            string nombre = _cfgUI.Nombre.Text.Trim();
            var estilo = EstiloSeleccionado();    // null: queda "sin estilo" en este bloque
            var vista = new VistaSeccionConfig
            {
                Nombre = string.IsNullOrEmpty(nombre) ? "Vista" : nombre,
                Estilo = estilo?.Nombre ?? "",
                BufferAncho = (double)_cfgUI.Buffer.Value,
                Superficies = _superficies.ConvertAll(x => x.Clonar()),
                ElevacionManual = manual,
                CotaInferior = cotaInf,
                CotaSuperior = cotaSup
            };
            // Sin estilo seleccionado se conservan los tamaños que resuelve la
            // configuración con la que se abrió el bloque.
            if (estilo != null) vista.CopiarTamanosDe(estilo);
            else vista.CopiarTamanosDe(_cfgInicial.Resolver(_estilos));
            // The sizes copied just above come from the selected style, or from whatever
            // _cfgInicial resolved to when no style is chosen.
            try
            {
                using (doc.LockDocument())
                {
                    // Los estilos viven en el dibujo: tienen que estar guardados
                    // antes de redibujar.
                    EstilosStore.Guardar(doc, _estilos);
                    // Runs inside the document lock, after the styles have been saved.
                    DrawingService.GuardarConfigYRedibujarVista(doc, _nombreBloque, vista);
                }
                // Regen and the palette refresh run after the lock is released. The palette is
                // skipped when none exists.
                doc.Editor.Regen();
                SincronizarNombreConDibujo(doc.Database);
                PluginApp.Paleta?.Control.RefrescarRamaSecciones();
                // Reports the name as shown after SincronizarNombreConDibujo has read it back.
                Log("Vista de sección '" + _cfgUI.Nombre.Text + "' actualizada.");
                return true;
            }
            catch (Exception ex) { Log("Error al guardar la vista de sección: " + ex.Message); return false; }
        }

        // Relee el nombre que quedó guardado en el bloque y lo muestra en el
        // formulario.
        private void SincronizarNombreConDibujo(Database db)
        {
            // Leaves the name box as it is when the block or its stored configuration is missing.
            // Any exception is swallowed, so a failed read-back cannot turn a completed save into
            // a reported error.
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    if (bt.Has(_nombreBloque))
                    {
                        var v = VistaSeccionStore.Leer(tr, bt[_nombreBloque]);
                        if (v != null) _cfgUI.Nombre.Text = v.Nombre;
                    }
                    tr.Commit();
                }
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Tema
        // ------------------------------------------------------------------
        private void AplicarTema()
        {
            // The theme is captured once and then pushed down the control tree.
            _tema = Tema.Actual();
            BackColor = _tema.Bg; ForeColor = _tema.Fg;
            AplicarTemaRecursivo(this, _tema);
        }

        /// <summary>
        /// Cases are matched in order. Typed controls get their colours and are not descended into.
        /// DarkTabControl recurses into its pages, and any other control takes the base colours and
        /// recurses into its children. DarkComboBox is tested before the general ComboBox case.
        /// </summary>
        private void AplicarTemaRecursivo(Control c, Tema t)
        {
            switch (c)
            {
                case Button b:
                    b.BackColor = t.BtnBg; b.ForeColor = t.Fg;
                    b.FlatAppearance.BorderColor = t.Border;
                    // Guardar overrides the common button colours with the accent, so it stands
                    // out as the default action.
                    if (b == _btnGuardar) { b.BackColor = t.Accent; b.ForeColor = Color.White; b.FlatAppearance.BorderColor = t.Accent; }
                    break;
                case ListBox lb: lb.BackColor = t.GridBg; lb.ForeColor = t.Fg; break;
                case DarkTabControl dc:
                    dc.ApplyColors(t.Bg, t.HeaderBg, t.Muted, t.HeaderFg, t.Border, t.Accent);
                    foreach (var pag in dc.Paginas) AplicarTemaRecursivo(pag, t);
                    break;
                case DarkComboBox dcb: dcb.ApplyColors(t.GridBg, t.Fg, t.Border, t.Accent); break;
                case ComboBox cb: cb.BackColor = t.GridBg; cb.ForeColor = t.Fg; break;
                case ListView lv: lv.BackColor = t.GridBg; lv.ForeColor = t.Fg; break;
                case FlatNumericUpDown fn: fn.BackColor = t.GridBg; fn.ForeColor = t.Fg; break;
                case TextBox tb: tb.BackColor = t.GridBg; tb.ForeColor = t.Fg; break;
                default:
                    c.BackColor = t.Bg; c.ForeColor = t.Fg;
                    foreach (Control child in c.Controls) AplicarTemaRecursivo(child, t);
                    break;
            }
        }

        /// <summary>
        /// Writes to the active document's command line with the plugin prefix, and does nothing
        /// when no document is active.
        /// </summary>
        private static void Log(string msg) =>
            AcApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n[🚀 SelraRix] " + msg + "\n");

        /// <summary>
        /// References to the input controls, set while the pages and the footer are built and read
        /// at save time.
        /// </summary>
        private sealed class ControlesConfig
        {
            public TextBox Nombre;
            public FlatNumericUpDown Buffer;
            public DarkComboBox Estilo;
            public RadioButton ElevManual;
            public FlatNumericUpDown CotaSuperior, CotaInferior;
        }
    }
}
