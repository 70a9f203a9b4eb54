/*
 * Builds a fixed-size themed dialog whose controls are filled once from PluginState.Opciones and
 * PluginState.Layout, and on Guardar writes a new PerfilOpciones and a new PerfilLayout back into
 * PluginState. When a drawing is active, the save handler then stores both in it through
 * DocumentStore, redraws the existing profiles under a document lock, regenerates, and reports the
 * redraw count on the command line. Layout values that have no control here are copied from the
 * previous layout, so a save changes only the edited widths. Cancel closes through its
 * DialogResult alone, so it leaves all state untouched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SelraRix.AutoCAD.Drawing;

namespace SelraRix.AutoCAD.UI
{
    /// <summary>
    /// Componentes, gráficas y layout del perfil: edita <see cref="PluginState.Opciones"/> y los anchos de
    /// <see cref="PluginState.Layout"/>, los guarda en el dibujo y redibuja los perfiles ya dibujados.
    /// </summary>
    public class StyleProfileDialog : Form
    {
        /// <summary>
        /// Sentinel placed first in every field combo; Campo in the save handler maps it back to
        /// null, so a graph or label field can be cleared. A real field named exactly like it could
        /// not be told apart from no field.
        /// </summary>
        private const string Ninguno = "(ninguno)";

        private readonly CheckBox _chkEje, _chkNF, _chkMaterial;
        private readonly ComboBox _cmbGrafica1, _cmbGrafica2, _cmbLabels;
        /// <summary>
        /// Maximum scale for each graph, where 0 stands for automatic and is saved as null.
        /// </summary>
        private readonly FlatNumericUpDown _numEscala1, _numEscala2;
        /// <summary>
        /// Column widths in metres, read back one by one into the new PerfilLayout on save.
        /// </summary>
        private readonly FlatNumericUpDown _numEje, _numColumna, _numNF, _numAncho1, _numAncho2, _numLabels, _numSeparacion;

        public StyleProfileDialog()
        {
            // Read once here; the controls keep their own values, so changes made elsewhere while
            // the dialog is open are not shown and are overwritten on save.
            var opc = PluginState.Opciones;
            var lay = PluginState.Layout;
            var tema = Tema.Actual();

            Text = "Edit Profile";
            var icono = BrandIcons.LogoIcon();
            if (icono != null) Icon = icono;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(380, 430);
            Font = new Font("Segoe UI", 9F);
            BackColor = tema.Bg;
            ForeColor = tema.Fg;

            // The local builders capture tema and add each control to Controls as they create it,
            // so the constructor only keeps the returned reference.
            Label Rotulo(string texto, int x, int y, int ancho)
            {
                var l = new Label { Text = texto, Location = new Point(x, y), Size = new Size(ancho, 22), TextAlign = ContentAlignment.MiddleLeft, BackColor = tema.Bg, ForeColor = tema.Fg };
                Controls.Add(l);
                return l;
            }
            CheckBox Casilla(string texto, bool valor, int y)
            {
                var c = new CheckBox { Text = texto, Checked = valor, Location = new Point(12, y), Size = new Size(350, 22), BackColor = tema.Bg, ForeColor = tema.Fg };
                Controls.Add(c);
                return c;
            }
            // Lists the sentinel, then the given fields, and appends the current value if it is
            // missing from them, so a stored field absent from today's list still shows as
            // selected and survives a save. Example: campos [A, B] with actual "C" gives items
            // (ninguno), A, B, C with C selected, while a null or empty actual selects (ninguno).
            ComboBox Campos(List<string> campos, string? actual, int y)
            {
                var c = new ComboBox { Location = new Point(90, y), Size = new Size(150, 24), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = tema.GridBg, ForeColor = tema.Fg };
                c.Items.Add(Ninguno);
                foreach (var campo in campos) c.Items.Add(campo);
                // Without this append, setting SelectedItem to a value not in the list would leave
                // nothing selected, and Campo would then save null.
                if (!string.IsNullOrEmpty(actual) && !c.Items.Contains(actual)) c.Items.Add(actual!);
                c.SelectedItem = string.IsNullOrEmpty(actual) ? Ninguno : actual;
                Controls.Add(c);
                return c;
            }
            // Every numeric box shares the range 0 to 1000 with two decimals and a step of 0.1.
            // The initializer assigns the bounds before Value.
            FlatNumericUpDown Numero(double valor, int x, int y)
            {
                var n = new FlatNumericUpDown
                {
                    Location = new Point(x, y + 2), Size = new Size(60, 22), DecimalPlaces = 2, Increment = 0.1m,
                    Minimum = 0m, Maximum = 1000m, Value = (decimal)valor, BackColor = tema.GridBg, ForeColor = tema.Fg,
                };
                Controls.Add(n);
                return n;
            }

            // Section headers override the ForeColor that Rotulo set, to use the muted colour.
            Rotulo("Componentes", 12, 10, 200).ForeColor = tema.Muted;
            _chkEje = Casilla("Eje de profundidad", opc.DibujarEje, 34);
            _chkNF = Casilla("Nivel freático", opc.DibujarNivelFreatico, 58);
            _chkMaterial = Casilla("Nombre del material en cada capa", opc.MostrarMaterial, 82);

            Rotulo("Gráficas (escala máx. 0 = automática)", 12, 114, 350).ForeColor = tema.Muted;
            Rotulo("Gráfica 1:", 12, 138, 78);
            // Graph fields are chosen from the numeric fields, and the labels field at 90 from the
            // text fields.
            _cmbGrafica1 = Campos(PluginState.CamposNumericos, opc.CampoGrafica1, 138);
            Rotulo("Máx.:", 250, 138, 44);
            // A null maximum, meaning automatic, is shown as 0, the same value that Escala turns
            // back into null on save.
            _numEscala1 = Numero(opc.EscalaMaxGrafica1 ?? 0, 300, 138);
            Rotulo("Gráfica 2:", 12, 168, 78);
            _cmbGrafica2 = Campos(PluginState.CamposNumericos, opc.CampoGrafica2, 168);
            Rotulo("Máx.:", 250, 168, 44);
            _numEscala2 = Numero(opc.EscalaMaxGrafica2 ?? 0, 300, 168);
            Rotulo("Labels:", 12, 198, 78);
            _cmbLabels = Campos(PluginState.CamposTexto, opc.CampoLabels, 198);

            Rotulo("Anchos de columna (m)", 12, 234, 350).ForeColor = tema.Muted;
            Rotulo("Eje:", 12, 258, 100);
            _numEje = Numero(lay.AnchoEje, 112, 258);
            Rotulo("Columna:", 190, 258, 100);
            _numColumna = Numero(lay.AnchoColumnaEstratigrafica, 300, 258);
            Rotulo("Nivel freático:", 12, 288, 100);
            _numNF = Numero(lay.AnchoNF, 112, 288);
            Rotulo("Labels:", 190, 288, 100);
            _numLabels = Numero(lay.AnchoLabels, 300, 288);
            Rotulo("Gráfica 1:", 12, 318, 100);
            _numAncho1 = Numero(lay.AnchoGrafica1, 112, 318);
            Rotulo("Gráfica 2:", 190, 318, 100);
            _numAncho2 = Numero(lay.AnchoGrafica2, 300, 318);
            Rotulo("Separación:", 12, 348, 100);
            _numSeparacion = Numero(lay.EspacioEntreComponentes, 112, 348);

            // Guardar has no DialogResult, so a click runs the handler instead of closing at once,
            // and the handler sets OK itself. Cancel closes directly through its
            // DialogResult.Cancel.
            var btnGuardar = new Button { Text = "Guardar", Location = new Point(182, 388), Size = new Size(90, 30), FlatStyle = FlatStyle.Flat, BackColor = tema.Accent, ForeColor = Color.White };
            btnGuardar.FlatAppearance.BorderColor = tema.Accent;
            btnGuardar.Click += BtnGuardar_Click;
            var btnCancelar = new Button { Text = "Cancelar", Location = new Point(280, 388), Size = new Size(90, 30), FlatStyle = FlatStyle.Flat, BackColor = tema.BtnBg, ForeColor = tema.Fg, DialogResult = DialogResult.Cancel };
            btnCancelar.FlatAppearance.BorderColor = tema.Border;
            Controls.Add(btnGuardar);
            Controls.Add(btnCancelar);
            // Enter triggers Guardar's Click and Escape triggers Cancel.
            AcceptButton = btnGuardar;
            CancelButton = btnCancelar;
        }

        private void BtnGuardar_Click(object? sender, EventArgs e)
        {
            // A non-string selection or the sentinel gives null, meaning no field.
            string? Campo(ComboBox c) => c.SelectedItem is string s && s != Ninguno ? s : null;
            // Zero becomes null (automatic), and any positive value is kept as a double; for
            // example, 2.50 becomes 2.5.
            double? Escala(FlatNumericUpDown n) => n.Value > 0 ? (double)n.Value : null;

            // Replaces the options object instead of changing it, so code still holding the old
            // PerfilOpciones keeps seeing the old values.
            PluginState.Opciones = new PerfilOpciones
            {
                DibujarEje = _chkEje.Checked,
                DibujarNivelFreatico = _chkNF.Checked,
                MostrarMaterial = _chkMaterial.Checked,
                CampoGrafica1 = Campo(_cmbGrafica1),
                CampoGrafica2 = Campo(_cmbGrafica2),
                CampoLabels = Campo(_cmbLabels),
                EscalaMaxGrafica1 = Escala(_numEscala1),
                EscalaMaxGrafica2 = Escala(_numEscala2),
            };
            // Vertical scale, axis divisions, bar width and text heights have no control and are
            // copied from the previous layout. Any PerfilLayout property not listed in this
            // initializer takes its default on every save.
            var lay = PluginState.Layout;
            PluginState.Layout = new PerfilLayout
            {
                EscalaVertical = lay.EscalaVertical,
                AnchoEje = (double)_numEje.Value,
                AnchoColumnaEstratigrafica = (double)_numColumna.Value,
                AnchoNF = (double)_numNF.Value,
                AnchoGrafica1 = (double)_numAncho1.Value,
                AnchoGrafica2 = (double)_numAncho2.Value,
                AnchoLabels = (double)_numLabels.Value,
                EspacioEntreComponentes = (double)_numSeparacion.Value,
                DivisionEje = lay.DivisionEje,
                SubdivisionEje = lay.SubdivisionEje,
                AnchoBarra = lay.AnchoBarra,
                AltoTitulo = lay.AltoTitulo,
                AltoTextoTitulo = lay.AltoTextoTitulo,
                AltoTextoSubtitulo = lay.AltoTextoSubtitulo,
                AltoTextoDato = lay.AltoTextoDato,
                AltoTextoLabels = lay.AltoTextoLabels,
            };

            // With no active document, PluginState is still updated in memory, but nothing is
            // stored in a drawing or redrawn.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                try
                {
                    // If either store or the redraw throws, the error is written and the dialog
                    // still closes with OK, with PluginState already changed.
                    DocumentStore.GuardarOpciones(doc, PluginState.Opciones);
                    DocumentStore.GuardarConfig(doc, PluginState.Layout);
                    int n;
                    // Redrawing writes to the database, so it runs inside LockDocument; the lock
                    // is released before Regen and the message, and n is the number of profiles
                    // redrawn.
                    using (doc.LockDocument()) { n = DrawingService.RedibujarPerfiles(doc); }
                    doc.Editor.Regen();
                    doc.Editor.WriteMessage($"\n[SelraRix] Perfil guardado; {n} perfil(es) redibujado(s).\n");
                }
                catch (Exception ex)
                {
                    doc.Editor.WriteMessage("\n[SelraRix] Error al guardar el perfil: " + ex.Message + "\n");
                }
            }
            // Reached alike after success, after an error and when no document is active.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
