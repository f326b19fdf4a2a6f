using System;

namespace Ralvelia.Services;

public interface IFirebaseRestoFeedbackService : IDisposable
{
    /// <summary>
    /// Subscribe to merchant feedback events for this restaurant user.
    /// </summary>
    void StartListening(int userId, Action onNewFeedback);

    void StopListening();
}
