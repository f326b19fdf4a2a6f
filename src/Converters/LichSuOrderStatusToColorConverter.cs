/*
 * Picks a status brush for an order in the history list. A non-empty mergedOrderId wins over any
 * status. Next, HOAN_THANH gets its own colour. Every other status gets the third colour, and a
 * non-order value gets gray. A new brush is created on each call.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Ralvelia.Models;
using Ralvelia.Models.Enum;

namespace Ralvelia.Converters
{
    public class LichSuOrderStatusToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is MerchantOrder order)
            {
                // Nếu order có mergedOrderId → màu cam
                if (!string.IsNullOrEmpty(order.mergedOrderId))
                {
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF7A00"));
                }
                // Nếu hoàn thành → xanh lá
                if (order.orderStatus == MerchantOrderStatus.HOAN_THANH)
                {
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                }
                // Nếu đã hủy → đỏ
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F44336"));
            }
            return Brushes.Gray; // fallback
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
