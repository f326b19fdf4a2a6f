/*
 * Picks the Material Design icon for one star. It parses the rating and index the same way as
 * StarColorConverter but returns a half-filled icon for the partly covered star.
 */
using System.Globalization;
using System.Windows.Data;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.Converters
{
    // Trả Star nếu index <= value, ngược lại StarOutline (LINE-style filled / outline)
    public class StarIconKindConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double rating = value switch
            {
                int i => i,
                float f => f,
                double d => d,
                string s when double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) => d,
                _ => 0d
            };

            // Without an integer index the star is drawn as an outline.
            if (!int.TryParse(parameter?.ToString(), out int starIndex))
                return PackIconKind.StarOutline;

            // With a rating of 2.5, stars 1 and 2 get Star and star 3 gets StarHalfFull, since
            // Ceiling(2.5) is 3. Stars 4 and up get StarOutline.
            if (rating % 1 != 0 && starIndex == (int)Math.Ceiling(rating))
                return PackIconKind.StarHalfFull;

            return starIndex <= rating ? PackIconKind.Star : PackIconKind.StarOutline;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
