/*
 * Maps a bound value to a WPF Visibility: null gives Hidden and any non-null value, including 0 or
 * false, gives Visible; converting back is not supported.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Kiwi.Client.Modern.Converters
{
    /// <summary>
    /// Converts null into Hidden visibility.
    /// </summary>
    public class NullToHiddenConverter : IValueConverter
    {
        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                // Hidden rather than Collapsed, so the element still occupies its layout space
                // while invisible.
                return Visibility.Hidden;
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
