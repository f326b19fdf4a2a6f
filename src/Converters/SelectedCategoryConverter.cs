/*
 * Decides whether a category button's item matches the selected category, then uses the binding
 * parameter to choose which highlight value to return, drawing on shared static brushes so all
 * buttons reuse the same objects.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Ralvelia.Converters
{
    /// <summary>
    /// Compares a category item (values[0]) with the selected category (values[1]) and, depending on the parameter,
    /// returns the matching highlight value (background, foreground, font weight, border or badge colours) for menu category buttons.
    /// </summary>
    public class SelectedCategoryConverter : IMultiValueConverter
    {
        /// <summary>
        /// A shared instance lets XAML reference the converter statically without declaring a
        /// resource.
        /// </summary>
        public static readonly SelectedCategoryConverter Instance = new SelectedCategoryConverter();

        /// <summary>
        /// These brushes are static and shared by every button that uses the converter; the active
        /// background and the active border use the same RGB values.
        /// </summary>
        private static readonly SolidColorBrush ActiveBg = new SolidColorBrush(Color.FromRgb(103, 80, 164));
        private static readonly SolidColorBrush InactiveBg = new SolidColorBrush(Color.FromRgb(245, 245, 245));

        private static readonly SolidColorBrush ActiveBorder = new SolidColorBrush(Color.FromRgb(103, 80, 164));
        private static readonly SolidColorBrush InactiveBorder = new SolidColorBrush(Color.FromRgb(218, 218, 218));

        private static readonly SolidColorBrush ActiveFg = Brushes.White;
        private static readonly SolidColorBrush InactiveFg = new SolidColorBrush(Color.FromRgb(66, 66, 66));

        private static readonly SolidColorBrush ActiveBadgeBg = new SolidColorBrush(Color.FromRgb(255, 255, 255));
        private static readonly SolidColorBrush InactiveBadgeBg = new SolidColorBrush(Color.FromRgb(210, 165, 60));

        private static readonly SolidColorBrush ActiveBadgeFg = new SolidColorBrush(Color.FromRgb(103, 80, 164));
        private static readonly SolidColorBrush InactiveBadgeFg = Brushes.White;

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var item = values[0];
            var sel = values[1];
            bool match;
            if (item is string a && sel is string b)
            {
                // Strings compare with ordinal case-insensitive matching, so "Drinks" and "drinks"
                // count as the same category.
                match = string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                // For non-string values the object == operator compares references, so a match
                // needs the same instance, or two nulls.
                match = (item == null && sel == null) || (item != null && item == sel);
            }

            // A null parameter defaults to "bg"; parameter names are matched case-sensitively, and
            // an unknown one returns UnsetValue, so the binding falls back to its FallbackValue or
            // the property default.
            var p = parameter?.ToString() ?? "bg";
            // "fw" returns a FontWeight rather than a brush, and an inactive "segFg" builds a new
            // brush on every call.
            return p switch
            {
                "bg" => match ? ActiveBg : InactiveBg,
                "fg" => match ? ActiveFg : InactiveFg,
                "fw" => match ? FontWeights.SemiBold : FontWeights.Normal,
                "border" => match ? ActiveBorder : InactiveBorder,
                "badge" => match ? ActiveBadgeBg : InactiveBadgeBg,
                "badgeFg" => match ? ActiveBadgeFg : InactiveBadgeFg,
                "segFg" => match ? (Brush)Brushes.White : new SolidColorBrush(Color.FromRgb(13, 71, 161)),
                _ => DependencyProperty.UnsetValue
            };
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Highlight bindings are one-way; ConvertBack throws NotSupportedException.
            throw new NotSupportedException();
        }
    }
}
