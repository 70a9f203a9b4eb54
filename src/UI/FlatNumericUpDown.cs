/*
 * A borderless, right-aligned TextBox that holds a clamped decimal and acts as a spin box without
 * buttons. Every write goes through SetValue, which clamps to Minimum..Maximum, reformats Text
 * with DecimalPlaces in the invariant culture and raises ValueChanged only when the stored value
 * actually moved. Up and Down arrows step by Increment. Typing is filtered character by character,
 * and typed text is parsed back into the value only when the box loses focus.
 */
using System.Globalization;
using System.Windows.Forms;

namespace SelraRix.AutoCAD.UI
{
    /// <summary>
    /// Caja numérica plana para los diálogos, sin botones de subir/bajar del
    /// NumericUpDown. Las flechas del teclado suben y bajan el valor.
    /// </summary>
    public class FlatNumericUpDown : TextBox
    {
        /// <summary>
        /// Backing value; Text is only a formatted view of it, so the two can differ while the user
        /// is typing.
        /// </summary>
        private decimal _value;

        public decimal Increment { get; set; } = 1m;

        public decimal Minimum { get; set; } = decimal.MinValue;

        public decimal Maximum { get; set; } = decimal.MaxValue;

        public int DecimalPlaces { get; set; }

        public event System.EventHandler? ValueChanged;

        public decimal Value
        {
            get => _value;
            set => SetValue(value, raise: true);
        }

        public FlatNumericUpDown()
        {
            BorderStyle = BorderStyle.None;
            TextAlign = HorizontalAlignment.Right;
        }

        /// <summary>
        /// Clamping happens before the comparison, so with Maximum 1000, setting 1200 twice stores
        /// 1000 and raises the event only the first time. Text is rewritten only when the
        /// formatting differs; for example, 0.3 with DecimalPlaces 2 becomes "0.30".
        /// </summary>
        private void SetValue(decimal v, bool raise)
        {
            v = System.Math.Max(Minimum, System.Math.Min(Maximum, v));
            var changed = v != _value;
            _value = v;

            var text = v.ToString("F" + DecimalPlaces, CultureInfo.InvariantCulture);
            if (Text != text)
                Text = text;

            if (changed && raise)
                ValueChanged?.Invoke(this, System.EventArgs.Empty);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Up)
            {
                // Stepping starts from the stored value, not from the current Text, so any
                // unparsed typing is replaced by the formatted result. The result is clamped by
                // SetValue.
                Value = _value + Increment;
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            if (e.KeyCode == Keys.Down)
            {
                Value = _value - Increment;
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            base.OnKeyDown(e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // The filter checks single characters only, so text such as "1-2.,3" can still be
            // typed; it is resolved when focus is lost.
            bool permitido =
                char.IsControl(e.KeyChar) ||
                char.IsDigit(e.KeyChar) ||
                e.KeyChar == '.' ||
                e.KeyChar == ',' ||
                e.KeyChar == '-';

            if (!permitido)
            {
                e.Handled = true;
                return;
            }

            base.OnKeyPress(e);
        }

        protected override void OnLostFocus(System.EventArgs e)
        {
            base.OnLostFocus(e);

            // Acepta tanto punto como coma decimal independientemente de la cultura.
            var raw = (Text ?? "").Replace(',', '.').Trim();
            // Commas become points first, so "2,5" parses as 2.5 under any user culture. If
            // parsing fails, the old value is written back without an event.
            if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                SetValue(parsed, raise: true);
            else
                SetValue(_value, raise: false); // Restaura el formato original.
        }
    }
}
