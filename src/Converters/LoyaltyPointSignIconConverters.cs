/*
 * Converts a point amount of any numeric or text form to decimal and picks an icon background and
 * foreground by its sign. Both converters call CrmPointDecimalHelper first and then branch on
 * positive, negative or zero, creating a new brush on every call.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Ralvelia.Converters
{
    /// <summary>
    /// Shared with LongPointBrushConverter, so these converters classify values the same way.
    /// </summary>
    internal static class CrmPointDecimalHelper
    {
        internal static bool TryToDecimal(object? value, out decimal d)
        {
            // Zeroing first means a false return always leaves d at 0.
            d = 0;
            if (value is null)
            {
                return false;
            }

            switch (value)
            {
                case decimal m:
                    d = m;
                    return true;
                case long l:
                    d = l;
                    return true;
                case int i:
                    d = i;
                    return true;
                case double dbl:
                    // Casting a double or float to decimal throws OverflowException for NaN,
                    // infinity or magnitudes beyond decimal's range, instead of returning false.
                    d = (decimal)dbl;
                    return true;
                case float f:
                    d = (decimal)f;
                    return true;
                default:
                    // Other types, such as short or a string, go through invariant parsing with
                    // NumberStyles.Any, so "1,234.5" gives 1234.5 and "(5)" gives -5; text that
                    // fails to parse returns false.
                    return decimal.TryParse(
                        value.ToString(),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out d);
            }
        }
    }

    /// <summary>
    /// Nền ô icon lịch sử điểm: dương = xanh nhạt, âm = đỏ nhạt, 0 = tím nhạt.
    /// </summary>
    public sealed class LoyaltyPointSignCircleBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (!CrmPointDecimalHelper.TryToDecimal(value, out var d))
            {
                // Unconvertible values get a background distinct from the zero color.
                return new SolidColorBrush(Color.FromRgb(0xF3, 0xF4, 0xF6));
            }

            if (d > 0)
            {
                return new SolidColorBrush(Color.FromRgb(0xD1, 0xFA, 0xE5));
            }

            if (d < 0)
            {
                return new SolidColorBrush(Color.FromRgb(0xFE, 0xE2, 0xE2));
            }

            return new SolidColorBrush(Color.FromRgb(0xED, 0xE9, 0xFE));
        }

        public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            throw new System.NotSupportedException();
    }

    /// <summary>
    /// Foreground icon đồng bộ chiều điểm: dương = xanh lá, âm = đỏ, 0 = tím.
    /// </summary>
    public sealed class LoyaltyPointSignIconForegroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (!CrmPointDecimalHelper.TryToDecimal(value, out var d))
            {
                // Unlike the background converter, this one reuses the zero color for
                // unconvertible values.
                return new SolidColorBrush(Color.FromRgb(0x67, 0x50, 0xA4));
            }

            if (d > 0)
            {
                return new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81));
            }

            if (d < 0)
            {
                return new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
            }

            return new SolidColorBrush(Color.FromRgb(0x67, 0x50, 0xA4));
        }

        public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            throw new System.NotSupportedException();
    }
}
