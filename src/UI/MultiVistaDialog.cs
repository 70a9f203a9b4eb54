/*
 * Builds a modal Windows Forms dialog for a batch of section views. The user picks which section
 * lines get a view, sets a buffer and a style for each line, adds extra surfaces shared by the
 * whole batch, and chooses how the views are stacked. The constructor builds three tab pages,
 * fills the grid with a master row followed by one row per input line, and then applies the theme.
 * Clicking Generar runs Recoger, which ends pending edits, fills Seleccion and Disposicion, and
 * closes with OK only when at least one line is marked.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using SelraRix.AutoCAD.Drawing;

namespace SelraRix.AutoCAD.UI;

// Las vistas de sección "muchas a la vez": marcar las líneas a las que se les saca la vista,
// ver el buffer y el estilo de cada una, meter superficies extra para todo el lote, y decidir
// CÓMO se apilan —cuántas por fila o por columna y a qué separación.
//
// El tema sigue el mismo patrón que los demás diálogos (DarkTabControl con cabecera propia,
// FlatNumericUpDown, Tema).
public class MultiVistaDialog : Form
{
    // Fila MAESTRA de la grilla, arriba con el rótulo "(Todas)". Su casilla se copia a todas
    // las líneas, y su buffer o su estilo a todas las líneas marcadas.
    private const int FilaMaestra = 0;

    /// <summary>
    /// Column indexes match the order passed to Columns.AddRange in ConstruirGrilla, so reordering
    /// the columns there means changing these.
    /// </summary>
    private const int ColCheck = 0;
    private const int ColLinea = 1;
    private const int ColBuffer = 2;
    private const int ColEstilo = 3;

    /// <summary>
    /// Input lines in grid order. Grid row i holds _lineas[i - 1], because row 0 is the master row,
    /// and Recoger relies on this offset.
    /// </summary>
    private readonly List<(ObjectId id, string nombre)> _lineas;
    /// <summary>
    /// Style list offered in the style combo column. Its first entry is the starting style of every
    /// row, and with an empty list rows start without a style.
    /// </summary>
    private readonly List<EstiloVista> _estilos;
    /// <summary>
    /// Layer names passed through to each SuperficieDialog.
    /// </summary>
    private readonly List<string> _capasDisponibles;
    private readonly DataGridView _grid;
    private readonly ListView _lstSuperficies;
    private readonly DarkTabControl _tabs;
    private readonly DarkComboBox _cmbSentido;
    private readonly FlatNumericUpDown _numMaximo;
    private readonly FlatNumericUpDown _numSepVistas;
    private readonly FlatNumericUpDown _numSepLineas;
    /// <summary>
    /// Label kept so the direction combo can rename it between rows and columns.
    /// </summary>
    private readonly Label _lblMaximo;
    private readonly Label _lblSepLineas;
    private readonly Button _btnGenerar;
    /// <summary>
    /// Current theme, read at construction for the controls built here and read again by
    /// AplicarTema.
    /// </summary>
    private Tema _tema;

    // Para devolver lo elegido: las curvas (ObjectId), buffer y estilo de cada marcada.
    public List<LineaElegida> Seleccion { get; } = new();
    /// <summary>
    /// Filled from the Disposición page only when Recoger succeeds.
    /// </summary>
    public DisposicionVistas Disposicion { get; } = DisposicionVistas.Default;
    /// <summary>
    /// Edited in place by the surface page buttons. The list order is also the order of the rows in
    /// _lstSuperficies, which is how editing and removal find their entry.
    /// </summary>
    public List<SuperficieConfig> Superficies { get; } = new();

    /// <summary>
    /// True while GridCellValueChanged writes cells, so any change event raised by those writes is
    /// ignored.
    /// </summary>
    private bool _enCascada;

    // Página 0 = Líneas de sección · página 1 = Superficies · página 2 = Disposición.
    private const int TabLineas = 0;
    /// <summary>
    /// Indexes into _tabs: TabSuperficies is renamed with the surface count, and TabLineas is
    /// reselected when nothing is marked.
    /// </summary>
    private const int TabSuperficies = 1;

    public MultiVistaDialog(
        List<(ObjectId id, string nombre)> lineas,
        List<EstiloVista> estilos,
        List<string> capasDisponibles)
    {
        _lineas = lineas;
        _estilos = estilos;
        _capasDisponibles = capasDisponibles;
        _tema = Tema.Actual();

        Text = "Vistas de sección en lote";
        if (BrandIcons.LogoIcon() is { } ico) Icon = ico;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(680, 460);
        MinimumSize = new Size(560, 380);
        Font = new Font("Segoe UI", 9);
        BackColor = _tema.Bg;
        ForeColor = _tema.Fg;

        // Pages are added in the order that TabLineas and TabSuperficies assume. Tab titles carry
        // counts: three input lines give "Líneas (3)", and the surfaces title starts at zero until
        // RefrescarSuperficies rewrites it.
        _tabs = new DarkTabControl { Dock = DockStyle.Fill };
        var pgLineas = _tabs.AgregarPagina($"Líneas ({_lineas.Count})");
        var pgSup = _tabs.AgregarPagina("Superficies (0)");
        var pgDisp = _tabs.AgregarPagina("Disposición");

        _grid = ConstruirGrilla();
        pgLineas.Controls.Add(_grid);

        _lstSuperficies = ConstruirPaginaSuperficies(pgSup);

        (_cmbSentido, _numMaximo, _numSepVistas, _numSepLineas, _lblMaximo, _lblSepLineas) =
            ConstruirPaginaDisposicion(pgDisp);

        var pnlBotones = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 8, 12, 8) };
        var botones = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            WrapContents = false,
        };

        // Local helper that creates a flat button, uses the accent colours when asked, and adds it
        // to the container; with right-to-left flow the first button added sits at the right edge.
        Button BotonEn(FlowLayoutPanel contenedor, string texto, bool acento = false)
        {
            var b = new Button
            {
                Text = texto,
                Size = new Size(110, 30),
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(6, 0, 0, 0),
                BackColor = acento ? _tema.Accent : _tema.BtnBg,
                ForeColor = acento ? Color.White : _tema.Fg,
            };
            b.FlatAppearance.BorderColor = acento ? _tema.Accent : _tema.Border;
            contenedor.Controls.Add(b);
            return b;
        }

        _btnGenerar = BotonEn(botones, "Generar vistas", acento: true);
        // Closes with OK by hand instead of through the button's DialogResult, so a failed Recoger
        // leaves the dialog open.
        _btnGenerar.Click += (_, _) =>
        {
            if (!Recoger()) return;   // nada marcado: se queda el diálogo para que marquen
            DialogResult = DialogResult.OK;
            Close();
        };
        var btnCancelar = BotonEn(botones, "Cancelar");
        // Cancel closes through DialogResult, and CausesValidation is off so an invalid buffer
        // cell does not block cancelling.
        btnCancelar.DialogResult = DialogResult.Cancel;
        btnCancelar.CausesValidation = false;
        pnlBotones.Controls.Add(botones);

        // Two-row layout: the tabs take all remaining height and the button strip keeps a fixed 46
        // pixels.
        var raiz = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        raiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        raiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        raiz.Controls.Add(_tabs, 0, 0);
        raiz.Controls.Add(pnlBotones, 0, 1);
        Controls.Add(raiz);
        // Enter triggers Generar and Escape triggers Cancelar.
        AcceptButton = _btnGenerar;
        CancelButton = btnCancelar;

        // The grid rows must exist before AplicarTema, because TematizarGrilla styles the master
        // row only when the grid has rows; RefrescarSuperficies also sets the surface tab title.
        PoblarGrilla();
        RefrescarSuperficies();
        AplicarTema();
    }

    // ── Página 0: grilla con todas las líneas ───────────────────────────────
    // Columnas: Marcada · Línea de sección · Buffer (m) · Estilo. Arriba una fila
    // maestra "(Todas)" de la que cuelgan las de abajo: lo que se ponga ahí se aplica a todas
    // las líneas que estén marcadas. Las filas por línea manejan el estilo y el buffer de cada
    // vista.
    private DataGridView ConstruirGrilla()
    {
        // Row height is the measured height of a sample with an accented capital and a descender,
        // plus 12 pixels. Users cannot add, delete or resize rows, which keeps the mapping from
        // row to line fixed.
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows  = false,
            RowHeadersVisible = false,
            BorderStyle = BorderStyle.None,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            MultiSelect = false,
            EnableHeadersVisualStyles = false,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            RowTemplate = { Height = TextRenderer.MeasureText("Ágy", Font).Height + 12 },
        };

        // Checkbox values are read with "is true", so a null value counts as unmarked.
        var colCheck = new DataGridViewCheckBoxColumn
        {
            HeaderText = "",
            Width = 34,
            Resizable = DataGridViewTriState.False,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        };
        // The name column is read-only; names come only from the input list.
        var colNombre = new DataGridViewTextBoxColumn
        {
            HeaderText = "Línea de sección",
            ReadOnly = true,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        };
        // Buffer is a text column holding formatted strings; GridCellValidating and LeerBuffer
        // parse it with the current culture.
        var colBuffer = new DataGridViewTextBoxColumn
        {
            HeaderText = "Buffer (m)",
            Width = 90,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        };

        // Combo items are style names, so cell values are names and Recoger returns the chosen
        // name as text.
        var colEstilo = new DataGridViewComboBoxColumn
        {
            HeaderText = "Estilo",
            Width = 170,
            DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox,
            FlatStyle = FlatStyle.Flat,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        };
        foreach (var est in _estilos) colEstilo.Items.Add(est.Nombre);

        grid.Columns.AddRange(colCheck, colNombre, colBuffer, colEstilo);

        // Commits a cell as soon as it becomes dirty, so checkbox clicks and combo picks raise
        // CellValueChanged right away instead of when the cell loses focus; this is what makes the
        // master row cascade immediately.
        grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (grid.IsCurrentCellDirty)
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        grid.CellValueChanged += GridCellValueChanged;
        grid.CellValidating += GridCellValidating;
        // Clears the row error once editing of any cell in that row ends.
        grid.CellEndEdit += (_, e) => grid.Rows[e.RowIndex].ErrorText = "";
        // Stops the grid from throwing on data errors, such as a style value that is not among the
        // combo items.
        grid.DataError += (_, e) => { e.ThrowException = false; };

        return grid;
    }

    private void PoblarGrilla()
    {
        // The master row is added first so that it gets index FilaMaestra.
        _grid.Rows.Add();
        var maestra = _grid.Rows[FilaMaestra];
        maestra.Cells[ColCheck].Value = true;  // aplica a todas las marcadas
        maestra.Cells[ColLinea].Value = "(Todas)";
        maestra.Cells[ColBuffer].Value = Formatear(VistaSeccionConfig.Default.BufferAncho);
        // Every row, master included, starts marked, with the default buffer and the first style.
        maestra.Cells[ColEstilo].Value = _estilos.Count > 0 ? _estilos[0].Nombre : null;

        foreach (var (_, nombre) in _lineas)
        {
            // Rows are added in list order, so grid row idx corresponds to _lineas[idx - 1].
            int idx = _grid.Rows.Add();
            var fila = _grid.Rows[idx];
            fila.Cells[ColCheck].Value = true;
            fila.Cells[ColLinea].Value = nombre;
            fila.Cells[ColBuffer].Value = Formatear(VistaSeccionConfig.Default.BufferAncho);
            fila.Cells[ColEstilo].Value = _estilos.Count > 0 ? _estilos[0].Nombre : null;
        }
    }

    // La fila "Todas" MANDA sobre las de abajo: una casilla de "Todas" que se marca o se
    // desmarca propaga a todas las filas; un valor de buffer o estilo que entra en "Todas" se
    // copia a todas las filas marcadas. Las filas individuales mandan sobre su propia línea.
    private void GridCellValueChanged(object? sender, DataGridViewCellEventArgs e)
    {
        // Only edits on the master row cascade; edits on a line row stay on that row.
        if (e.RowIndex != FilaMaestra || _enCascada) return;
        // Set before writing so the writes below cannot re-enter the cascade; the finally block
        // resets it even after the early return for a null value.
        _enCascada = true;
        try
        {
            var master = _grid.Rows[FilaMaestra];
            if (e.ColumnIndex == ColCheck)
            {
                // Sets every line row to the master state, whatever its previous value.
                bool estado = master.Cells[ColCheck].Value is true;
                for (int i = 1; i < _grid.Rows.Count; i++)
                    _grid.Rows[i].Cells[ColCheck].Value = estado;
            }
            else if (e.ColumnIndex == ColBuffer || e.ColumnIndex == ColEstilo)
            {
                object? valor = master.Cells[e.ColumnIndex].Value;
                // A cleared master value is not copied, so line rows keep their own values.
                if (valor is null) return;
                // Only marked rows receive the value. With rows 1 and 3 marked and row 2 unmarked,
                // a master buffer of 5 reaches rows 1 and 3 only.
                for (int i = 1; i < _grid.Rows.Count; i++)
                    if (Marcada(i)) _grid.Rows[i].Cells[e.ColumnIndex].Value = valor;
            }
        }
        finally { _enCascada = false; }
    }

    // Buffers >= 0,1 (el mínimo de la vista). La grilla es editable, así que valida aparte: texto de error en la fila.
    private void GridCellValidating(object? sender, DataGridViewCellValidatingEventArgs e)
    {
        // Only the buffer column is validated; checkbox and style cells pass untouched.
        if (e.ColumnIndex != ColBuffer) return;
        double v;
        // Parsing uses the current culture with NumberStyles.Any. Under a comma-decimal culture
        // "2,5" gives 2.5 and passes, while "0,05" parses but is below 0.1 and fails.
        string txt = (e.FormattedValue?.ToString() ?? "").Trim();
        if (double.TryParse(txt, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out v) && v >= 0.1)
        {
            _grid.Rows[e.RowIndex].ErrorText = "";
            return;
        }
        _grid.Rows[e.RowIndex].ErrorText =
            "El buffer tiene que ser un número mayor o igual a 0,1.";
        // Cancelling keeps the edit in the cell until the value is corrected, and EndEdit in
        // Recoger then reports false.
        e.Cancel = true;
    }

    private bool Marcada(int fila) => _grid.Rows[fila].Cells[ColCheck].Value is true;

    /// <summary>
    /// The "0.##" format keeps at most two decimals and drops trailing zeros: 3 gives "3", 2.5
    /// gives "2,5" under a comma culture, and 1.234 gives "1,23".
    /// </summary>
    private static string Formatear(double v)
        => v.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Reads the stored text of a row with the same rule as validation. Text that fails to parse,
    /// or is below 0.1, falls back to the default buffer width instead of raising an error.
    /// </summary>
    private double LeerBuffer(int fila)
    {
        string txt = (_grid.Rows[fila].Cells[ColBuffer].Value?.ToString() ?? "").Trim();
        return double.TryParse(txt, System.Globalization.NumberStyles.Any,
                   System.Globalization.CultureInfo.CurrentCulture, out var v) && v >= 0.1
            ? v
            : VistaSeccionConfig.Default.BufferAncho;
    }

    // ── Página 1: superficies extra (para TODAS las vistas del lote) ─────────
    // Cada vista se lleva una copia, y corregirle después una es solo de esa vista.
    private ListView ConstruirPaginaSuperficies(Panel pagina)
    {
        // Owner-drawn so column 0 can show a colour swatch; headers and the other columns still
        // use default drawing.
        var lv = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            OwnerDraw = true,
        };
        // Column 0 is the unnamed swatch column, and the three text columns match the subitems
        // added in RefrescarSuperficies.
        lv.Columns.Add("", 26);
        lv.Columns.Add("Nombre", 140);
        lv.Columns.Add("Capa", 170);
        lv.Columns.Add("Capa 2", 140);
        lv.DrawColumnHeader += (_, e) => { e.DrawDefault = true; };
        lv.DrawSubItem += Superficies_DrawSubItem;
        // A double click edits the selected surface, the same as the Editar button.
        lv.DoubleClick += (_, _) => EditarSuperficie();

        var contenido = new Panel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
        contenido.Controls.Add(lv);

        var pnlBotones = new Panel { Dock = DockStyle.Bottom, Height = 34 };

        // Local helper placing a 72-pixel button at x in the bottom strip; the offsets 0, 76 and
        // 152 leave 4 pixels between buttons.
        void BotonEnBarraSup(string texto, int x, Action accion)
        {
            var b = new Button
            {
                Text = texto,
                Location = new Point(x, 8),
                Size = new Size(72, 26),
                FlatStyle = FlatStyle.Flat,
            };
            b.Click += (_, _) => accion();
            pnlBotones.Controls.Add(b);
        }

        BotonEnBarraSup("Agregar", 0, AgregarSuperficie);
        BotonEnBarraSup("Editar", 76, EditarSuperficie);
        BotonEnBarraSup("Quitar", 152, QuitarSuperficie);

        var lblNota = new Label
        {
            Text = "Se aplican a TODAS las vistas del lote. Cada una se lleva su copia: "
                 + "editarlas después es por vista.",
            Dock = DockStyle.Top,
            Height = TextRenderer.MeasureText("Ágy", Font).Height + 8,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = _tema.Muted,
        };

        // The Fill panel is added first and the docked strip and note afterwards, so docking puts
        // the note on top, the buttons at the bottom and the list in what remains.
        pagina.Controls.Add(contenido);
        pagina.Controls.Add(pnlBotones);
        pagina.Controls.Add(lblNota);
        return lv;
    }

    private void Superficies_DrawSubItem(object? sender, DrawListViewSubItemEventArgs e)
    {
        // Only column 0 of an existing item is painted here; every other cell uses default
        // drawing.
        if (e.ColumnIndex != 0 || e.Item is null) { e.DrawDefault = true; return; }
        e.DrawBackground();
        // The swatch colour comes from the item's Tag, and an item whose Tag is not a
        // SuperficieConfig gets only its background.
        var s = e.Item.Tag as SuperficieConfig;
        if (s != null)
        {
            // The swatch is inset 5 pixels left and right and 4 pixels top and bottom within the
            // cell.
            var r = new Rectangle(e.Bounds.X + 5, e.Bounds.Y + 4,
                                  e.Bounds.Width - 10, e.Bounds.Height - 8);
            using var brocha = new SolidBrush(Color.FromArgb(s.R, s.G, s.B));
            e.Graphics.FillRectangle(brocha, r);
            e.Graphics.DrawRectangle(Pens.Gray, r);
        }
    }

    private void RefrescarSuperficies()
    {
        // Rebuilds the whole list from Superficies between BeginUpdate and EndUpdate, so item
        // order always equals list order. Blank names show as "(sin nombre)" and a null second
        // layer shows as empty.
        _lstSuperficies.BeginUpdate();
        _lstSuperficies.Items.Clear();
        foreach (var s in Superficies)
        {
            var it = new ListViewItem("") { Tag = s };
            it.SubItems.Add(string.IsNullOrWhiteSpace(s.Nombre) ? "(sin nombre)" : s.Nombre);
            it.SubItems.Add(s.CapaPrincipal);
            it.SubItems.Add(s.CapaSecundaria ?? "");
            _lstSuperficies.Items.Add(it);
        }
        _lstSuperficies.EndUpdate();
        _tabs.RenombrarPagina(TabSuperficies, $"Superficies ({Superficies.Count})");
    }

    private void AgregarSuperficie()
    {
        // The default name is numbered from the current count: with two surfaces the new one
        // starts as "Superficie 3", and after a removal a name can repeat.
        var nueva = new SuperficieConfig { Nombre = $"Superficie {Superficies.Count + 1}" };
        using var dlg = new SuperficieDialog(nueva, _capasDisponibles);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Adds the dialog's Resultado rather than the object passed in; Cancel leaves the list
        // unchanged.
        Superficies.Add(dlg.Resultado);
        RefrescarSuperficies();
    }

    private void EditarSuperficie()
    {
        if (_lstSuperficies.SelectedItems.Count == 0) return;
        // The selected list index is also the index into Superficies, because both are kept in the
        // same order.
        int idx = _lstSuperficies.SelectedIndices[0];
        using var dlg = new SuperficieDialog(Superficies[idx], _capasDisponibles);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Replaces the entry with the dialog result; Cancel keeps the old one.
        Superficies[idx] = dlg.Resultado;
        RefrescarSuperficies();
    }

    private void QuitarSuperficie()
    {
        if (_lstSuperficies.SelectedItems.Count == 0) return;
        Superficies.RemoveAt(_lstSuperficies.SelectedIndices[0]);
        RefrescarSuperficies();
    }

    // ── Página 2: disposición de las vistas ──────────────────────────────────
    private (DarkComboBox cmbSentido, FlatNumericUpDown numMaximo, FlatNumericUpDown numSepVistas,
        FlatNumericUpDown numSepLineas, Label lblMaximo, Label lblSepLineas) ConstruirPaginaDisposicion(Panel pagina)
    {
        // Group height is one text line plus fixed margins, plus 120 pixels for the four 30-pixel
        // rows.
        int altoGrupo = TextRenderer.MeasureText("Ágy", Font).Height + 6 + 6 + 120 + 8;
        var grp = new DarkGroupBox("Apilamiento") { Dock = DockStyle.Top, Height = altoGrupo };
        var tlp = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Margin = new Padding(0) };
        // The label column width is measured from the longest caption, the one for columns, so it
        // still fits after the direction switch renames the labels. NoPrefix stops an ampersand
        // from being read as a mnemonic.
        int wLabel = TextRenderer.MeasureText("Separación entre columnas (m):", Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix).Width + 12;
        tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, wLabel));
        tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        for (int i = 0; i < 4; i++) tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));

        // Fila de la página 2: etiqueta | control
        Label Etiqueta(string texto, int fila)
        {
            var lbl = new Label
            {
                Text = texto,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0),
            };
            tlp.Controls.Add(lbl, 0, fila);
            return lbl;
        }

        // Local helper for numeric rows. The object initializer sets Minimum and Maximum before
        // Value, so the starting value is checked against the final bounds.
        FlatNumericUpDown Num(int fila, int decimales, decimal min, decimal inc, decimal valor)
        {
            var num = new FlatNumericUpDown
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                DecimalPlaces = decimales,
                Minimum = min,
                Maximum = 100000,
                Increment = inc,
                Value = valor,
                Margin = new Padding(0, 3, 0, 3),
                BackColor = _tema.GridBg,
                ForeColor = _tema.Fg,
            };
            tlp.Controls.Add(num, 1, fila);
            return num;
        }

        Etiqueta("Sentido:", 0);
        var cmbSentido = new DarkComboBox
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 3, 0, 3),
        };
        cmbSentido.Items.Add("Horizontal — llena filas");
        cmbSentido.Items.Add("Vertical — llena columnas");
        // Index 0 is horizontal and index 1 vertical; Recoger maps the index to SentidoApilado
        // with the same rule.
        cmbSentido.SelectedIndex = 0;
        tlp.Controls.Add(cmbSentido, 1, 0);

        var lblMaximo = Etiqueta("Máximo por fila:", 1);   // el texto depende del sentido: abajo
        // The maximum per row is a whole number of at least 1, while the two spacings below allow
        // two decimals and zero.
        var numMaximo = Num(1, 0, 1, 1, DisposicionVistas.Default.MaximoPorLinea);
        Etiqueta("Separación entre vistas (m):", 2);
        var numSepVistas = Num(2, 2, 0, 1, (decimal)DisposicionVistas.Default.SeparacionEnLinea);
        var lblSepLineas = Etiqueta("Separación entre filas (m):", 3);
        var numSepLineas = Num(3, 2, 0, 1, (decimal)DisposicionVistas.Default.SeparacionEntreLineas);

        // El cambio de sentido solo cambia los rótulos; los valores no se tocan.
        cmbSentido.SelectedIndexChanged += (_, _) =>
        {
            bool porColumnas = cmbSentido.SelectedIndex == 1;
            lblMaximo.Text = porColumnas ? "Máximo por columna:" : "Máximo por fila:";
            lblSepLineas.Text = porColumnas ? "Separación entre columnas (m):" : "Separación entre filas (m):";
        };

        grp.Controls.Add(tlp);
        grp.ApplyColors(_tema.Bg, _tema.Border, _tema.HeaderFg);

        var nota = new Label
        {
            Text = "Al generar se pide UN punto en el dibujo: es la esquina superior izquierda del conjunto. "
                 + "Las vistas se acomodan solas a partir de ahí, cada una con su tamaño real.",
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 52,
            ForeColor = _tema.Muted,
            Padding = new Padding(2, 6, 2, 0),
        };

        // Controls docked Top are laid out from the last one added, so the group box ends on top,
        // then the 8-pixel spacer, then the note.
        pagina.Controls.Add(nota);
        pagina.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });   // aire
        pagina.Controls.Add(grp);
        return (cmbSentido, numMaximo, numSepVistas, numSepLineas, lblMaximo, lblSepLineas);
    }

    private bool Recoger()
    {
        if (!_grid.EndEdit()) return false;   // edición inválida (buffer): se queda el diálogo
        ActiveControl = null;   // fuerza validate+commit de los cuadros de estilo
        // Cleared first so that a retry after a failed attempt does not keep rows from the earlier
        // attempt.
        Seleccion.Clear();
        for (int i = 1; i < _grid.Rows.Count; i++)
        {
            if (!Marcada(i)) continue;
            // Row i maps to _lineas[i - 1]; a missing style gives an empty string.
            Seleccion.Add(new LineaElegida(
                _lineas[i - 1].id,
                LeerBuffer(i),
                _grid.Rows[i].Cells[ColEstilo].Value?.ToString() ?? ""));
        }
        if (Seleccion.Count == 0)
        {
            MessageBox.Show(this, "No hay ninguna línea marcada: no habría vistas que generar.",
                "Vistas de sección en lote", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Switches to the lines tab so the user sees where to mark rows; Disposicion is left
            // unchanged.
            _tabs.SelectedIndex = TabLineas;
            return false;
        }
        // The decimal control values are cast to the layout's int and double fields; numMaximo has
        // no decimals, so the int cast drops nothing.
        Disposicion.Sentido = _cmbSentido.SelectedIndex == 1 ? SentidoApilado.Vertical : SentidoApilado.Horizontal;
        Disposicion.MaximoPorLinea = (int)_numMaximo.Value;
        Disposicion.SeparacionEnLinea = (double)_numSepVistas.Value;
        Disposicion.SeparacionEntreLineas = (double)_numSepLineas.Value;
        return true;
    }

    // ── Tema ─────────────────────────────────────────────────────────────────
    private void AplicarTema()
    {
        // Re-reads the current theme, then walks the control tree from the form.
        _tema = Tema.Actual();
        BackColor = _tema.Bg;
        ForeColor = _tema.Fg;
        AplicarTemaRecursivo(this, _tema);
    }

    private void AplicarTemaRecursivo(Control c, Tema t)
    {
        switch (c)
        {
            // Buttons are told apart by identity, and only _btnGenerar gets the accent colours.
            case Button b:
                bool acento = b == _btnGenerar;
                b.BackColor = acento ? t.Accent : t.BtnBg;
                b.ForeColor = acento ? Color.White : t.Fg;
                b.FlatAppearance.BorderColor = acento ? t.Accent : t.Border;
                break;
            case DataGridView grid:
                TematizarGrilla(grid, t);
                break;
            case DarkTabControl tabs:
                tabs.ApplyColors(t.Bg, t.HeaderBg, t.Muted, t.HeaderFg, t.Border, t.Accent);
                // Tab pages are reached through Paginas, so each page is themed explicitly rather
                // than through the tab control's own children.
                foreach (var pg in tabs.Paginas) AplicarTemaRecursivo(pg, t);
                break;
            case DarkComboBox cmb:
                cmb.ApplyColors(t.GridBg, t.Fg, t.Border, t.Accent);
                break;
            case FlatNumericUpDown nud:
                nud.BackColor = t.GridBg;
                nud.ForeColor = t.Fg;
                break;
            case ListView lv:
                lv.BackColor = t.GridBg;
                lv.ForeColor = t.Fg;
                break;
            // Only the background is set, so labels keep their foreground, such as the muted
            // notes.
            case Label lbl:
                lbl.BackColor = t.Bg;
                break;
            // Any other control takes the base colours and its children are themed recursively;
            // the specific cases above do not recurse.
            default:
                c.BackColor = t.Bg;
                c.ForeColor = t.Fg;
                foreach (Control child in c.Controls) AplicarTemaRecursivo(child, t);
                break;
        }
    }

    // Grilla con el tema aplicado EN CÓDIGO:
    //  - La fila "(Todas)" lleva su propio fondo (HeaderBg) y va en negrita: es la maestra que
    //    manda sobre las de abajo, y se ve como una cabecera más, no como una fila normal.
    //  - Cabecera en HeaderBg/HeaderFg con un divisor visible.
    private void TematizarGrilla(DataGridView grid, Tema t)
    {
        grid.BackgroundColor = t.GridBg;
        grid.GridColor = t.GridLine;
        grid.ForeColor = t.Fg;
        grid.DefaultCellStyle.BackColor = t.GridBg;
        grid.DefaultCellStyle.ForeColor = t.Fg;
        grid.DefaultCellStyle.SelectionBackColor = t.Accent;
        grid.DefaultCellStyle.SelectionForeColor = Color.White;
        grid.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
        grid.ColumnHeadersDefaultCellStyle.BackColor = t.HeaderBg;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = t.HeaderFg;
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = t.HeaderBg;
        grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = t.HeaderFg;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;

        // Master row styles need the row to exist; with no rows only the grid-level and header
        // styles are applied.
        if (grid.Rows.Count == 0) return;
        var maestra = grid.Rows[FilaMaestra];
        maestra.DefaultCellStyle.BackColor = t.HeaderBg;
        maestra.DefaultCellStyle.ForeColor = t.HeaderFg;
        maestra.DefaultCellStyle.SelectionBackColor = t.HeaderBg;
        maestra.DefaultCellStyle.SelectionForeColor = t.HeaderFg;
        // A new bold font is created from the form font each time the theme is applied.
        maestra.DefaultCellStyle.Font = new Font(Font, FontStyle.Bold);
    }

    // ── Log a la línea de comandos de AutoCAD ────────────────────────────────
    private static void Log(string msg)
    {
        // Writes to the command line of the active document's editor; with no active document, the
        // null-conditional skips the write.
        Autodesk.AutoCAD.ApplicationServices.Core.Application
            .DocumentManager.MdiActiveDocument?.Editor
            .WriteMessage($"\n[🚀 SelraRix] {msg}\n");
    }

    /// <summary>
    /// Result for one marked line: its ObjectId, the buffer read by LeerBuffer, and the style name,
    /// which is empty when no style was set.
    /// </summary>
    public sealed record LineaElegida(ObjectId LineaId, double Buffer, string Estilo);
}
