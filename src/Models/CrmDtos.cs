/*
 * Declares the JSON shapes for a loyalty-point configuration and an exchange-program save request.
 * A lenient long converter is applied only to the configuration's numeric limits. It accepts
 * integers, fractional numbers and numeric strings, rounding them to whole values, and reads any
 * other token as 0.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models;

public sealed class CrmTolerantLongConverter : System.Text.Json.Serialization.JsonConverter<long>
{
    public override long Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options)
    {
        if (reader.TokenType == System.Text.Json.JsonTokenType.Number)
        {
            // Integral tokens return directly without rounding.
            if (reader.TryGetInt64(out var integralValue))
            {
                return integralValue;
            }

            // Fractional numbers round half away from zero: 12.5 becomes 13 and -2.5 becomes -3; a
            // rounded value outside the long range makes the cast throw.
            return (long)Math.Round(reader.GetDecimal(), MidpointRounding.AwayFromZero);
        }

        // NumberStyles.Number with the invariant culture accepts a sign, comma thousands
        // separators and a dot decimal point, so "1,234.5" becomes 1235.
        if (reader.TokenType == System.Text.Json.JsonTokenType.String &&
            decimal.TryParse(
                reader.GetString(),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out var decimalValue))
        {
            return (long)Math.Round(decimalValue, MidpointRounding.AwayFromZero);
        }

        // Any other token, such as null, true or an unparseable string, is skipped (a whole object
        // or array included) and read as 0.
        reader.Skip();
        return 0;
    }

    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        long value,
        System.Text.Json.JsonSerializerOptions options)
    {
        writer.WriteNumberValue(value);
    }
}

public class CrmLoyaltyPointConfiguration
{
    [JsonPropertyName("id")]
    public long? Id { get; set; }

    /// <summary>
    /// Initializers apply only when the field is absent; a present but unreadable value becomes 0
    /// through the converter instead.
    /// </summary>
    [JsonPropertyName("amountSource")]
    [System.Text.Json.Serialization.JsonConverter(typeof(CrmTolerantLongConverter))]
    public long AmountSource { get; set; } = 1000;

    [JsonPropertyName("pointTarget")]
    [System.Text.Json.Serialization.JsonConverter(typeof(CrmTolerantLongConverter))]
    public long PointTarget { get; set; } = 1;

    [JsonPropertyName("newMemberMaxPoint")]
    [System.Text.Json.Serialization.JsonConverter(typeof(CrmTolerantLongConverter))]
    public long NewMemberMaxPoint { get; set; } = 1000;

    [JsonPropertyName("hangDongMaxPoint")]
    [System.Text.Json.Serialization.JsonConverter(typeof(CrmTolerantLongConverter))]
    public long HangDongMaxPoint { get; set; } = 5000;

    [JsonPropertyName("hangBacMaxPoint")]
    [System.Text.Json.Serialization.JsonConverter(typeof(CrmTolerantLongConverter))]
    public long HangBacMaxPoint { get; set; } = 10000;

    [JsonPropertyName("hangVangMaxPoint")]
    [System.Text.Json.Serialization.JsonConverter(typeof(CrmTolerantLongConverter))]
    public long HangVangMaxPoint { get; set; } = 20000;

    [JsonPropertyName("allowExchangeOrderSources")]
    public List<string> AllowExchangeOrderSources { get; set; } = new();
}

/// <summary>
/// Its long fields use default handling, so a quoted or fractional number here fails to
/// deserialize.
/// </summary>
public class CrmSaveExchangeProgramRequest
{
    [JsonPropertyName("id")]
    public long? Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("imageUrl")]
    public string? ImageUrl { get; set; }

    [JsonPropertyName("pointPrice")]
    public long PointPrice { get; set; }

    [JsonPropertyName("numberOfDaysValid")]
    public long NumberOfDaysValid { get; set; }

    [JsonPropertyName("available")]
    public bool Available { get; set; }

    [JsonPropertyName("hideOnWebsite")]
    public bool HideOnWebsite { get; set; }

    [JsonPropertyName("sortIndex")]
    public int SortIndex { get; set; }

    /// <summary>
    /// Defaults to DISCOUNT when not set.
    /// </summary>
    [JsonPropertyName("rewardType")]
    public string RewardType { get; set; } = "DISCOUNT";

    [JsonPropertyName("salesProgramType")]
    public string? SalesProgramType { get; set; }

    /// <summary>
    /// These nullable members stay null when unset instead of becoming zero or an empty list.
    /// </summary>
    [JsonPropertyName("specificDishIds")]
    public List<long>? SpecificDishIds { get; set; }

    [JsonPropertyName("amount")]
    public long? Amount { get; set; }

    [JsonPropertyName("maxAmount")]
    public long? MaxAmount { get; set; }

    [JsonPropertyName("minTotalAmount")]
    public long? MinTotalAmount { get; set; }

    [JsonPropertyName("restoDiscountType")]
    public string? RestoDiscountType { get; set; }

    [JsonPropertyName("isShippingDiscount")]
    public bool? IsShippingDiscount { get; set; }
}
