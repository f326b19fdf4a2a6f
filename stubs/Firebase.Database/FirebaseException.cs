// Stand-in for the FirebaseDatabase.net package (not served by the registry): only the members this program calls.
using System.Net;

namespace Firebase.Database;

/// <summary>A failed request to the database, or a stream the server broke off.</summary>
public class FirebaseException : Exception
{
    public FirebaseException(string requestUrl, string? responseData, HttpStatusCode statusCode, Exception? innerException = null)
        : base(BuildMessage(requestUrl, responseData, statusCode, innerException), innerException)
    {
        StatusCode = statusCode;
    }

    /// <summary>0 when no HTTP answer was received (network failure, broken stream).</summary>
    public HttpStatusCode StatusCode { get; }

    private static string BuildMessage(string url, string? response, HttpStatusCode status, Exception? inner)
    {
        var head = status == 0 ? $"Request to {url} failed" : $"Request to {url} answered {(int)status} {status}";
        if (!string.IsNullOrEmpty(response)) head += $": {response}";
        else if (inner != null) head += $": {inner.Message}";
        return head;
    }
}
