/*
 * Inventory contract for sales-driven deduction since the last tracking point, low-stock
 * suggestions turned into enter receipts, paged histories and receipt lists, and lookups of items,
 * connectors, cost-price menus and search rows.
 */
using Ralvelia.Models;
using Ralvelia.Models.Inventory;

namespace Ralvelia.Services;

public interface IInventoryService
{
    Task<DateTime?> GetLastTrackingInventoryDateTimeAsync();
    /// <summary>
    /// Returns the ReportSalesDto that GetReportSummaryWithInventoryAsync takes as input, so a
    /// summary needs a sales report obtained first.
    /// </summary>
    Task<ReportSalesDto?> GetReportSalesFromLastTrackingAsync();
    Task<ReportSummaryResult> GetReportSummaryWithInventoryAsync(ReportSalesDto reportSales);
    Task<DeductInventoryResponse> DeductInventoryTrackHistoryAsync(DeductInventoryRequest request);
    /// <summary>
    /// Takes no argument, so the implementation alone chooses which deduction is reversed.
    /// </summary>
    Task<ReverseDeductionResponse> ReverseInventoryDeductionAsync();
    /// <summary>
    /// Returns the LowInventorySuggestionSummary type that CreateInventoryEnterReceiptAsync takes;
    /// onlyLowQuantity defaults to false.
    /// </summary>
    Task<LowInventorySuggestionSummary?> GetSuggestLowInventoryAsync(bool onlyLowQuantity = false);
    Task<bool> CreateInventoryEnterReceiptAsync(LowInventorySuggestionSummary summary);
    /// <summary>
    /// The history and receipt queries share one shape: a criteria object, a page, and a page size
    /// that defaults to 15.
    /// </summary>
    Task<InventoryDeductionHistoryResponse?> GetInventoryDeductionHistoryAsync(InventoryDeductionHistoryCriteria criteria, int page, int pageSize = 15);
    Task<DishDeductionHistoryResponse?> GetDishDeductionHistoryAsync(InventoryDeductionHistoryCriteria criteria, int page, int pageSize = 15);
    Task<InventoryMerchantOrderDeductionHistoryResponse?> GetInventoryMerchantOrderDeductionHistoryAsync(InventoryMerchantOrderDeductionHistoryCriteria criteria, int page, int pageSize = 15);
    Task<EnterReceiptPageResponse?> GetEnterReceiptsAsync(EnterReceiptCriteria criteria, int page, int pageSize = 15);
    Task<bool> UpdateEnterReceiptAsync(RestoInventoryEnterReceipt receipt);
    Task<List<RestoInventory>?> GetInventoryItemsAsync(string kind);
    Task<List<MerchantConnector>?> GetAllConnectorsAsync();
    /// <summary>
    /// Takes a MerchantConnector, the element type that GetAllConnectorsAsync returns.
    /// </summary>
    Task<List<RestoAdminMenu>?> GetCostPriceMenuAsync(MerchantConnector connector);
    /// <summary>
    /// Unlike the other list lookups here, the result list is not nullable.
    /// </summary>
    Task<List<InventorySearchRow>> SearchInventoryAsync(string keyword);
}
