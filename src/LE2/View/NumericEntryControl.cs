using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;

namespace LE2.View {
    /// <summary>
    /// A text box for a number. Typed text is taken on Enter or when the box loses focus: text
    /// that is no number brings back the current value, and a number is held within
    /// MinValue..MaxValue.
    /// </summary>
    public class NumericEntryControl : TextBox {

        public delegate void ValueChangedHandler(NumericEntryControl control);

        /// <summary>
        /// Raised only when Value really changes, so a handler may set Value again.
        /// </summary>
        public event ValueChangedHandler ValueChanged;

        private double m_value;

        public NumericEntryControl() {
            // The defaults fit an Art-Net net, the one entry that sets no range of its own.
            MinValue = 0;
            MaxValue = 127;
            DecimalPlaces = 0;
            MinWidth = 40;
            showValue();
        }

        public double MinValue { get; set; }

        public double MaxValue { get; set; }

        public int DecimalPlaces { get; set; }

        public double Value {
            get { return m_value; }
            set {
                double newValue = Math.Max(MinValue, Math.Min(MaxValue, Math.Round(value, DecimalPlaces)));
                bool changed = newValue != m_value;
                m_value = newValue;
                showValue();
                if (changed && ValueChanged != null)
                    ValueChanged(this);
            }
        }

        private void showValue() {
            Text = m_value.ToString("F" + DecimalPlaces, CultureInfo.CurrentCulture);
        }

        private void takeText() {
            double typed;
            if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out typed))
                Value = typed;
            else
                showValue();
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.Key == Key.Enter)
                takeText();
            base.OnKeyDown(e);
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e) {
            takeText();
            base.OnLostKeyboardFocus(e);
        }
    }
}
