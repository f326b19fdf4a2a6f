/*
 * Loads and saves the JSON settings file in the roaming folder and exposes the result through the
 * static Config property. Until Load runs, Config holds defaults rather than what is on disk. A
 * missing file is replaced by a newly written default file, and so is one that cannot be read or
 * parsed.
 */
using System.IO;
using System.Text.Json;
using Ralvelia.Models.Config;

namespace Ralvelia.Config
{
    public static class ConfigService
    {
        public static StoreJsonAppConfig Config { get; private set; } = new StoreJsonAppConfig();

        private static readonly string ConfigPath =
            System.IO.Path.Combine(AppEnvironment.RoamingFolder, "config.json");

        public static void Load()
        {
            try
            {
                // Falls back to the roaming application data folder only when the path has no
                // directory part. The directory is created first so that Save can write the file.
                var dir = Path.GetDirectoryName(ConfigPath) ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                if (!File.Exists(ConfigPath))
                {
                    Config = new StoreJsonAppConfig();
                    Save();
                    return;
                }

                var json = File.ReadAllText(ConfigPath);
                // A file holding the JSON literal null deserializes to null, so defaults are used
                // in memory but are not written back.
                Config = JsonSerializer.Deserialize<StoreJsonAppConfig>(json) ?? new StoreJsonAppConfig();
            }
            catch
            {
                // Any failure, malformed JSON included, discards the file's contents by
                // overwriting it with defaults. If Save throws here, the exception escapes Load.
                Config = new StoreJsonAppConfig();
                Save();
            }
        }

        public static void Save()
        {
            // Save has no error handling of its own, so I/O errors reach the caller.
            var json = JsonSerializer.Serialize(Config, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(ConfigPath, json);
        }
    }
}
