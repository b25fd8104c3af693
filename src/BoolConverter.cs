/*
 * Converts between -1/0 integer flags and WPF booleans. Convert returns true only when the value's
 * text is exactly "-1", so null, DBNull and "1" all give false. ConvertBack returns -1 for true
 * and 0 otherwise.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls;

namespace Melvinix
{
    public class BoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool state = false;
            if (value != null && !(value is DBNull) && value.ToString() == "-1")
            {
                state = true;
            }
            return state;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            int _value = 0;
            if (value != null && !(value is DBNull) && ((bool)value))
            {
                _value = -1;
            }
            return _value;
        }
    }
}
