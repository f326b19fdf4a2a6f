/*
 * Lets an Image load its picture from a URL through two attached properties. Setting SourceUrl
 * clears the image and resolves the URL with ImageUrlToCachedBitmapConverter. A cached bitmap is
 * shown at once; otherwise one is loaded asynchronously, decoded at the image's DecodeWidth.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Concurrent;

namespace Ralvelia.Converters
{
    public static class AsyncImageLoader
    {
        /// <summary>
        /// The change callback does all the loading, so binding or setting this property on an
        /// Image is enough to start a load.
        /// </summary>
        public static readonly DependencyProperty SourceUrlProperty =
            DependencyProperty.RegisterAttached("SourceUrl", typeof(string), typeof(AsyncImageLoader),
                new PropertyMetadata(null, OnSourceUrlChanged));

        public static string GetSourceUrl(DependencyObject obj)
        {
            return (string)obj.GetValue(SourceUrlProperty);
        }

        public static void SetSourceUrl(DependencyObject obj, string value)
        {
            obj.SetValue(SourceUrlProperty, value);
        }

        /// <summary>Decode width (px) of the loaded image.</summary>
        public static readonly DependencyProperty DecodeWidthProperty =
            DependencyProperty.RegisterAttached("DecodeWidth", typeof(int), typeof(AsyncImageLoader),
                new PropertyMetadata(320));

        public static int GetDecodeWidth(DependencyObject obj)
        {
            return (int)obj.GetValue(DecodeWidthProperty);
        }

        public static void SetDecodeWidth(DependencyObject obj, int value)
        {
            obj.SetValue(DecodeWidthProperty, value);
        }

        private static async void OnSourceUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Image image) return;

            var url = e.NewValue as string;
            // Clearing first means a stale picture never stays while the new one loads, or when
            // the new URL is empty or cannot be resolved.
            image.Source = null;

            if (string.IsNullOrWhiteSpace(url)) return;

            // Resolve relative/protocol-relative URLs FIRST so cache key matches converter
            if (!ImageUrlToCachedBitmapConverter.TryNormalizeToAbsoluteUri(url.Trim(), out var resolvedUrl, out _))
                return;

            // The lookup uses the resolved absolute URL, so relative and absolute forms of one
            // address share a cache entry.
            if (ImageUrlToCachedBitmapConverter.TryGetCached(resolvedUrl, out var cached))
            {
                image.Source = cached;
                return;
            }

            var decodeWidth = GetDecodeWidth(image);
            var requestedUrl = url; // keep original for re-check

            var loaded = await ImageUrlToCachedBitmapConverter.LoadAsync(url, decodeWidth);

            // An await lets SourceUrl change meanwhile. The result is applied only if the image
            // still holds the same string instance that began this load, so a slow earlier load
            // cannot overwrite a newer one.
            if (loaded != null && ReferenceEquals(GetSourceUrl(image), requestedUrl))
                image.Source = loaded;
        }
    }
}
