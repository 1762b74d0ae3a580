/*
 * Collapses an element when the bound value is zero or not an int, and shows it for any other int;
 * converting back is not supported.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Kiwi.Client.Modern.Converters
{
    /// <summary>
    /// Converts 0 into Collapsed visibility.
    /// </summary>
    public class ZeroToCollapsedConverter : IValueConverter
    {
        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The as-cast yields null both for null and for boxed non-int values such as long or
            // double, so a bound 5L or 2.0 also collapses the element.
            var num = value as int?;
            if ((num == null) || (num == 0))
            {
                return Visibility.Collapsed;
            }

            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
