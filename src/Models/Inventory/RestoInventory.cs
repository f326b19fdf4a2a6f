/*
 * Inventory item model bound from JSON, plus a display label for its item-type code. The flag
 * properties are nullable, so a missing key stays null instead of becoming false, and unknown keys
 * are kept in ExtensionData.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ralvelia.Models.Inventory
{
    public class RestoInventory
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("unit")]
        public string Unit { get; set; }

        [JsonPropertyName("remainingQuantity")]
        public double RemainingQuantity { get; set; }

        [JsonPropertyName("expectedDailyQuantity")]
        public double ExpectedDailyQuantity { get; set; }

        [JsonPropertyName("price")]
        public double Price { get; set; }

        [JsonPropertyName("unitPrice")]
        public double UnitPrice { get; set; }

        [JsonPropertyName("restoItemType")]
        public string RestoItemType { get; set; }

        /// <summary>
        /// Nhãn hiển thị loại hàng (fallback giá trị JSON lạ nguyên bản).
        /// </summary>
        [JsonIgnore]
        public string RestoItemTypeLabel => RestoItemType switch
        {
            "NGUYEN_VAT_LIEU" => "Nguyên vật liệu",
            "THANH_PHAM" => "Thành phẩm",
            "BAN_THANH_PHAM" => "Bán thành phẩm",
            "HANG_BAN_THANG" => "Hàng bán thẳng",
            "CONG_CU_DUNG_CU" => "Công cụ dụng cụ",
            _ => RestoItemType ?? "—",
        };

        [JsonPropertyName("isConversion")]
        public bool? IsConversion { get; set; }

        [JsonPropertyName("isCookConversion")]
        public bool? IsCookConversion { get; set; }

        [JsonPropertyName("isRawIngredient")]
        public bool? IsRawIngredient { get; set; }

        [JsonPropertyName("skipStaffRequestEnterInventory")]
        public bool? SkipStaffRequestEnterInventory { get; set; }

        /// <summary>
        /// Keeps JSON keys that have no property, so they survive a round trip.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, object> ExtensionData { get; set; }
    }
}
