/*
 * Compares the first two MultiBinding values by their string form and turns the result into a
 * brush or a visibility, picked by the parameter key. Convert decides equality and Fallback maps
 * it to an output, so the too-few-values case goes through the same mapping as a normal
 * comparison.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Ralvelia.Converters
{
    /// <summary>
    /// So sánh 2 giá trị (MultiBinding). Trả về Brush theo parameter, mặc định trả về Visibility để bind trực tiếp vào Border/ContentControl.
    /// </summary>
    public class EqualityMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// The converter keeps no state, so this one shared object can serve every binding.
        /// </summary>
        public static readonly EqualityMultiConverter Instance = new EqualityMultiConverter();

        public object Convert(object[] values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (values == null || values.Length < 2)
            {
                // Fewer than two values counts as not equal, for example hidden under the default
                // key.
                return Fallback(targetType, parameter, false);
            }

            object a = values[0];
            object b = values[1];

            bool equal;
            if (a == null && b == null) equal = true;
            else if (a == null || b == null) equal = false;
            else equal = a.ToString() == b.ToString();

            return Fallback(targetType, parameter, equal);
        }

        private static object Fallback(Type targetType, object? parameter, bool equal)
        {
            switch (parameter?.ToString() ?? string.Empty)
            {
                // Each call creates a new, unfrozen brush.
                case "bg": return equal ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF0EC")!) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F9FAFB")!);
                case "border": return equal ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EE4D2D")!) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E5E7EB")!);
                case "fg": return equal ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EE4D2D")!) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2A44")!);
                case "radio-border": return equal ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EE4D2D")!) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D1D5DB")!);
                case "radio-bg": return equal ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EE4D2D")!) : new SolidColorBrush(Colors.Transparent);
                // An unknown or null key returns a Visibility, so such bindings must target
                // Visibility properties.
                default: return equal ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture)
            => throw new NotImplementedException();
    }
}
