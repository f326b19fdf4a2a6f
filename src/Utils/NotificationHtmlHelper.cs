/*
 * Pulls pieces out of HTML notification bodies and wraps them for display: it finds the first
 * image source, strips tags into a short one-line excerpt, and embeds a body in a full HTML page
 * with fixed styles for WebView2. The methods are independent of each other and share only the
 * compiled image regex.
 */
using System;
using System.Text.RegularExpressions;

namespace Ralvelia.Utils;

/// <summary>
/// Phân tích nội dung HTML của thông báo (field `message` dạng HTML).
/// </summary>
public static class NotificationHtmlHelper
{
    /// <summary>
    /// Group 1 holds the text after src= and its opening quote, up to the next quote or '&gt;'. For
    /// example, in &lt;img alt="x" src='a.png'&gt; the group is a.png, and a src with no quotes
    /// does not match.
    /// </summary>
    private static readonly Regex ImgSrcRegex = new Regex(
        @"<img[^>]+src=[""']([^""'>]+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static string? ExtractFirstImgSrc(string? html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return null;
        }

        // Only the first matching img tag is used; with no match the result is null.
        var match = ImgSrcRegex.Match(html);
        return match.Success ? match.Groups[1].Value : null;
    }

    public static string ToPlainExcerpt(string? html, int maxLen = 120)
    {
        if (string.IsNullOrEmpty(html))
        {
            return string.Empty;
        }

        var text = Regex.Replace(html, "<img[^>]*>", string.Empty, RegexOptions.IgnoreCase);
        // Any remaining tag is dropped. For example, "<p>Hi <b>there</b></p>\n<p>x</p>" becomes
        // "Hi therex" after this step and the next, because nothing is put in place of a removed
        // tag. HTML entities are left as they are.
        text = Regex.Replace(text, @"<[^>]+>", string.Empty);
        text = Regex.Replace(text, @"\s+", " ").Trim();
        if (text.Length <= maxLen)
        {
            return text;
        }

        // The ellipsis is added after the cut, so the result can be maxLen + 1 characters: "Hello
        // world" with maxLen 5 gives "Hello…". A negative maxLen makes Substring throw.
        return text.Substring(0, maxLen).TrimEnd() + "…";
    }

    /// <summary>
    /// Bọc HTML thông báo với CSS tối giản để hiển thị trên WebView2.
    /// </summary>
    public static string BuildWebViewDocument(string? innerHtml, string themeTextColor = "#212121")
    {
        var body = innerHtml ?? string.Empty;
        // The match is a literal, case-insensitive text match. It needs this exact spacing and the
        // trailing semicolon.
        body = body.Replace("color: inherit;", $"color: {themeTextColor};", StringComparison.OrdinalIgnoreCase);
        body = body.Replace("background-color: inherit;", "background-color: transparent;", StringComparison.OrdinalIgnoreCase);

        // CSS braces are doubled because the string is interpolated. The body is inserted as
        // given.
        return $@"<!DOCTYPE html>
<html><head>
<meta charset=""utf-8""/>
<meta name=""viewport"" content=""width=device-width, initial-scale=1""/>
<style>
:root {{ color-scheme: light; }}
body {{
  font-family: 'Segoe UI', Roboto, sans-serif;
  font-size: 16px;
  line-height: 1.5;
  color: {themeTextColor};
  background-color: #ffffff;
  margin: 12px;
  padding: 0;
}}
img {{ max-width: 100%; height: auto; }}
p {{ margin: 0 0 12px 0; }}
table {{ border-collapse: collapse; max-width: 100%; }}
td, th {{ padding: 8px; border: 1px solid #ddd; }}
a {{ color: #1976d2; }}
html, body {{ scrollbar-color: #C9D3E8 #F5F7FC; }}
::-webkit-scrollbar {{ width: 10px; height: 10px; }}
::-webkit-scrollbar-track {{ background: #F5F7FC; border-radius: 8px; }}
::-webkit-scrollbar-thumb {{ background: #C9D3E8; border-radius: 8px; border: 2px solid #F5F7FC; }}
::-webkit-scrollbar-thumb:hover {{ background: #AEBBD8; }}
</style></head><body>{body}</body></html>";
    }
}
