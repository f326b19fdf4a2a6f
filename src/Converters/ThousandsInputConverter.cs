/*
 * Shows a whole number in a text box with comma group separators and hands back only its digits.
 * Both directions strip every non-digit, so signs, decimal points and spaces are dropped.
 */
using System.Globalization;
using System.Windows.Data;

namespace Ralvelia.Converters
{
    /// <summary>
    /// Binding hai chiều: TextBox ↔ số nguyên dương với phân cách nhóm nghìn "," (8,000,000).
    /// ConvertBack chỉ giữ lại chữ số.
    /// </summary>
    public class ThousandsInputConverter : IValueConverter
    {
        /// <summary>
        /// The culture is fixed to en-US so that grouping uses commas whatever the UI culture is.
        /// </summary>
        private static readonly CultureInfo FormatCulture = CultureInfo.GetCultureInfo("en-US");

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var raw = value?.ToString();
            if (string.IsNullOrEmpty(raw)) return string.Empty;

            var digits = OnlyDigits(raw);
            if (digits.Length == 0) return string.Empty;

            // For example, "8000000.5" strips to "80000005" and shows as "80,000,005". A digit
            // string too long for decimal fails to parse and is returned ungrouped.
            if (decimal.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
                return n.ToString("N0", FormatCulture);

            return digits;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var raw = value?.ToString();
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            // The source receives a digit string, not a number. The text "8,000,000" becomes
            // "8000000", and empty text gives an empty string.
            return OnlyDigits(raw);
        }

        /// <summary>
        /// Only ASCII 0 to 9 are kept, so other Unicode digits are dropped.
        /// </summary>
        private static string OnlyDigits(string input)
        {
            var sb = new System.Text.StringBuilder(input.Length);
            foreach (var ch in input)
                if (ch is >= '0' and <= '9') sb.Append(ch);
            return sb.ToString();
        }
    }
}
