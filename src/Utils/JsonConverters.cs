/*
 * Turns loosely typed JSON values into fixed .NET types for System.Text.Json. Numbers may arrive
 * as numbers, numeric strings, booleans, null or nested structures, and enums as names or numbers.
 * JsonTolerant holds the two shared readers: ReadDouble for every numeric converter and ReadEnum
 * for the enum and role converters. Each converter then applies its own fallback (0, false, null,
 * a default member or an empty string) to whatever the shared reader could not use. Writing always
 * emits the plain value.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralvelia.Models.Enum;

namespace Ralvelia.Utils.JsonConverters;

/// <summary>
/// Tolerant readers for fields the server sends in more than one form (number or string, null, NaN).
/// Each writes the plain value back.
/// </summary>
internal static class JsonTolerant
{
    public static double? ReadDouble(ref Utf8JsonReader reader)
    {
        // Every branch must leave the reader on the last token of the value it consumed, as a
        // converter requires, so objects and arrays are skipped rather than read.
        switch (reader.TokenType)
        {
            case JsonTokenType.Number:
                return reader.GetDouble();
            case JsonTokenType.String:
                var s = reader.GetString();
                // Invariant culture keeps "10.77" from being read with a comma decimal separator.
                // An empty or non-numeric string gives null. "NaN" parses to NaN, and each caller
                // decides whether to keep it.
                return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
            // Booleans map to 1 and 0, so FlexibleBoolConverter and the numeric converters agree
            // on true and false.
            case JsonTokenType.True:
                return 1;
            case JsonTokenType.False:
                return 0;
            case JsonTokenType.StartObject:
            case JsonTokenType.StartArray:
                reader.Skip();
                return null;
            default:
                return null;
        }
    }

    public static TEnum? ReadEnum<TEnum>(ref Utf8JsonReader reader) where TEnum : struct, System.Enum
    {
        // Enum.TryParse also accepts numeric strings such as "7" and combined names, which can
        // yield undefined values. IsDefined rejects those, so only a declared member comes back.
        if (reader.TokenType == JsonTokenType.String
            && System.Enum.TryParse<TEnum>(reader.GetString(), true, out var byName)
            && System.Enum.IsDefined(byName))
            return byName;
        // A number is accepted only if it fits an int and names a declared member. For example, 99
        // with no member 99 gives null.
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var n)
            && System.Enum.IsDefined(typeof(TEnum), n))
            return (TEnum)System.Enum.ToObject(typeof(TEnum), n);
        if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
            reader.Skip();
        return null;
    }
}

/// <summary>null or an unreadable value reads as 0.</summary>
public class DecimalNullToZeroConverter : JsonConverter<decimal>
{
    /// <summary>
    /// HandleNull makes the serializer pass JSON null to Read instead of handling it itself, so
    /// null reaches the fallback below.
    /// </summary>
    public override bool HandleNull => true;

    public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // TryGetDecimal comes first because it keeps the exact decimal digits. Going through
        // double would turn 0.1 into the nearest binary value.
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetDecimal(out var m)) return m;
        var d = JsonTolerant.ReadDouble(ref reader);
        // NaN and infinity cannot be cast to decimal, so they read as 0 along with null and
        // unreadable input.
        return d.HasValue && !double.IsNaN(d.Value) && !double.IsInfinity(d.Value) ? (decimal)d.Value : 0m;
    }

    public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options) => writer.WriteNumberValue(value);
}

/// <summary>null, "NaN" or an unreadable value reads as 0; NaN is written as 0.</summary>
public class FloatNullNaNToZeroConverter : JsonConverter<float>
{
    public override bool HandleNull => true;

    public override float Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var d = JsonTolerant.ReadDouble(ref reader);
        // A "NaN" string parses to NaN in ReadDouble and is turned into 0 here. For example, "1.5"
        // reads as 1.5f and "NaN" reads as 0f.
        return d.HasValue && double.IsFinite(d.Value) ? (float)d.Value : 0f;
    }

    public override void Write(Utf8JsonWriter writer, float value, JsonSerializerOptions options)
        => writer.WriteNumberValue(float.IsFinite(value) ? value : 0f);
}

/// <summary>Reads a name or a number; an unknown value reads as null instead of failing the payload.</summary>
public class TolerantNullableEnumConverter<TEnum> : JsonConverter<TEnum?> where TEnum : struct, System.Enum
{
    public override bool HandleNull => true;

    public override TEnum? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => JsonTolerant.ReadEnum<TEnum>(ref reader);

    public override void Write(Utf8JsonWriter writer, TEnum? value, JsonSerializerOptions options)
    {
        // Writes the member name. An undefined value falls back to its number in text form.
        if (value.HasValue) writer.WriteStringValue(value.Value.ToString());
        else writer.WriteNullValue();
    }
}

public class TolerantRestoPaymentTypeConverter : TolerantNullableEnumConverter<RestoPaymentType> { }

public class TolerantRestoPaymentMethodConverter : TolerantNullableEnumConverter<RestoPaymentMethod> { }

/// <summary>A number or a numeric string; anything else reads as null.</summary>
public class TolerantNullableLongConverter : JsonConverter<long?>
{
    public override bool HandleNull => true;

    public override long? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // An integer number or integer string is taken directly. Anything else goes through
        // ReadDouble and is truncated toward zero, so 12.9 or "12.9" reads as 12.
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out var n)) return n;
        if (reader.TokenType == JsonTokenType.String
            && long.TryParse(reader.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s)) return s;
        var d = JsonTolerant.ReadDouble(ref reader);
        return d.HasValue && double.IsFinite(d.Value) ? (long)d.Value : null;
    }

    public override void Write(Utf8JsonWriter writer, long? value, JsonSerializerOptions options)
    {
        if (value.HasValue) writer.WriteNumberValue(value.Value);
        else writer.WriteNullValue();
    }
}

/// <summary>Coordinates that come as strings ("10.77") or numbers; empty or unreadable reads as null.</summary>
public class StringToNullableDoubleConverter : JsonConverter<double?>
{
    public override bool HandleNull => true;

    public override double? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => JsonTolerant.ReadDouble(ref reader);

    public override void Write(Utf8JsonWriter writer, double? value, JsonSerializerOptions options)
    {
        if (value.HasValue) writer.WriteNumberValue(value.Value);
        else writer.WriteNullValue();
    }
}

/// <summary>The debt payment API takes the payment type as its number; reads a number or a name.</summary>
public class RestoPaymentTypeIntConverter : JsonConverter<RestoPaymentType>
{
    /// <summary>
    /// Null or an unknown value reads as RESTO_CASH instead of failing, since this property is not
    /// nullable.
    /// </summary>
    public override RestoPaymentType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => JsonTolerant.ReadEnum<RestoPaymentType>(ref reader) ?? RestoPaymentType.RESTO_CASH;

    public override void Write(Utf8JsonWriter writer, RestoPaymentType value, JsonSerializerOptions options)
        => writer.WriteNumberValue((int)value);
}

/// <summary>true/false, 1/0, "true"/"1"/"yes"; null or anything else reads as false.</summary>
public class FlexibleBoolConverter : JsonConverter<bool>
{
    public override bool HandleNull => true;

    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.True: return true;
            case JsonTokenType.False: return false;
            case JsonTokenType.String:
                // Input is trimmed and compared case-insensitively, so " Yes " is true. "false",
                // "0", "no" and any other text read as false.
                var s = reader.GetString()?.Trim();
                return string.Equals(s, "true", StringComparison.OrdinalIgnoreCase) || s == "1"
                    || string.Equals(s, "yes", StringComparison.OrdinalIgnoreCase);
            default:
                var d = JsonTolerant.ReadDouble(ref reader);
                // Numbers use non-zero as true, so 2 reads true and 0 reads false. Null and
                // skipped structures give null here and read as false.
                return d.HasValue && d.Value != 0;
        }
    }

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) => writer.WriteBooleanValue(value);
}

/// <summary>A number or a numeric string; null or unreadable reads as 0.</summary>
public class FlexibleDoubleConverter : JsonConverter<double>
{
    public override bool HandleNull => true;

    public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => JsonTolerant.ReadDouble(ref reader) ?? 0;

    public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options) => writer.WriteNumberValue(value);
}

/// <summary>A number or a numeric string; null, empty or unreadable reads as null.</summary>
public class FlexibleNullableDoubleConverter : JsonConverter<double?>
{
    public override bool HandleNull => true;

    public override double? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => JsonTolerant.ReadDouble(ref reader);

    public override void Write(Utf8JsonWriter writer, double? value, JsonSerializerOptions options)
    {
        if (value.HasValue) writer.WriteNumberValue(value.Value);
        else writer.WriteNullValue();
    }
}

/// <summary>The staff role arrives as the role's name or its number; it is kept as the name (MerchantRoleName).</summary>
public class StaffRoleEnumConverter : JsonConverter<string>
{
    public override bool HandleNull => true;

    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A string role is returned unchanged, without checking it against MerchantRoleName.
        if (reader.TokenType == JsonTokenType.String) return reader.GetString() ?? "";
        var role = JsonTolerant.ReadEnum<MerchantRoleName>(ref reader);
        // A number becomes the member's name. Null or an undefined number reads as an empty
        // string.
        return role?.ToString() ?? "";
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) => writer.WriteStringValue(value);
}
