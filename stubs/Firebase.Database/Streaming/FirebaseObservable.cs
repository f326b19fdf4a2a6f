// Stand-in for the FirebaseDatabase.net package (not served by the registry): only the members this program calls.
// The stream of a location over the REST protocol's server-sent events ("event: put|patch|keep-alive|cancel|auth_revoked",
// "data: {"path": "/...", "data": ...}"), with a local copy of the location's tree so that every event carries a whole node.
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Firebase.Database.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Firebase.Database.Streaming;

internal sealed class FirebaseObservable<T> : IObservable<FirebaseEvent<T>>
{
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(2);
    // The server sends a keep-alive every 30 s; silence for longer than this means a dead connection.
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(90);

    private readonly FirebaseQuery _query;
    private readonly EventHandler<ContinueExceptionEventArgs<FirebaseException>>? _exceptionHandler;
    private readonly string? _elementRoot;

    public FirebaseObservable(FirebaseQuery query,
        EventHandler<ContinueExceptionEventArgs<FirebaseException>>? exceptionHandler, string? elementRoot)
    {
        _query = query;
        _exceptionHandler = exceptionHandler;
        _elementRoot = string.IsNullOrEmpty(elementRoot) ? null : elementRoot;
    }

    public IDisposable Subscribe(IObserver<FirebaseEvent<T>> observer)
    {
        ArgumentNullException.ThrowIfNull(observer);
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_query.Client.DisposedToken);
        _ = Task.Run(() => RunAsync(observer, cts));
        return new Subscription(cts);
    }

    private async Task RunAsync(IObserver<FirebaseEvent<T>> observer, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        var url = _query.BuildUrl();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Each connection starts from the server's full snapshot, so the copy starts empty.
                var tree = new Tree();
                FirebaseException? failure = null;
                try
                {
                    await ListenAsync(url, tree, observer, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (FirebaseException ex)
                {
                    failure = ex;
                }
                catch (Exception ex)
                {
                    failure = new FirebaseException(url, null, 0, ex);
                }

                if (failure != null)
                {
                    var args = new ContinueExceptionEventArgs<FirebaseException>(IsTransient(failure.StatusCode));
                    try { _exceptionHandler?.Invoke(this, args); }
                    catch (Exception ex) { Debug.WriteLine($"[Firebase stream] exception handler threw: {ex.Message}"); }
                    if (!args.IgnoreAndContinue)
                    {
                        if (!ct.IsCancellationRequested) observer.OnError(failure);
                        return;
                    }
                }

                try { await Task.Delay(ReconnectDelay, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
        finally
        {
            cts.Dispose();
        }
    }

    /// <summary>No answer, a timeout, throttling or a server error is worth a reconnect; a refusal (4xx) is not.</summary>
    private static bool IsTransient(HttpStatusCode status) =>
        status == 0 || status == HttpStatusCode.RequestTimeout || (int)status == 429 || (int)status >= 500;

    private async Task ListenAsync(string url, Tree tree, IObserver<FirebaseEvent<T>> observer, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        using var response = await _query.Client.HttpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new FirebaseException(url, body, response.StatusCode);
        }

        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);

        string? eventName = null;
        var data = new StringBuilder();
        while (true)
        {
            idle.CancelAfter(IdleTimeout);
            string? line;
            try
            {
                line = await reader.ReadLineAsync(idle.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new FirebaseException(url, null, 0, new TimeoutException($"Nothing received for {IdleTimeout.TotalSeconds} s."));
            }

            // The server closed the stream: the caller reconnects.
            if (line == null) return;

            if (line.Length == 0)
            {
                if (eventName != null) Dispatch(url, eventName, data.ToString(), tree, observer);
                eventName = null;
                data.Clear();
                continue;
            }
            if (line[0] == ':') continue; // comment line

            var colon = line.IndexOf(':');
            var field = colon < 0 ? line : line[..colon];
            var value = colon < 0 ? string.Empty : line[(colon + 1)..];
            if (value.StartsWith(' ')) value = value[1..];
            if (field == "event") eventName = value;
            else if (field == "data")
            {
                if (data.Length > 0) data.Append('\n');
                data.Append(value);
            }
        }
    }

    private void Dispatch(string url, string eventName, string data, Tree tree, IObserver<FirebaseEvent<T>> observer)
    {
        switch (eventName)
        {
            case "put":
            case "patch":
                break;
            case "cancel":
                // The security rules no longer let this location be read.
                throw new FirebaseException(url, data, HttpStatusCode.Forbidden);
            case "auth_revoked":
                throw new FirebaseException(url, data, HttpStatusCode.Unauthorized);
            default:
                return; // keep-alive and anything unknown
        }

        JObject payload;
        try
        {
            payload = JObject.Parse(data);
        }
        catch (JsonException ex)
        {
            throw new FirebaseException(url, data, 0, ex);
        }

        var path = Tree.Split(payload.Value<string>("path") ?? "/");
        var value = payload["data"];

        // Keys of the first level below the location that this event changed.
        var touched = new List<string>();
        void Touch(string key)
        {
            if (!touched.Contains(key)) touched.Add(key);
        }

        if (eventName == "put")
        {
            if (path.Length == 0)
            {
                foreach (var (key, _) in Tree.Children(tree.Root)) Touch(key);
                foreach (var (key, _) in Tree.Children(value)) Touch(key);
            }
            else Touch(path[0]);
            tree.Set(path, value);
        }
        else if (value is JObject updates)
        {
            foreach (var property in updates.Properties())
            {
                var full = path.Concat(Tree.Split(property.Name)).ToArray();
                if (full.Length == 0) continue;
                Touch(full[0]);
                tree.Set(full, property.Value);
            }
        }

        if (_elementRoot != null)
        {
            Emit(observer, _elementRoot, tree.Root);
            return;
        }
        foreach (var key in touched)
            Emit(observer, key, Tree.Child(tree.Root, key));
    }

    private static void Emit(IObserver<FirebaseEvent<T>> observer, string key, JToken? node)
    {
        FirebaseEvent<T> evt;
        if (node == null)
        {
            evt = new FirebaseEvent<T>(key, default!);
        }
        else
        {
            try
            {
                evt = new FirebaseEvent<T>(key, node.ToObject<T>()!);
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException or FormatException or InvalidCastException)
            {
                // A node of another shape than T is skipped; the stream goes on.
                Debug.WriteLine($"[Firebase stream] node '{key}' is not a {typeof(T).Name}: {ex.Message}");
                return;
            }
        }

        try
        {
            observer.OnNext(evt);
        }
        catch (Exception ex)
        {
            // A failing observer must not break the connection (a reconnect would replay everything).
            Debug.WriteLine($"[Firebase stream] observer threw: {ex.Message}");
        }
    }

    private sealed class Subscription : IDisposable
    {
        private readonly CancellationTokenSource _cts;
        private int _disposed;

        public Subscription(CancellationTokenSource cts) => _cts = cts;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            try { _cts.Cancel(); }
            catch (ObjectDisposedException) { /* the stream had already ended */ }
        }
    }

    /// <summary>The local copy of the location's JSON tree. Empty objects and nulls count as absent, as on the server.</summary>
    private sealed class Tree
    {
        public JToken? Root { get; private set; }

        public static string[] Split(string path) => path.Split('/', StringSplitOptions.RemoveEmptyEntries);

        private static bool IsAbsent(JToken? token) =>
            token == null || token.Type == JTokenType.Null || (token is JContainer c && !c.HasValues);

        public static IEnumerable<(string Key, JToken Value)> Children(JToken? node)
        {
            if (node is JObject obj)
            {
                foreach (var p in obj.Properties())
                    if (!IsAbsent(p.Value)) yield return (p.Name, p.Value);
            }
            else if (node is JArray array)
            {
                for (var i = 0; i < array.Count; i++)
                    if (!IsAbsent(array[i])) yield return (i.ToString(), array[i]);
            }
        }

        public static JToken? Child(JToken? node, string key)
        {
            JToken? child = node switch
            {
                JObject obj => obj[key],
                JArray array when int.TryParse(key, out var i) && i >= 0 && i < array.Count => array[i],
                _ => null
            };
            return IsAbsent(child) ? null : child;
        }

        public void Set(string[] path, JToken? value)
        {
            value = IsAbsent(value) ? null : value!.DeepClone();
            if (path.Length == 0)
            {
                Root = value;
                return;
            }

            var rootObj = AsObject(Root);
            if (value == null)
            {
                if (rootObj == null) return;
                Root = RemoveAt(rootObj, path, 0) ? null : rootObj;
                return;
            }

            var node = rootObj ?? new JObject();
            Root = node;
            for (var i = 0; i < path.Length - 1; i++)
                node = ChildObject(node, path[i]);
            node[path[^1]] = value;
        }

        /// <summary>The object under node[key], made (or converted from an array or a value) and attached if need be.</summary>
        private static JObject ChildObject(JObject node, string key)
        {
            var existing = node[key];
            if (existing is JObject obj) return obj;
            var made = AsObject(existing) ?? new JObject();
            node[key] = made;
            return made;
        }

        /// <summary>An object as is, an array as an object keyed by index (how the server addresses it), anything else as null.</summary>
        private static JObject? AsObject(JToken? token)
        {
            if (token is JObject obj) return obj;
            if (token is not JArray array) return null;
            var converted = new JObject();
            for (var i = 0; i < array.Count; i++)
                if (!IsAbsent(array[i])) converted[i.ToString()] = array[i];
            return converted;
        }

        /// <summary>Removes the node at path[i..] below node and prunes parents left empty; true when node itself is left empty.</summary>
        private static bool RemoveAt(JObject node, string[] path, int i)
        {
            if (i == path.Length - 1) node.Remove(path[i]);
            else if (node[path[i]] is JObject or JArray)
            {
                if (RemoveAt(ChildObject(node, path[i]), path, i + 1)) node.Remove(path[i]);
            }
            return !node.HasValues;
        }
    }
}
