using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SelraRix.AutoCAD.UI
{
    /// <summary>
    /// Gestión de la conexión con el Excel, fuera de la paleta.
    /// </summary>
    public class ConnectionDialog : Form
    {
        private const string RecursoPlantilla = "SelraRix.PlantillaExcel.xlsx";

        private const int AnchoModal = 540;
        private const int Margen = 12;
        private const int Ancho = AnchoModal - Margen * 2;        // 516
        private const int PadFicha = 10;                          // borde→texto

        private readonly int _altoBoton;
        private readonly int _altoRenglon;
        private readonly int _pasoRenglon;   // renglón + índice
        private readonly int _altoFicha;     // 4 renglones
        private readonly int _altoFichaVacia;

        private readonly SondeosPaletteControl _control;
        private readonly List<Label> _renglonesFicha = new();
        private readonly List<Panel> _divisorias = new();
        private readonly List<Label> _titulos = new();
        private readonly List<Label> _atenuadas = new();

        private readonly TextBox _txtRuta;
        private readonly Button _btnSeleccionar, _btnConectar, _btnNuevo, _btnPlantilla, _btnDesconectar;
        private readonly Button _btnCerrar;
        private Tema _tema;
        private readonly Panel _ficha;
        private readonly Label _lblValProyecto, _lblValId, _lblValArchivo, _lblValSondeos;
        private readonly Label _lblFichaVacia;
        private readonly Panel _iconoAviso;
        private readonly Label _lblAnomalias, _lblAvisoPregunta;
        private readonly Label _lblTitEstado, _lblTitCambiar, _lblTitAyuda;
        private readonly Label _lblAyuda;
        private readonly Panel _sep1, _sep2;
        private readonly ToolTip _tooltip = new ToolTip();

        public ConnectionDialog(SondeosPaletteControl control)
        {
            _control = control;

            Text = "Connection";
            var icono = BrandIcons.LogoIcon(); if (icono != null) Icon = icono;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9f);
            ClientSize = new Size(AnchoModal, 460);

            _altoRenglon = TextRenderer.MeasureText("Xgjq", Font).Height + 2;
            _pasoRenglon = _altoRenglon + 4;
            _altoFicha = PadFicha * 2 + _pasoRenglon * 4 - 4;
            _altoBoton = Math.Max(28, _altoRenglon + PadFicha);

            _lblTitEstado = Titulo("Proyecto conectado");

            _ficha = new Panel { Size = new Size(Ancho, _altoFicha) };
            _ficha.Paint += (_, e) =>
            {
                using var p = new Pen(_tema.Border);
                e.Graphics.DrawRectangle(p, 0, 0, _ficha.Width - 1, _ficha.Height - 1);
            };
            _lblValProyecto = RenglonFicha(0, "Proyecto");
            _lblValId       = RenglonFicha(1, "Identificador");
            _lblValArchivo  = RenglonFicha(2, "Archivo");
            _lblValSondeos  = RenglonFicha(3, "Sondeos");

            _lblFichaVacia = new Label
            {
                Text = "Este dibujo no tiene ningún Excel conectado.\nElige uno abajo, o empieza con un proyecto vacío.",
                Location = new Point(PadFicha + 4, PadFicha),
                Size = new Size(Ancho - (PadFicha + 4) * 2, 40),
                Visible = false
            };
            _ficha.Controls.Add(_lblFichaVacia);

            _iconoAviso = Glifos.Triangulo(Glifos.Advertencia, BackColor, 14);
            _lblAnomalias = new Label { Size = new Size(Ancho - 22, 32), Visible = false };

            _btnDesconectar = Boton("Desconectar", 110);
            _btnDesconectar.Click += BtnDesconectar_Click;

            _sep1 = LineaDivisoria();

            _lblTitCambiar = Titulo("Cambiar el Excel de este dibujo");
#if NET
            _txtRuta = new TextBox { PlaceholderText = "Ruta del archivo .xlsx" };
#else
            _txtRuta = new TextBox();
#endif
            _txtRuta.TextChanged += (_, _) => ActualizarBotonConectar();
            _btnSeleccionar = new Button { Text = "...", Size = new Size(_altoBoton + 8, _altoBoton) };
            _btnSeleccionar.Click += BtnSeleccionar_Click;
            _btnConectar = Boton("Buscar Excel...", 130);
            _btnConectar.Click += BtnConectar_Click;

            _lblAvisoPregunta = new Label
            {
                Text = "Este dibujo ya tiene sondeos dibujados: al conectar se te va a preguntar qué hacer con ellos.",
                Size = new Size(Ancho, 32),
                Visible = false
            };

            _sep2 = LineaDivisoria();
            _lblTitAyuda = Titulo("¿Todavía no usas SelraRix Drilling?");
            _lblAyuda = new Label
            {
                Text = "Drilling arma el Excel a partir de tu proyecto. Mientras tanto puedes empezar con uno vacío y llenarlo a mano, o mirar la plantilla de ejemplo.",
                Size = new Size(Ancho, 32)
            };
            _btnNuevo = Boton("Proyecto vacío", 140);
            _btnNuevo.Click += BtnNuevo_Click;
            _btnPlantilla = Boton("Plantilla de ejemplo", 160);
            _btnPlantilla.Click += BtnPlantilla_Click;

            _btnCerrar = Boton("Cerrar", 90);
            _btnCerrar.DialogResult = DialogResult.OK;

            Controls.Add(_ficha);
            Controls.Add(_iconoAviso);
            Controls.Add(_lblAnomalias);
            Controls.Add(_btnDesconectar);
            Controls.Add(_txtRuta);
            Controls.Add(_btnSeleccionar);
            Controls.Add(_btnConectar);
            Controls.Add(_lblAvisoPregunta);
            Controls.Add(_lblAyuda);
            Controls.Add(_btnNuevo);
            Controls.Add(_btnPlantilla);
            Controls.Add(_btnCerrar);
            CancelButton = _btnCerrar;

            // Labels multilínea: la altura real sale de cuántas líneas quepan en el
            // ancho disponible, así que no se puede escribir a mano.
            _atenuadas.Add(_lblAnomalias);
            _atenuadas.Add(_lblAvisoPregunta);
            _atenuadas.Add(_lblAyuda);
            _atenuadas.Add(_lblFichaVacia);
            AjustarAlto(_lblAyuda);
            AjustarAlto(_lblAvisoPregunta);
            AjustarAlto(_lblFichaVacia);
            _altoFichaVacia = _lblFichaVacia.Height + PadFicha * 2;

            AplicarTema();
            ActualizarEstado();
        }

        private static void AjustarAlto(Label lbl) => TextoAjustado.AjustarAlto(lbl);

        private Label Titulo(string texto)
        {
            var lbl = new Label { Text = texto, Size = new Size(Ancho, _altoRenglon), Font = new Font(Font, FontStyle.Bold) };
            _titulos.Add(lbl);
            Controls.Add(lbl);
            return lbl;
        }

        private Button Boton(string texto, int ancho) => new() { Text = texto, Size = new Size(ancho, _altoBoton) };

        private Panel LineaDivisoria()
        {
            var p = new Panel { Location = new Point(Margen, 0), Size = new Size(Ancho, 1) };
            _divisorias.Add(p);
            Controls.Add(p);
            return p;
        }

        /// <summary>Crea el campo izquierdo y el valor derecho de un renglón, ya posicionados.</summary>
        private Label RenglonFicha(int indice, string campo)
        {
            int y = PadFicha + indice * _pasoRenglon;
            var lblCampo = new Label { Text = campo, Location = new Point(PadFicha + 4, y), Size = new Size(100, _altoRenglon) };
            var lblValor = new Label { Location = new Point(120, y), Size = new Size(Ancho - 134, _altoRenglon), AutoEllipsis = true };
            _ficha.Controls.Add(lblCampo);
            _ficha.Controls.Add(lblValor);
            _renglonesFicha.Add(lblCampo);
            _renglonesFicha.Add(lblValor);
            return lblValor;
        }

        private void AplicarTema()
        {
            _tema = Tema.Actual();

            BackColor = _tema.Bg;
            ForeColor = _tema.Fg;
            foreach (Control c in Controls)
                switch (c)
                {
                    case Button b:
                        b.FlatStyle = FlatStyle.Flat;
                        b.BackColor = _tema.BtnBg;
                        b.ForeColor = _tema.Fg;
                        b.FlatAppearance.BorderColor = _tema.Border;
                        break;
                    case TextBox txt:
                        txt.BackColor = _tema.GridBg;
                        txt.ForeColor = _tema.Fg;
                        txt.BorderStyle = BorderStyle.FixedSingle;
                        break;
                    default:
                        c.BackColor = _tema.Bg;
                        c.ForeColor = _tema.Fg;
                        break;
                }

            _ficha.BackColor = _tema.GridBg;
            foreach (var lbl in _renglonesFicha) lbl.BackColor = _tema.GridBg;
            _lblFichaVacia.BackColor = _tema.GridBg;
            _iconoAviso.BackColor = _tema.Bg;

            foreach (var d in _divisorias) d.BackColor = _tema.Border;
            foreach (var t in _titulos) t.ForeColor = _tema.HeaderFg;
            foreach (var a in _atenuadas) a.ForeColor = _tema.Muted;

            _btnConectar.BackColor = _tema.Accent;
            _btnConectar.ForeColor = Color.White;
            _btnConectar.FlatAppearance.BorderColor = _tema.Accent;
        }

        /// <summary>
        /// Coloca todo según lo visible. Cada control se posiciona una sola vez.
        /// </summary>
        private void Reposicionar(bool hayAnomalias, bool hayContenido)
        {
            _btnConectar.Left    = AnchoModal - Margen - _btnConectar.Width;
            _btnSeleccionar.Left = _btnConectar.Left - 6 - _btnSeleccionar.Width;
            _txtRuta.Left        = Margen;
            _txtRuta.Width       = _btnSeleccionar.Left - 6 - Margen;
            _btnDesconectar.Left = AnchoModal - Margen - _btnDesconectar.Width;
            _btnCerrar.Left      = AnchoModal - Margen - _btnCerrar.Width;
            _btnNuevo.Left       = Margen;
            _btnPlantilla.Left   = _btnNuevo.Right + 8;
            foreach (var tit in _titulos) tit.Left = Margen;
            _ficha.Left          = Margen;
            _iconoAviso.Left     = Margen;
            _lblAnomalias.Left   = Margen + 22;
            _lblAvisoPregunta.Left = Margen;
            _lblAyuda.Left       = Margen;

            int y = Margen;
            _lblTitEstado.Top = y;
            y += _altoRenglon + 4;
            _ficha.Top = y;
            y += _ficha.Height + 8;

            _iconoAviso.Visible = _lblAnomalias.Visible = hayAnomalias;
            if (hayAnomalias)
            {
                _lblAnomalias.Top = y;
                _iconoAviso.Top = y + 1;
                y += _lblAnomalias.Height + 6;
            }

            _btnDesconectar.Top = y;
            y += _altoBoton + 14;
            _sep1.Top = y;
            y += 15;

            _lblTitCambiar.Top = y;
            y += _altoRenglon + 4;
            _txtRuta.Top = y + (_altoBoton - _txtRuta.Height) / 2;
            _btnSeleccionar.Top = _btnConectar.Top = y;
            y += _altoBoton + 6;

            _lblAvisoPregunta.Visible = hayContenido;
            if (hayContenido) { _lblAvisoPregunta.Top = y; y += _lblAvisoPregunta.Height; }

            y += Margen;
            _sep2.Top = y;
            y += 15;

            _lblTitAyuda.Top = y;
            y += _altoRenglon + 4;
            _lblAyuda.Top = y;
            y += _lblAyuda.Height + 8;

            _btnNuevo.Top = _btnPlantilla.Top = y;
            y += _altoBoton + 16;
            _btnCerrar.Top = y;
            y += _altoBoton + Margen;

            ClientSize = new Size(AnchoModal, y);
        }

        private void ActualizarEstado()
        {
            _btnDesconectar.Enabled = !string.IsNullOrEmpty(PluginState.RutaExcelActual);
            PoblarFicha();
        }

        private void PoblarFicha()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            string ruta = PluginState.RutaExcelActual ?? "";
            bool conectado = !string.IsNullOrEmpty(ruta);
            bool archivoFalta = conectado && !File.Exists(ruta);

            _lblTitEstado.Text = conectado ? "Proyecto conectado" : "Sin proyecto conectado";
            _lblTitCambiar.Text = conectado ? "Cambiar el Excel de este dibujo" : "Conectar un Excel";

            foreach (var lbl in _renglonesFicha) lbl.Visible = conectado;
            _lblFichaVacia.Visible = !conectado;
            _ficha.Height = conectado ? _altoFicha : _altoFichaVacia;

            PonerValor(_lblValProyecto, PluginState.NombreProyecto);
            PonerValor(_lblValId,       PluginState.Proyecto?.Id ?? "");
            PonerValor(_lblValArchivo,  ruta + (archivoFalta ? "   (no se encuentra)" : ""), atenuada: archivoFalta);
            PonerValor(_lblValSondeos,  conectado ? PluginState.Sondeos.Count.ToString() : "");

            var inv = doc == null ? new DrawingService.InventarioDibujo() : DrawingService.InventariarBloques(doc.Database);
            bool hayAnomalias = MostrarAnomalias(inv);
            Reposicionar(hayAnomalias, inv.TieneContenido);
        }

        private bool MostrarAnomalias(DrawingService.InventarioDibujo inv)
        {
            var lineas = new List<string>();
            if (inv.SinSoporte.Count > 0)
                lineas.Add($"{inv.SinSoporte.Count} bloque(s) marcados sin soporte (no se actualizan).");
            if (inv.Heredados.Count > 0)
                lineas.Add($"{inv.Heredados.Count} bloque(s) de una versión anterior: " + string.Join(", ", inv.Heredados.Take(3)) + (inv.Heredados.Count > 3 ? $" y {inv.Heredados.Count - 3} más" : "") + ".");
            if (lineas.Count == 0) return false;
            _lblAnomalias.Text = string.Join(" ", lineas);
            AjustarAlto(_lblAnomalias);
            _tooltip.SetToolTip(_lblAnomalias, string.Join("\n", inv.SinSoporte.Concat(inv.Heredados)));
            return true;
        }

        private void BtnSeleccionar_Click(object sender, EventArgs e) => Explorar(_btnSeleccionar);

        private void Explorar(Button origen)
        {
            using OpenFileDialog dlg = new OpenFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx|Todos los archivos (*.*)|*.*",
                Title = "Seleccione la base de datos de sondeos"
            };
            bool acepto = dlg.ShowDialog(this) == DialogResult.OK;
            origen.Invalidate();
            origen.Update();
            if (!acepto) return;
            _txtRuta.Text = dlg.FileName;
        }

        private bool HayRuta => _txtRuta.Text.Trim().Length > 0;

        private void ActualizarBotonConectar()
        {
            _btnConectar.Text = HayRuta ? "Conectar" : "Buscar Excel...";
        }

        private void BtnConectar_Click(object sender, EventArgs e)
        {
            if (!HayRuta) { Explorar(_btnConectar); return; }
            Cursor previo = Cursor;
            _btnConectar.Enabled = false;
            _btnDesconectar.Enabled = false;
            _btnSeleccionar.Enabled = false;
            _btnConectar.Text = "Conectando...";
            Cursor = Cursors.WaitCursor;
            _btnConectar.Refresh();
            Application.DoEvents();
            try
            {
                if (_control.Conectar(_txtRuta.Text.Trim()))
                {
                    _control.EncuadrarSondeos();
                    _txtRuta.Clear();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "SelraRix", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = previo;
                ActualizarBotonConectar();
                _btnConectar.Enabled = true;
                _btnSeleccionar.Enabled = true;
                ActualizarEstado();
            }
        }

        private void BtnNuevo_Click(object sender, EventArgs e)
        {
            using SaveFileDialog dlg = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = "Proyecto.xlsx",
                Title = "Guardar el proyecto nuevo (el nombre del archivo será el del proyecto)"
            };
            bool acepto = dlg.ShowDialog(this) == DialogResult.OK;
            _btnNuevo.Invalidate();
            _btnNuevo.Update();
            if (!acepto) return;
            Cursor previo = Cursor;
            Cursor = Cursors.WaitCursor;
            try
            {
                ExcelPlantilla.CrearProyecto(dlg.FileName, Path.GetFileNameWithoutExtension(dlg.FileName));
                _control.Conectar(dlg.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "SelraRix", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = previo;
                ActualizarEstado();
            }
        }

        private void BtnDesconectar_Click(object sender, EventArgs e)
        {
            var rpta = MessageBox.Show(
                this,
                "¿Desconectar el Excel de este dibujo? Los bloques dibujados no se borran, pero dejan de actualizarse hasta que conectes uno de nuevo.",
                "SelraRix", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (rpta != DialogResult.Yes) return;
            _control.Desconectar();
            ActualizarEstado();
        }

        private void BtnPlantilla_Click(object sender, EventArgs e)
        {
            using SaveFileDialog dlg = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = "plantilla_selrarix.xlsx",
                Title = "Guardar plantilla de ejemplo"
            };
            bool acepto = dlg.ShowDialog(this) == DialogResult.OK;
            _btnPlantilla.Invalidate();
            _btnPlantilla.Update();
            if (!acepto) return;
            try
            {
                using Stream flujo = typeof(ConnectionDialog).Assembly.GetManifestResourceStream(RecursoPlantilla)
                    ?? throw new InvalidOperationException("No se encontró la plantilla embebida.");
                using FileStream destino = File.Create(dlg.FileName);
                flujo.CopyTo(destino);
                MessageBox.Show(this, "Plantilla guardada.", "SelraRix", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "SelraRix", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void PonerValor(Label lbl, string texto, bool atenuada = false)
        {
            lbl.Text = string.IsNullOrWhiteSpace(texto) ? "—" : texto;
            lbl.ForeColor = atenuada || string.IsNullOrWhiteSpace(texto) ? _tema.Muted : _tema.Fg;
            // El tooltip muestra el valor completo cuando está recortado (AutoEllipsis),
            // así el nombre largo y la ruta se pueden leer sin ensanchar el diálogo.
            _tooltip.SetToolTip(lbl, texto);
        }
    }
}
