using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Ralvelia.Converters
{
    /// <summary>
    /// values[0] is the row's orderId and values[1] the list of selected orderIds: Visible while the
    /// list holds the id.
    /// </summary>
    public class IsOrderIdSelectedConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values.Length >= 2 && values[1] is IList list && list.Contains(values[0]) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
