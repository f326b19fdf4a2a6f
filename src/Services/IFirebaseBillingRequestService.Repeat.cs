/*
 * Contract for a disposable listener started and stopped per user.
 */
using System;

namespace Ralvelia.Services;

public interface IFirebaseBillingRequestService : IDisposable
{
    void StartListening(int userId, Action<string, long?> onBillingRequest);
    void StopListening();
}
