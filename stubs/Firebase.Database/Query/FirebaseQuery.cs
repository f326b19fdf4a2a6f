// Stand-in for the FirebaseDatabase.net package (not served by the registry): only the members this program calls.
using System.Net;
using System.Net.Http.Headers;
using Firebase.Database.Streaming;
using Newtonsoft.Json;

namespace Firebase.Database.Query;

/// <summary>A location in the database: reads it once or streams its changes.</summary>
public abstract class FirebaseQuery
{
    private static readonly TimeSpan DefaultReadTimeout = TimeSpan.FromSeconds(100);

    protected FirebaseQuery(FirebaseClient client)
    {
        Client = client;
    }

    public FirebaseClient Client { get; }

    /// <summary>The path of this location below the database root, e.g. "a/b/c", without slashes at either end.</summary>
    internal abstract string Path { get; }

    internal string BuildUrl()
    {
        var segments = Path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString);
        return $"{Client.BaseUrl}/{string.Join("/", segments)}.json";
    }

    /// <summary>
    /// Reads the value at this location once and deserializes it as <typeparamref name="T"/>;
    /// a location that holds nothing gives default(T).
    /// </summary>
    public async Task<T?> OnceSingleAsync<T>(TimeSpan? timeout = null)
    {
        var url = BuildUrl();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(Client.DisposedToken);
        cts.CancelAfter(timeout ?? DefaultReadTimeout);

        string body;
        HttpStatusCode status;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var response = await Client.HttpClient.SendAsync(request, cts.Token).ConfigureAwait(false);
            status = response.StatusCode;
            body = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (Client.DisposedToken.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException ex)
        {
            throw new FirebaseException(url, null, 0, new TimeoutException($"No answer within {timeout ?? DefaultReadTimeout}.", ex));
        }
        catch (HttpRequestException ex)
        {
            throw new FirebaseException(url, null, 0, ex);
        }

        if ((int)status < 200 || (int)status > 299)
            throw new FirebaseException(url, body, status);

        try
        {
            return JsonConvert.DeserializeObject<T>(body);
        }
        catch (JsonException ex)
        {
            throw new FirebaseException(url, body, status, ex);
        }
    }

    /// <summary>
    /// Streams the changes at this location. Without <paramref name="elementRoot"/> the location
    /// is a collection: each event is one child, keyed by the child's name. With it, the location
    /// is a single element: each event carries the whole element, keyed by <paramref name="elementRoot"/>.
    /// Errors go to <paramref name="exceptionHandler"/>, which decides whether the stream reconnects.
    /// </summary>
    public IObservable<FirebaseEvent<T>> AsObservable<T>(
        EventHandler<ContinueExceptionEventArgs<FirebaseException>>? exceptionHandler = null,
        string? elementRoot = "")
        => new FirebaseObservable<T>(this, exceptionHandler, elementRoot);
}
