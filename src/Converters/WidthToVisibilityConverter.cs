using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Ralvelia.Converters
{
    /// <summary>
    /// Quyết định ẩn/hiện panel theo chế độ giao diện:
    /// parameter "Large" → hiện khi width ≥ 960 (màn lớn), ẩn khi nhỏ.
    /// parameter "Small" → ngược lại: chỉ hiện khi width &lt; 960.
    /// </summary>
    public class WidthToVisibilityConverter : IValueConverter
    {
        private const double Breakpoint = 960d;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // NaN or infinite widths hide the panel, unlike a missing mode, which shows it.
            if (value is not double width || double.IsNaN(width) || double.IsInfinity(width))
                return Visibility.Collapsed;

            var mode = parameter?.ToString();
            var isLarge = width >= Breakpoint;

            // The mode text is matched case-sensitively. Any other parameter shows the panel at
            // every width.
            return mode switch
            {
                "Large" => isLarge ? Visibility.Visible : Visibility.Collapsed,
                "Small" => isLarge ? Visibility.Collapsed : Visibility.Visible,
                _ => Visibility.Visible
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
