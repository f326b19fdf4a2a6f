/*
 * Wraps the inventory-report, inventory-management and menu endpoints of the C2 server behind one
 * service that gets its Bearer token from the injected IAuthService. Each method first builds
 * headers through GetHeadersAsync and returns null or false without any request when no token is
 * available. It then joins the trimmed base URL, a fixed path and a segment from Helper's
 * encrypted-plaintext methods, and returns the response Data only when ApiClient reports success.
 * Exceptions are caught and become null, false or an empty list. Connector lookup fans out five
 * requests against a different base URL, and menu lookup picks its endpoint from the connector
 * id's pattern.
 */
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Models.Inventory;
using Ralvelia.Utils;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Ralvelia.Services;

public class InventoryService : IInventoryService
{
    private readonly IAuthService _authService;
    private readonly string _baseUrl;

    public InventoryService(IAuthService authService)
    {
        _authService = authService;
        // Removes a trailing slash because every URL below adds its own "/" before the path; a
        // base ending in "/" would otherwise produce a double slash.
        _baseUrl = AppConfig.ServerC2BaseUrl.TrimEnd('/');
    }

    public async Task<DateTime?> GetLastTrackingInventoryDateTimeAsync()
    {
        try
        {
            var headers = await GetHeadersAsync();
            // No token means no request is made, and the caller sees the same null as for a failed
            // call.
            if (headers == null) return null;

            var encrypted = Helper.getEncryptedPlaintext();
            ApiResponse<string> res = await ApiClient.GetAsync<string>($"{_baseUrl}/resto_inventory_report/v1/last_tracking_inventory_date_time/{encrypted}", headers);

            if (res.Success && !string.IsNullOrEmpty(res.Data))
            {
                // The body is read as raw text, so surrounding double quotes are stripped before
                // parsing. RoundtripKind keeps the UTC or offset kind carried by the text. The
                // null provider means the current culture's formats apply, and unparseable text
                // falls through to null.
                if (DateTime.TryParse(res.Data.Trim('"'), null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime dt))
                    return dt;
            }
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<ReportSalesDto?> GetReportSalesFromLastTrackingAsync()
    {
        try
        {
            var headers = await GetHeadersAsync();
            // Callers cannot tell a missing token, a failed request and an exception apart,
            // because each one returns null.
            if (headers == null) return null;

            var encrypted = Helper.getEncryptedPlaintext();
            ApiResponse<ReportSalesDto> res = await ApiClient.GetAsync<ReportSalesDto>($"{_baseUrl}/resto_inventory_report/v1/report_sales_from_last_tracking_V2/{encrypted}", headers);

            return res.Success ? res.Data : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<ReportSummaryResult?> GetReportSummaryWithInventoryAsync(ReportSalesDto reportSales)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers == null) return null;

            var encrypted = Helper.getEncryptedPlaintext();
            string url = $"{_baseUrl}/resto_inventory_report/v1/get_report_summary_with_inventory/{encrypted}";
            // Only these four fields of the report are sent, under camel-cased names. A null
            // reportSales throws here, is caught below and returns null.
            var request = new { reportSalesId = reportSales.Id, fromDate = reportSales.FromDate, status = reportSales.Status, toDate = reportSales.ToDate };

            ApiResponse<ReportSummaryResult> res = await ApiClient.PostAsync<object, ReportSummaryResult>(url, request, headers);

            return res.Success ? res.Data : null; 
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<DeductInventoryResponse?> DeductInventoryTrackHistoryAsync(DeductInventoryRequest request)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers == null) return null;

            var encrypted = Helper.getEncryptedPlaintext();
            ApiResponse<DeductInventoryResponse> res = await ApiClient.PostAsync<DeductInventoryRequest, DeductInventoryResponse>($"{_baseUrl}/resto_inventory_report/v1/deduct_inventory_track_history/{encrypted}", request, headers);

            return res.Success ? res.Data : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<ReverseDeductionResponse?> ReverseInventoryDeductionAsync()
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers == null) return null;

            var encrypted = Helper.getEncryptedPlaintext();
            ApiResponse<ReverseDeductionResponse> res = await ApiClient.GetAsync<ReverseDeductionResponse>($"{_baseUrl}/resto_inventory_report/v1/reverse_inventory_deduction/{encrypted}", headers);

            return res.Success ? res.Data : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<LowInventorySuggestionSummary?> GetSuggestLowInventoryAsync(bool onlyLowQuantity = false)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers == null) return null;

