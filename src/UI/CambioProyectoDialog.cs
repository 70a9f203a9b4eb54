using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SelraRix.AutoCAD.Drawing;
using SelraRix.AutoCAD.Models;

namespace SelraRix.AutoCAD.UI
{
    // --- ¿Qué hacer con el contenido de este dibujo? --------------------
    //
    // El modal trae CIFRAS, no nombres: "9 coinciden por nombre" le dice
    // al técnico de inmediato qué elegir.
    //
    // Los tres caminos:
    // * Sustituir — lo dibujado se reescribe en su sitio con los datos nuevos;
    //   los sondeos que el Excel ya no trae quedan marcados sin soporte.
    // * Marcar — los bloques se renombran y les queda un triángulo de advertencia.
    // * Eliminar — se borran los puntos, los perfiles, la leyenda y la tabla de
    //   coordenadas: el dibujo empieza limpio.
    public class CambioProyectoDialog : Form
    {
        private const int AnchoModal = 520;  // ancho del modal
        private const int Margen = 16;
        /// <summary>
        /// 520 wide minus a 16 margin on each side leaves 488, so cards placed at x = 16 end at
        /// 504, inside the modal.
        /// </summary>
        private const int Ancho = 488;  // ancho útil: las tarjetas no se salen
        private readonly Button _btnContinuar;
        private readonly Button _btnCancelar;
        private readonly Font _fontChica;
        private readonly Font _fontCifra;
        private readonly Font _fontDesc;

        public AccionContenidoPrevio Accion { get; private set; }

        private readonly List<RadioButton> _radios = new List<RadioButton>();
        // Cada tarjeta repinta su BORDE al elegir, no sólo el fondo: así se ve
        // qué marcaste también de lejos, con el modal entero delante.
        private readonly List<Action> _repintarTarjeta = new List<Action>();
        private readonly Tema _t = Tema.Actual();

