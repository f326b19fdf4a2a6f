/*
 * Colours an order's status indicator: only orders whose orderStatus is HOAN_THANH get the green
 * brush, and every other status, plus any value that is not a MerchantOrder, gets red.
 */
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Ralvelia.Converters
{
    public class OrderStatusToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is MerchantOrder order)
            {
                // This is the only status that gets green, so any other MerchantOrderStatus
                // member, existing or added later, shows red.
                if (order.orderStatus == MerchantOrderStatus.HOAN_THANH)
                {
                    // Màu xanh mạ đậm (Forest Green)
                    return new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#228B22"));
                }
                else
                {
                    // Màu đỏ
                    return new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#F44336"));
                }
            }

            // Default: red
            return new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#F44336"));
        }

        /// <summary>
        /// The colour binding is one-way; ConvertBack throws NotSupportedException.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
