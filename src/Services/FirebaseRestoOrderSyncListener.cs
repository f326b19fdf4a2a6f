/*
 * Keeps a caller informed of changes to a per-user order sync node by reading it once and then
 * holding a streaming subscription to it. Start stores three callbacks, bumps a generation counter
 * and launches a background loop that retries every 15 seconds until the read and subscribe
 * succeed. Stream items with a new updatedAt raise a CREATE or UPDATE signal. Connection flips
 * raise a connection callback, and every reconnect after the first connection also raises a
 * resync. Stop, Start and Dispose share the `_sync` lock and the generation counter, so callbacks
 * from a superseded run are dropped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Firebase.Database;
using Firebase.Database.Streaming;
using Firebase.Database.Query;

namespace Ralvelia.Services;

/// <summary>
/// Mendengarkan firebase node "resto_order_sync/{userId}" memanfaatkan Server-Sent Events (SSE) 
/// untuk mendapatkan notifikasi real-time instan tanpa polling RTDB yang memakan memori.
/// </summary>
public sealed class FirebaseRestoOrderSyncListener : IDisposable
{
    /// <summary>
    /// Guards the generation, client, subscription, token source and connection flags; callbacks
    /// are always invoked outside it.
    /// </summary>
    private readonly object _sync = new();
    private FirebaseClient? _client;
    private IDisposable? _subscription;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Every Start and Stop increments this; async work and stream callbacks capture the value at
    /// launch and stop acting once it differs.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Last updatedAt handled; an item whose updatedAt equals it produces no signal.
    /// </summary>
    private long? _lastUpdatedAt;
    private bool _connected;
    /// <summary>
    /// Set on the first successful connection of a run; distinguishes that first connection (no
    /// resync) from later reconnections (resync).
    /// </summary>
    private bool _hasConnectedBefore;
    private Action<RestoOrderSyncChangeType>? _onSignal;
    private Action? _onResync;
    private Action<bool>? _onConnectionChange;

    private static readonly TimeSpan RetryInitDelay = TimeSpan.FromSeconds(15);

    private sealed class RestoOrderSyncNode
    {
        public long? updatedAt { get; set; }
        public string? changeType { get; set; }
    }

    /// <summary>
    /// Stop runs first so the previous subscription and client are disposed and their callbacks
    /// cleared before the new ones are stored.
    /// </summary>
    public void Start(
        int userId,
        Action<RestoOrderSyncChangeType> onSignal,
        Action onResync,
        Action<bool> onConnectionChange)
    {
        Stop();
        int generation;
        CancellationToken ct;
        lock (_sync)
        {
            _onSignal = onSignal;
            _onResync = onResync;
            _onConnectionChange = onConnectionChange;
            _lastUpdatedAt = null;
            _connected = false;
            _hasConnectedBefore = false;
            _cts = new CancellationTokenSource();
            generation = ++_generation;
            ct = _cts.Token;
        }

        // Reports disconnected immediately, even when no URL is configured and no loop is started,
        // so the caller always begins from a known state.
        onConnectionChange(false);

        if (string.IsNullOrWhiteSpace(Config.AppConfig.FirebaseDatabaseUrl))
            return;

        // Not awaited; the loop's lifetime is bounded by the captured generation and token
        // instead.
        _ = InitAndListenLoopAsync(userId, generation, ct);
    }

    private bool IsCurrent(int generation, CancellationToken ct)
    {
        return !ct.IsCancellationRequested && generation == Volatile.Read(ref _generation);
    }

    /// <summary>
    /// Repeats read-then-subscribe until one attempt succeeds or the run is superseded; a
    /// successful subscribe returns and leaves the stream running.
    /// </summary>
    private async Task InitAndListenLoopAsync(int userId, int generation, CancellationToken ct)
    {
        var path = $"resto_order_sync/{userId}";

        while (IsCurrent(generation, ct))
        {
            FirebaseClient? client = null;
            
            // Buka koneksi baru
            try
            {
                client = new FirebaseClient(Config.AppConfig.FirebaseDatabaseUrl);

                // Seed nilai lokal pertama tanpa memicu sync (menghindari trigger palsu saat sambung infrastruktur)
                var initial = await client.Child(path).OnceSingleAsync<RestoOrderSyncNode>();
                if (!IsCurrent(generation, ct))
                {
                    client.Dispose();
                    break;
                }
                if (initial?.updatedAt is not null)
                    _lastUpdatedAt = initial.updatedAt;

                // Stream errors go to HandleStreamError, which keeps the stream alive; the
                // observable's own error callback is deliberately empty.
                IDisposable subscription = client
                    .Child(path)
                    .AsObservable<RestoOrderSyncNode>(
                        (_, e) => HandleStreamError(generation, e),
                        "resto_order_sync")
                    .Subscribe(
                        item => HandleItem(generation, item.Object),
                        _ => { });

                lock (_sync)
                {
                    // A Stop or Start during the awaited read bumped the generation, so the
                    // freshly built client and subscription are discarded instead of overwriting
                    // the newer run's fields.
                    if (generation != _generation)
                    {
                        subscription.Dispose();
                        client.Dispose();
                        break;
                    }
                    _client = client;
                    _subscription = subscription;
                }

                // Sengaja kita anggap sudah 'Connected' instan saat subscribe berhasil.
                // Handler error stream akan menindak lanjuti error.
                SetConnected(generation, true);

                // Stream berjalan di latar belakang; keluar dari loop.
                return; 
            }
            catch (Exception)
            {
                // Failure path: the half-built client is disposed, the state is reported as
                // disconnected, and the loop waits before trying again.
                client?.Dispose();
                if (!IsCurrent(generation, ct))
                    break;
                
                SetConnected(generation, false);
                
                // Berikan jeda sejenak sebelum berusaha sambung ulang jika gagal remote.
                try
                {
                    // Stop cancels this token, so a pending wait ends at once and the loop exits
                    // instead of reconnecting.
                    await Task.Delay(RetryInitDelay, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    private void HandleStreamError(int generation, ContinueExceptionEventArgs<FirebaseException> e)
    {
        // Abaikan error agar stream SDK tetap berlanjut, dan tandai koneksi terputus.
        e.IgnoreAndContinue = true;
        SetConnected(generation, false);
    }

    private void HandleItem(int generation, RestoOrderSyncNode? node)
    {
        // Tangkal push records yang mampir setelah clientnya diusir
        if (generation != Volatile.Read(ref _generation)) return;

        // Any item arriving proves the stream works; after a stream error this flips back to
        // connected, which triggers a resync.
        SetConnected(generation, true);
        var updatedAt = node?.updatedAt;
        // Abaikan node tanpa updatedAt atau nilai yang sama dengan sebelumnya
        if (updatedAt is null || updatedAt == _lastUpdatedAt)
            return;

        _lastUpdatedAt = updatedAt;
        // Only "CREATE" in any letter case maps to CREATE; null or any other text becomes UPDATE.
        var changeType = string.Equals(node?.changeType, "CREATE", StringComparison.OrdinalIgnoreCase)
            ? RestoOrderSyncChangeType.CREATE
            : RestoOrderSyncChangeType.UPDATE;

        SafeInvoke(() => _onSignal?.Invoke(changeType));
    }

    /// <summary>
    /// Fires callbacks only on real transitions for the current generation. Example: true, false,
    /// true gives no resync on the first true and a resync on the second.
    /// </summary>
    private void SetConnected(int generation, bool connected)
    {
        bool shouldResync;
        lock (_sync)
        {
            if (generation != _generation || _connected == connected)
                return;
            _connected = connected;
            shouldResync = connected && _hasConnectedBefore;
            if (connected)
                _hasConnectedBefore = true;
        }

        SafeInvoke(() => _onConnectionChange?.Invoke(connected));

        // Reconnect setelah buffer terputus: muat ulang pesanan dari API
        // (subscribe awal tidak memicu resync — pemuatan pertama sudah dari API)
        if (shouldResync)
            SafeInvoke(() => _onResync?.Invoke());
    }

    /// <summary>
    /// Swallows callback exceptions so a failing handler cannot break the stream handler or skip
    /// the resync callback that follows.
    /// </summary>
    private static void SafeInvoke(Action action)
    {
        try { action(); } catch { /* pendengar reaktif independen */ }
    }

    public void Stop()
    {
        lock (_sync)
        {
            // Incrementing first invalidates every in-flight loop and stream callback before
            // resources are released.
            _generation++;
            _subscription?.Dispose();
            _subscription = null;
            _client?.Dispose();
            _client = null;
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            _lastUpdatedAt = null;
            _connected = false;
            _onSignal = null;
            _onResync = null;
            _onConnectionChange = null;
        }
    }

    public void Dispose() => Stop();
}
