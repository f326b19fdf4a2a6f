/*
 * Packs an outgoing request (url, method, headers, body) as JSON, gzips it, base64-encodes it, and
 * signs it with HMAC-SHA256 over the payload plus the current Unix seconds. The reverse path
 * checks a response signature with a second key before it base64-decodes, gunzips and deserializes
 * the payload. Both directions sign the same string shape and share the public gzip and HMAC
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ralvelia.Utils;

/// <summary>
/// Đóng gói (gzip + base64) và ký HMAC request gửi qua gateway,
/// xác thực chữ ký và giải nén response từ gateway.
/// </summary>
public static class SpfGatewayHelper
{
    /// <summary>
    /// Requests and responses are signed with separate keys, so a request signature does not verify
    /// as a response signature.
    /// </summary>
    private const string P1_KEY = "YOUR_REQUEST_SIGNING_KEY";
    private const string P2_KEY = "YOUR_RESPONSE_SIGNING_KEY";

    public static (string Payload, long Timestamp, string Signature) EncodeRequest(
        string url, string method, Dictionary<string, string>? headers, object? body)
    {
        var packed = new { url, method, headers, body };
        var json = JsonSerializer.Serialize(packed);
        var payload = Convert.ToBase64String(GzipCompress(json));
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The timestamp is appended as decimal text with no separator: payload "H4sI" with
        // timestamp 42 gives the signed message "H4sI42".
        var signature = ComputeHmacSha256(payload + timestamp, P1_KEY);
        return (payload, timestamp, signature);
    }

    public static T? DecodeResponse<T>(string payloadBase64, long timestamp, string signature)
    {
        var expected = ComputeHmacSha256(payloadBase64 + timestamp, P2_KEY);
        // The comparison is ordinal, so the signature must be lowercase hex. A mismatch throws
        // before any decoding is done.
        if (!string.Equals(signature, expected, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Gateway response signature invalid");
        }

        var jsonBytes = Convert.FromBase64String(payloadBase64);
        var json = GzipDecompress(jsonBytes);
        return JsonSerializer.Deserialize<T>(json);
    }

    public static byte[] GzipCompress(string text)
    {
        var raw = Encoding.UTF8.GetBytes(text);
        using var output = new MemoryStream();
        // The inner block disposes the gzip stream first, which flushes the compressed tail and
        // footer into output before ToArray reads it.
        using (var gzip = new GZipStream(output, CompressionMode.Compress))
        {
            gzip.Write(raw, 0, raw.Length);
        }
        return output.ToArray();
    }

    public static string GzipDecompress(byte[] compressed)
    {
        using var input = new MemoryStream(compressed);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        gzip.CopyTo(output);
        return Encoding.UTF8.GetString(output.ToArray());
    }

    public static string ComputeHmacSha256(string message, string key)
    {
        var keyBytes = Encoding.UTF8.GetBytes(key);
        var messageBytes = Encoding.UTF8.GetBytes(message);
        using var hmac = new HMACSHA256(keyBytes);
        var hash = hmac.ComputeHash(messageBytes);
        // The 32-byte hash becomes 64 lowercase hex characters with no dashes.
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
}
