using System;
using System.Globalization;
using System.Windows.Data;

namespace Gardavex.Library.WpfConverter
{
    /// <summary>
    /// A value equal to trueValue is true, any other false; back, true gives trueValue and false
    /// gives falseValue.
    /// </summary>
    public class ObjectToBool : IValueConverter
    {
        private readonly object trueValue;
        private readonly object falseValue;

        public ObjectToBool(object trueValue, object falseValue)
        {
            this.trueValue = trueValue;
            this.falseValue = falseValue;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Equals(value, trueValue);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Equals(value, true) ? trueValue : falseValue;
        }
    }
}
