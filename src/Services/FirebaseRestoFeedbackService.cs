/*
 * Watches one feedback node for the given id and calls a parameterless callback whenever its
 * updatedAt differs from the last one seen. StartListening resets state and takes a new generation
 * under the lock. InitAndListenAsync then seeds the timestamp from a one-time read, subscribes to
 * the node's stream, and retries after five seconds on failure. StopListening bumps the generation
 * so stale setups dispose their own clients.
 */
using System;
using System.Threading;
using Ralvelia.Config;
using Ralvelia.Services;
using Firebase.Database;
using Firebase.Database.Streaming;

namespace Ralvelia.Services;

/// <summary>Listens for new resto feedback under <c>resto_feedback/{restoId}</c>.</summary>
public sealed class FirebaseRestoFeedbackService : IFirebaseRestoFeedbackService
{
    private FirebaseClient? _client;
    private IDisposable? _subscription;
    private readonly object _sync = new();
    private CancellationTokenSource? _cts;
    private long? _lastUpdatedAt;
    private int _generation;

    public void StartListening(int userId, Action onNewFeedback)
    {
        StopListening();

        if (string.IsNullOrWhiteSpace(AppConfig.FirebaseDatabaseUrl))
            return;

        int gen;
        CancellationToken ct;
        lock (_sync)
        {
            // Cleared so that the next session's seed read decides what counts as new.
            _lastUpdatedAt = null;
            _cts = new CancellationTokenSource();
            gen = ++_generation;
            ct = _cts.Token;
        }

        _ = InitAndListenAsync(userId, onNewFeedback, gen, ct);
    }

    private async System.Threading.Tasks.Task InitAndListenAsync(int userId, Action onNewFeedback, int generation, CancellationToken ct)
    {
        FirebaseClient? client = null;
        try
        {
            client = new FirebaseClient(AppConfig.FirebaseDatabaseUrl);
            string path = $"resto_feedback/{userId}";

            var node = await client
                .Child(path)
                .OnceSingleAsync<RestoFeedbackNode>();

            // A stop or restart during the await makes this setup stale, so its client is dropped.
            if (ct.IsCancellationRequested || generation != Volatile.Read(ref _generation))
            {
                client.Dispose();
                return;
            }

            // Seeding makes HandleItem skip a streamed item with the same timestamp, so the
            // feedback already stored does not fire again.
            if (node?.updatedAt is { } init)
                _lastUpdatedAt = init;

            var observable = client
                .Child(path)
                .AsObservable<RestoFeedbackNode>(null, "feedback");

            var subscription = observable.Subscribe(
                item => HandleItem(item.Object, onNewFeedback),
                ex => { });

            lock (_sync)
            {
                // Rechecked under the lock because a stop may have run since the earlier check.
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
            // A stale or cancelled setup is not retried.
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
            // The retry reuses the generation and token, so stopping or restarting still ends it.
            _ = InitAndListenAsync(userId, onNewFeedback, generation, ct);
        }
    }

    private void HandleItem(RestoFeedbackNode? node, Action onNewFeedback)
    {
        var ts = node?.updatedAt;
        if (!ts.HasValue)
            return;

        // Only equality is checked, so an older timestamp also fires. For example, if the last
        // value was 500, a streamed 480 fires and becomes the new last value.
        if (_lastUpdatedAt.HasValue && ts.Value == _lastUpdatedAt.Value)
            return;

        _lastUpdatedAt = ts.Value;
        onNewFeedback();
    }

    public void StopListening()
    {
        lock (_sync)
        {
            // Bumping the generation first marks any in-flight setup or retry as stale.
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

    private sealed class RestoFeedbackNode
    {
        public long? updatedAt { get; set; }
    }
}
