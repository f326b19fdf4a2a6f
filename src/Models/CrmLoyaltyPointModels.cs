/*
 * Models the loyalty point wallet, exchangeable rewards, point transactions and paged results,
 * plus a small display type for gift dishes. CrmLoyaltyPointExchangeDishDto combines payload
 * fields with JsonIgnore properties that turn reward type, discount kind and amounts into chip
 * labels, colors, icon names and formatted text for display. Reward type is read through
 * TolerantCrmRewardTypeConverter, so an unknown or malformed value becomes null instead of failing
 * the whole payload.
 */
using Ralvelia.Models.Enum;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ralvelia.Models
{
    public class CrmLoyaltyPointWallet
    {
        [JsonPropertyName("id")]
        public long? Id { get; set; }

        [JsonPropertyName("customerPhone")]
        public string? CustomerPhone { get; set; }

        [JsonPropertyName("totalPoint")]
        public decimal TotalPoint { get; set; }

        [JsonPropertyName("crmLoyaltyLevelType")]
        public string? CrmLoyaltyLevelType { get; set; }
    }

    public class CrmLoyaltyPointWalletRequest
    {
        [JsonPropertyName("phoneNumber")]
        public string PhoneNumber { get; set; }
    }

    /// <summary>
    /// Converts the nullable reward enum from and to JSON without throwing on values it does not
    /// recognize.
    /// </summary>
    public class TolerantCrmRewardTypeConverter : JsonConverter<CrmRewardType?>
    {
        /// <summary>
        /// Read returns null for a JSON null, the parsed enum for a matching string, and null for
        /// anything else. Matching ignores case, so "free_dish_program" yields FREE_DISH_PROGRAM.
        /// Enum.TryParse also accepts a numeric string, even one not named in the enum.
        /// </summary>
        public override CrmRewardType? Read(
            ref System.Text.Json.Utf8JsonReader reader,
            Type typeToConvert,
            System.Text.Json.JsonSerializerOptions options
        )
        {
            if (reader.TokenType == System.Text.Json.JsonTokenType.Null)
                return null;

            if (reader.TokenType == System.Text.Json.JsonTokenType.String)
            {
                var raw = reader.GetString();
                if (System.Enum.TryParse<CrmRewardType>(raw, ignoreCase: true, out var parsed))
                    return parsed;
                return null;
            }

            // Any other token, such as a number or an object, is skipped whole, so the reader ends
            // past it and the surrounding object keeps parsing.
            reader.Skip();
            return null;
        }

        public override void Write(
            System.Text.Json.Utf8JsonWriter writer,
            CrmRewardType? value,
            System.Text.Json.JsonSerializerOptions options
        )
        {
            // Write emits the enum member name as a string, or a JSON null when there is no value,
            // so Read can parse its own output back.
            if (value.HasValue)
                writer.WriteStringValue(value.Value.ToString());
            else
                writer.WriteNullValue();
        }
    }

    public class CrmLoyaltyPointExchangeDishDto
    {
        /// <summary>
        /// Compared case-insensitively against RestoDiscountType.
        /// </summary>
        private const string DiscountPercentType = "PERCENT";

        [JsonPropertyName("id")]
        public long? Id { get; set; }

        [JsonPropertyName("imageUrl")]
        public string? ImageUrl { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("rewardType")]
        [JsonConverter(typeof(TolerantCrmRewardTypeConverter))]
        public CrmRewardType? RewardType { get; set; }

        /// <summary>Giảm theo % hay số tiền tuyệt đối: chỉ đổi nhãn.</summary>
        [JsonPropertyName("restoDiscountType")]
        public string? RestoDiscountType { get; set; }

        /// <summary>Giảm tối đa (₫): áp với <c>restoDiscountType</c> = PERCENT.</summary>
        [JsonPropertyName("maxAmount")]
        public decimal? MaxAmount { get; set; }

        /// <summary>Tổng tiền hóa đơn tối thiểu để áp dụng đổi điểm.</summary>
        [JsonPropertyName("minTotalAmount")]
        public decimal? MinTotalAmount { get; set; }

        [JsonIgnore]
        public bool IsFreeDishReward => RewardType == CrmRewardType.FREE_DISH_PROGRAM;

        /// <summary>
        /// True only for a non-gift reward whose discount type equals PERCENT in any case; a null
        /// or other type counts as a fixed amount.
        /// </summary>
        [JsonIgnore]
        private bool IsPercentDiscount =>
            !IsFreeDishReward &&
            string.Equals(RestoDiscountType, DiscountPercentType, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Reads GiftDishes, while GiftDishCount reads SpecificDishIds, so the two can disagree
        /// until GiftDishes is filled.
        /// </summary>
        [JsonIgnore]
        public bool HasGiftDishes => GiftDishes.Count > 0;

        [JsonPropertyName("isShippingDiscount")]
        public bool? IsShippingDiscount { get; set; }

        /// <summary>
        /// All four chip properties share one precedence: a free-dish reward comes first, then a
        /// shipping discount, but only when IsShippingDiscount is exactly true. Anything else,
        /// including null, falls to the voucher style.
        /// </summary>
        [JsonIgnore]
        public string RewardChipLabel =>
            IsFreeDishReward ? "Tặng món" :
            IsShippingDiscount == true ? "Giảm ship" :
            "Mã giảm giá";

        [JsonIgnore]
        public string RewardChipForegroundHex =>
            IsFreeDishReward ? "#15803d" :
            IsShippingDiscount == true ? "#1d4ed8" :
            "#c2410c";

        [JsonIgnore]
        public string RewardChipBackgroundHex =>
            IsFreeDishReward ? "#ecfdf3" :
            IsShippingDiscount == true ? "#eff6ff" :
            "#fff7ed";

        [JsonIgnore]
        public string RewardChipIconKind =>
            IsFreeDishReward ? "Gift" :
            IsShippingDiscount == true ? "Truck" :
            "Tag";

        [JsonIgnore]
        public string RewardValuePrefix => !IsFreeDishReward ? "giảm " : string.Empty;

        /// <summary>
        /// Free-dish rewards show the gift count or a not-chosen text. Otherwise a null or zero
        /// Amount gives an empty string, which makes HasRewardValue false. A percent discount shows
        /// up to two decimals, so 12.50 becomes "12.5%". A fixed amount of 15000 becomes "15,000đ",
        /// with the group separator taken from the current culture.
        /// </summary>
        [JsonIgnore]
        public string RewardValueText
        {
            get
            {
                if (IsFreeDishReward)
                    return GiftDishCount > 0 ? $"{GiftDishCount} món" : "Chưa chọn món";

                var amount = Amount ?? 0m;
                if (amount == 0m)
                    return string.Empty;

                if (IsPercentDiscount)
                    return $"{amount:0.##}%";
                return $"{amount:N0}đ";
            }
        }

        [JsonIgnore]
        public bool HasRewardValue =>
            !string.IsNullOrEmpty(RewardValueText);

        /// <summary>Dòng hiển thị giảm tối đa (₫), chỉ khi giảm theo %.</summary>
        [JsonIgnore]
        public string? MaxAmountText
        {
            get
            {
                // Only a percent discount with a positive MaxAmount gets text. A null, zero or
                // negative cap, or any fixed-amount reward, yields null, which makes HasMaxAmount
                // false.
                if (!IsPercentDiscount || MaxAmount is not > 0) return null;
                return $"{MaxAmount.Value:N0}đ";
            }
        }

        [JsonIgnore]
        public bool HasMaxAmount => MaxAmountText != null;

        [JsonIgnore]
        public string? MinTotalAmountText
        {
            get
            {
                // Unlike the cap, the minimum applies to every reward kind; it shows only when
                // positive.
                if (MinTotalAmount is not > 0) return null;
                return $"{MinTotalAmount.Value:N0}đ";
            }
        }

        [JsonIgnore]
        public bool HasMinTotalAmount => MinTotalAmountText != null;
        [JsonPropertyName("pointPrice")]
        public decimal PointPrice { get; set; }

        [JsonPropertyName("salesProgramType")]
        public string? SalesProgramType { get; set; }

        [JsonPropertyName("specificDishIds")]
        public List<long>? SpecificDishIds { get; set; }

        /// <summary>
        /// Counts the ids in SpecificDishIds, giving zero when that list is null.
        /// </summary>
        [JsonIgnore]
        public int GiftDishCount => SpecificDishIds?.Count ?? 0;

        /// <summary>
        /// Get-only and ignored by JSON, so it is empty after deserialization and must be filled
        /// from outside. As an ObservableCollection, it notifies bound views of changes.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<GiftDishDisplay> GiftDishes { get; } =
            new ObservableCollection<GiftDishDisplay>();

        [JsonPropertyName("amount")]
        public decimal? Amount { get; set; }

        [JsonPropertyName("hideOnWebsite")]
        public bool? HideOnWebsite { get; set; }

        [JsonPropertyName("sortIndex")]
        public int SortIndex { get; set; }

        [JsonPropertyName("numberOfDaysValid")]
        public int? NumberOfDaysValid { get; set; }

        [JsonPropertyName("available")]
        public bool? Available { get; set; }
    }

    public class CrmLoyaltyPointTransaction
    {
        [JsonPropertyName("id")]
        public long? Id { get; set; }

        [JsonPropertyName("orderId")]
        public string? OrderId { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("orderSource")]
        public string? OrderSource { get; set; }

        [JsonPropertyName("additionalOrderId")]
        public string? AdditionalOrderId { get; set; }

        [JsonPropertyName("connectorMerchantName")]
        public string? ConnectorMerchantName { get; set; }

        [JsonPropertyName("point")]
        public decimal Point { get; set; }
    }

    /// <summary>
    /// One page of transactions; Last marks the final page.
    /// </summary>
    public class CrmLoyaltyPointTransactionsPage
    {
        [JsonPropertyName("content")]
        public List<CrmLoyaltyPointTransaction>? Content { get; set; }

        [JsonPropertyName("totalElements")]
        public int TotalElements { get; set; }

        [JsonPropertyName("last")]
        public bool Last { get; set; }
    }

    /// <summary>Gift dish shown as its image chip inside loyalty reward cards.</summary>
    public sealed class GiftDishDisplay
    {
        /// <summary>
        /// A null name is stored as an empty string, while a null image URL stays null.
        /// </summary>
        public GiftDishDisplay(long id, string name, string? imageUrl)
        {
            Id = id;
            Name = name ?? string.Empty;
            ImageUrl = imageUrl;
        }

        public long Id { get; }
        public string Name { get; }
        public string? ImageUrl { get; }
    }

    /// <summary>Spring Data <c>Page&lt;T&gt;</c>.</summary>
    public class CrmSpringPage<T>
    {
        /// <summary>
        /// Content is nullable, so a page without it reads as null rather than an empty list, and
        /// callers should treat null as no items.
        /// </summary>
        [JsonPropertyName("content")]
        public List<T>? Content { get; set; }

        [JsonPropertyName("totalElements")]
        public int TotalElements { get; set; }

        [JsonPropertyName("totalPages")]
        public int TotalPages { get; set; }

        [JsonPropertyName("first")]
        public bool First { get; set; }

        [JsonPropertyName("last")]
        public bool Last { get; set; }
    }
}
