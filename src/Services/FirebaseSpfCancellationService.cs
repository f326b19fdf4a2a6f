/*
 * Watches the "{userId}_spf" node of the Firebase Realtime Database and calls back with the child
 * key and connectorIdx for records whose status is "cancel" and whose updatedAt is new or changed.
 * StartListening stops any earlier listener, takes a new generation and token under a lock, and
 * starts InitAndListenAsync without awaiting it. That method reads the node once to seed
 * timestamps, subscribes to the stream, stores the client and subscription if still current, and
 * retries every five seconds after a failure. StopListening bumps the generation, cancels the
 * token, and disposes the client and subscription.
 */
using System.Diagnostics;
using Ralvelia.Config;
using Firebase.Database;
using Firebase.Database.Query;
using Firebase.Database.Streaming;

namespace Ralvelia.Services;

/// <summary>
/// SPF cancellation listening (Firebase RTDB)
/// </summary>
public sealed class FirebaseSpfCancellationService : IFirebaseSpfCancellationService
{
    /// <summary>
    /// Seeded from records of every status, so a record already present that later turns "cancel"
    /// is reported only if its updatedAt also changes.
    /// </summary>
    private readonly Dictionary<string, long> _lastTimestamps =
        new(StringComparer.Ordinal);

    private readonly object _sync = new();

    private FirebaseClient? _client;
    private IDisposable? _subscription;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Incremented by each start and stop; async work that holds an older value discards its
    /// results.
    /// </summary>
    private int _generation;

    /// <summary>
    /// Start SPF cancellation listening for the specified user.
    /// </summary>
    public void StartListening(int userId, Action<string, string> onCancellation)
    {
        StopListening();

        if (string.IsNullOrWhiteSpace(AppConfig.FirebaseDatabaseUrl))
        {
            Debug.WriteLine("[Firebase SPF Cancel] FirebaseDatabaseUrl is not configured");
            return;
        }

        int gen;
        CancellationToken ct;
        lock (_sync)
        {
            _lastTimestamps.Clear();
            _cts = new CancellationTokenSource();
            // The captured value lets the unawaited init notice if a stop or restart happens
            // before it finishes.
            gen = ++_generation;
            ct = _cts.Token;
        }

        _ = InitAndListenAsync(userId, onCancellation, gen, ct);
    }

    private async Task InitAndListenAsync(
        int userId, Action<string, string> onCancellation, int generation, CancellationToken ct)
    {
        FirebaseClient? client = null;
        try
        {
            client = new FirebaseClient(AppConfig.FirebaseDatabaseUrl);
            // E.g. user 7 reads and streams "7_spf".
            var path = $"{userId}_spf";

            // Pre-fetch existing data (verify read permission + prevent duplicate INSERT)
            var existing = await client
                .Child(path)
                .OnceSingleAsync<Dictionary<string, SpfCancellationNode>>();

            // Stale after the read, so it returns before touching the shared timestamps.
            if (ct.IsCancellationRequested || generation != Volatile.Read(ref _generation))
            {
                client.Dispose();
                return;
            }

            if (existing != null)
            {
                foreach (var (key, node) in existing)
                {
                    if (node?.updatedAt is { } ts)
                        _lastTimestamps[key] = ts;
                }
            }

            var subscription = client
                .Child(path)
                .AsObservable<SpfCancellationNode>()
                .Subscribe(
                    item => HandleItem(item.Key, item.Object, onCancellation),
                    ex => Debug.WriteLine($"[Firebase SPF Cancel] {ex.Message}"));

            lock (_sync)
            {
                // A stop between subscribing and this lock would otherwise leave a live
                // subscription stored after the listener was stopped.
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
            Debug.WriteLine($"[Firebase SPF Cancel] {ex.Message}");
            client?.Dispose();
            // If generation has changed, a new listener was already started → no side effects
            if (generation != Volatile.Read(ref _generation) || ct.IsCancellationRequested)
                return;

            // Retry the initial read until it succeeds or listening is stopped/restarted.
            try
            {
                // The delay token is cancelled by StopListening, which ends the retry loop without
                // another attempt.
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (generation != Volatile.Read(ref _generation))
                return;
            // The retry reuses the same generation and token, so each attempt is still invalidated
            // by a later stop or start.
            _ = InitAndListenAsync(userId, onCancellation, generation, ct);
        }
    }

    private void HandleItem(
        string orderId, SpfCancellationNode? node, Action<string, string> onCancellation)
    {
        if (node == null)
            return;

        // Events without a timestamp are never reported.
        if (node.updatedAt is not { } ts)
            return;

        // Only cancel
        if (!string.Equals(node.status, "cancel", StringComparison.OrdinalIgnoreCase))
            return;

        // Non-cancel events return before this point and do not update the map. So with a stored
        // 500, a "cancel" event carrying 500 is skipped, while one carrying 600 is reported and
        // stored.
        if (!_lastTimestamps.TryGetValue(orderId, out var existing) || ts != existing)
        {
            _lastTimestamps[orderId] = ts;
            onCancellation(orderId, node.connectorIdx);
        }
    }

    /// <summary>
    /// Stop listening.
    /// </summary>
    public void StopListening()
    {
        lock (_sync)
        {
            // Incremented before anything is disposed, so an init that reaches its lock afterwards
            // disposes its own resources.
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
    /// Calling StartListening after this sets everything up again.
    /// </summary>
    public void Dispose() => StopListening();

    /// <summary>
    /// SPF cancellation node structure.
    /// </summary>
    private sealed class SpfCancellationNode
    {
        public string? connectorIdx { get; set; }
        /// <summary>
        /// HandleItem compares this with "cancel", ignoring case.
        /// </summary>
        public string? status { get; set; }
        public long? updatedAt { get; set; }
    }
}
