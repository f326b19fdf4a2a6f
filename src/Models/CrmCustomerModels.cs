/*
 * Deserialization targets for customer data: a per-customer analysis with summary, dish and
 * discount breakdowns, order amounts and counts; a loyalty exchange request; report rows with
 * related orders; and new-versus-old customer counts. The analysis classes use lowercase names
 * that match payload keys directly. The later classes use PascalCase properties that are mapped to
 * camelCase keys through JsonPropertyName.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralvelia.Models
{
    public class CrmCustomerAnalysisDto
    {
        /// <summary>
        /// Reference members in these classes have no initializer, so any that the payload omits
        /// stay null.
        /// </summary>
        public CrmCustomerSummaryDto customerSummary { get; set; }
        public List<CrmCustomerAnalysisDishDto> dishesAnalysis { get; set; }
        public List<CrmCustomerAnalysisDiscountDto> discountAnalysis { get; set; }
        public decimal avgOrderAmount { get; set; }
        public decimal maxOrderAmount { get; set; }
        public decimal minOrderAmount { get; set; }
        public int cancelledOrderCount { get; set; }
        public int completeOrderCount { get; set; }
        public List<double> distanceToMerchants { get; set; }
        /// <summary>
        /// serviceTypes maps each key to a count. relatedMerchantOrders keeps each order as a raw
        /// JsonElement, so callers must read its fields themselves.
        /// </summary>
        public Dictionary<string, int> serviceTypes { get; set; }
        public Dictionary<string, List<JsonElement>> relatedMerchantOrders { get; set; }
    }

    public class CrmCustomerSummaryDto
    {
        public string customerId { get; set; }
        public CrmCustomerDetails customerDetails { get; set; }
        public string customerPhone { get; set; }
        public int orderCount { get; set; }
        public int totalOrdersCount { get; set; }
    }

    public class CrmCustomerDetails
    {
        public long id { get; set; }
        public string name { get; set; }
        public string defaultAddress { get; set; }
        public int version { get; set; }
    }

    public class CrmCustomerAnalysisDishDto
    {
        public int dishCount { get; set; }
        public string dishName { get; set; }
        public decimal dishPrice { get; set; }
    }

    public class CrmCustomerAnalysisDiscountDto
    {
        public string discountName { get; set; }
        public int discountCount { get; set; }
        public decimal discountPrice { get; set; }
    }

    public class CrmExchangePointRequest
    {
        /// <summary>
        /// Each JsonPropertyName pins the wire key regardless of any naming policy, so renaming the
        /// C# property does not change the JSON.
        /// </summary>
        [JsonPropertyName("dishId")]
        public long DishId { get; set; }

        [JsonPropertyName("customerPhone")]
        public string CustomerPhone { get; set; }

        [JsonPropertyName("customerName")]
        public string CustomerName { get; set; }

        [JsonPropertyName("customerEmail")]
        public string CustomerEmail { get; set; }

        [JsonPropertyName("customerAddress")]
        public string CustomerAddress { get; set; }

        [JsonPropertyName("addressLat")]
        public double? AddressLat { get; set; }

        [JsonPropertyName("addressLng")]
        public double? AddressLng { get; set; }
    }

    public class CrmCustomerRelatedOrder
    {
        [JsonPropertyName("orderSource")]
        public string OrderSource { get; set; }
    }

    public class CrmCustomerReportItem
    {
        /// <summary>
        /// CustomerId and LastOrderTime are kept as raw JsonElement values, so a number or a string
        /// in the payload deserializes without a type error; they remain null when the key is
        /// absent.
        /// </summary>
        [JsonPropertyName("customerId")]
        public JsonElement? CustomerId { get; set; }

        [JsonPropertyName("customerDetails")]
        public CrmCustomerDetails CustomerDetails { get; set; }

        [JsonPropertyName("customerPhone")]
        public string CustomerPhone { get; set; }

        [JsonPropertyName("orderCount")]
        public int OrderCount { get; set; }

        [JsonPropertyName("relatedOrders")]
        public List<CrmCustomerRelatedOrder> RelatedOrders { get; set; }

        /// <summary>
        /// These totals are nullable, so they stay null when the payload omits them, separate from
        /// a real zero.
        /// </summary>
        [JsonPropertyName("totalRecords")]
        public int? TotalRecords { get; set; }

        [JsonPropertyName("totalOrdersCount")]
        public int? TotalOrdersCount { get; set; }

        [JsonPropertyName("lastOrderTime")]
        public JsonElement? LastOrderTime { get; set; }
    }

    /// <summary>
    /// Counts of new, old and unique customers; absent keys leave them at zero.
    /// </summary>
    public class CrmCustomerCountSummary
    {
        [JsonPropertyName("newCustomerCount")]
        public int NewCustomerCount { get; set; }

        [JsonPropertyName("oldCustomerCount")]
        public int OldCustomerCount { get; set; }

        [JsonPropertyName("totalUniqueCustomers")]
        public int TotalUniqueCustomers { get; set; }
    }
}
