/*
 * Listener contracts, each started for a user id with a callback, stopped through StopListening,
 * and disposable. The callbacks differ in payload: a string, a string with an optional long, two
 * strings, or an optional int. The Shopee and TikTok contracts add no members and only give the
 * shared marketplace cancellation contract distinct types for registration.
 */
using System;

namespace Ralvelia.Services;

public interface IFirebasePrintingRequestService : IDisposable
{
    void StartListening(int userId, Action<string> onPrintRequest);
    void StopListening();
}

public interface IFirebaseBillingRequestService : IDisposable
{
    void StartListening(int userId, Action<string, long?> onBillingRequest);
    void StopListening();
}

public interface IFirebaseSpfCancellationService : IDisposable
{
    void StartListening(int userId, Action<string, string> onCancellation);
    void StopListening();
}

public interface IFirebaseMarketplaceCancellationService : IDisposable
{
    void StartListening(int userId, Action<string, string> onCancellation);
    void StopListening();
}

public interface IFirebaseLowQtyInventoryService : IDisposable
{
    void StartListening(int userId, Action<int?> onNotification);
    void StopListening();
}

public interface IFirebaseShopeeCancellationService : IFirebaseMarketplaceCancellationService
{
}

public interface IFirebaseTiktokCancellationService : IFirebaseMarketplaceCancellationService
{
}
