/*
 * Plays order, wake-up and bell sounds, and stores both the chosen sound option and the in-store
 * sound switch.
 */
namespace Ralvelia.Services
{
    public interface IAudioService
    {
        Task PlayNewOrderSoundAsync();

        Task PlayCanceledOrderSoundAsync();

        Task PlayWakeUpSoundAsync();

        Task PlayBellSoundAsync();

        Task<string> GetSoundOptionAsync();

        Task SetSoundOptionAsync(string option);

        Task<bool> GetInStoreSoundEnabledAsync();
        Task SetInStoreSoundEnabledAsync(bool enabled);
    }
}
