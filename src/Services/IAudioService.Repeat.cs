/*
 * Async audio contract with four sound-playing calls, a stored sound option string, and an
 * in-store sound flag, each with a getter and a setter.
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
