// Stands in for the merchant's Firebase-style realtime database (AppConfig.FirebaseDatabaseUrl):
// the in-memory JSON tree behind `{url}/{path}.json` and the listeners that receive
// Server-Sent Events (`event: put`) when the tree changes.
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Backend;

internal sealed class RealtimeDatabase
{
    private const int MaxQueuedEvents = 1024;

    private readonly object _gate = new();
    private readonly List<Listener> _listeners = new();
    private JsonNode? _root;

    /// <summary>A stream of SSE event texts for one listened path.</summary>
    internal sealed class Listener(string[] path)
    {
        public string[] Path { get; } = path;
        public Channel<string> Events { get; } = Channel.CreateBounded<string>(
            new BoundedChannelOptions(MaxQueuedEvents) { SingleReader = true });
    }

    /// <summary>Splits "a/b/c.json" or "/a/b" into unescaped segments; "" or "/" is the root.</summary>
    public static string[] Segments(string path)
    {
        if (path.EndsWith(".json", StringComparison.Ordinal)) path = path[..^".json".Length];
        return path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
    }

    public JsonNode? Get(string[] path)
    {
        lock (_gate) return Find(path)?.DeepClone();
    }

    public void Put(string[] path, JsonNode? value)
    {
        lock (_gate)
        {
            value = Normalize(value?.DeepClone());
            SetCore(path, value);
            Notify(path, value);
        }
    }

    public Listener Listen(string[] path)
    {
        lock (_gate)
        {
            var listener = new Listener(path);
            listener.Events.Writer.TryWrite(Event("/", Find(path)));
            _listeners.Add(listener);
            return listener;
        }
    }

    public void Unlisten(Listener listener)
    {
        lock (_gate) _listeners.Remove(listener);
        listener.Events.Writer.TryComplete();
    }

    /// <summary>Ends every open stream.</summary>
    public void CloseAll()
    {
        lock (_gate)
        {
            foreach (var listener in _listeners) listener.Events.Writer.TryComplete();
            _listeners.Clear();
        }
    }

    private JsonNode? Find(string[] path)
    {
        var node = _root;
        foreach (var segment in path)
        {
            node = node switch
            {
                JsonObject obj => obj[segment],
                JsonArray arr when int.TryParse(segment, out var i) && i >= 0 && i < arr.Count => arr[i],
                _ => null,
            };
            if (node is null) return null;
        }
        return node;
    }

    private void SetCore(string[] path, JsonNode? value)
    {
        if (path.Length == 0) { _root = value; return; }
        if (value is null) { Remove(path); return; }

        if (_root is not JsonObject) _root = new JsonObject();
        var parent = (JsonObject)_root;
        foreach (var segment in path[..^1])
        {
            // Any child that is not an object, an array included, is replaced by an empty object,
            // so a write below an array drops the array's other elements; Firebase, which stores
            // arrays as objects keyed by index, keeps those siblings.
            if (parent[segment] is not JsonObject child)
            {
                child = new JsonObject();
                parent[segment] = child;
            }
            parent = child;
        }
        parent[path[^1]] = value;
    }

    /// <summary>Removes the node at <paramref name="path"/> and any parents left empty, as the database does.</summary>
    private void Remove(string[] path)
    {
        var chain = new List<JsonObject>();
        JsonNode? node = _root;
        foreach (var segment in path[..^1])
        {
            // A path that passes through an array removes nothing here, while Firebase deletes the
            // element, since it addresses array entries by index like object keys.
            if (node is not JsonObject obj) return;
            chain.Add(obj);
            node = obj[segment];
        }
        if (node is not JsonObject last) return;
        last.Remove(path[^1]);
        chain.Add(last);
        for (var i = chain.Count - 1; i > 0 && chain[i].Count == 0; i--) chain[i - 1].Remove(path[i - 1]);
        if (chain[0].Count == 0) _root = null;
    }

    /// <summary>The database keeps no nulls and no empty objects or arrays.</summary>
    private static JsonNode? Normalize(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var key in obj.Select(kv => kv.Key).ToList())
                {
                    if (Normalize(obj[key]) is null) obj.Remove(key);
                }
                return obj.Count == 0 ? null : obj;
            case JsonArray arr:
                // Arrays are returned as given, so nulls and empty objects inside them are kept
                // here, unlike Firebase, which stores no null or empty value at any depth.
                return arr.Count == 0 ? null : arr;
            default:
                return node;
        }
    }

    private void Notify(string[] changed, JsonNode? data)
    {
        foreach (var listener in _listeners.ToList())
        {
            string ev;
            if (StartsWith(changed, listener.Path))
            {
                ev = Event("/" + string.Join('/', changed[listener.Path.Length..]), data);
            }
            else if (StartsWith(listener.Path, changed))
            {
                // A change above the listened path: resend the listened node.
                ev = Event("/", Find(listener.Path));
            }
            else continue;

            if (!listener.Events.Writer.TryWrite(ev))
            {
                // A listener that stopped reading is dropped rather than buffered without end.
                listener.Events.Writer.TryComplete();
                _listeners.Remove(listener);
            }
        }
    }

    private static bool StartsWith(string[] path, string[] prefix) =>
        path.Length >= prefix.Length && path.AsSpan(0, prefix.Length).SequenceEqual(prefix);

    private static string Event(string path, JsonNode? data) =>
        $"event: put\ndata: {new JsonObject { ["path"] = path, ["data"] = data?.DeepClone() }.ToJsonString()}\n\n";
}
