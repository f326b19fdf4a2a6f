/*
 * Request and response shapes for deducting inventory. The request pairs a sales report with a
 * list of per-inventory impact summaries, and both may be left null. The two response types have
 * the same fields but stay separate types, so one cannot be passed where the other is expected.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models.Inventory
{
    public class DeductInventoryRequest
    {
        [JsonPropertyName("reportSalesDto")]
        public ReportSalesDto? ReportSalesDto { get; set; }

        [JsonPropertyName("inventoryImpactSummary")]
        public List<ReportImpactInventorySummary>? InventoryImpactSummary { get; set; }
    }

    public class DeductInventoryResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }

    public class ReverseDeductionResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }
}
