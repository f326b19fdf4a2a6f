/*
 * Watches a user's order list in the database and calls a callback with an order id whenever that
 * order's newDishToPrintAt is new or has changed. StartListening stops any earlier listener,
 * clears the per-order timestamps, takes a new generation under the lock and starts
 * InitAndListenAsync without awaiting it. That task reads all orders once to seed the timestamps,
 * then subscribes to per-order stream items, which HandleItem processes. StopListening bumps the
 * generation so a setup still in flight discards its client. A failed setup is retried after five
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ralvelia.Config;
using Ralvelia.Services;
using Firebase.Database;
using Firebase.Database.Streaming;

namespace Ralvelia.Services
{
    public sealed class FirebasePrintingRequestService : IFirebasePrintingRequestService
    {
        private FirebaseClient? _client;
        private IDisposable? _subscription;
        /// <summary>
        /// Holds the last seen newDishToPrintAt for each order id, keyed with ordinal comparison,
        /// and is cleared on every start and stop.
        /// </summary>
        private readonly Dictionary<string, long> _lastTimestamps = new(StringComparer.Ordinal);
        private readonly object _sync = new();
        private CancellationTokenSource? _cts;
        private int _generation;

        public void StartListening(int userId, Action<string> onPrintRequest)
        {
            StopListening();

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

            _ = InitAndListenAsync(userId, onPrintRequest, gen, ct);
        }

        private async Task InitAndListenAsync(int userId, Action<string> onPrintRequest, int generation, CancellationToken ct)
        {
            FirebaseClient? client = null;
            try
            {
                client = new FirebaseClient(AppConfig.FirebaseDatabaseUrl);
                string path = $"printing_requests/{userId}/orders";

                var ordersFromFirebase = await client
                    .Child(path)
                    .OnceSingleAsync<Dictionary<string, PrintingRequestNode>>();

                // A stop or restart during the read makes this setup stale, so it gives up its
                // client.
                if (ct.IsCancellationRequested || generation != Volatile.Read(ref _generation))
                {
                    client.Dispose();
                    return;
                }

                // Seeding skips orders that are null or have no timestamp, so those orders fire on
                // their first streamed timestamp.
                if (ordersFromFirebase is not null)
                {
                    foreach (var (orderId, order) in ordersFromFirebase)
                    {
                        if (order is not null && order.newDishToPrintAt.HasValue)
                            _lastTimestamps[orderId] = order.newDishToPrintAt.Value;
                    }
                }

                var observable = client
                    .Child(path)
                    .AsObservable<PrintingRequestNode>();

                // item.Key is the child key under orders and serves as the order id.
                var subscription = observable.Subscribe(
                    item => HandleItem(item.Key, item.Object, onPrintRequest),
                    ex => { });

                lock (_sync)
                {
                    // Rechecked under the lock, since a stop can land between the first check and
                    // here.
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
                try
                {
                    // StopListening cancels this wait early through the token.
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                if (generation != Volatile.Read(ref _generation))
                    return;
                // Retries keep the original generation and token, so a stop or restart still ends
                // the loop.
                _ = InitAndListenAsync(userId, onPrintRequest, generation, ct);
            }
        }

        private void HandleItem(string orderId, PrintingRequestNode? node, Action<string> onPrintRequest)
        {
            // A missing node or timestamp is ignored and leaves the stored value untouched.
            var value = node?.newDishToPrintAt;
            if (!value.HasValue)
                return;

            // Only fire when the timestamp actually changed
            if (!_lastTimestamps.TryGetValue(orderId, out long previous) || value.Value != previous)
            {
                // For example, if A=100 was seeded, a streamed A=100 is skipped, A=150 stores 150
                // and fires A, and an unseen B=20 fires B.
                _lastTimestamps[orderId] = value.Value;
                onPrintRequest(orderId);
            }
        }

        public void StopListening()
        {
            lock (_sync)
            {
                // Bumping the generation first makes any in-flight setup or retry stale.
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

        private sealed class PrintingRequestNode
        {
            public long? newDishToPrintAt { get; set; }
        }
    }
}
