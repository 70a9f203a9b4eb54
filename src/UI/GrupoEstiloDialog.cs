/*
 * Modal editor for one point group's style: a colour swatch with change and default buttons, and a
 * row of clickable cards, one per entry in Opciones, each previewing its symbol in the current
 * colour. It edits a clone of the passed style, so the caller's object is untouched. Every choice
 * changes that clone, and Repintar invalidates the swatch and all cards, whose Paint handlers read
 * the clone again. Guardar writes the style to the active document's store and redraws that
 * group's points, ending with OK only if both succeed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using SelraRix.AutoCAD.Drawing;

namespace SelraRix.AutoCAD.UI
{
    /// <summary>
    /// Estilo de símbolo de un grupo de puntos. Símbolo en planta (4 formas) y
    /// color por grupo; un color por defecto los pinta con el color 7 de AutoCAD, que
    /// mira al fondo del dibujo en vez de a un color fijo. Se guarda en
    /// <see cref="EstilosGrupoStore"/> y vuelve a trazarse al momento.
    /// </summary>
    public class GrupoEstiloDialog : Form
    {
        // (símbolo, nombre) — el orden es el de la tarjeta de símbolos.
        private static readonly (SimboloPunto simbolo, string nombre)[] Opciones =
        {
            (SimboloPunto.CirculoCruz,  "Círculo y cruz"),
            (SimboloPunto.CuadradoCruz, "Cuadrado y cruz"),
            (SimboloPunto.Circulo,      "Círculo lleno"),
            (SimboloPunto.Cuadrado,     "Cuadrado lleno"),
        };

        /// <summary>
        /// Working copy made by Clonar; all handlers read and write this object, never the
        /// constructor argument.
        /// </summary>
        private readonly EstiloGrupo _estilo;
        private readonly Panel _swatch;
        /// <summary>
        /// Filled in Opciones order by the constructor loop; Repintar invalidates every slot.
        /// </summary>
        private readonly Panel[] _tarjetas;
        private readonly Tema _tema;

        public GrupoEstiloDialog(EstiloGrupo inicial)
        {
            _tarjetas = new Panel[Opciones.Length];
            _estilo = inicial.Clonar();
            _tema = Tema.Actual();

            Text = "Estilo del grupo";
            var icono = BrandIcons.LogoIcon();
            if (icono != null) Icon = icono;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new System.Drawing.Font("Segoe UI", 9F);
            BackColor = _tema.Bg;
            ForeColor = _tema.Fg;

            // Layout is derived from the form font rather than fixed pixels. If "Ag" measures 15
            // high, controls are 27 high, and cards are 64 tall because three text lines (45) are
            // below the 64 minimum; card width is the widest name plus 16, but at least 84.
            var altoTexto = Medir("Ag").Height;
            var altoControl = altoTexto + 12;
            var anchoTarjeta = System.Math.Max(84, Opciones.Max(o => Medir(o.nombre).Width) + 16);
            var altoTarjeta = System.Math.Max(64, altoTexto * 3);

            var anchoContenido = Opciones.Length * anchoTarjeta + (Opciones.Length - 1) * 8;
            var etiquetas = new[] { "Grupo:", "Color:" };
            // The value column starts 12 px after the wider of the two row labels, so the group
            // name and the swatch line up.
            var columnaX = 14 + etiquetas.Max(t => Medir(t).Width) + 12;

            int y = 14;
            Controls.Add(EtiquetaFila(14, y, "Grupo:", altoControl, altoTexto));
            var negrita = new System.Drawing.Font(Font, FontStyle.Bold);
            Controls.Add(new Label
            {
                Location = new Point(columnaX, y + (altoControl - altoTexto) / 2),
                Size = new Size(Medir(_estilo.Grupo, negrita).Width + 4, altoTexto),
                Text = _estilo.Grupo,
                Font = negrita,
            });

            y += altoControl + 8;
            Controls.Add(EtiquetaFila(14, y, "Color:", altoControl, altoTexto));
            _swatch = new Panel
            {
                Location = new Point(columnaX, y),
                Size = new Size(altoControl * 2, altoControl),
                Cursor = Cursors.Hand,
            };
            _swatch.Paint += (_, e) => PintarSwatch(e.Graphics);
            _swatch.Click += (_, _) => ElegirColor();
            Controls.Add(_swatch);

            var btnCambiar = Boton("Cambiar…", _swatch.Right + 8, y, altoControl);
            btnCambiar.Click += (_, _) => ElegirColor();

            var btnDefecto = Boton("Por defecto", btnCambiar.Right + 8, y, altoControl);
            btnDefecto.Click += (_, _) => { _estilo.ColorPorDefecto = true; Repintar(); };
            new ToolTip().SetToolTip(btnDefecto,
                "Color 7 de AutoCAD: blanco sobre fondo oscuro, negro sobre claro.");

            y += altoControl + 16;
            // EtiquetaFila centres a label inside a control-height row; resetting Top puts this
            // one at y itself, and the cards start only a text height plus 8 below it.
            var etiquetaSimbolos = EtiquetaFila(14, y, "Símbolo en planta:", altoControl, altoTexto);
            etiquetaSimbolos.Top = y;
            Controls.Add(etiquetaSimbolos);

            y += altoTexto + 8;
            for (var i = 0; i < Opciones.Length; i++)
            {
                var x = 14 + i * (anchoTarjeta + 8);
                // Copied into a local so each card's Paint and Click lambdas capture their own
                // symbol rather than the shared loop variable.
                var simbolo = Opciones[i].simbolo;
                var tarjeta = new Panel
                {
                    Location = new Point(x, y),
                    Size = new Size(anchoTarjeta, altoTarjeta),
                    BackColor = _tema.GridBg,
                    Cursor = Cursors.Hand,
                };
                tarjeta.Paint += (_, e) => PintarTarjeta(e.Graphics, tarjeta, simbolo);
                tarjeta.Click += (_, _) => Elegir(simbolo);
                _tarjetas[i] = tarjeta;
                Controls.Add(tarjeta);

                var nombre = new Label
                {
                    Location = new Point(x, y + altoTarjeta + 4),
                    Size = new Size(anchoTarjeta, altoTexto + 2),
                    Text = Opciones[i].nombre,
                    TextAlign = ContentAlignment.TopCenter,
                    Cursor = Cursors.Hand,
                };
                nombre.Click += (_, _) => Elegir(simbolo);
                Controls.Add(nombre);
            }

            // Advances past the card, the 4 px gap, the name label and 22 px more; the result is
            // the y at which the bottom buttons are placed.
            y += altoTarjeta + 4 + (altoTexto + 2) + 14 + 8;
            var altoForm = y;
            // Width is the wider of the card row and the colour row (measured from the 14 px left
            // margin), plus 14 px on each side.
            var anchoForm = System.Math.Max(anchoContenido,
                btnDefecto.Right - 14) + 28;

            var botonCancelar = Boton("Cancelar", 0, altoForm, altoControl);
            botonCancelar.DialogResult = DialogResult.Cancel;
            // Buttons are right-aligned from the form width: Cancelar ends 14 px from the right
            // edge and Guardar sits 8 px to its left.
            botonCancelar.Left = anchoForm - 14 - botonCancelar.Width;
            var botonGuardar = Boton("Guardar", 0, altoForm, altoControl, acento: true);
            botonGuardar.Left = botonCancelar.Left - 8 - botonGuardar.Width;
            botonGuardar.Click += (_, _) => Guardar();

            // Client height adds one button row and a 14 px bottom margin to the y where the
            // buttons sit.
            ClientSize = new Size(anchoForm, altoForm + altoControl + 14);
            AcceptButton = botonGuardar;
            CancelButton = botonCancelar;
        }

        /// <summary>
        /// Resolved through SimboloGrupoGdi with the theme foreground passed in; it serves both
        /// painting and the ColorDialog's starting colour.
        /// </summary>
        private Color ColorActual
            => SimboloGrupoGdi.ColorDe(_estilo, _tema.Fg);

        private Size Medir(string s, System.Drawing.Font? f = null)
            => System.Windows.Forms.TextRenderer.MeasureText(s, f ?? Font);

        /// <summary>
        /// Buttons are the text width plus 28, but never narrower than 90.
        /// </summary>
        private int AnchoBoton(string texto)
            => System.Math.Max(90, Medir(texto).Width + 28);

        private Label EtiquetaFila(int x, int y, string texto, int altoControl, int altoTexto) => new()
        {
            Location = new Point(x, y + (altoControl - altoTexto) / 2),
            Size = new Size(Medir(texto).Width + 4, altoTexto),
            Text = texto,
        };

        private Button Boton(string texto, int x, int y, int altoControl, bool acento = false)
        {
            var boton = new Button
            {
                Text = texto,
                Location = new Point(x, y),
                Size = new Size(AnchoBoton(texto), altoControl),
                FlatStyle = FlatStyle.Flat,
                BackColor = acento ? _tema.Accent : _tema.BtnBg,
                ForeColor = acento ? Color.White : _tema.Fg,
            };
            boton.FlatAppearance.BorderColor = acento ? _tema.Accent : _tema.Border;
            Controls.Add(boton);
            return boton;
        }

        private void PintarSwatch(Graphics g)
        {
            // One pixel smaller than the panel so that DrawRectangle's border falls on the last
            // visible row and column.
            var area = new Rectangle(0, 0, _swatch.Width - 1, _swatch.Height - 1);
            if (_estilo.ColorPorDefecto)
            {
                // Mitad blanca / mitad negra evoca el color 7 de AutoCAD.
                g.FillRectangle(Brushes.White, area);
                // The black triangle fills the lower-right half and leaves the upper-left half
                // white.
                g.FillPolygon(Brushes.Black, new[]
                {
                    new Point(area.Right, area.Top),
                    new Point(area.Right, area.Bottom),
                    new Point(area.Left, area.Bottom),
                });
            }
            else
            {
                using var relleno = new SolidBrush(ColorActual);
                g.FillRectangle(relleno, area);
            }
            using var borde = new Pen(_tema.Border);
            g.DrawRectangle(borde, area);
        }

        private void PintarTarjeta(Graphics g, Panel tarjeta, SimboloPunto simbolo)
        {
            // The symbol box is 55% of the card's shorter side and centred; for an 84×64 card it
            // is 35 px square at (24, 14), using integer division.
            var lado = System.Math.Min(tarjeta.Width, tarjeta.Height) * 55 / 100;
            var caja = new Rectangle(
                (tarjeta.Width - lado) / 2,
                (tarjeta.Height - lado) / 2,
                lado, lado);
            SimboloGrupoGdi.Dibujar(g, caja, simbolo, ColorActual);

            var seleccionado = _estilo.Simbolo == simbolo;
            using var marco = new Pen(seleccionado ? _tema.Accent : _tema.Border,
                seleccionado ? 2f : 1f);
            // The selected card gets a 2 px accent frame inset by 1 so that the thicker pen stays
            // within the panel.
            var margen = seleccionado ? 1 : 0;
            g.DrawRectangle(marco, margen, margen,
                tarjeta.Width - 1 - margen * 2,
                tarjeta.Height - 1 - margen * 2);
        }

        private void Repintar()
        {
            _swatch.Invalidate();
            foreach (var tarjeta in _tarjetas)
                tarjeta.Invalidate();
        }

        private void Elegir(SimboloPunto simbolo)
        {
            _estilo.Simbolo = simbolo;
            Repintar();
        }

        private void ElegirColor()
        {
            using var dialogo = new ColorDialog
            {
                Color = ColorActual,
                FullOpen = true,
            };
            // Cancelling the picker leaves the style untouched, including the default-colour flag.
            if (dialogo.ShowDialog(this) != DialogResult.OK) return;

            // Picking any colour turns the default flag off; only R, G and B are stored, so the
            // dialog colour's alpha is not kept.
            _estilo.ColorPorDefecto = false;
            _estilo.R = dialogo.Color.R;
            _estilo.G = dialogo.Color.G;
            _estilo.B = dialogo.Color.B;
            Repintar();
        }

        private void Guardar()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document the dialog closes without saving, and DialogResult is not
            // set to OK.
            if (doc == null) { Close(); return; }
            try
            {
                // If either call throws, the message is shown and the dialog stays open so the
                // user can retry or cancel. The redraw is skipped when the store write fails.
                EstilosGrupoStore.GuardarUno(doc, _estilo);
                DrawingService.RedibujarPuntosDeGrupo(doc, _estilo.Grupo);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "No se pudo guardar el estilo: " + ex.Message,
                    "SelraRix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
