/*
 * Picks a card background brush for an order from its source: website orders, KDelivery orders and
 * other orders each get their own tint, and a value that is not a MerchantOrder gets white.
 */
using Ralvelia.Models;
using Ralvelia.Utils;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Ralvelia.Converters
{
    public class OrderCardBackgroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is MerchantOrder order)
            {
                // WEBSITE orders: light purple background
                if (Helper.IsOrderAtWebsite(order.orderSource))
                {
                    // Every call builds a new brush; the website check comes first, so a source
                    // that both helpers accept gets this colour.
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E9E2F8"));
                }

                // KDELIVERY orders: light orange-brown background
                if (Helper.IsOrderAtKDelivery(order.orderSource))
                {
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0D5C3"));
                }

                // Any other order source gets this neutral background.
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#efedf0"));
            }

            // Null and values that are not orders, such as a bare source name, reach this white
            // fallback.
            return new SolidColorBrush(Colors.White);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
