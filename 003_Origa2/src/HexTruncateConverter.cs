/*
 * WPF binding converter that shortens a bound value's text to a length given as the converter
 * parameter, then appends an ellipsis.
 */
using System;
using System.Windows.Data;

namespace Origa2
{
    public class HexTruncateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value shows as "00" whatever the parameter is.
            if (value == null)
                return "00";

            // parameter
            if (parameter == null)
                return value;

            int length;
            // A missing or non-numeric parameter passes the value through unchanged.
            if (!Int32.TryParse(parameter.ToString(), out length))
                return value;

            string s = value.ToString();

            // Example: "0A1B2C3D" with parameter 4 becomes "0A1B..."; text no longer than the
            // limit is returned as it is.
            if (s.Length > length)
            {
                s = s.Substring(0, length) + "...";
            }

            return s;

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
