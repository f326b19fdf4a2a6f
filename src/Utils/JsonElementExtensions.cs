using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Ralvelia.Utils
{
    /// <summary>
    /// Extension methods giúp parse JsonElement an toàn hơn, giảm null check thủ công
    /// khi xử lý JSON response từ server.
    /// 
    /// Mục đích:
    /// - Giảm code boilerplate khi access properties
    /// - Tránh null reference exceptions
    /// - Cung cấp default values tiện lợi
    /// </summary>
    public static class JsonElementExtensions
    {
        /// <summary>
        /// Lấy string property, trả về defaultValue (empty) nếu không tồn tại.
        /// </summary>
        public static string GetStringOrDefault(this JsonElement element, string propertyName, string defaultValue = "")
        {
            // A property that holds a non-string value other than null makes GetString throw; only
            // a missing or null property falls back to the default.
            return element.TryGetProperty(propertyName, out var prop) && prop.ValueKind != JsonValueKind.Null
                ? prop.GetString() ?? defaultValue
                : defaultValue;
        }

        /// <summary>
        /// Lấy int property, trả về defaultValue (0) nếu không tồn tại.
        /// </summary>
        public static int GetInt32OrDefault(this JsonElement element, string propertyName, int defaultValue = 0)
        {
            // Only number kinds reach GetInt32, but a fractional or out-of-range number still
            // throws there.
            return element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.Number
                ? prop.GetInt32()
                : defaultValue;
        }

        /// <summary>
        /// Lấy long property, trả về defaultValue (0) nếu không tồn tại.
        /// </summary>
        public static long GetInt64OrDefault(this JsonElement element, string propertyName, long defaultValue = 0)
        {
            return element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.Number
                ? prop.GetInt64()
                : defaultValue;
        }

        /// <summary>
        /// Lấy double property, trả về defaultValue (0) nếu không tồn tại.
        /// </summary>
        public static double GetDoubleOrDefault(this JsonElement element, string propertyName, double defaultValue = 0)
        {
            return element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.Number
                ? prop.GetDouble()
                : defaultValue;
        }

        /// <summary>
        /// Lấy bool property, trả về defaultValue (false) nếu không tồn tại.
        /// </summary>
        public static bool GetBooleanOrDefault(this JsonElement element, string propertyName, bool defaultValue = false)
        {
            // Any kind other than null is passed to GetBoolean, which throws for values that are
            // not true or false.
            return element.TryGetProperty(propertyName, out var prop) && prop.ValueKind != JsonValueKind.Null
                ? prop.GetBoolean()
                : defaultValue;
        }

        /// <summary>
        /// Lấy array property dưới dạng List, trả về empty list nếu không tồn tại.
        /// </summary>
        public static List<JsonElement> GetArrayOrDefault(this JsonElement element, string propertyName)
        {
            // Each element is cloned so it stays usable after the owning JsonDocument is disposed.
            return element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.Array
                ? prop.EnumerateArray().Select(x => x.Clone()).ToList()
                : new List<JsonElement>();
        }

        /// <summary>
        /// Lấy object property, trả về null nếu không tồn tại.
        /// </summary>
        public static JsonElement? GetObjectOrDefault(this JsonElement element, string propertyName)
        {
            // This element is returned without a clone, so it still depends on the lifetime of its
            // parent document.
            return element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.Object
                ? prop
                : null;
        }

        /// <summary>
        /// Kiểm tra property có tồn tại và không null.
        /// </summary>
        public static bool HasProperty(this JsonElement element, string propertyName)
        {
            return element.TryGetProperty(propertyName, out var prop) && prop.ValueKind != JsonValueKind.Null;
        }

        /// <summary>
        /// Deserialize property thành object type T, trả về default(T) nếu fail.
        /// </summary>
        public static T? DeserializePropertyOrDefault<T>(this JsonElement element, string propertyName, T? defaultValue = default)
        {
            try
            {
                // A property that is present but holds JSON null deserializes to default(T), not
                // to defaultValue. Any exception while deserializing returns defaultValue.
                return element.TryGetProperty(propertyName, out var prop)
                    ? JsonSerializer.Deserialize<T>(prop.GetRawText())
                    : defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