        public CambioProyectoDialog(
            DrawingService.InventarioDibujo inv,
            IReadOnlyList<Sondeo> nuevos)
        {
            // Names go through NombreBloque.Sanear before comparison and match case-insensitively,
            // so Excel names compare in the same form as drawn block names. Duplicates in the
            // Excel collapse to one entry.
            var nombresNuevos = new HashSet<string>(
                nuevos.Select(s => NombreBloque.Sanear(s.Nombre)),
                StringComparer.OrdinalIgnoreCase);

            // Each drawn sounding counts once per occurrence in inv.Sondeos. coinciden can never
            // exceed dibujados, so sinExcel is at least 0. Example: 12 drawn, 9 found in the
            // Excel, so 3 are left without support.
            int dibujados = inv.Sondeos.Count();
            int coinciden = inv.Sondeos.Count(nombresNuevos.Contains);
            int sinExcel = dibujados - coinciden;

            Text = "Este dibujo ya tiene contenido";
            var iconoVentana = BrandIcons.LogoIcon();
            if (iconoVentana != null) Icon = iconoVentana;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition   = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;

            Font       = new Font("Segoe UI", 9f);
            BackColor  = _t.Bg;
            ForeColor  = _t.Fg;
            _fontChica = new Font(Font.FontFamily, 7.5f);
            _fontCifra = new Font(Font.FontFamily, 13f);
            _fontDesc  = new Font(Font.FontFamily, 8.25f);

            var intro = new Label
            {
                Text = "Estás por conectar otro Excel a un dibujo que ya tiene sondeos dibujados. " +
                       "Elige qué hacer con ellos.",
                Location = new Point(Margen, 14), Size = new Size(Ancho, 34),
            };
            Controls.Add(intro);
            AjustarAlto(intro);

            // The comparison card returns its bottom edge, and the first option starts 14 px below
            // it.
            int y = AgregarComparacion(intro.Bottom + 8, dibujados, inv, nuevos.Count, coinciden) + 14;

            // The Sustituir wording depends on sinExcel. The "marked without support" sentence
            // appears only when some drawn sounding is missing from the Excel.
            y = AgregarOpcion(AccionContenidoPrevio.Sustituir, y,
                "Actualizar con este Excel", "se actualiza", consecuenciaGrave: false,
                sinExcel > 0
                    ? "Nada se borra ni se mueve: lo dibujado se reescribe en su sitio con los " +
                      $"datos nuevos. Los {sinExcel} sondeo(s) que este Excel ya no trae quedan " +
                      "marcados sin soporte. Es la opción para un archivo movido o reexportado."
                    : "Nada se borra ni se mueve: los sondeos son los mismos, así que todo se reescribe " +
                      "en su sitio con los datos nuevos. Es la opción para un archivo movido o reexportado.");
            y = AgregarOpcion(AccionContenidoPrevio.Marcar, y,
                "Marcar lo anterior como sin soporte", "queda congelado", consecuenciaGrave: false,
                "Los bloques se renombran y les queda un triángulo de advertencia. Se conservan " +
                "en el plano, pero dejan de actualizarse.");
            y = AgregarOpcion(AccionContenidoPrevio.Eliminar, y,
                "Eliminar lo anterior", "se borra", consecuenciaGrave: true,
                "Se borran los puntos, los perfiles, la leyenda y la tabla de coordenadas. El dibujo empieza limpio.");

            var aviso = Glifos.Informacion(_t.Muted, _t.Bg, 14);
            aviso.Location = new Point(Margen, y + 15);
            // x = 38 with width 488 − 22 = 466 puts the right edge at 504, the same right edge as
            // the cards.
            var noTocados = new Label
            {
                Text = "Las líneas de sección, sus vistas y los puntos de referencia no se tocan en ningún caso: son del dibujo, no del Excel.",
                Location = new Point(38, y + 12), Size = new Size(Ancho - 22, 32),
                ForeColor = _t.Muted,
            };
            Controls.Add(aviso);
            Controls.Add(noTocados);
            AjustarAlto(noTocados);

            // y is recomputed from the label's bottom after AjustarAlto, so the buttons sit below
            // the wrapped text.
            y = noTocados.Bottom + Margen;

            // The right edge of Cancelar is 520 − 16 = 504, aligned with the cards. Continuar goes
            // 8 px to its left: 404 − 8 − 110 = 286.
            _btnCancelar = new Button
            {
                Text = "Cancelar", Location = new Point(AnchoModal - Margen - 100, y), Size = new Size(100, 30),
                FlatStyle = FlatStyle.Flat, BackColor = _t.BtnBg, ForeColor = _t.Fg,
                DialogResult = DialogResult.Cancel,
            };
            _btnCancelar.FlatAppearance.BorderColor = _t.Border;

            // Continuar starts disabled. Only the CheckedChanged handler of an option enables it.
            _btnContinuar = new Button
            {
                Text = "Continuar", Location = new Point(_btnCancelar.Left - 8 - 110, y), Size = new Size(110, 30),
                FlatStyle = FlatStyle.Flat, Enabled = false, DialogResult = DialogResult.OK,
            };
            // The Click handler sets Accion before the OK DialogResult closes the modal. Without a
            // click, Accion keeps the enum's default value.
            _btnContinuar.Click += BtnContinuar_Click;
            PintarContinuar();

            Controls.Add(_btnContinuar);
            Controls.Add(_btnCancelar);

            AcceptButton = _btnContinuar;
            CancelButton = _btnCancelar;
            // The height is the button row's y, plus the 30 px button, plus the bottom margin.
            ClientSize = new Size(AnchoModal, (y + 30 + Margen));
        }

