/*
 * Negates a bool in both directions for two-way bindings. A non-bool gives true going to the view
 * and false coming back.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Ralvelia.Converters
{
    public sealed class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool b ? !b : true;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool b ? !b : false;
    }
}
