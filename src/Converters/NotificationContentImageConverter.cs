using System;
using System.Globalization;
using System.Windows.Data;
using Ralvelia.Utils;

namespace Ralvelia.Converters
{
    /// <summary>
    /// Binding vào HTML nội dung notification: lấy URL ảnh đầu tiên trong &lt;img src=&gt; và convert qua <see cref="ImageUrlToCachedBitmapConverter"/>.
    /// Không có ảnh → dùng logo mặc định trong Assets.
    /// </summary>
    public class NotificationContentImageConverter : IValueConverter
    {
        /// <summary>
        /// A single shared instance is enough because the image cache and HTTP client are static.
        /// </summary>
        private static readonly ImageUrlToCachedBitmapConverter ImageConverter = new();

        private const string DefaultLogoPath = "/Assets/Logos/jalnoro-splash.png";

        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-string value is passed on as null; an empty result falls back to the
            // bundled logo.
            var src = NotificationHtmlHelper.ExtractFirstImgSrc(value as string);
            if (string.IsNullOrWhiteSpace(src))
                src = DefaultLogoPath;

            // The parameter passes through unchanged, so it sets the decode width for the image.
            return ImageConverter.Convert(src, targetType, parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