            var encrypted = Helper.GetEncryptedPlaintextInventory();
            // The flag is written out as lowercase "true" or "false", because bool.ToString would
            // give "True" or "False".
            ApiResponse<LowInventorySuggestionSummary> res = await ApiClient.GetAsync<LowInventorySuggestionSummary>($"{_baseUrl}/resto_inventory_report/v1/suggest_low_inventory_v2/{encrypted}?onlyLowQuantity={(onlyLowQuantity ? "true" : "false")}", headers);

            return res.Success ? res.Data : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<bool> CreateInventoryEnterReceiptAsync(LowInventorySuggestionSummary summary)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers == null) return false;

            var encrypted = Helper.GetEncryptedPlaintextInventory();
            ApiResponse<bool> res = await ApiClient.PostAsync<LowInventorySuggestionSummary, bool>($"{_baseUrl}/resto_inventory_report/v1/create_inventory_enter_receipt/{encrypted}", summary, headers);

            // Succeeds only when the request succeeds and the server's boolean body is also true;
            // a successful call that returns false still yields false.
            return res.Success && res.Data;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<InventoryDeductionHistoryResponse?> GetInventoryDeductionHistoryAsync(
        InventoryDeductionHistoryCriteria criteria,
        int page,
        int pageSize = 15)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers == null) return null;

            var encrypted = Helper.getEncryptedPlaintext();
            // Page and pageSize pass through unchecked as the page and limit query parameters,
            // with a default limit of 15. The same scheme is used by the other paged history and
            // receipt methods.
            ApiResponse<InventoryDeductionHistoryResponse> res = await ApiClient.PostAsync<InventoryDeductionHistoryCriteria, InventoryDeductionHistoryResponse>(
                $"{_baseUrl}/resto_inventory_report/v1/inventory_deduction_history/{encrypted}?page={page}&limit={pageSize}",
                criteria,
                headers);

            return res.Success ? res.Data : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<DishDeductionHistoryResponse?> GetDishDeductionHistoryAsync(
        InventoryDeductionHistoryCriteria criteria,
        int page,
        int pageSize = 15)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers == null) return null;

            var encrypted = Helper.getEncryptedPlaintext();
            ApiResponse<DishDeductionHistoryResponse> res = await ApiClient.PostAsync<InventoryDeductionHistoryCriteria, DishDeductionHistoryResponse>(
                $"{_baseUrl}/resto_inventory_report/v1/inventory_dish_deduction_history/{encrypted}?page={page}&limit={pageSize}",
                criteria,
                headers);

            return res.Success ? res.Data : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<InventoryMerchantOrderDeductionHistoryResponse?> GetInventoryMerchantOrderDeductionHistoryAsync(
        InventoryMerchantOrderDeductionHistoryCriteria criteria,
        int page,
        int pageSize = 15)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers == null) return null;

            var encrypted = Helper.getEncryptedPlaintext();
            // This history endpoint sits under the admin_inventory_report prefix, unlike the
            // resto_inventory_report paths used elsewhere in this class.
            ApiResponse<InventoryMerchantOrderDeductionHistoryResponse> res = await ApiClient.PostAsync<InventoryMerchantOrderDeductionHistoryCriteria, InventoryMerchantOrderDeductionHistoryResponse>(
                $"{_baseUrl}/admin_inventory_report/v1/inventory_merchant_order_deduction_history/{encrypted}?page={page}&limit={pageSize}",
                criteria,
                headers);

            return res.Success ? res.Data : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<EnterReceiptPageResponse?> GetEnterReceiptsAsync(EnterReceiptCriteria criteria, int page, int pageSize = 15)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers == null) return null;

            var encrypted = Helper.getEncryptedPlaintext();
            ApiResponse<EnterReceiptPageResponse> res = await ApiClient.PostAsync<EnterReceiptCriteria, EnterReceiptPageResponse>($"{_baseUrl}/resto_inventory_report/v1/inventory_enter_receipt/{encrypted}?page={page}&limit={pageSize}", criteria, headers);

            return res.Success ? res.Data : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<bool> UpdateEnterReceiptAsync(RestoInventoryEnterReceipt receipt)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers == null) return false;

            var encrypted = Helper.getEncryptedPlaintext();
            ApiResponse<bool> res = await ApiClient.PostAsync<RestoInventoryEnterReceipt, bool>($"{_baseUrl}/resto_inventory_report/v1/update_inventory_enter_receipt/{encrypted}", receipt, headers);

            // Only the transport outcome decides the result here; the boolean body the server
            // returns is not read.
            return res.Success;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Lấy danh sách nguyên liệu/phế liệu — GET /resto_inventory_mgnt/v1/{endpoint}/{encrypted}</summary>
    public async Task<List<RestoInventory>?> GetInventoryItemsAsync(string kind)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers == null) return null;

            // Only "conversion" and "cook" pick their own endpoints. Any other value, including
            // null or a different casing, reads the raw-ingredient list.
            var endpoint = kind switch
            {
                "conversion" => "resto_inventory_conversion_items",
                "cook"       => "resto_inventory_cook_conversion",
                _            => "resto_inventory_raw_ingredient"
            };

            var encrypted = Helper.GetEncryptedPlaintextInventory();
            var res = await ApiClient.GetAsync<List<RestoInventory>>(
                $"{_baseUrl}/resto_inventory_mgnt/v1/{endpoint}/{encrypted}", headers);

            if (res.Success && res.Data != null)
            {
                return res.Data;
            }
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Lấy danh sách kết nối app ngoài (ShopeeFood, GrabFood, BeFood...)</summary>
    public async Task<List<MerchantConnector>> GetAllConnectorsAsync()
    {
        // Starts empty and is returned as is on any early exit, so this method never returns null.
        var connectors = new List<MerchantConnector>();
        var endpoints = new[] 
        {
            "grab_connectors", 
            "spf_connectors", 
            "befood_connectors", 
            "kdelivery_connectors", 
            "xanh_connectors"
        };

        try
        {
            var headers = await GetHeadersAsync();
            if (headers == null) return connectors;

            // Connector lists come from ServerBaseUrl, not the C2 base held in _baseUrl.
            var serverBaseUrl = AppConfig.ServerBaseUrl.TrimEnd('/');

            // Gọi song song 5 API để tăng tốc độ load
            var tasks = endpoints.Select(async endpoint =>
            {
                try
                {
                    var res = await ApiClient.GetAsync<List<MerchantConnector>>(
                        $"{serverBaseUrl}/api/partner/v2/{endpoint}", 
                        headers);

                    if (res.Success && res.Data != null)
                    {
                        // Connectors with a null or empty connectorId are dropped so that later
                        // menu lookups always have an id to match.
                        return res.Data.Where(c => !string.IsNullOrEmpty(c.connectorId)).ToList();
                    }
                }
                catch (Exception)
                {
                }
                // A failure on one endpoint yields an empty list for that endpoint alone, so the
                // other four results are still merged.
                return new List<MerchantConnector>();
            });

            var results = await Task.WhenAll(tasks);
            // Task.WhenAll keeps the order of the endpoints array, so the merged list is grouped
            // by endpoint in that order.
            connectors = results.SelectMany(r => r).ToList();
        }
        catch (Exception)
        {
        }
        return connectors;
    }
    
    public async Task<List<RestoAdminMenu>?> GetCostPriceMenuAsync(MerchantConnector? connector)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers == null) return null;

            var encrypted = Helper.getEncryptedPlaintext();
            List<RestoAdminMenu>? rows = null;

            // A null connector, or one with an empty or onsite id, uses the general admin menu
            // with an empty JSON object as the body.
            if (connector == null || IsOnsiteConnector(connector.connectorId))
            {
                var res = await ApiClient.PostAsync<object, List<RestoAdminMenu>>(
                    $"{_baseUrl}/admin_resto_internal/v1/resto_admin_menu/{encrypted}",
                    new { },
                    headers);

                if (res.Success && res.Data != null)
                    rows = res.Data;
            }
            else
            {
                // An id that matches none of the patterns still lands on resto_admin_menu, but
                // this branch posts the connector fields as the body instead of an empty object.
                var endpoint = GetMenuEndpointByConnectorId(connector.connectorId);

                var requestBody = new
                {
                    connectorId = connector.connectorId,
                    connectorIdx = connector.connectorIdx,
                    connectorName = connector.connectorName,
                    connectorLoginKey = connector.connectorLoginKey
                };

                var res = await ApiClient.PostAsync<object, List<RestoAdminMenu>>(
                    $"{_baseUrl}/admin_resto_internal/v1/{endpoint}/{encrypted}",
                    requestBody,
                    headers);

                if (res.Success && res.Data != null)
                    rows = res.Data;
            }

            // A failed call gives null, while a successful call that returns an empty list gives
            // an empty list.
            return rows != null ? NormalizeCostPriceRows(rows) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<List<InventorySearchRow>?> SearchInventoryAsync(string keyword)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers == null) return null;

            var encrypted = Helper.GetEncryptedPlaintextInventory();
            var url = $"{_baseUrl}/admin_resto_internal/v1/resto_inventory_search/{encrypted}";
            var res = await ApiClient.PostAsync<object, RestoInventorySearchAllResult>(
                url,
                new { key = keyword.Trim() },
                headers);

            if (res.Success && res.Data != null)
                return res.Data.Flatten();
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ------ HELPER METHODS ------
    
    private static bool IsOnsiteConnector(string? connectorId)
    {
        // Only an exact "ONSITE_BRANCH", null or an empty string counts as onsite, and the match
        // is case-sensitive.
        return string.IsNullOrEmpty(connectorId) || connectorId == "ONSITE_BRANCH";
    }

    private static string GetMenuEndpointByConnectorId(string connectorId)
    {
        // The patterns are not anchored, so the marker may appear anywhere in the id, and the
        // first pattern that matches wins. For example, "@@SPF_BRANCH_3@@" maps to
        // spf_menu_by_connector, while "@@SPF_BRANCH_@@" has no digits and falls through to the
        // fallback.
        if (Regex.IsMatch(connectorId, @"@@GRAB_BRANCH_\d+@@")) return "grab_menu_by_connector";
        if (Regex.IsMatch(connectorId, @"@@SPF_BRANCH_\d+@@")) return "spf_menu_by_connector";
        if (Regex.IsMatch(connectorId, @"@@BEFOOD_BRANCH_\d+@@")) return "befood_menu_by_connector";
        if (Regex.IsMatch(connectorId, @"@@KDLRY_BRANCH_\d+@@")) return "kdelivery_menu_by_connector";
        if (Regex.IsMatch(connectorId, @"@@XANH_BRANCH_\d+@@")) return "xanh_menu_by_connector";
        
        // Fallback
        return "resto_admin_menu";
    }

    private static List<RestoAdminMenu> NormalizeCostPriceRows(List<RestoAdminMenu> data)
    {
        // Only rows whose ItemName is null are removed; rows with an empty name are kept.
        return data.Where(item => item.ItemName != null).ToList();
    }

    public static string FormatConnectorName(string connectorId)
    {
        // The suffix is the first run of digits anywhere in the id. For example,
        // "@@XANH_BRANCH_12@@" gives suffix "12" and returns "Xanh 12".
        var match = Regex.Match(connectorId, @"\d+");
        string suffix = match.Success ? match.Value : "";

        // Substring checks run in this order and the first hit wins. An id with no digits keeps a
        // trailing space, for example "Xanh ".
        if (connectorId.Contains("GRAB")) return $"GrabFood {suffix}";
        if (connectorId.Contains("SPF")) return $"ShopeeFood {suffix}";
        if (connectorId.Contains("BEFOOD")) return $"BeFood {suffix}";
        if (connectorId.Contains("KDLRY")) return $"DeliveryK {suffix}";
        if (connectorId.Contains("XANH")) return $"Xanh {suffix}";
        
        // Any id without one of the five markers, including "ONSITE_BRANCH", is labelled as
        // onsite.
        return "Tại quán";
    }

    /// <summary>
    /// The header set is built fresh on each call, so a token refreshed by IAuthService is used by
    /// the next request.
    /// </summary>
    private async Task<Dictionary<string, string>?> GetHeadersAsync()
    {
        var token = await _authService.GetTokenAsync();
        // A null or empty token returns null instead of headers, which every caller treats as a
        // signal to skip the request.
        if (string.IsNullOrEmpty(token)) return null;

        return new Dictionary<string, string>
        {
            ["Authorization"] = "Bearer " + token
        };
    }
}
