using System;
using System.IO;

namespace Ralvelia;

/// <summary>
/// Environment constants — edit these to change folder names across the app
/// </summary>
public static class AppEnvironment
{
    /// <summary>
    /// App folder name (used in AppData)
    /// Change this to rebrand: e.g. "Jalnoro", "MyApp", etc.
    /// </summary>
    public const string AppFolderName = "Jalnoro";

    /// <summary>
    /// Display name (can contain spaces, punctuation, etc.)
    /// Shown in Start Menu, Control Panel, Windows notifications
    /// </summary>
    public const string AppDisplayName = "Jalnoro";

    /// <summary>
    /// Velopack pack ID
    /// Used for installer identification
    /// </summary>
    public const string PackId = "Jalnoro";

    /// <summary>
    /// Main executable file name
    /// </summary>
    public const string MainExe = "Jalnoro-window-app.exe";

    /// <summary>
    /// Update source URL (Velopack auto-update channel)
    /// </summary>
    public const string UpdateSource = "https://updates.desktop-pos.example/";

    /// <summary>
    /// Roaming AppData path — for config, user credentials
    /// C:\Users\{user}\AppData\Roaming\{AppFolderName}\
    /// </summary>
    public static string RoamingFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppFolderName);

    /// <summary>
    /// Local AppData path — for cache, temp, logs
    /// C:\Users\{user}\AppData\Local\{AppFolderName}\
    /// </summary>
    public static string LocalFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName);

    /// <summary>
    /// Cache subfolder (clearable)
    /// </summary>
    public static string CacheFolder =>
        Path.Combine(LocalFolder, "cache");

    /// <summary>
    /// Whether staging build or not
    /// </summary>
    public static bool IsStaging => false;
}
