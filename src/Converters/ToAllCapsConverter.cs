/*
 * A binding converter that turns a value's string form into upper case using the current culture,
 * not the culture argument; null passes through, and ConvertBack returns its input unchanged.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace IxbeTor.Converters
{
    public class ToAllCapsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null )
            {
                return value.ToString().ToUpper();
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
