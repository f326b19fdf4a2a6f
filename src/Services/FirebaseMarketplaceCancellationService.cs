/*
 * Watches one per-user node of the Firebase Realtime Database for marketplace cancellation records
 * and passes each new or changed record to a caller-supplied callback. StartListening first stops
 * any running listener, then bumps a generation counter under a lock and starts InitAndListenAsync
 * without awaiting it. That method reads the node once to seed the last-seen timestamps,
 * subscribes to the stream, and stores the client and subscription only if its generation is still
 * current. HandleItem compares each streamed updatedAt with the stored one. StopListening
 * invalidates the generation and releases everything, and the subclasses only supply the
 * marketplace name.
 */
using System.Diagnostics;
using Ralvelia.Config;
using Firebase.Database;
using Firebase.Database.Query;
using Firebase.Database.Streaming;

namespace Ralvelia.Services;

/// <summary>
/// Shopee / TikTok Shop cancellation listening (Firebase RTDB)
/// </summary>
public abstract class FirebaseMarketplaceCancellationService : IFirebaseMarketplaceCancellationService
{
    private readonly string _marketplace;
    private readonly string _logTag;

    /// <summary>
    /// Last updatedAt per child key, compared ordinally; a record whose streamed timestamp equals
    /// the stored one is not reported again.
    /// </summary>
    private readonly Dictionary<string, long> _lastTimestamps =
        new(StringComparer.Ordinal);

    private readonly object _sync = new();

    private FirebaseClient? _client;
    private IDisposable? _subscription;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Changed by every start and stop; an async init compares its captured copy with this to learn
    /// whether it has been superseded.
    /// </summary>
    private int _generation;

    protected FirebaseMarketplaceCancellationService(string marketplace)
    {
        _marketplace = marketplace;
        _logTag = $"[Firebase {marketplace} Cancel]";
    }

    public void StartListening(int userId, Action<string, string> onCancellation)
    {
        StopListening();

        if (string.IsNullOrWhiteSpace(AppConfig.FirebaseDatabaseUrl))
        {
            Debug.WriteLine($"{_logTag} FirebaseDatabaseUrl is not configured");
            return;
        }

        int gen;
        CancellationToken ct;
        lock (_sync)
        {
            _lastTimestamps.Clear();
            _cts = new CancellationTokenSource();
            // E.g. if StopListening runs after this (3 becomes 4), the pending init sees 3 != 4
            // and disposes its own client.
            gen = ++_generation;
            ct = _cts.Token;
        }

        // Not awaited; failures are logged and retried inside the method itself.
        _ = InitAndListenAsync(userId, onCancellation, gen, ct);
    }

    private async Task InitAndListenAsync(
        int userId, Action<string, string> onCancellation, int generation, CancellationToken ct)
    {
        FirebaseClient? client = null;
        try
        {
            client = new FirebaseClient(AppConfig.FirebaseDatabaseUrl);
            // E.g. user 42 with marketplace "shopee" gives "42_shopee".
            var path = $"{userId}_{_marketplace}";

            // Pre-fetch existing data (verify read permission + prevent duplicate INSERT)
            var existing = await client
                .Child(path)
                .OnceSingleAsync<Dictionary<string, MarketplaceCancellationNode>>();

            // A stop or restart during the read makes this init stale, so it seeds nothing and
            // drops its client.
            if (ct.IsCancellationRequested || generation != Volatile.Read(ref _generation))
            {
                client.Dispose();
                return;
            }

            if (existing != null)
            {
                foreach (var (key, node) in existing)
                {
                    // Children without updatedAt are not seeded, so their first streamed event
                    // will be reported.
                    if (node?.updatedAt is { } ts)
                        _lastTimestamps[key] = ts;
                }
            }

            var subscription = client
                .Child(path)
                .AsObservable<MarketplaceCancellationNode>()
                .Subscribe(
                    item => HandleItem(item.Key, item.Object, onCancellation),
                    ex => Debug.WriteLine($"{_logTag} {ex.Message}"));

            // Checked again under the lock because a stop can land between subscribing and here;
            // otherwise a stale subscription could be stored and never disposed.
            lock (_sync)
            {
                if (generation != _generation)
                {
                    subscription.Dispose();
                    client.Dispose();
                    return;
                }
                _client = client;
                _subscription = subscription;
            }
        }
        catch (OperationCanceledException)
        {
            // StopListening → operation cancelled is normal
            client?.Dispose();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"{_logTag} {ex.Message}");
            client?.Dispose();
            // If generation has changed, a new listener was already started → no side effects
            if (generation != Volatile.Read(ref _generation) || ct.IsCancellationRequested)
                return;

            // Retry the initial read until it succeeds or listening is stopped/restarted.
            try
            {
                // Waits five seconds before the next attempt; cancellation from StopListening ends
                // the wait and the retry chain.
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (generation != Volatile.Read(ref _generation))
                return;
            // The retry keeps the same generation and token, so a later stop or start still ends
            // it.
            _ = InitAndListenAsync(userId, onCancellation, generation, ct);
        }
    }

    private void HandleItem(
        string orderId, MarketplaceCancellationNode? node, Action<string, string> onCancellation)
    {
        if (node == null)
            return;

        if (node.updatedAt is not { } ts)
            return;

        // Reports when the key is unseen or its timestamp differs: stored 1000 and streamed 1000
        // is skipped, while 1001 is reported and stored. status is not checked here.
        if (!_lastTimestamps.TryGetValue(orderId, out var existing) || ts != existing)
        {
            _lastTimestamps[orderId] = ts;
            onCancellation(orderId, node.connectorIdx);
        }
    }

    public void StopListening()
    {
        lock (_sync)
        {
            // Bumped first so an init still in flight sees the mismatch and disposes its own
            // client instead of storing it.
            ++_generation;
            _subscription?.Dispose();
            _subscription = null;
            _client?.Dispose();
            _client = null;
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            _lastTimestamps.Clear();
        }
    }

    /// <summary>
    /// Only stops listening, and StartListening recreates the token source and client, so the
    /// instance can be started again.
    /// </summary>
    public void Dispose() => StopListening();

    private sealed class MarketplaceCancellationNode
    {
        public string? connectorIdx { get; set; }
        public string? status { get; set; }
        public long? updatedAt { get; set; }
    }
}

/// <summary>
/// Service that listens to Shopee cancellation status changes
/// </summary>
public sealed class FirebaseShopeeCancellationService : FirebaseMarketplaceCancellationService, IFirebaseShopeeCancellationService
{
    /// <summary>
    /// Gives the path "{userId}_shopee" and the log tag "[Firebase shopee Cancel]".
    /// </summary>
    public FirebaseShopeeCancellationService() : base("shopee") { }
}

/// <summary>
/// Service that listens to TikTok Shop cancellation status changes
/// </summary>
public sealed class FirebaseTiktokCancellationService : FirebaseMarketplaceCancellationService, IFirebaseTiktokCancellationService
{
    /// <summary>
    /// Gives the path "{userId}_tiktok" and the log tag "[Firebase tiktok Cancel]".
    /// </summary>
    public FirebaseTiktokCancellationService() : base("tiktok") { }
}
