// Stands in for the merchant's Firebase-style realtime database (AppConfig.FirebaseDatabaseUrl):
// the in-memory JSON tree behind `{url}/{path}.json`, its push keys, and the listeners that
// receive Server-Sent Events (`event: put` / `event: patch`) when the tree changes.
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Backend;

internal sealed class RealtimeDatabase
{
    private const string PushChars = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";
    private const int MaxQueuedEvents = 1024;

    private readonly object _gate = new();
    private readonly List<Listener> _listeners = new();
    private JsonNode? _root;
    private long _lastPushTime;
    private readonly int[] _lastPushRandom = new int[12];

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

    public JsonNode? Put(string[] path, JsonNode? value)
    {
        lock (_gate)
        {
            value = Normalize(value?.DeepClone());
            SetCore(path, value);
            Notify(path, "put", value);
            return value?.DeepClone();
        }
    }

    /// <summary>Adds <paramref name="value"/> under a new, increasing push key and returns the key.</summary>
    public string Push(string[] path, JsonNode? value)
    {
        lock (_gate)
        {
            var key = NextPushKey();
            value = Normalize(value?.DeepClone());
            string[] childPath = [.. path, key];
            SetCore(childPath, value);
            Notify(childPath, "put", value);
            return key;
        }
    }

    /// <summary>Sets each child of <paramref name="changes"/> (keys may be "a/b" paths) under <paramref name="path"/>.</summary>
    public void Patch(string[] path, JsonObject changes)
    {
        lock (_gate)
        {
            var applied = new JsonObject();
            foreach (var (key, child) in changes)
            {
                var value = Normalize(child?.DeepClone());
                SetCore([.. path, .. Segments(key)], value);
                applied[key] = value?.DeepClone();
            }
            Notify(path, "patch", applied);
        }
    }

    public Listener Listen(string[] path)
    {
        lock (_gate)
        {
            var listener = new Listener(path);
            listener.Events.Writer.TryWrite(Event("put", "/", Find(path)));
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
                return arr.Count == 0 ? null : arr;
            default:
                return node;
        }
    }

    private void Notify(string[] changed, string kind, JsonNode? data)
    {
        foreach (var listener in _listeners.ToList())
        {
            string ev;
            if (StartsWith(changed, listener.Path))
            {
                ev = Event(kind, "/" + string.Join('/', changed[listener.Path.Length..]), data);
            }
            else if (StartsWith(listener.Path, changed))
            {
                // A change above the listened path: resend the listened node when it may have changed.
                var below = listener.Path[changed.Length];
                if (kind == "patch" && data is JsonObject patch && !patch.Any(kv => Segments(kv.Key).FirstOrDefault() == below))
                    continue;
                ev = Event("put", "/", Find(listener.Path));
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

    private static string Event(string kind, string path, JsonNode? data) =>
        $"event: {kind}\ndata: {new JsonObject { ["path"] = path, ["data"] = data?.DeepClone() }.ToJsonString()}\n\n";

    /// <summary>A 20-character key like the database's push ids: 8 time characters and 12 random ones,
    /// increasing even within one millisecond.</summary>
    private string NextPushKey()
    {
        var now = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _lastPushTime);
        if (now == _lastPushTime)
        {
            var i = _lastPushRandom.Length - 1;
            for (; i >= 0 && _lastPushRandom[i] == 63; i--) _lastPushRandom[i] = 0;
            if (i >= 0) _lastPushRandom[i]++;
        }
        else
        {
            for (var i = 0; i < _lastPushRandom.Length; i++) _lastPushRandom[i] = Random.Shared.Next(64);
        }
        _lastPushTime = now;

        var key = new char[20];
        for (var i = 7; i >= 0; i--, now /= 64) key[i] = PushChars[(int)(now % 64)];
        for (var i = 0; i < 12; i++) key[8 + i] = PushChars[_lastPushRandom[i]];
        return new string(key);
    }
}
