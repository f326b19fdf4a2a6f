using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Ralvelia.Converters
{
    public class PrintStatusToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The order's printStatus (PrintStatus enum) is matched by its name. Unknown values,
            // including null, fall to grey.
            if ((value as string ?? (value as Enum)?.ToString()) is string status)
            {
                // Schema `merchant.orders.print_status`: PRINTED / NOT_PRINTED.
                // Giữ thêm nhánh 'DA_IN' / 'CHUA_IN' để tương thích trace/user mapping cũ.
                return status switch
                {
                    "PRINTED" or "DA_IN" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50")), // Màu xanh lá
                    "NOT_PRINTED" or "CHUA_IN" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F44336")), // Màu đỏ
                    _ => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666666")) // Default gray
                };
            }

            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666666"));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
