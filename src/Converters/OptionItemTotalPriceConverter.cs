/*
 * Formats an option item's price as a grouped whole-number string, multiplied by the quantity when
 * a positive int quantity is bound, and falls back to "0".
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Ralvelia.Converters
{
    public class OptionItemTotalPriceConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length >= 2 && values[0] is decimal price && values[1] is int quantity && quantity > 0)
            {
                var total = price * quantity;
                // N0 uses the current thread culture rather than the culture argument, so 12500 ×
                // 3 shows "37,500" under en-US; a zero or negative total shows "0".
                return total > 0 ? total.ToString("N0") : "0";
            }
            // A quantity of zero, a non-int value or a missing second value falls back to showing
            // the unit price alone.
            if (values.Length >= 1 && values[0] is decimal singlePrice)
            {
                return singlePrice > 0 ? singlePrice.ToString("N0") : "0";
            }
            return "0";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
