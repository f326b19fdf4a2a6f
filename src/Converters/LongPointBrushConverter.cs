/*
 * Colors a point value by its sign, converting the bound value through the shared decimal helper.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows;

namespace Ralvelia.Converters
{
    /// <summary>
    /// Tô màu chữ theo hướng biến động số dư điểm (Long): dương = xanh, âm = đỏ, bằng 0 = xám.
    /// </summary>
    public sealed class LongPointBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (!CrmPointDecimalHelper.TryToDecimal(value, out var d))
            {
                // Unconvertible values share the zero color, so bad data looks like no change.
                return Brushes.Gray;
            }

            if (d > 0)
            {
                // Non-zero signs get a new brush on each call; the gray cases return the shared
                // frozen Brushes.Gray.
                return new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81));
            }

            if (d < 0)
            {
                return new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
            }

            return Brushes.Gray;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            throw new System.NotSupportedException();
    }
}
