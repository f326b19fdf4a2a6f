/*
 * Decides whether a driver-rating badge appears for a bound order by running a chain of checks,
 * each of which can collapse the badge early, and shows it only when every check passes.
 */
using Ralvelia.Models;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Ralvelia.Utils;

namespace Ralvelia.Converters
{
    /// <summary>
    /// Visible only for FoodApp orders (excluding supported-order-delivery sources) with a driver rating &gt; 0.
    /// Binds to <see cref="MerchantOrder"/> + <see cref="MerchantOrder.driver"/>, same pattern as <see cref="Ralvelia.Converters.ShippingMethodToIconConverter"/>.
    /// </summary>
    public class FoodAppDriverRatingBadgeVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is MerchantOrder order))
            {
                return Visibility.Collapsed;
            }

            // This check runs before the FoodApp check, so a source that both helpers accept still
            // stays collapsed.
            if (Helper.IsSupportedOrderDelivery(order.orderSource))
            {
                return Visibility.Collapsed;
            }

            if (!Helper.IsFoodAppOrder(order.orderSource))
            {
                return Visibility.Collapsed;
            }

            if (order.driver == null)
            {
                return Visibility.Collapsed;
            }

            // A missing rating and a rating of zero or below both collapse the badge; a positive
            // rating such as 5 shows it.
            if (!order.driver.rating.HasValue || order.driver.rating.Value <= 0)
            {
                return Visibility.Collapsed;
            }

            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The badge binding is one-way; reading a value back throws NotSupportedException.
            throw new NotSupportedException();
        }
    }
}
