using System;
using System.Globalization;
using System.Windows.Data;

namespace MicroscopeControl
{
    /// <summary>
    /// True when the bound value equals the converter parameter; two numbers of different types
    /// (an int parameter against a double? value) are compared as numbers.
    /// </summary>
    public class IsEqualConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (IsNumber(value) && IsNumber(parameter))
            {
                return System.Convert.ToDouble(value, CultureInfo.InvariantCulture) == System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
            }
            return Equals(value, parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static bool IsNumber(object value)
        {
            return value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint
                || value is long || value is ulong || value is float || value is double || value is decimal;
        }
    }
}
