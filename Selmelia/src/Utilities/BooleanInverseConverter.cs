/*
 * WPF value converter that negates booleans in both directions, so a binding can show and write
 * back the opposite of a bool property; non-bool values pass through unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Selmelia.Utilities
{
    public class BooleanInverseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return !boolValue;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return !boolValue;
            }
            return value;
        }
    }
}
