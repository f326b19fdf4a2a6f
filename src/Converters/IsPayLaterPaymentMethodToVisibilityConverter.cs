/*
 * Shows the marker for an order whose paymentMethod equals the method named in the converter
 * parameter. Inventory-transfer orders and non-order values are always collapsed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Ralvelia.Models;
using Ralvelia.Models.Enum;

namespace Ralvelia.Converters
{
    /// <summary>
    /// Hiển thị tem ghi nợ khi đơn không phải chuyển kho và paymentMethod khớp (mặc định PAY_LATER).
    /// </summary>
    public class IsPayLaterPaymentMethodToVisibilityConverter : IValueConverter
    {
        private const string RestoInventoryTransfer = "RESTO_INVENTORY_TRANSFER";

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not MerchantOrder m)
                return Visibility.Collapsed;

            // The transfer check comes first, so a transfer order stays hidden even when its
            // payment method matches.
            if (string.Equals(m.restoOrderType, RestoInventoryTransfer, StringComparison.OrdinalIgnoreCase))
                return Visibility.Collapsed;

            var wants = ResolveMethod(parameter);
            return m.paymentMethod == wants ? Visibility.Visible : Visibility.Collapsed;
        }

        private static RestoPaymentMethod ResolveMethod(object? parameter)
        {
            // Parsing ignores case. A non-string or unparsable parameter falls back to PAY_LATER.
            // Enum.TryParse also accepts numeric strings such as "1".
            return parameter is string s && Enum.TryParse(s, true, out RestoPaymentMethod m)
                ? m
                : RestoPaymentMethod.PAY_LATER;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotImplementedException();
    }
}