        private int AgregarComparacion(
            int y, int dibujados, DrawingService.InventarioDibujo inv,
            int enExcel, int coinciden)
        {
            // The height starts at 0 and is set once the columns are laid out. elegida always
            // returns false, so this card never takes the accent border.
            var card = Tarjeta(y, 0, () => false);
            card.BackColor = _t.GridBg;

            const int xDivisor = Ancho / 2;  // divisor entre las dos columnas
            // The card's height follows the left column's bottom. Both columns use the same three
            // rows and fonts.
            int bordeInferior = Columna(card, 14, "En el dibujo", $"{dibujados} sondeo(s)",
                $"{inv.Puntos.Count} punto(s) · {inv.Perfiles.Count} perfil(es)", false);
            // The alert colour appears only when something is drawn and nothing matches. With zero
            // drawn soundings, a zero match is not a warning.
            bool todosNuevos = coinciden == 0 && dibujados > 0;
            Columna(card, xDivisor + Margen, "En el Excel nuevo", $"{enExcel} sondeo(s)",
                coinciden == 0
                    ? "ninguno coincide por nombre"
                    : $"{coinciden} coincide(n) por nombre",
                todosNuevos);
            card.Height = bordeInferior + 10;

            // This is a 1 px divider at x = 244, inset 12 px top and bottom, so it never touches
            // the card's border.
            card.Controls.Add(new Panel
            {
                Location = new Point(xDivisor, 12), Size = new Size(1, card.Height - 24),
                BackColor = _t.Border,
            });

            Controls.Add(card);
            return card.Bottom;
        }

        private int Columna(Panel card, int x, string encabezado, string cifra, string detalle, bool alerta)
        {
            int ancho = (Ancho / 2) - 30;  // 244 − 30 = 214

            Label lblEnc = Renglon(card, encabezado, _fontChica, _t.Muted, x, 10, ancho);
            Label lblCifra = Renglon(card, cifra, _fontCifra, _t.HeaderFg, x - 1, lblEnc.Bottom + 1, ancho);
            return Renglon(card, detalle, _fontChica, alerta ? Glifos.Advertencia : _t.Muted,
                x, lblCifra.Bottom + 2, ancho).Bottom;
        }

        private Label Renglon(Panel card, string texto, Font font, Color color, int x, int y, int ancho)
        {
            var lbl = new Label { Text = texto, Font = font, ForeColor = color, Location = new Point(x, y), Size = new Size(ancho, 15) };
            AjustarAlto(lbl);
            card.Controls.Add(lbl);
            return lbl;
        }

        // Devuelve el borde inferior de la tarjeta, para encadenarla con la siguiente.
        private int AgregarOpcion(AccionContenidoPrevio accion, int y, string titulo, string consecuencia,
            bool consecuenciaGrave, string descripcion)
        {
            // Un RadioButton por tarjeta, agrupados a mano.
            var radio = new RadioButton
            {
                Text = titulo, Tag = accion, AutoSize = true,
                Location = new Point(10, 10),
                Font = new Font(Font, FontStyle.Bold),
            };
            // The radio joins _radios before any handler runs, so the uncheck loop sees every
            // option, including those added later.
            _radios.Add(radio);

            var card = Tarjeta(y, 0, () => radio.Checked);

            // La consecuencia, alineada a la derecha contra el borde de la tarjeta.
            Label lblConsecuencia = Etiqueta(consecuencia, consecuenciaGrave);
            // The right edge sits 10 px inside the card. The label's Width is already sized to its
            // text by Etiqueta.
            lblConsecuencia.Location = new Point(Ancho - 10 - lblConsecuencia.Width, 11);

            var lblDesc = new Label
            {
                Text = descripcion, Font = _fontDesc,
                Location = new Point(30, radio.Bottom + 4), Size = new Size(Ancho - 42, 40),
                ForeColor = _t.Muted,
            };
            AjustarAlto(lblDesc);

            card.Controls.Add(radio);
            card.Controls.Add(lblConsecuencia);
            card.Controls.Add(lblDesc);
            // The card's height comes from the description's bottom after AjustarAlto, so long
            // texts stretch the card instead of being cut off.
            card.Height = lblDesc.Bottom + 12;
            _repintarTarjeta.Add(() =>
            {
                card.BackColor = radio.Checked ? _t.GridBg : _t.Bg;
                // Sin Invalidate el BORDE se queda como estaba: el fondo cambiaba
                // y el recuadro de la elegida no.
                card.Invalidate();
            });

            // Hacer clic en cualquier parte de la tarjeta elige esa opción, no sólo
            // encima de la palomita.
            foreach (Control c in new Control[] { card, lblConsecuencia, lblDesc })
                c.Click += (_, _) => radio.Checked = true;

            radio.CheckedChanged += (_, _) =>
            {
                // Unchecking the other radios fires their handlers too. Those handlers return
                // here, which keeps them from looping back.
                if (!radio.Checked) return;

                // Cada RadioButton está en su propia tarjeta, así que WinForms no
                // desmarca los demás: ESTO es lo que garantiza que no queden dos marcados.
                foreach (var otro in _radios)
                    if (!ReferenceEquals(otro, radio)) otro.Checked = false;
                // Every card is repainted, not just this one, so the previously chosen card loses
                // its accent border and background.
                foreach (var repintar in _repintarTarjeta) repintar();
                _btnContinuar.Enabled = true;
                // The button names the chosen action, so the technician sees what will happen
                // before confirming.
                _btnContinuar.Text = accion switch
                {
                    AccionContenidoPrevio.Sustituir => "Actualizar",
                    AccionContenidoPrevio.Marcar    => "Marcar",
                    AccionContenidoPrevio.Eliminar  => "Eliminar",
                    _ => "Continuar",
                };
                // This call has to come after Enabled = true, because PintarContinuar picks its
                // colours from Enabled.
                PintarContinuar();
            };

            Controls.Add(card);
            return card.Bottom + 8;
        }

