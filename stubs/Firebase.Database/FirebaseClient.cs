// Stand-in for the FirebaseDatabase.net package (not served by the registry): only the members this program calls.
// A client of the realtime database's REST protocol: {url}/{path}.json for reads, server-sent events for streams.
using Firebase.Database.Query;

namespace Firebase.Database;

public sealed class FirebaseClient : IDisposable
{
    private readonly CancellationTokenSource _disposed = new();

    public FirebaseClient(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("The database URL is empty.", nameof(baseUrl));
        BaseUrl = baseUrl.Trim().TrimEnd('/');
        // Streams stay open for as long as they are subscribed, so the client has no timeout of
        // its own; one-shot reads set theirs per call.
        HttpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    }

    internal string BaseUrl { get; }

    internal HttpClient HttpClient { get; }

    /// <summary>Cancelled when the client is disposed; every read and stream of the client ends with it.</summary>
    internal CancellationToken DisposedToken => _disposed.Token;

    public ChildQuery Child(string resourceName) => new(this, resourceName);

    public void Dispose()
    {
        if (_disposed.IsCancellationRequested) return;
        _disposed.Cancel();
        HttpClient.Dispose();
    }
}
