/*
 * Turns a bound order's nullable shipping method into a Material Design PackIconKind, with the
 * truck icon used whenever the value is missing or not recognised.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Ralvelia.Models;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.Converters
{
    /// <summary>
    /// Maps merchant.orders.shipping_method (1/2/3: DEFAULT, COMPANY, DRIVER) to Material pack icons.
    /// </summary>
    public class ShippingMethodToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Values that are not orders and orders without a shipping method both take the null
            // path.
            if (value is MerchantOrder order && order.shippingMethod.HasValue)
            {
                return GetPackIconKind(order.shippingMethod.Value);
            }
            return GetPackIconKind(null);
        }

        private static PackIconKind GetPackIconKind(int? shippingMethod)
        {
            if (!shippingMethod.HasValue)
            {
                return PackIconKind.TruckDelivery;
            }

            // Only 2 and 3 get their own icons; 1 and any other number, including 0 or a negative,
            // use the truck icon.
            return shippingMethod.Value switch
            {
                2 => PackIconKind.People,
                3 => PackIconKind.CarSpeedLimiter,
                _ => PackIconKind.TruckDelivery,
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The icon binding is one-way; ConvertBack throws NotSupportedException.
            throw new NotSupportedException();
        }
    }
}
