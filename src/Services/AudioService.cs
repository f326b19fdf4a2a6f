/*
 * Plays five notification sounds through WPF MediaPlayer instances and stores two sound
 * preferences as small text files in AppEnvironment.RoamingFolder. The constructor opens each
 * sound file once on the UI dispatcher, because a MediaPlayer is bound to the thread that created
 * it. Each Play method later rewinds and starts its preloaded player on that same dispatcher.
 * PlayNewOrderSoundAsync first reads the sound_settings.txt preference off the UI thread, then
 * picks the short or the long new-order player. Loading, playing and file errors are written to
 * debug output and swallowed, so a missing sound is simply silent.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace Ralvelia.Services
{
    /// <summary>
    /// Implementation of audio service for WPF
    /// </summary>
    public class AudioService : IAudioService
    {
        private const string SOUND_OPTION_KEY = "sound_option";
        /// <summary>
        /// File name, under AppEnvironment.RoamingFolder, that holds the in-store sound flag as the
        /// text true or false.
        /// </summary>
        private const string IN_STORE_SOUND_ENABLED_FILE = "in_store_sound_enabled.txt";
        /// <summary>
        /// Exact file content that selects the long new-order sound; any other content, including
        /// this word with extra whitespace or different case, plays the short sound.
        /// </summary>
        private const string LONG_SOUND_NOTIFICATION = "LONG_SOUND";
        /// <summary>
        /// Returned by GetSoundOptionAsync when no preference file exists or reading it fails.
        /// </summary>
        private const string SHORT_SOUND_NOTIFICATION = "SHORT_SOUND";
        
        /// <summary>
        /// A player stays null if initialization threw before reaching it; every Play method then
        /// skips it and plays nothing.
        /// </summary>
        private MediaPlayer? _newOrderPlayer;
        private MediaPlayer? _newOrderLongPlayer;
        private MediaPlayer? _canceledOrderPlayer;
        private MediaPlayer? _wakeUpPlayer;
        private MediaPlayer? _bellPlayer;

        public AudioService()
        {
            // Players are created and opened once per instance; the Play methods only reuse them.
            InitializeSoundPlayers();
        }

        /// <summary>
        /// Initialize sound players
        /// </summary>
        private void InitializeSoundPlayers()
        {
            // An exception from any step, for example Application.Current being unavailable, is
            // logged here and leaves every player not yet assigned as null.
            try
            {
                // Marshal MediaPlayer creation to UI thread (required for WPF MediaPlayer)
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Paths are absolute, built from the application's base directory plus
                    // Assets/Sounds, so they do not depend on the current working directory.
                    var baseDir = AppDomain.CurrentDomain.BaseDirectory;

                    // New order sound (short)
                    _newOrderPlayer = new MediaPlayer();
                    _newOrderPlayer.Volume = 1.0;
                    _newOrderPlayer.ScrubbingEnabled = true;
                    // Open returns before the file has loaded; load failures surface through
                    // MediaPlayer events rather than as exceptions here.
                    _newOrderPlayer.Open(new Uri(Path.Combine(baseDir, "Assets", "Sounds", "new_order.mp3"), UriKind.Absolute));

                    // New order sound (long)
                    _newOrderLongPlayer = new MediaPlayer();
                    _newOrderLongPlayer.Volume = 1.0;
                    _newOrderLongPlayer.ScrubbingEnabled = true;
                    // Which of the two new-order players runs is decided on each call from the
                    // stored sound option.
                    _newOrderLongPlayer.Open(new Uri(Path.Combine(baseDir, "Assets", "Sounds", "new_order_v3.mp3"), UriKind.Absolute));

                    // Canceled order sound
                    _canceledOrderPlayer = new MediaPlayer();
                    _canceledOrderPlayer.Volume = 1.0;
                    _canceledOrderPlayer.ScrubbingEnabled = true;
                    _canceledOrderPlayer.Open(new Uri(Path.Combine(baseDir, "Assets", "Sounds", "order_canceled_3.mp3"), UriKind.Absolute));

                    // Wake up sound
                    _wakeUpPlayer = new MediaPlayer();
                    _wakeUpPlayer.Volume = 1.0;
                    _wakeUpPlayer.ScrubbingEnabled = true;
                    _wakeUpPlayer.Open(new Uri(Path.Combine(baseDir, "Assets", "Sounds", "wake_app_up.mp3"), UriKind.Absolute));

                    // Bell sound
                    _bellPlayer = new MediaPlayer();
                    _bellPlayer.Volume = 1.0;
                    _bellPlayer.ScrubbingEnabled = true;
                    _bellPlayer.Open(new Uri(Path.Combine(baseDir, "Assets", "Sounds", "bell_sound.mp3"), UriKind.Absolute));
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error initializing sound files: {ex.Message}");
            }
        }

        /// <summary>
        /// Play new order notification sound
        /// </summary>
        public async Task PlayNewOrderSoundAsync()
        {
            // The outer catch covers failures outside the dispatcher callback, such as the
            // dispatcher call itself; the preference read already catches its own file errors.
            try
            {
                // Read before switching to the UI thread, and on a pool thread via Task.Run, so
                // file access does not block the dispatcher.
                var soundOption = await GetSoundOptionAsync();

                // Play sound on UI thread (MediaPlayer requires UI thread)
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // Example: a file containing exactly LONG_SOUND picks the long player,
                        // while a missing file yields SHORT_SOUND and the short player. If the
                        // long player is null, nothing plays and there is no fallback to the short
                        // one.
                        if (soundOption == LONG_SOUND_NOTIFICATION)
                        {
                            if (_newOrderLongPlayer != null)
                            {
                                // Rewinding to zero makes a repeated call restart the clip from
                                // its start, whether the previous play is still running or has
                                // ended at its last position.
                                _newOrderLongPlayer.Position = TimeSpan.Zero;
                                _newOrderLongPlayer.Play();
                            }
                        }
                        else if (_newOrderPlayer != null)
                        {
                            _newOrderPlayer.Position = TimeSpan.Zero;
                            _newOrderPlayer.Play();
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"Error playing new order sound: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in PlayNewOrderSoundAsync: {ex.Message}");
            }
        }

        /// <summary>
        /// Play canceled order notification sound
        /// </summary>
        public async Task PlayCanceledOrderSoundAsync()
        {
            // Play sound on UI thread (MediaPlayer requires UI thread)
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Only the callback body is guarded here; an exception from the dispatcher call
                // itself reaches the caller's awaited task.
                try
                {
                    if (_canceledOrderPlayer != null)
                    {
                        // Same rewind-then-play pattern as the new-order sound, so back-to-back
                        // cancellations each restart the clip.
                        _canceledOrderPlayer.Position = TimeSpan.Zero;
                        _canceledOrderPlayer.Play();
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Error playing canceled order sound: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Play wake up sound
        /// </summary>
        public async Task PlayWakeUpSoundAsync()
        {
            // Play sound on UI thread (MediaPlayer requires UI thread)
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    if (_wakeUpPlayer != null)
                    {
                        _wakeUpPlayer.Position = TimeSpan.Zero;
                        _wakeUpPlayer.Play();
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Error playing wake up sound: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Play bell sound
        /// </summary>
        public async Task PlayBellSoundAsync()
        {
            // Play sound on UI thread (MediaPlayer requires UI thread)
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    if (_bellPlayer != null)
                    {
                        _bellPlayer.Position = TimeSpan.Zero;
                        _bellPlayer.Play();
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Error playing bell sound: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Get current sound option
        /// </summary>
        public async Task<string> GetSoundOptionAsync()
        {
            // The synchronous file read runs on the thread pool. The whole file content is
            // returned untrimmed, so it must match LONG_SOUND exactly to select the long sound.
            return await Task.Run(() =>
            {
                try
                {
                    var filePath = Path.Combine(AppEnvironment.RoamingFolder, "sound_settings.txt");
                    if (File.Exists(filePath))
                    {
                        return File.ReadAllText(filePath);
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Error reading sound option: {ex.Message}");
                }
                // Reached both when the file is absent and when reading throws.
                return SHORT_SOUND_NOTIFICATION; // Default to short sound
            });
        }

        /// <summary>
        /// Set sound option
        /// </summary>
        public async Task SetSoundOptionAsync(string option)
        {
            await Task.Run(() =>
            {
                try
                {
                    var folder = AppEnvironment.RoamingFolder;
                    // CreateDirectory does nothing if the folder exists and creates any missing
                    // parents, so the first save on a new machine can succeed.
                    Directory.CreateDirectory(folder);
                    var filePath = Path.Combine(folder, "sound_settings.txt");
                    // Overwrites the whole file with the option as given. No value is checked
                    // here; anything other than LONG_SOUND later plays the short sound.
                    File.WriteAllText(filePath, option);
                }
                catch (Exception ex)
                {
                    // A failed save is only logged, so the caller's task still completes normally.
                    System.Diagnostics.Debug.WriteLine($"Error saving sound option: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Get in-store sound enabled setting
        /// </summary>
        public async Task<bool> GetInStoreSoundEnabledAsync()
        {
            return await Task.Run(() =>
            {
                try
                {
                    var filePath = Path.Combine(AppEnvironment.RoamingFolder, IN_STORE_SOUND_ENABLED_FILE);
                    if (!File.Exists(filePath))
                    {
                        // A missing file means disabled, the same result as a read error below.
                        return false;
                    }
                    var content = File.ReadAllText(filePath);
                    // Whitespace is trimmed and case is ignored: a file holding " TRUE" plus a
                    // newline reads as enabled, while an empty file or "yes" reads as disabled.
                    return string.Equals(content.Trim(), "true", StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Error reading in-store sound setting: {ex.Message}");
                    return false;
                }
            });
        }

        /// <summary>
        /// Set in-store sound enabled setting
        /// </summary>
        public async Task SetInStoreSoundEnabledAsync(bool enabled)
        {
            await Task.Run(() =>
            {
                try
                {
                    var folder = AppEnvironment.RoamingFolder;
                    Directory.CreateDirectory(folder);
                    var filePath = Path.Combine(folder, IN_STORE_SOUND_ENABLED_FILE);
                    // Written as lowercase true or false, the form GetInStoreSoundEnabledAsync
                    // accepts.
                    File.WriteAllText(filePath, enabled ? "true" : "false");
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Error saving in-store sound setting: {ex.Message}");
                }
            });
        }
    }
}
