/*
 * A bindable label with a text, a subscript and a numeric value, each exposed through a
 * SetProperty setter. The constructor writes the fields directly, and ValueToString formats the
 * value for display.
 */
using System.Globalization;
using TordeZo.BuildingAcoustics.Core.Mvvm;

namespace TordeZo.BuildingAcoustics.Core
{
    public class StringValue : BindableBase
    {
        private string _text;
        private string _subscript;
        private double _value;

        public string Text
        {
            get => _text;
            set => SetProperty(ref _text, value);
        }

        public string Subscript
        {
            get => _subscript;
            set => SetProperty(ref _subscript, value);
        }

        public double Value
        {
            get => _value;
            set => SetProperty(ref _value, value);
        }

        /// <summary>
        /// NaN prints as "---"; other values use the invariant culture, so 52.5 prints as "52.5"
        /// whatever the current locale.
        /// </summary>
        public string ValueToString()
        {
            return double.IsNaN(_value) ? "---" : _value.ToString(CultureInfo.InvariantCulture);
        }

        public StringValue(string text, string subscript, double value)
        {
            _text = text;
            _subscript = subscript;
            _value = value;
        }
    }
}
