/*
 * Listens to a per-user shift node and passes each newly updated action to a single caller
 * callback. StartListening resets state, bumps a generation counter and starts an async
 * read-then-subscribe. A failed attempt is retried after 5 seconds until it succeeds or the
 * generation changes. The initial read seeds the last seen updatedAt, and items repeating that
 * value are skipped. StopListening and Dispose bump the generation and release the client,
 * subscription and token source under `_sync`.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Firebase.Database;
using Firebase.Database.Query;

namespace Ralvelia.Services;

/// <summary>
/// Mendengarkan firebase node "resto_shift/{userId}" memanfaatkan Server-Sent Events (SSE)
/// untuk mendapatkan notifikasi real-time tentang perubahan shift dari HP tanpa polling RTDB.
/// </summary>
public sealed class FirebaseRestoShiftService : IFirebaseRestoShiftService, IDisposable
{
    private readonly object _sync = new();
    private FirebaseClient? _client;
    private IDisposable? _subscription;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Last updatedAt seen; equal values in later items are treated as duplicates.
    /// </summary>
    private long? _lastUpdatedAt;
    /// <summary>
    /// Incremented by each StartListening and StopListening; pending attempts compare their
    /// captured value against it before touching shared fields.
    /// </summary>
    private int _generation;

    private sealed class RestoShiftNode
    {
        public string? action { get; set; }
        public long? updatedAt { get; set; }
    }

    public void StartListening(int userId, Action<string?> onShiftEvent)
    {
        StopListening();
        if (string.IsNullOrWhiteSpace(Config.AppConfig.FirebaseDatabaseUrl))
            return;

        int generation;
        CancellationToken ct;
        lock (_sync)
        {
            _lastUpdatedAt = null;
            _cts = new CancellationTokenSource();
            generation = ++_generation;
            ct = _cts.Token;
        }

        _ = InitAndListenAsync(userId, onShiftEvent, generation, ct);
    }

    /// <summary>
    /// A failure reschedules this same method with the same generation and token instead of
    /// looping, so each retry is a new fire-and-forget call.
    /// </summary>
    private async Task InitAndListenAsync(int userId, Action<string?> onShiftEvent, int generation, CancellationToken ct)
    {
        FirebaseClient? client = null;
        try
        {
            client = new FirebaseClient(Config.AppConfig.FirebaseDatabaseUrl);
            var path = $"resto_shift/{userId}";

            var initial = await client.Child(path).OnceSingleAsync<RestoShiftNode>();
            if (ct.IsCancellationRequested || generation != Volatile.Read(ref _generation))
            {
                client.Dispose();
                return;
            }
            if (initial?.updatedAt is not null)
                _lastUpdatedAt = initial.updatedAt;

            // No stream error handler is passed here, and the observable's error callback is
            // empty.
            IDisposable subscription = client
                .Child(path)
                .AsObservable<RestoShiftNode>(null, "shift")
                .Subscribe(
                    item => HandleItem(item.Object, onShiftEvent),
                    _ => { });

            lock (_sync)
            {
                // A newer StartListening or StopListening ran during the read, so this attempt's
                // resources are released rather than stored.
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
            // Cancellation ends the attempt without a retry.
            client?.Dispose();
        }
        catch (Exception)
        {
            client?.Dispose();
            if (generation != Volatile.Read(ref _generation) || ct.IsCancellationRequested)
                return;

            // Retry the initial read until it succeeds or listening is stopped/restarted.
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // Re-checked after the delay because StopListening may have run while waiting.
            if (generation != Volatile.Read(ref _generation))
                return;
            _ = InitAndListenAsync(userId, onShiftEvent, generation, ct);
        }
    }

    /// <summary>
    /// Drops items with no updatedAt or a repeated one, then forwards the action unless
    /// RestoShiftLocalActionGuard.ShouldIgnore rejects it.
    /// </summary>
    private void HandleItem(RestoShiftNode? node, Action<string?> onShiftEvent)
    {
        var updatedAt = node?.updatedAt;
        if (updatedAt is null)
            return;

        if (_lastUpdatedAt.HasValue && updatedAt.Value == _lastUpdatedAt.Value)
            return;

        // Recorded before the guard check, so an ignored action still counts as seen and is not
        // forwarded if it is delivered again.
        _lastUpdatedAt = updatedAt.Value;

        if (RestoShiftLocalActionGuard.ShouldIgnore(node?.action))
            return;

        onShiftEvent(node?.action);
    }

    public void StopListening()
    {
        lock (_sync)
        {
            // Bumping the generation first makes any pending attempt or retry return without
            // storing anything.
            _generation++;
            _subscription?.Dispose();
            _subscription = null;
            _client?.Dispose();
            _client = null;
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            _lastUpdatedAt = null;
        }
    }

    public void Dispose() => StopListening();
}
