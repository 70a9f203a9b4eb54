/*
 * Shows an editing dialog for one view style (EstiloVista) and saves it into the drawing. The
 * constructor builds tabbed groups of numeric boxes and check boxes from the values of `inicial`,
 * registering each control with a setter in `_campos` or `_casillas`. Guardar and Actualizar both
 * run Aplicar, which validates the name and pushes every control's value into `Resultado` through
 * those setters. Aplicar then puts `Resultado` into the shared list, saves it and reconciles the
 * views while the document is locked. `_enLista` and `_nombrePersistido` carry over between calls,
 * so repeated applies replace the same list entry and renames reach the views.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using SelraRix.AutoCAD.Drawing;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CampoEstilo = (string Texto, double Valor, decimal Min, decimal Incremento, int Decimales,
    System.Action<SelraRix.AutoCAD.Drawing.EstiloVista, double> Aplicar);

namespace SelraRix.AutoCAD.UI
{
    /// <summary>
    /// Edición de un perfil de seccionamiento. Agrupa las dimensiones por lo que
    /// gobiernan (escala vertical, grilla, ejes laterales, título, contenido) en
    /// pestañas.
    /// </summary>
    public class EstiloDialog : Form
    {
        /// <summary>
        /// Its trimmed text becomes Resultado.Nombre on every successful or failed apply that gets
        /// past name validation.
        /// </summary>
        private readonly TextBox _txtNombre;

        /// <summary>Campos del perfil: control numérico y un setter sobre el perfil.</summary>
        private readonly List<(FlatNumericUpDown, Action<EstiloVista, double>)> _campos = new();

        /// <summary>Casillas booleanas del perfil: el control y un setter sobre el perfil.</summary>
        private readonly List<(CheckBox, Action<EstiloVista, bool>)> _casillas = new();

        /// <summary>
        /// The caller's own list, changed in place by Aplicar (slot replaced or entry appended), so
        /// the caller sees the saved style without reading Resultado.
        /// </summary>
        private readonly List<EstiloVista> _estilos;

        /// <summary>
        /// Null cuando el diálogo se abre para crear uno nuevo: entonces "Guardar" es el
        /// primer guardado del estilo, y los posteriores los resuelve <see cref="Aplicar"/>.
        /// </summary>
        private EstiloVista _enLista;

        /// <summary>
        /// El nombre con el que el estilo está guardado en el dibujo (vacío si aún
        /// no lo está). Si cambia, las vistas que usaban el nombre viejo pasan al nuevo.
        /// </summary>
        private string _nombrePersistido;

        /// <summary>
        /// Starts as inicial.Clonar(); Aplicar writes control values only into this object, never
        /// into inicial.
        /// </summary>
        public EstiloVista Resultado { get; private set; }

        /// <summary>
        /// original is the list entry being edited, or null for a new style; inicial only supplies
        /// the values the controls start with.
        /// </summary>
        public EstiloDialog(EstiloVista inicial, List<EstiloVista> estilos, EstiloVista original)
        {
            var tema = Tema.Actual();
            // Aplicar resets the title to the plain form after the first successful save, dropping
            // "nuevo".
            Text = original == null ? "Estilo de vista nuevo" : "Estilo de vista";
            Resultado = inicial.Clonar();
            _estilos = estilos;
            _enLista = original;
            // Empty for a new style, so the first save records no rename.
            _nombrePersistido = original?.Nombre ?? "";
            var icon = BrandIcons.LogoIcon();
            if (icon != null) Icon = icon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9f);
            BackColor = tema.Bg;
            ForeColor = tema.Fg;

            // De TextRenderer y no de CreateGraphics(): este último fuerza el handle
            // del formulario durante la construcción.
            int altoTitulo = TextRenderer.MeasureText("Ágy", Font).Height + 6;

            // Each tuple is label, starting value, minimum, step, decimal places and setter; here
            // the exaggeration box accepts values from 0.01 upward, steps by 0.5 and shows two
            // decimals.
            var escala = Grupo(new DarkGroupBox("Escala vertical"), new CampoEstilo[]
            {
                ("Exageración (V/H)", inicial.EscalaVertical, 0.01M, 0.5M, 2,
                    (e, v) => e.EscalaVertical = v),
            }, tema, altoTitulo);

            var grilla = Grupo(new DarkGroupBox("Grilla"), new CampoEstilo[]
            {
                ("Separación en X (m)", inicial.SeparacionX, 0.01M, 1M, 2,
                    (e, v) => e.SeparacionX = v),
                ("Separación en Y (m)", inicial.SeparacionY, 0.01M, 1M, 2,
                    (e, v) => e.SeparacionY = v),
            }, tema, altoTitulo);

            var lateral = Grupo(new DarkGroupBox("Ejes laterales (cotas)"), new CampoEstilo[]
            {
                ("Altura del texto", inicial.AlturaTextoLateral, 0.0001M, 0.01M, 4,
                    (e, v) => e.AlturaTextoLateral = v),
                ("Separación al marco", inicial.SeparacionLateral, 0.0001M, 0.01M, 4,
                    (e, v) => e.SeparacionLateral = v),
            }, tema, altoTitulo);

            var inferior = Grupo(new DarkGroupBox("Eje inferior (abscisas)"), new CampoEstilo[]
            {
                ("Altura del texto", inicial.AlturaTextoInferior, 0.0001M, 0.01M, 4,
                    (e, v) => e.AlturaTextoInferior = v),
                ("Separación al marco", inicial.SeparacionInferior, 0.0001M, 0.01M, 4,
                    (e, v) => e.SeparacionInferior = v),
            }, tema, altoTitulo);

            var titulo = Grupo(new DarkGroupBox("Título"), new CampoEstilo[]
            {
                ("Altura del texto", inicial.AlturaTextoTitulo, 0.0001M, 0.01M, 4,
                    (e, v) => e.AlturaTextoTitulo = v),
                ("Separación al marco", inicial.SeparacionTitulo, 0.0001M, 0.01M, 4,
                    (e, v) => e.SeparacionTitulo = v),
                ("Separación del subtítulo", inicial.SeparacionSubtitulo, 0.0001M, 0.01M, 4,
                    (e, v) => e.SeparacionSubtitulo = v),
            }, tema, altoTitulo);

            var interno = Grupo(new DarkGroupBox("Interno"), new CampoEstilo[]
            {
                ("Altura del texto", inicial.AlturaTextoInterno, 0.0001M, 0.01M, 4,
                    (e, v) => e.AlturaTextoInterno = v),
                ("Ancho del perfil (m)", inicial.AnchoColumna, 0.0001M, 0.1M, 4,
                    (e, v) => e.AnchoColumna = v),
            }, tema, altoTitulo);

            // The boolean options do not go through Grupo; their check boxes are built by hand
            // below and registered in _casillas.
            var etiquetas = new (string Texto, bool Marcada, Action<EstiloVista, bool> Aplicar)[]
            {
                ("Nombres de sondeo", inicial.MostrarNombreSondeo, (e, v) => e.MostrarNombreSondeo = v),
                ("Materiales", inicial.MostrarMaterial, (e, v) => e.MostrarMaterial = v),
                ("Nombres de superficie", inicial.MostrarSuperficie, (e, v) => e.MostrarSuperficie = v),
                ("Rótulos de puntos de referencia", inicial.MostrarRotuloPuntoRef,
                    (e, v) => e.MostrarRotuloPuntoRef = v),
                ("Profundidad del nivel freático", inicial.MostrarProfundidadNF,
                    (e, v) => e.MostrarProfundidadNF = v),
            };

            var contenido = new DarkGroupBox("Etiquetas visibles")
            {
                Dock = DockStyle.Top,
                Height = AltoGrupo(etiquetas.Length, altoTitulo),
            };
            var flujoEtiquetas = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = new Padding(0),
            };
            foreach (var (nombreCampo, marcada, aplicar) in etiquetas)
            {
                var casilla = new CheckBox
                {
                    Text = nombreCampo,
                    Checked = marcada,
                    AutoSize = false,
                    Size = new Size(TextRenderer.MeasureText(nombreCampo, Font).Width + 40, 30),
                    Margin = new Padding(0),
                    ForeColor = tema.Fg,
                    BackColor = tema.Bg,
                };
                flujoEtiquetas.Controls.Add(casilla);
                _casillas.Add((casilla, aplicar));
            }
            contenido.Controls.Add(flujoEtiquetas);
            contenido.ApplyColors(tema.Bg, tema.Border, tema.HeaderFg);

            // --- Pestaña "General" ---

            var filaNombre = new Panel { Dock = DockStyle.Top, Height = 34 };
            var lblNombre = new Label
            {
                Text = "Nombre:",
                Dock = DockStyle.Left,
                Width = TextRenderer.MeasureText("Nombre:", Font).Width + 12,
                TextAlign = ContentAlignment.MiddleLeft,
            };
            _txtNombre = new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                Text = inicial.Nombre,
                BackColor = tema.GridBg,
                ForeColor = tema.Fg,
            };
            // The Fill box is added before the Left label because docking lays out the last-added
            // control first: the label takes the left edge and the box fills the rest.
            filaNombre.Controls.Add(_txtNombre);
            filaNombre.Controls.Add(lblNombre);

            // Its height stays unset until after the tabs are built; it is measured further down
            // with word wrap and fed into the window height.
            var nota = new Label
            {
                Dock = DockStyle.Top,
                ForeColor = tema.Muted,
                Text = "Con un valor distinto de 1, el subtítulo de cada vista lo indica "
                     + "(por ejemplo \"Escala 1H:5V\"). Solo se estira la geometría: los "
                     + "textos y el ancho del perfil no cambian.",
            };

            // --- Pestañas ---

            Panel Aire() => new Panel { Dock = DockStyle.Top, Height = 8 };

            // DarkTabControl.AgregarPagina returns each page so groups can be added to it
            // directly.
            var tabs = new DarkTabControl { Dock = DockStyle.Fill };
            var paginaGeneral = tabs.AgregarPagina("General");
            var paginaEjes = tabs.AgregarPagina("Grilla y ejes");
            var paginaTitulo = tabs.AgregarPagina("Título");
            var paginaContenido = tabs.AgregarPagina("Contenido");

            // Acoplados arriba: lo último que se agrega queda más arriba.
            paginaGeneral.Controls.Add(nota);
            // Aire spacers are 8 pixels tall; the +8 and +16 terms in the tab height calculation
            // account for them.
            paginaGeneral.Controls.Add(Aire());
            paginaGeneral.Controls.Add(escala);
            paginaGeneral.Controls.Add(Aire());
            paginaGeneral.Controls.Add(filaNombre);

            paginaEjes.Controls.Add(inferior);
            paginaEjes.Controls.Add(Aire());
            paginaEjes.Controls.Add(lateral);
            paginaEjes.Controls.Add(Aire());
            paginaEjes.Controls.Add(grilla);

            paginaTitulo.Controls.Add(titulo);

            paginaContenido.Controls.Add(contenido);
            paginaContenido.Controls.Add(Aire());
            paginaContenido.Controls.Add(interno);

            tabs.ApplyColors(tema.Bg, tema.HeaderBg, tema.Muted, tema.HeaderFg, tema.Border, tema.Accent);

            const int anchoPagina = 422;
            // Measured with word wrap at the page width minus 8, plus 4 pixels; this must run
            // before the tab heights are compared because nota.Height is one of the terms.
            nota.Height = TextRenderer.MeasureText(nota.Text, Font,
                new Size(anchoPagina - 8, int.MaxValue), TextFormatFlags.WordBreak).Height + 4;

            // Lo más alto de las cuatro pestañas decide cuánto mide la ventana: las otras
            // se rellenan hacia abajo, para que los botones queden siempre en el mismo sitio.
            var altoPestanas = new[]
            {
                filaNombre.Height + 8 + escala.Height + 8 + nota.Height,
                grilla.Height + lateral.Height + inferior.Height + 16,
                titulo.Height,
                contenido.Height + 8 + interno.Height,
            }.Max();
            // Same sample string as the group captions, with 12 pixels of vertical room added for
            // the button chrome.
            var altoBoton = TextRenderer.MeasureText("Ágy", Font).Height + 12;
            int altoBarra = altoBoton + 20;
            const int altoPie = 46;
            // Width is fixed at 470. Height adds the tallest tab, the button bar, 14 pixels and
            // the fixed footer; for example, if altoTitulo is 22, each two-row group is
            // 22+6+60+8=96, so the axes tab alone is 96*3+16=304.
            ClientSize = new Size(470, altoPestanas + altoBarra + 14 + altoPie);

            // --- Botones ---

            var barra = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 8, 12, 8) };
            var botones = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                WrapContents = false,
            };
            // With RightToLeft flow the first button added sits rightmost, so the order on screen
            // is Cancelar, Actualizar, Guardar from left to right.
            var btnOk = Boton("Guardar", acento: true, tema, botones);
            // The form closes only when Aplicar returns true; after a validation or save failure
            // the dialog stays open with the user's edits.
            btnOk.Click += (_, _) => { if (Aplicar()) { DialogResult = DialogResult.OK; Close(); } };
            // Applies and keeps the dialog open; the boolean result is ignored because the message
            // boxes and log already tell the user what happened.
            Boton("Actualizar", acento: false, tema, botones).Click += (_, _) => Aplicar();
            var btnCancel = Boton("Cancelar", acento: false, tema, botones);
            // Cancelling closes the form without calling Aplicar, but anything already saved
            // through Actualizar stays in the list and in the drawing.
            btnCancel.DialogResult = DialogResult.Cancel;
            barra.Controls.Add(botones);

            // Relleno bajo las pestañas: el grupo no se oculta pegado al borde.
            var arriba = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 4, 0, 0) };
            arriba.Controls.Add(tabs);

            // Las pestañas se reparten lo de arriba; los botones, la fila de abajo.
            var raiz = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
            };
            // Row 0 takes all remaining height for the tabs; row 1 is fixed at altoPie for the
            // buttons.
            raiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            raiz.RowStyles.Add(new RowStyle(SizeType.Absolute, altoPie));
            raiz.Controls.Add(arriba, 0, 0);
            raiz.Controls.Add(barra, 0, 1);
            Controls.Add(raiz);

            // Enter runs Guardar's click handler and Escape triggers Cancelar.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// Nombres de los demás estilos de la lista: el nombre de este no puede repetir ninguno.
        /// </summary>
        private IEnumerable<string> NombresTomados() =>
            _estilos.Where(e => e != _enLista).Select(e => e.Nombre);

        /// <summary>
        /// Valida el nombre, guarda el estilo, lo persiste y refresca la rama de la
        /// paleta. Las dos cosas no son lo mismo: el guardado escribe el diccionario
        /// del dibujo; la reconciliación es la que devuelve la geometría de las vistas
        /// cuando ya se dibujaron o cambia el nombre de un estilo que ellas usan.
        /// </summary>
        private bool Aplicar()
        {
            // Quita el foco del control activo para que su valor quede confirmado.
            ActiveControl = null;

            // Trimming makes a name made only of spaces count as empty.
            var nombre = _txtNombre.Text.Trim();
            if (nombre.Length == 0)
            {
                MessageBox.Show(this,
                    "El estilo necesita un nombre: es con lo que cada vista lo referencia.",
                    "Estilo de vista", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _txtNombre.Focus();
                return false;
            }
            // Case-insensitive, so "Perfil" is rejected if "perfil" already exists among the other
            // styles.
            if (NombresTomados().Any(n => string.Equals(n, nombre,
                    StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(this,
                    $"Ya hay un estilo llamado \"{nombre}\" en este dibujo.",
                    "Estilo de vista", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _txtNombre.Focus();
                return false;
            }

            // Checked only after the name passes, and it returns false so the dialog stays open.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { Log("No hay documento activo."); return false; }

            // Captured before anything changes; _nombrePersistido is only updated at the end,
            // after the save succeeds.
            var anterior = _nombrePersistido;

            Resultado.Nombre = nombre;
            foreach (var (entrada, aplicar) in _campos)
                aplicar(Resultado, (double)entrada.Value);
            foreach (var (casilla, aplicar) in _casillas)
                aplicar(Resultado, casilla.Checked);

            // A found entry is replaced in its slot; otherwise the style is appended. Setting
            // _enLista to Resultado afterwards means the next apply replaces this same slot
            // instead of appending a second copy.
            int indice = _enLista == null ? -1 : _estilos.IndexOf(_enLista);
            if (indice >= 0) _estilos[indice] = Resultado;
            else _estilos.Add(Resultado);
            _enLista = Resultado;

            // Nombre viejo → nuevo, para que las vistas que usaban el anterior sigan al estilo.
            var renombres = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            // Ordinal comparison counts a change only in letter case as a rename, so "Perfil"
            // becoming "PERFIL" is recorded even though the map itself ignores case.
            if (anterior.Length > 0 && !string.Equals(anterior, nombre,
                    StringComparison.Ordinal))
                renombres[anterior] = nombre;

            try
            {
                // The lock covers both the save and the reconciliation; the palette refresh runs
                // after the lock is released.
                using (doc.LockDocument())
                {
                    EstilosStore.Guardar(doc, _estilos);
                    // Receives the rename map and the current style name; the returned count
                    // decides whether to regenerate the drawing and report the change.
                    var cambiadas = DrawingService.ReconciliarEstilos(
                        doc, renombres, new[] { nombre }, null);
                    if (cambiadas > 0)
                    {
                        doc.Editor.Regen();
                        Log($"{cambiadas} vista(s) se actualizaron con el estilo '{nombre}'.");
                    }
                }
                PluginApp.Paleta?.Control.RefrescarRamaEstilos();
            }
            catch (Exception ex) { Log("Error al guardar el estilo: " + ex.Message); return false; }

            // From here on, a later rename in this same dialog is measured against this name.
            _nombrePersistido = nombre;
            Text = "Estilo de vista";
            return true;
        }

        /// <summary>
        /// Writes to the command line of the active document; nothing is printed when no document
        /// is open.
        /// </summary>
        private static void Log(string msg) =>
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n[🚀 SelraRix] {msg}\n");

        // ------------------------------------------------------------------
        // Constructores de controles
        // ------------------------------------------------------------------

        /// <summary>Alto de un grupo según cuántas filas tiene, para que todos queden iguales.</summary>
        private static int AltoGrupo(int filas, int altoTitulo) => altoTitulo + 6 + filas * 30 + 8;

        /// <summary>Arma un grupo con una fila "leyenda | cuadro" por campo, alineados.</summary>
        private DarkGroupBox Grupo(DarkGroupBox grupo,
            (string Texto, double Valor, decimal Min, decimal Incremento, int Decimales,
             Action<EstiloVista, double> Aplicar)[] campos, Tema tema, int altoTitulo)
        {
            grupo.Dock = DockStyle.Top;
            grupo.Height = AltoGrupo(campos.Length, altoTitulo);

            // La columna de leyendas toma el ancho del texto más largo del grupo más
            // un relleno, para que los cuadros queden alineados.
            const int relleno = 12;
            // The label column width is the widest label measured without padding, plus 12. Max
            // needs at least one field, and every call in the constructor passes one or more.
            int anchoLeyenda = campos
                .Max(c => TextRenderer.MeasureText(c.Texto, Font,
                    new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPadding).Width) + relleno;

            var tabla = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = campos.Length,
                Margin = new Padding(0),
            };
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, anchoLeyenda));
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            for (int fila = 0; fila < campos.Length; fila++)
            {
                var c = campos[fila];
                // A fixed 30-pixel height keeps the rows in step with the height AltoGrupo
                // reserved.
                tabla.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

                var lblEtiqueta = new Label
                {
                    Text = c.Texto,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Margin = new Padding(0),
                };
                tabla.Controls.Add(lblEtiqueta, 0, fila);

                // Allowed range runs from the field's minimum to 100000, with the field's own step
                // and decimal places; the starting value is converted from double to decimal.
                var entrada = new FlatNumericUpDown
                {
                    Dock = DockStyle.Fill,
                    BorderStyle = BorderStyle.FixedSingle,
                    DecimalPlaces = c.Decimales,
                    Minimum = c.Min,
                    Maximum = 100000,
                    Increment = c.Incremento,
                    Value = (decimal)c.Valor,
                    Margin = new Padding(0, 3, 0, 3),
                    BackColor = tema.GridBg,
                    ForeColor = tema.Fg,
                };
                tabla.Controls.Add(entrada, 1, fila);
                // Registering the control with its setter is the only link Aplicar has between
                // this box and the style property.
                _campos.Add((entrada, c.Aplicar));
            }

            grupo.Controls.Add(tabla);
            grupo.ApplyColors(tema.Bg, tema.Border, tema.HeaderFg);
            return grupo;
        }

        /// <summary>
        /// Adds the button to the given flow panel and returns it so the caller can attach Click or
        /// DialogResult; the accent variant uses the accent color with white text.
        /// </summary>
        private static Button Boton(string texto, bool acento, Tema tema, FlowLayoutPanel contenedor)
        {
            var b = new Button
            {
                Text = texto,
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(6, 0, 0, 0),
                BackColor = acento ? tema.Accent : tema.BtnBg,
                ForeColor = acento ? Color.White : tema.Fg,
            };
            b.FlatAppearance.BorderColor = acento ? tema.Accent : tema.Border;
            contenedor.Controls.Add(b);
            return b;
        }
    }
}
