// Stands in for what the merchant's REST backend and realtime database receive: one HTTP request
// as the stand-in saw it, for tests to read back.
namespace Backend;

/// <summary>One request the stand-in received.</summary>
/// <param name="Method">HTTP method as sent (GET, POST, ...).</param>
/// <param name="Path">Request path as sent, without the query (percent-encoding kept).</param>
/// <param name="Query">Query string without the leading '?', empty when there is none.</param>
/// <param name="Headers">Request headers, names case-insensitive; repeated headers joined with ','.</param>
/// <param name="Body">Request body as UTF-8 text, empty when there is none.</param>
public sealed record RecordedRequest(
    string Method,
    string Path,
    string Query,
    IReadOnlyDictionary<string, string> Headers,
    string Body);
