/*
 * Carries an HTTP call's outcome: either success with deserialized data, or failure with a
 * message, a status code and an optional raw body.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Ralvelia.Services;

public class ApiResponse<T>
{
    public bool Success { get; set; }
    public T? Data { get; set; }
    public int StatusCode { get; set; }
    public string? Error { get; set; }
    public string? RawErrorJson { get; set; }   // raw response body when Success == false

    public static ApiResponse<T> Ok(T data, int status) =>
        new() { Success = true, Data = data, StatusCode = status };

    /// <summary>
    /// A null error becomes an empty string, so Error is never null on failures.
    /// </summary>
    public static ApiResponse<T> Fail(string error, int status, string? rawJson = null) =>
        new() { Success = false, Error = error ?? string.Empty, StatusCode = status, RawErrorJson = rawJson };
}
