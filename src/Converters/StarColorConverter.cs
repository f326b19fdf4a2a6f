/*
 * Colours one star of a rating display. The bound value is the rating and the converter parameter
 * is the star's position. Filled stars get a shared orange brush and the rest a shared grey one.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Ralvelia.Converters
{
    // So khớp index sao với rating (hỗ trợ số lẻ) → màu filled (orange) / empty (gray)
    public class StarColorConverter : IValueConverter
    {
        private static readonly SolidColorBrush FilledBrush = new(Color.FromRgb(0xFF, 0xB8, 0x00));
        private static readonly SolidColorBrush EmptyBrush = new(Color.FromRgb(0xD4, 0xD4, 0xD4));

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Int, float, double and invariant-culture numeric strings are read as the rating.
            // Anything else, null included, counts as 0, so stars from index 1 up are empty.
            double rating = value switch
            {
                int i => i,
                float f => f,
                double d => d,
                string s when double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) => d,
                _ => 0d
            };

            // A missing or non-integer parameter gives an empty star.
            if (!int.TryParse(parameter?.ToString(), out int starIndex))
                return EmptyBrush;

            // The partly covered star of a fractional rating is also filled. With 3.5, Ceiling
            // gives 4, so stars 1 to 4 are orange and star 5 is grey.
            if (rating % 1 != 0 && starIndex == (int)Math.Ceiling(rating))
                return FilledBrush;

            return starIndex <= rating ? FilledBrush : EmptyBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
