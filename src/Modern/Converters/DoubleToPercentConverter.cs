/*
 * Formats a bound double as a whole-number string for WPF bindings and passes any non-double value
 * through unchanged; converting back throws NotSupportedException.
 */
using System;
using System.Windows.Data;

namespace Kiwi.Client.Modern.Converters
{
    /// <summary>
    /// Converts double point number to string with 0 decimals.
    /// </summary>
    public class DoubleToPercentConverter : IValueConverter
    {
        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is double))
            {
                return value;
            }
            // The custom "0" format rounds to an integer, so 42.6 gives "43"; it uses the thread's
            // current culture, not the culture argument.
            return ((double)value).ToString("0");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
