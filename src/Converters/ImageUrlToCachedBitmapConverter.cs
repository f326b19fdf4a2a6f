/*
 * Turns an image reference string into a frozen BitmapSource and caches it by a normalized key.
 * TryNormalizeToAbsoluteUri maps protocol-relative URLs, "/Assets/" paths (to pack URIs) and other
 * rooted paths (against the server base URL) to one absolute URI. For http/https it downloads the
 * bytes with the shared HttpClient and tries WIC through BitmapImage, then Skia. If that yields
 * nothing, WPF loads the URI itself. Convert runs synchronously during binding and LoadAsync is
 * the awaitable entry point. Both write to Cache and CachedDecodeWidths under the same key.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ralvelia.Config;
using SkiaSharp;

namespace Ralvelia.Converters
{
    /// <summary>
    /// Binding URL ảnh (http/https hoặc pack://). Tải qua <see cref="HttpClient"/> rồi decode — hỗ trợ WebP/PNG/JPEG (WIC + Skia).
    /// </summary>
    public class ImageUrlToCachedBitmapConverter : IValueConverter
    {
        /// <summary>
        /// Keys are compared case-insensitively, so two URLs that differ only in letter case share
        /// one entry. The dictionary is static, so entries live for the whole process and are
        /// shared by every converter instance.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BitmapSource> Cache =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Decode width each cached bitmap was loaded for; a bitmap may come out narrower when the
        /// source image itself is narrower.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> CachedDecodeWidths =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One static client serves both the blocking and the async download paths.
        /// </summary>
        private static readonly HttpClient Http = CreateHttpClient();

        private static HttpClient CreateHttpClient()
        {
            // A request that runs past 25 seconds throws, which the load methods catch and turn
            // into null.
            var h = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
            h.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "RalveLia/1.0");
            h.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "image/*,*/*");
            return h;
        }

        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-string or blank value yields null, so the bound image shows nothing.
            if (value is not string raw || string.IsNullOrWhiteSpace(raw))
                return null;

            if (!TryNormalizeToAbsoluteUri(raw.Trim(), out var key, out var uri))
                return null;

            // 320 is the default width. A parameter that is non-numeric, zero or negative keeps
            // it: "640" gives 640, while "-5" or "abc" stay at 320.
            var decodeWidth = 320;
            if (parameter != null && int.TryParse(parameter.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var w) && w > 0)
                decodeWidth = w;

            // A cached bitmap is reused only if it was loaded at least as wide as requested. An
            // entry cached at 320 serves a request for 200, but a request for 640 reloads it.
            if (Cache.TryGetValue(key, out var cached)
                && CachedDecodeWidths.TryGetValue(key, out var cachedWidth) && cachedWidth >= decodeWidth)
                return cached;

            // Only http/https goes through HttpClient. Pack URIs and failed downloads fall through
            // to the UriSource load below.
            if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            {
                var bmp = TryLoadFromHttp(uri, decodeWidth);
                if (bmp != null)
                {
                    // The new bitmap overwrites any narrower entry, and its width is recorded next
                    // to it.
                    Cache[key] = bmp;
                    CachedDecodeWidths[key] = decodeWidth;
                    return bmp;
                }
            }

            // The same URI is retried through WPF's own loader. For pack URIs this is the only
            // path.
            var fromUri = TryLoadFromUriSource(uri, decodeWidth);
            if (fromUri != null)
            {
                Cache[key] = fromUri;
                CachedDecodeWidths[key] = decodeWidth;
            }
            // A narrower cached bitmap is still better than none when the wider load fails.
            return fromUri ?? cached;
        }

        /// <summary>Thử lấy từ cache theo key đã normalize (giống convert).</summary>
        public static bool TryGetCached(string cacheKey, out BitmapSource? cached) =>
            Cache.TryGetValue(cacheKey, out cached);

        /// <summary>Tải + decode bất đồng bộ.</summary>
        public static async Task<BitmapSource?> LoadAsync(string raw, int decodeWidth)
        {
            // raw must be non-null because Trim runs before any check.
            if (!TryNormalizeToAbsoluteUri(raw.Trim(), out var key, out var uri))
                return null;

            // Unlike Convert, any cached entry is returned here whatever width it was decoded at.
            if (Cache.TryGetValue(key, out var cached))
                return cached;

            if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            {
                // The method continues with ConfigureAwait(false), so the bitmap may be built off
                // the UI thread. Freezing it in the decoders is what makes it usable from the UI.
                var bmp = await TryLoadFromHttpAsync(uri, decodeWidth);
                if (bmp != null)
                {
                    Cache[key] = bmp;
                    CachedDecodeWidths[key] = decodeWidth;
                    return bmp;
                }
            }

            // This fallback runs synchronously on whatever thread the await resumed on.
            var fromUri = TryLoadFromUriSource(uri, decodeWidth);
            if (fromUri != null)
            {
                Cache[key] = fromUri;
                CachedDecodeWidths[key] = decodeWidth;
            }
            return fromUri;
        }

        private static async Task<BitmapSource?> TryLoadFromHttpAsync(Uri uri, int decodeWidth)
        {
            try
            {
                // An empty body counts as failure, so the caller moves on to the UriSource
                // fallback.
                var payload = await Http.GetByteArrayAsync(uri).ConfigureAwait(false);
                if (payload.Length == 0)
                    return null;

                // Skia is tried only when BitmapImage could not decode the bytes.
                if (TryDecodeWithBitmapImage(payload, decodeWidth) is { } bi)
                    return bi;

                return TryDecodeWithSkia(payload, decodeWidth);
            }
            catch
            {
                // Any failure, whether network, timeout or decode, becomes null instead of an
                // exception.
                return null;
            }
        }

        private static BitmapSource? TryLoadFromHttp(Uri uri, int decodeWidth)
        {
            try
            {
                // The download runs on the thread pool and the calling thread blocks until it
                // finishes.
                var payload = Task.Run(() => Http.GetByteArrayAsync(uri)).GetAwaiter().GetResult();
                if (payload.Length == 0)
                    return null;

                if (TryDecodeWithBitmapImage(payload, decodeWidth) is { } bi)
                    return bi;

                return TryDecodeWithSkia(payload, decodeWidth);
            }
            catch
            {
                return null;
            }
        }

        private static BitmapImage? TryDecodeWithBitmapImage(byte[] bytes, int decodeWidth)
        {
            try
            {
                // The stream is disposed when this method returns.
                using var ms = new MemoryStream(bytes, writable: false);
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.StreamSource = ms;
                // OnLoad makes EndInit read and decode every pixel right away. This is needed
                // because the stream is gone afterwards.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.CreateOptions = BitmapCreateOptions.None;
                // Setting only the width lets WPF scale the height to keep the aspect ratio.
                if (decodeWidth > 0)
                    bi.DecodePixelWidth = decodeWidth;
                bi.EndInit();
                // Freezing makes the bitmap immutable and usable from any thread, which a static
                // shared cache needs.
                bi.Freeze();
                return bi;
            }
            catch
            {
                return null;
            }
        }

        private static BitmapSource? TryDecodeWithSkia(byte[] bytes, int decodeWidth)
        {
            try
            {
                // Decode returns null for bytes Skia does not recognize.
                using var sk = SKBitmap.Decode(bytes);
                if (sk == null)
                    return null;

                var working = sk;
                // The image is only ever shrunk. For example, a 1200×800 image at width 320 gives
                // scale ≈ 0.2667 and height (int)213.3 = 213. An image already narrower than 320
                // keeps its size.
                if (decodeWidth > 0 && sk.Width > decodeWidth)
                {
                    var scale = decodeWidth / (float)sk.Width;
                    var h = (int)(sk.Height * scale);
                    working = sk.Resize(new SKImageInfo(decodeWidth, h), SKFilterQuality.Medium);
                }

                // At 96 DPI, one pixel equals one device-independent unit, so the image lays out
                // at its pixel size.
                var wb = new WriteableBitmap(
                    working.Width,
                    working.Height,
                    96,
                    96,
                    PixelFormats.Bgra32,
                    null);

                // The back buffer may only be written while locked. The pixmap wraps that buffer,
                // so ReadPixels converts into Bgra8888 unpremultiplied, matching Bgra32, straight
                // into WPF's memory.
                wb.Lock();
                using (var skImage = SKImage.FromBitmap(working))
                using (var pixmap = new SKPixmap(
                           new SKImageInfo(working.Width, working.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul),
                           wb.BackBuffer,
                           wb.BackBufferStride))
                {
                    skImage.ReadPixels(pixmap, 0, 0);
                }

                // The whole image is marked dirty. Unlock must come before Freeze.
                wb.AddDirtyRect(new Int32Rect(0, 0, working.Width, working.Height));
                wb.Unlock();
                wb.Freeze();

                // Only the resized copy is disposed here; the using statement disposes the
                // original.
                if (!ReferenceEquals(working, sk))
                    working.Dispose();

                return wb;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// WPF fetches and decodes the URI itself, which covers pack resources as well as network
        /// URLs.
        /// </summary>
        private static BitmapSource? TryLoadFromUriSource(Uri uri, int decodeWidth)
        {
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = uri;
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.CreateOptions = BitmapCreateOptions.None;
                if (decodeWidth > 0)
                    bi.DecodePixelWidth = decodeWidth;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rules are tried in order: absolute http/https, then "/Assets/" as a pack URI, then other
        /// rooted paths on the server. On failure, cacheKey stays equal to the input and uri stays
        /// null.
        /// </summary>
        internal static bool TryNormalizeToAbsoluteUri(string input, out string cacheKey, out Uri? uri)
        {
            cacheKey = input;
            uri = null;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            var t = input.Trim();
            if (t.StartsWith("//", StringComparison.Ordinal))
                t = "https:" + t;

            if (Uri.TryCreate(t, UriKind.Absolute, out var abs))
            {
                // Absolute URIs with other schemes are not accepted here and can only pass the
                // rooted-path checks below.
                if (abs.Scheme == Uri.UriSchemeHttp || abs.Scheme == Uri.UriSchemeHttps)
                {
                    cacheKey = abs.AbsoluteUri;
                    uri = abs;
                    return true;
                }
            }

            if (t.StartsWith("/Assets/", StringComparison.OrdinalIgnoreCase))
            {
                var pack = "pack://application:,,," + t;
                if (Uri.TryCreate(pack, UriKind.Absolute, out var packUri))
                {
                    cacheKey = pack;
                    uri = packUri;
                    return true;
                }
            }

            if (t.StartsWith('/') && !t.StartsWith("//", StringComparison.Ordinal))
            {
                // Trimming the trailing slash keeps the join from producing "//" when a base
                // ending in "/" meets a path starting with "/".
                var baseUrl = AppConfig.ServerC2BaseUrl.TrimEnd('/');
                if (Uri.TryCreate(baseUrl + t, UriKind.Absolute, out var serverUri) &&
                    (serverUri.Scheme == Uri.UriSchemeHttp || serverUri.Scheme == Uri.UriSchemeHttps))
                {
                    cacheKey = serverUri.AbsoluteUri;
                    uri = serverUri;
                    return true;
                }
            }

            // Relative paths without a leading slash and unparsable strings end here, so Convert
            // returns null.
            return false;
        }

        /// <summary>
        /// The binding is one-way only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
