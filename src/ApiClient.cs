/*
 * Wraps a shared LoggingHttpClient so GET, POST, PUT and DELETE calls return an ApiResponse
 * instead of throwing. Each public method sends the request, reads the body as a string, and
 * passes the status and text to HandleResponse. POST and PUT first serialize the body to JSON with
 * the shared options. HandleResponse turns non-2xx codes into failures worded by GetErrorMessage
 * and converts 2xx bodies into T. An exception during sending or reading becomes a failure with
 * code 0, which separates transport errors from HTTP errors.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Ralvelia.Utils;
using Ralvelia.Services;

public static class ApiClient
{
    // Reuse one logging HttpClient instance
    private static readonly LoggingHttpClient client = new LoggingHttpClient();

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON bind to PascalCase properties, and null
    /// properties are left out of serialized request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    // --------------- PUBLIC METHODS ---------------
    public static async Task<ApiResponse<TResponse>> GetAsync<TResponse>(
        string url, Dictionary<string, string>? headers = null)
    {
        try
        {
            var httpRes = await client.GetAsync(url, headers);
            string raw = await httpRes.Content.ReadAsStringAsync();
            return HandleResponse<TResponse>(httpRes.StatusCode, raw);
        }
        catch (Exception ex)
        {
            // Code 0 means no HTTP status was received, and no raw body is attached.
            return ApiResponse<TResponse>.Fail("Exception: " + ex.Message, 0);
        }
    }

    public static async Task<ApiResponse<TResponse>> PostAsync<TRequest, TResponse>(
        string url, TRequest body, Dictionary<string, string>? headers = null)
    {
        try
        {
            // Serialization sits inside the try, so a body that cannot be serialized yields a code
            // 0 failure rather than an exception.
            var json = JsonSerializer.Serialize(body, jsonOptions);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var httpRes = await client.PostAsync(url, content, headers);
            string raw = await httpRes.Content.ReadAsStringAsync();
            return HandleResponse<TResponse>(httpRes.StatusCode, raw);
        }
        catch (Exception ex)
        {
            return ApiResponse<TResponse>.Fail("Exception: " + ex.Message, 0);
        }
    }

    public static async Task<ApiResponse<TResponse>> PutAsync<TRequest, TResponse>(
        string url, TRequest body, Dictionary<string, string>? headers = null)
    {
        try
        {
            var json = JsonSerializer.Serialize(body, jsonOptions);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var httpRes = await client.PutAsync(url, content, headers);
            string raw = await httpRes.Content.ReadAsStringAsync();
            return HandleResponse<TResponse>(httpRes.StatusCode, raw);
        }
        catch (Exception ex)
        {
            return ApiResponse<TResponse>.Fail("Exception: " + ex.Message, 0);
        }
    }

    public static async Task<ApiResponse<TResponse>> DeleteAsync<TResponse>(
        string url, Dictionary<string, string>? headers = null)
    {
        try
        {
            var httpRes = await client.DeleteAsync(url, headers);
            string raw = await httpRes.Content.ReadAsStringAsync();
            return HandleResponse<TResponse>(httpRes.StatusCode, raw);
        }
        catch (Exception ex)
        {
            return ApiResponse<TResponse>.Fail("Exception: " + ex.Message, 0);
        }
    }

    // --------------- CORE HANDLING ---------------
    private static ApiResponse<T> HandleResponse<T>(HttpStatusCode code, string raw)
    {
        // The raw body is kept on failures so callers can inspect the server's error payload.
        if (!IsSuccess(code))
            return ApiResponse<T>.Fail(
                GetErrorMessage(code, raw),
                (int)code,
                raw
            );

        // SUCCESS: Try JSON parse
        try
        {
            // A null raw becomes a null trimmed value, which the IsNullOrEmpty check below
            // catches.
            string trimmed = raw?.Trim();
            // Only the trimmed text decides the path: a body that does not start with { or [
            // counts as plain text. A 204 with an empty body succeeds only when T is string or
            // object, and fails as "not valid JSON format" for any other type.
            if (string.IsNullOrEmpty(trimmed) ||
                (!trimmed.StartsWith("{") && !trimmed.StartsWith("[")))
            {
                // String and object results get the untrimmed raw body, and an empty body gives an
                // empty string. A body starting with { or [ still goes to Deserialize, which fails
                // for string unless the body is a JSON string literal.
                if (typeof(T) == typeof(string) || typeof(T) == typeof(object))
                    return ApiResponse<T>.Ok((T)(object)raw, (int)code);
                // bool.TryParse ignores case, so a body of " True " trims to "True" and succeeds,
                // while "yes" or "1" fails.
                if (typeof(T) == typeof(bool))
                {
                    if (bool.TryParse(trimmed, out bool res))
                        return ApiResponse<T>.Ok((T)(object)res, (int)code);
                    else
                        return ApiResponse<T>.Fail("Response is not a valid boolean", (int)code, raw);
                }

                // Any other T with non-JSON text ends here; for example, T of int with body "42"
                // fails because "42" starts with neither { nor [.
                return ApiResponse<T>.Fail(
                    "Response is not valid JSON format",
                    (int)code,
                    raw
                );
            }

            // The untrimmed raw is deserialized, which is fine because the JSON parser skips
            // surrounding whitespace.
            var model = JsonSerializer.Deserialize<T>(raw, jsonOptions);
            return ApiResponse<T>.Ok(model, (int)code);
        }
        catch (Exception ex)
        {
            // Type mismatches and malformed JSON are reported with the 2xx status, so a failed
            // response can carry a success code.
            return ApiResponse<T>.Fail(
                "JSON Parse Error: " + ex.Message,
                (int)code,
                raw
            );
        }
    }

    /// <summary>
    /// Covers every 2xx code, including 201 and 204.
    /// </summary>
    private static bool IsSuccess(HttpStatusCode code) =>
        (int)code >= 200 && (int)code <= 299;

    /// <summary>
    /// Only five statuses get fixed text without the body; any other, such as 409, gives "HTTP 409
    /// Unexpected Error: " followed by the raw body.
    /// </summary>
    private static string GetErrorMessage(HttpStatusCode status, string raw) =>
        status switch
        {
            HttpStatusCode.BadRequest => "400 Bad Request",
            HttpStatusCode.Unauthorized => "401 Unauthorized",
            HttpStatusCode.Forbidden => "403 Forbidden",
            HttpStatusCode.NotFound => "404 Not Found",
            HttpStatusCode.InternalServerError => "500 Server Error",
            _ => $"HTTP {(int)status} Unexpected Error: {raw}"
        };
}
