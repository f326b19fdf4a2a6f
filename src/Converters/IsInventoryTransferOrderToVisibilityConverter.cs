/*
 * Shows an element only for an order whose restoOrderType equals the inventory-transfer code,
 * ignoring case. Null and every other value collapse it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Ralvelia.Models;

namespace Ralvelia.Converters
{
    public class IsInventoryTransferOrderToVisibilityConverter : IValueConverter
    {
        private const string RestoInventoryTransfer = "RESTO_INVENTORY_TRANSFER";

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is MerchantOrder m &&
                string.Equals(m.restoOrderType, RestoInventoryTransfer, StringComparison.OrdinalIgnoreCase))
                return Visibility.Visible;
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotImplementedException();
    }
}
