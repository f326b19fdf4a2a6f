/*
 * Multi-binding converter that takes an order in values[0] and the id of the order being approved
 * in values[1]. The result is true when the two ids match, and the "inverse" parameter flips it.
 * It returns Visibility when the target type is Visibility, and bool otherwise.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Ralvelia.Models;

namespace Ralvelia.Converters
{
    public class IsApprovingThisOrderConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {

            // With fewer than two values or no order, the result is hidden or false even when
            // "inverse" is set.
            if (values.Length < 2 || !(values[0] is MerchantOrder currentOrder))
            {
                return targetType == typeof(System.Windows.Visibility) ? System.Windows.Visibility.Collapsed : (object)false;
            }

            var approvingId = values[1] as string;
            // A null or empty approving id never matches. The comparison is ordinal and
            // case-sensitive.
            bool isApproving = !string.IsNullOrEmpty(approvingId) && approvingId == currentOrder.orderId;

            var paramStr = parameter as string;
            var shouldBeVisible = paramStr != null && string.Equals(paramStr, "inverse", StringComparison.OrdinalIgnoreCase)
                ? !isApproving
                : isApproving;

            // Nếu cần trả về Visibility
            if (targetType == typeof(System.Windows.Visibility))
            {
                return shouldBeVisible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }

            // Mặc định trả về bool
            return shouldBeVisible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
