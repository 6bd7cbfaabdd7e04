using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NorreRio.Converters
{
    /// <summary>
    /// Shows (Visible) a control when the bound int is 0,
    /// and collapses it for any other value.
    /// </summary>
    public class ZeroLengthToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Only an int 0 shows the control. Null, other numeric types such as long, and non-zero
        /// ints all collapse it.
        /// </summary>
        public object Convert(object value, Type targetType,
                              object parameter, CultureInfo culture)
        {
            // value comes in as an int (record count)
            if (value is int length && length == 0)
                return Visibility.Visible;     // no records → show
            return Visibility.Collapsed;        // at least one record → hide
        }

        /// <summary>
        /// One-way only. A two-way binding that writes back will throw.
        /// </summary>
        public object ConvertBack(object value, Type targetType,
                                  object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
