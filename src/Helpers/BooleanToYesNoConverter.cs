/*
 * Turns a bool into the text "Yes" or "No" for display, gives null for a non-bool, and reads the
 * text back into a bool.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace NorreRio.Helpers
{
    public class BooleanToYesNoConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b)
                return b ? "Yes" : "No";
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any text other than "Yes" (letter case is ignored) and any non-string value convert
            // back to false.
            if (value is string s)
                return s.Equals("Yes", StringComparison.OrdinalIgnoreCase);
            return false;
        }
    }
}
