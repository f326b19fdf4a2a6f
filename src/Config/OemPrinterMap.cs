/*
 * Maps Plug and Play printer names to driver names, using a JSON file shipped under Assets/Config
 * beside the application. The file is read once, on the first lookup, through a Lazy dictionary. A
 * missing, empty or unparsable file gives an empty map, and every lookup then returns null.
 * Forward lookups are keyed case-insensitively on the trimmed name, while the reverse lookup scans
 * the values one by one.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Newtonsoft.Json;

namespace Ralvelia.Config
{
    /// <summary>
    /// Map PnP device name → tên driver OEM.
    /// </summary>
    public static class OemPrinterMap
    {
        public static string? FindDriverName(string? pnpName)
        {
            if (string.IsNullOrWhiteSpace(pnpName))
            {
                return null;
            }

            // TryGetValue leaves driver null when there is no entry, so a miss returns null.
            _map.Value.TryGetValue(pnpName.Trim(), out var driver);
            return driver;
        }

        public static string? FindPnpNameByDriverName(string? driverName)
        {
            if (string.IsNullOrWhiteSpace(driverName))
            {
                return null;
            }

            // When several device names map to the same driver, the key returned depends on the
            // dictionary's enumeration order.
            foreach (var pair in _map.Value)
            {
                if (pair.Value.Equals(driverName.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Key;
                }
            }

            return null;
        }

        private static Dictionary<string, string> LoadMap()
        {
            // Keys are case-insensitive, so names that differ only in case share one entry.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Config", "usb_oem_printer_map.json");
                if (!File.Exists(path))
                {
                    return result;
                }

                var raw = File.ReadAllText(path);
                // This uses Newtonsoft, so the JsonProperty attributes on the private classes
                // decide the field names that are read.
                var file = JsonConvert.DeserializeObject<OemPrinterMapFile>(raw);
                if (file?.Mappings == null)
                {
                    return result;
                }

                foreach (var entry in file.Mappings)
                {
                    if (!string.IsNullOrWhiteSpace(entry.PnpName) && !string.IsNullOrWhiteSpace(entry.DriverName))
                    {
                        // Entries missing either name are skipped, and a later duplicate device
                        // name overwrites an earlier one.
                        result[entry.PnpName.Trim()] = entry.DriverName.Trim();
                    }
                }
            }
            catch (Exception)
            {
            }

            // Exceptions are swallowed, and the map built so far is returned.
            return result;
        }

        /// <summary>
        /// Lazy's default thread-safe mode runs LoadMap at most once, so changes to the file are
        /// not seen until the process restarts.
        /// </summary>
        private static readonly Lazy<Dictionary<string, string>> _map = new(LoadMap);

        private sealed class OemPrinterMapFile
        {
            [JsonProperty("mappings")]
            public List<OemPrinterEntry> Mappings { get; set; } = new();
        }

        private sealed class OemPrinterEntry
        {
            [JsonProperty("pnpName")]
            public string? PnpName { get; set; }

            [JsonProperty("driverName")]
            public string? DriverName { get; set; }
        }
    }
}
