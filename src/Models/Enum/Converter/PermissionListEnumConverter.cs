/*
 * Reads a permission list that may arrive as one string, a comma-separated string or an array of
 * strings. It returns trimmed entries with case-insensitive duplicates dropped. Writing always
 * emits a plain JSON array of strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralvelia.Models.Enum.Converter;

public class PermissionListEnumConverter : JsonConverter<List<string>>
{
    public override List<string> Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        var result = new List<string>();

        if (reader.TokenType == JsonTokenType.String)
        {
            AddPermissions(result, reader.GetString());
            return result;
        }

        // Any other token, such as null or a number, yields an empty list.
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            // Defensive: ignore unexpected token, do NOT call reader.Skip()
            return result;
        }

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndArray)
            {
                break;
            }

            // Array elements that are not strings are ignored.
            if (reader.TokenType == JsonTokenType.String)
            {
                AddPermissions(result, reader.GetString());
            }
        }

        return result;
    }

    /// <summary>
    /// Example: " a, B ,A" is trimmed, split into "a", " B " and "A", and each part is trimmed
    /// again; "A" is then skipped as a duplicate of "a", giving ["a", "B"].
    /// </summary>
    private static void AddPermissions(List<string> result, string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return;
        }

        var trimmed = rawValue.Trim();
        if (trimmed.Contains(','))
        {
            foreach (var item in trimmed.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var permission = item.Trim();
                if (!string.IsNullOrWhiteSpace(permission) && !result.Contains(permission, StringComparer.OrdinalIgnoreCase))
                {
                    result.Add(permission);
                }
            }
            return;
        }

        // A single value is still checked against entries added from earlier array elements.
        if (!result.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
        {
            result.Add(trimmed);
        }
    }

    /// <summary>
    /// Entries are written one per element; comma-separated lists are never rebuilt.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, List<string> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var v in value)
            writer.WriteStringValue(v); // Since Backend/Angular treats MerchantPermission as a string, write as primitive String
        writer.WriteEndArray();
    }
}
