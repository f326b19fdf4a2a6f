using System;
using System.Text;
using System.Text.Json;

namespace Ralvelia.Utils;

/// <summary>
/// Tách token API từ cookie account_lb_token (JWT) trong response đăng nhập Shopee.
/// Payload JWT có field "token" chính là giá trị API_Shopee_Partner_Token cần dùng trong header.
/// </summary>
public static class ShopeePartnerTokenHelper
{
    /// <summary>
    /// Trả về giá trị partner token, hoặc null nếu không parse được.
    /// </summary>
    public static string? TryExtractInnerTokenFromCookieJwt(string? rawJwtFromCookie)
    {
        if (string.IsNullOrWhiteSpace(rawJwtFromCookie))
        {
            return null;
        }

        // Only the payload segment is read and the signature is not checked, so the result must
        // not be treated as verified.
        var parts = rawJwtFromCookie.Split('.');
        if (parts.Length < 2)
        {
            return null;
        }

        try
        {
            var payloadJson = Base64UrlDecodeToString(parts[1]);
            using var doc = JsonDocument.Parse(payloadJson);
            if (doc.RootElement.TryGetProperty("token", out var token) && token.ValueKind == JsonValueKind.String)
            {
                return token.GetString();
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    private static string Base64UrlDecodeToString(string base64url)
    {
        var s = base64url.Replace('-', '+').Replace('_', '/');
        // Restores padding that base64url omits; a length remainder of 1 is left as is and throws,
        // which the caller turns into null.
        switch (s.Length % 4)
        {
            case 2:
                s += "==";
                break;
            case 3:
                s += "=";
                break;
        }

        var bytes = Convert.FromBase64String(s);
        return Encoding.UTF8.GetString(bytes);
    }
}
