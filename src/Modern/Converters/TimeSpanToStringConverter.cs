/*
 * Shows a TimeSpan as minutes and seconds after adding one second to it, passing any other value
 * through unchanged; converting back is not supported.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Kiwi.Client.Modern.Converters
{
    /// <summary>
    /// Converts time span to mm:ss.
    /// </summary>
    public class TimeSpanToStringConverter : IValueConverter
    {
        #region Implementation of IValueConverter
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is TimeSpan))
            {
                return value;
            }

            var ts = (TimeSpan)value;
            ts = ts.Add(TimeSpan.FromSeconds(1)); // správný výpočet minut, 59,5s => 1:00
            // Example: 59.5 s plus 1 s is 60.5 s, shown as "01:00". The mm field drops hours, so
            // 1:02:03 becomes 1:02:04 and shows as "02:04".
            return ts.ToString(@"mm\:ss");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
