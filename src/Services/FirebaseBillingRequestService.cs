using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ralvelia.Config;
using Firebase.Database;
using Firebase.Database.Streaming;

namespace Ralvelia.Services;

/// <summary>
/// Subscribe Firebase Realtime Database tai node: resto_billing_requests/{userId}/{tableName}.
/// Khoi tao client -> doc du lieu khoi tao (bo qua) -> subscribe cac su kien moi.
/// </summary>
public sealed class FirebaseBillingRequestService : IFirebaseBillingRequestService, IDisposable
{
    private sealed class RestoBillingRequestNode
    {
        public long? requestedAt { get; set; }
    }

    private FirebaseClient _client;
    private IDisposable _subscription;
    /// <summary>
    /// Holds the last requestedAt seen for each table name. Access is ordinal and case-sensitive,
    /// so "A1" and "a1" are different tables.
    /// </summary>
    private readonly Dictionary<string, long> _lastTimestamps = new Dictionary<string, long>(StringComparer.Ordinal);
    private readonly object _sync = new object();
    private CancellationTokenSource _cts;
    /// <summary>
    /// Increases on every start and stop. Async setup work from an older start compares against
    /// this value and discards itself if it has been overtaken.
    /// </summary>
    private int _generation;

    public void StartListening(int userId, Action<string, long?> onBillingRequest)
    {
        // Any previous listener is torn down first, so at most one subscription is ever active.
        StopListening();

        // With no database URL configured, listening silently does nothing and the callback is
        // never invoked.
        if (string.IsNullOrWhiteSpace(AppConfig.FirebaseDatabaseUrl))
            return;

        int gen;
        CancellationToken ct;
        lock (_sync)
        {
            _lastTimestamps.Clear();
            _cts = new CancellationTokenSource();
            gen = ++_generation;
            ct = _cts.Token;
        }

        // Fire-and-forget: start-up errors are absorbed inside InitAndListenAsync and never reach
        // the caller.
        _ = InitAndListenAsync(userId, onBillingRequest, gen, ct);
    }

    private async Task InitAndListenAsync(int userId, Action<string, long?> onBillingRequest, int generation, CancellationToken ct)
    {
        FirebaseClient client = null;
        try
        {
            client = new FirebaseClient(AppConfig.FirebaseDatabaseUrl);

            var path = $"resto_billing_requests/{userId}";

            // .once() lần đầu bơm các node có sẵn vào _lastTimestamps (không hiển thị) rồi mới
            // listen stream -> sự kiện real-time chỉ là bản ghi mới hơn. Không có bước này instance vừa khởi động sẽ
            // hiển thị lại yêu cầu thanh toán cũ đang treo trên Firebase.
            var existing = await client.Child(path).OnceSingleAsync<Dictionary<string, RestoBillingRequestNode>>();
            // A StopListening or a newer StartListening during the initial read wins, and this
            // client is dropped.
            if (ct.IsCancellationRequested || generation != Volatile.Read(ref _generation))
            {
                client.Dispose();
                return;
            }

            if (existing != null)
            {
                foreach (var (tableName, node) in existing)
                    if (node?.requestedAt != null)
                        _lastTimestamps[tableName] = node.requestedAt.Value;
            }

            var subscription = client.Child(path)
                .AsObservable<RestoBillingRequestNode>()
                .Subscribe(item => HandleItem(item.Key, item.Object, onBillingRequest), ex => { });

            // The generation is checked again under the lock, because a stop may have run after
            // the earlier check. Publishing the client without this check would leak a live
            // subscription.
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
            // Huy IDisposable client (neu da tao) khi bi huy doc du lieu khoi tao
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
            if (generation != Volatile.Read(ref _generation))
                return;
            _ = InitAndListenAsync(userId, onBillingRequest, generation, ct);
        }
    }

    /// <summary>
    /// Runs on the Firebase stream thread, not the UI thread. The callback must marshal any UI work
    /// itself.
    /// </summary>
    private void HandleItem(string tableName, RestoBillingRequestNode node, Action<string, long?> onBillingRequest)
    {
        var requestedAt = node?.requestedAt;
        if (requestedAt == null)
            return;

        // Chi bao khi requestedAt thay doi,
        // tranh bao lai node cu khi service khoi dong lai hoac stream gui lai sau khi Firebase reconnect.
        if (_lastTimestamps.TryGetValue(tableName, out var last) && requestedAt.Value == last)
            return;

        // The timestamp is recorded before the callback runs, so an exception in the callback
        // still does not cause the same request to be reported again.
        _lastTimestamps[tableName] = requestedAt.Value;
        onBillingRequest(tableName, requestedAt);
    }

    public void StopListening()
    {
        lock (_sync)
        {
            // Bumping the generation first makes any in-flight InitAndListenAsync discard its
            // client instead of publishing it.
            _generation++;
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

    public void Dispose()
    {
        StopListening();
    }
}
