/*
 * Shift-event listener started per user id, whose callback receives a nullable string.
 */
using System;

namespace Ralvelia.Services;

public interface IFirebaseRestoShiftService : IDisposable
{
    void StartListening(int userId, Action<string?> onShiftEvent);
    void StopListening();
}