        // Etiqueta con borde: le da al técnico la consecuencia sin que tenga que
        // leer la frase completa. El color va aparte del texto (grave = caja en rojo).
        private Label Etiqueta(string texto, bool grave)
        {
            Color color = grave ? Glifos.Advertencia : _t.Muted;
            // The label is sized from the measured text: 16 px wider and 6 px taller than the
            // text.
            Size medida = TextRenderer.MeasureText(texto, _fontChica);
            var lbl = new Label
            {
                Text = texto, Font = _fontChica, ForeColor = color, BackColor = _t.BtnBg,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(medida.Width + Margen, medida.Height + 6),
            };
            lbl.Paint += (_, e) =>
            {
                using var borde = new Pen(color);
                // Width − 1 and Height − 1 are needed because GDI+ draws the rectangle's right and
                // bottom edges one pixel past the given size, which would clip them.
                e.Graphics.DrawRectangle(borde, 0, 0, lbl.Width - 1, lbl.Height - 1);
            };
            return lbl;
        }

        private Panel Tarjeta(int y, int alto, Func<bool> elegida)
        {
            var card = new Panel { Location = new Point(Margen, y), Size = new Size(Ancho, alto), BackColor = _t.Bg };
            card.Paint += (_, e) =>
            {
                // elegida is read on every paint, so an Invalidate is enough to reflect the
                // current choice.
                using var borde = new Pen(elegida() ? _t.Accent : _t.Border);
                e.Graphics.DrawRectangle(borde, 0, 0, card.Width - 1, card.Height - 1);
            };
            return card;
        }

        private void PintarContinuar()
        {
            bool on = _btnContinuar.Enabled;
            _btnContinuar.BackColor = on ? _t.Accent : _t.BtnBg;
            _btnContinuar.ForeColor = on ? Color.White : _t.Muted;
            _btnContinuar.FlatAppearance.BorderColor = on ? _t.Accent : _t.Border;
        }

        // El alto del Label se ajusta a su texto.
        private static void AjustarAlto(Label lbl)
        {
            TextoAjustado.AjustarAlto(lbl);
        }

        // ------------------------------------------------------------------

        private void BtnContinuar_Click(object s, EventArgs e)
        {
            // Accion is assigned only when a checked radio carries an AccionContenidoPrevio in its
            // Tag.
            if (_radios.FirstOrDefault(r => r.Checked)?.Tag is AccionContenidoPrevio accion)
                Accion = accion;
        }
    }
}
