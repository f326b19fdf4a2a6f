// Stands in for the merchant's REST backend (AppConfig.ServerBaseUrl and AppConfig.ServerC2BaseUrl)
// and its realtime database (AppConfig.FirebaseDatabaseUrl): one HTTP server on 127.0.0.1 that answers
// what a test seeded, records every request, and serves `*.json` reads and streams from an in-memory JSON tree.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Backend;

public sealed class BackendStandIn : IDisposable
{
    private const int MaxBodyBytes = 16 * 1024 * 1024;
    private static readonly TimeSpan KeepAliveEvery = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan DisposeWait = TimeSpan.FromSeconds(3);
    private static readonly JsonSerializerOptions SeedJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private sealed record Route(string Method, string Path, string ContentType, Func<RecordedRequest, (int status, string body)> Answer);

    private readonly HttpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly RealtimeDatabase _db = new();
    private readonly List<Route> _routes = new();
    private readonly List<RecordedRequest> _requests = new();
    private readonly HashSet<Task> _inFlight = new();
    private readonly Task _acceptLoop;
    private int _disposed;

    /// <summary>Starts listening on 127.0.0.1 on a free port.</summary>
    public BackendStandIn()
    {
        for (var attempt = 1; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
            }
            catch (HttpListenerException) when (attempt < 10)
            {
                listener.Close(); // another process took the port in between: pick again
                continue;
            }
            _listener = listener;
            BaseUrl = $"http://127.0.0.1:{port}";
            break;
        }
        _acceptLoop = Task.Run(AcceptLoopAsync);
    }

    /// <summary>"http://127.0.0.1:{port}", no trailing slash.</summary>
    public string BaseUrl { get; }

    /// <summary>Every request received so far, oldest first (a snapshot).</summary>
    public IReadOnlyList<RecordedRequest> Requests
    {
        get { lock (_requests) return _requests.ToArray(); }
    }

    /// <summary>The latest request with this method ("*" for any) whose path contains <paramref name="pathContains"/>.</summary>
    public RecordedRequest? Last(string method, string pathContains)
    {
        lock (_requests)
            return _requests.LastOrDefault(r => MethodMatches(method, r.Method) && r.Path.Contains(pathContains, StringComparison.Ordinal));
    }

    public void ClearRequests()
    {
        lock (_requests) _requests.Clear();
    }

    /// <summary>Answers <paramref name="method"/> ("*" for any) on <paramref name="pathOrPrefix"/> (a path,
    /// or a prefix ending in "*") with this status and body. The latest matching seed wins.</summary>
    public void Seed(string method, string pathOrPrefix, int status, string body, string contentType = "application/json") =>
        AddRoute(new Route(method, pathOrPrefix, contentType, _ => (status, body)));

    /// <summary>Answers 200 with <paramref name="json"/> serialised.</summary>
    public void Seed(string method, string path, object json) =>
        Seed(method, path, 200, JsonSerializer.Serialize(json, json.GetType(), SeedJson));

    /// <summary>Answers with what <paramref name="handler"/> returns for each request (JSON content type).</summary>
    public void SeedHandler(string method, string path, Func<RecordedRequest, (int status, string body)> handler) =>
        AddRoute(new Route(method, path, "application/json", handler));

    /// <summary>Sets (null removes) the realtime database node at a path like "resto_shift/123"; open streams are told.</summary>
    public void SetDb(string path, JsonNode? value) => _db.Put(RealtimeDatabase.Segments(path), value);

    private void AddRoute(Route route)
    {
        var path = route.Path.StartsWith('/') ? route.Path : "/" + route.Path;
        lock (_routes) _routes.Add(route with { Path = path });
    }

    private static bool MethodMatches(string wanted, string actual) =>
        wanted == "*" || string.Equals(wanted, actual, StringComparison.OrdinalIgnoreCase);

    private static bool PathMatches(string seeded, string path) =>
        seeded.EndsWith('*') ? path.StartsWith(seeded[..^1], StringComparison.Ordinal) : path == seeded;

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (_stop.IsCancellationRequested) { return; }
            catch (HttpListenerException) { continue; }

            var task = Task.Run(() => HandleAsync(context));
            lock (_inFlight) _inFlight.Add(task);
            _ = task.ContinueWith(t => { lock (_inFlight) _inFlight.Remove(t); }, TaskScheduler.Default);
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var request = context.Request;
            var raw = request.RawUrl ?? "/";
            var q = raw.IndexOf('?');
            var path = q < 0 ? raw : raw[..q];
            var query = q < 0 ? "" : raw[(q + 1)..];
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in request.Headers.AllKeys)
                if (name is not null) headers[name] = request.Headers[name] ?? "";
            var body = await ReadBodyAsync(request.InputStream);
            if (body is null)
            {
                await WriteAsync(response, 413, """{"message":"body too large"}""", "application/json");
                return;
            }

            var recorded = new RecordedRequest(request.HttpMethod, path, query, headers, body);
            lock (_requests) _requests.Add(recorded);

            if (path.EndsWith(".json", StringComparison.Ordinal))
            {
                await HandleDbAsync(context, recorded);
                return;
            }

            Route? route;
            var decoded = Uri.UnescapeDataString(path);
            lock (_routes)
                route = _routes.LastOrDefault(r => MethodMatches(r.Method, recorded.Method)
                    && (PathMatches(r.Path, path) || PathMatches(r.Path, decoded)));
            if (route is null)
            {
                await WriteAsync(response, 404, """{"message":"not seeded"}""", "application/json");
                return;
            }

            int status;
            string text;
            try
            {
                (status, text) = route.Answer(recorded);
            }
            catch (Exception ex)
            {
                (status, text) = (500, new JsonObject { ["message"] = "seeded handler threw: " + ex.Message }.ToJsonString());
            }
            await WriteAsync(response, status, text, route.ContentType);
        }
        catch (Exception)
        {
            // The client went away or the server is stopping.
            try { response.Abort(); } catch (Exception) { }
        }
    }

    private async Task HandleDbAsync(HttpListenerContext context, RecordedRequest request)
    {
        // The query string is never read, so parameters the Firebase REST API honours, such as
        // auth, shallow or orderBy, change nothing here, and every read is allowed whatever
        // credentials it carries.
        var path = RealtimeDatabase.Segments(request.Path);
        // Only reads and streams are served on `.json` paths; any other method gets 405 here,
        // while the Firebase Realtime Database REST API also accepts PUT, PATCH, POST and DELETE.
        if (request.Method.ToUpperInvariant() != "GET")
        {
            await WriteAsync(context.Response, 405, """{"error":"Method not allowed."}""", "application/json");
            return;
        }
        if (request.Headers.TryGetValue("Accept", out var accept) && accept.Contains("text/event-stream", StringComparison.OrdinalIgnoreCase))
            await StreamAsync(context.Response, path);
        else
            await WriteAsync(context.Response, 200, _db.Get(path)?.ToJsonString() ?? "null", "application/json");
    }

    /// <summary>Server-Sent Events for one path until the server stops or the client goes away.</summary>
    private async Task StreamAsync(HttpListenerResponse response, string[] path)
    {
        var listener = _db.Listen(path);
        var ended = false;
        try
        {
            response.StatusCode = 200;
            response.ContentType = "text/event-stream";
            response.Headers["Cache-Control"] = "no-cache";
            response.SendChunked = true;
            var output = response.OutputStream;
            var events = listener.Events.Reader;

            while (true)
            {
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                wait.CancelAfter(KeepAliveEvery);
                bool more;
                try
                {
                    more = await events.WaitToReadAsync(wait.Token);
                }
                catch (OperationCanceledException) when (!_stop.IsCancellationRequested)
                {
                    await WriteTextAsync(output, "event: keep-alive\ndata: null\n\n");
                    continue;
                }
                if (!more) break;
                while (events.TryRead(out var ev)) await WriteTextAsync(output, ev);
            }
            ended = true;
        }
        catch (Exception)
        {
            // Stopped, or the client went away (the next write fails).
            ended = _stop.IsCancellationRequested;
        }
        finally
        {
            _db.Unlisten(listener);
            try
            {
                if (ended) response.Close(); else response.Abort();
            }
            catch (Exception) { }
        }
    }

    private async Task WriteTextAsync(Stream output, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        await output.WriteAsync(bytes, _stop.Token);
        await output.FlushAsync(_stop.Token);
    }

    private static async Task WriteAsync(HttpListenerResponse response, int status, string body, string contentType)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        response.StatusCode = status;
        if (bytes.Length > 0) response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    /// <summary>The body as UTF-8 text, or null when it is larger than <see cref="MaxBodyBytes"/>.</summary>
    private static async Task<string?> ReadBodyAsync(Stream input)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await input.ReadAsync(chunk)) > 0)
        {
            if (buffer.Length + read > MaxBodyBytes) return null;
            buffer.Write(chunk, 0, read);
        }
        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    /// <summary>Stops listening and ends open streams; waits a bounded time for requests in flight.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stop.Cancel();
        _db.CloseAll();
        Task[] inFlight;
        lock (_inFlight) inFlight = _inFlight.ToArray();
        try { Task.WaitAll(inFlight, DisposeWait); } catch (Exception) { }
        try { _listener.Close(); } catch (Exception) { }
        try { _acceptLoop.Wait(DisposeWait); } catch (Exception) { }
    }
}
