/*
 * Watches one per-user database node for low-inventory updates and passes the low item count to a
 * callback. StartListening stops any earlier listener, takes a new generation under the lock and
 * starts InitAndListenAsync without awaiting it. That task reads the node once to seed the last
 * seen timestamp, then subscribes to the node's stream and routes each item to HandleItem.
 * StopListening bumps the generation, so a setup still in flight discards its own client instead
 * of publishing it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ralvelia.Config;
using Firebase.Database;
using Firebase.Database.Streaming;

namespace Ralvelia.Services
{
    /// <summary>Listens for low-inventory notifications under <c>inventory_notification/{userId}</c>.</summary>
    public sealed class FirebaseLowQtyInventoryService : IFirebaseLowQtyInventoryService, IDisposable
    {
        private const string LowInventoryType = "LOW_INVENTORY";

        private FirebaseClient? _client;
        private IDisposable? _subscription;
        private readonly object _sync = new();
        private CancellationTokenSource? _cts;
        private long? _lastUpdatedAt;
        private int _generation;

        public void StartListening(int userId, Action<int?> onNotification)
        {
            StopListening();

            if (string.IsNullOrWhiteSpace(AppConfig.FirebaseDatabaseUrl))
                return;

            int gen;
            CancellationToken ct;
            lock (_sync)
            {
                _lastUpdatedAt = null;
                _cts = new CancellationTokenSource();
                // Each start gets a fresh generation. For example, a start sets it to 1 and a stop
                // makes it 2, so a setup carrying 1 gives up at its next generation check.
                gen = ++_generation;
                ct = _cts.Token;
            }

            _ = InitAndListenAsync(userId, onNotification, gen, ct);
        }

        private async Task InitAndListenAsync(int userId, Action<int?> onNotification, int generation, CancellationToken ct)
        {
            FirebaseClient? client = null;
            try
            {
                client = new FirebaseClient(AppConfig.FirebaseDatabaseUrl);
                string path = $"inventory_notification/{userId}";

                var node = await client
                    .Child(path)
                    .OnceSingleAsync<LowQtyInventoryNode>();

                // A stop or restart during the await leaves this setup stale, so its client is
                // discarded.
                if (ct.IsCancellationRequested || generation != Volatile.Read(ref _generation))
                {
                    client.Dispose();
                    return;
                }

                // Seeding with the current timestamp makes HandleItem skip a streamed item with
                // the same updatedAt, so the value already stored raises no notification.
                if (node?.updatedAt is { } init)
                    _lastUpdatedAt = init;

                var observable = client
                    .Child(path)
                    .AsObservable<LowQtyInventoryNode>(null, "inventory_notification");

                var subscription = observable.Subscribe(
                    item => HandleItem(item.Object, onNotification),
                    ex => { });

                lock (_sync)
                {
                    // Checked again under the lock because a stop may have run after the first
                    // check, and publishing here would attach a listener to a session that has
                    // already been stopped.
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
                    // Cancelling the token in StopListening ends this wait early.
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                if (generation != Volatile.Read(ref _generation))
                    return;
                // The retry keeps the same generation and token, so a later stop or restart still
                // ends the retry loop.
                _ = InitAndListenAsync(userId, onNotification, generation, ct);
            }
        }

        private void HandleItem(LowQtyInventoryNode? node, Action<int?> onNotification)
        {
            var ts = node?.updatedAt;
            if (node is null || !ts.HasValue)
                return;

            // Repeated timestamps are ignored. For example, if 1000 was seeded, a streamed 1000 is
            // dropped while 1005 passes.
            if (_lastUpdatedAt.HasValue && ts.Value == _lastUpdatedAt.Value)
                return;

            // The timestamp is recorded before the type check, so an update of another type still
            // counts as seen.
            _lastUpdatedAt = ts.Value;

            if (!string.Equals(node.type, LowInventoryType, StringComparison.Ordinal))
                return;

            onNotification(node.lowItemCount);
        }

        public void StopListening()
        {
            lock (_sync)
            {
                // Bumping the generation first marks every in-flight setup and retry of the old
                // session as stale.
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

        public void Dispose()
        {
            StopListening();
        }

        private sealed class LowQtyInventoryNode
        {
            public string? type { get; set; }
            public long? updatedAt { get; set; }
            public int? lowItemCount { get; set; }
        }
    }
}
