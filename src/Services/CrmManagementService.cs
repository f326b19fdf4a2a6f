/*
 * Wraps the CRM, loyalty and menu HTTP endpoints in calls that resolve to a CrmResult instead of
 * throwing. Each request fetches a bearer token from the auth service, sends through ApiClient,
 * and converts the response. Reads go through PostAsync or GetAsync, then ToResult, all inside
 * Wrap. Writes whose outcome is a Boolean body go through SendForSuccessAsync. Most URLs come from
 * CrmUrl, which appends a segment from Helper after the endpoint. GetMenuAsync uses the resto path
 * instead and filters the returned dishes locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Utils;

namespace Ralvelia.Services
{
    /// <inheritdoc cref="ICrmManagementService"/>
    public class CrmManagementService : ICrmManagementService
    {
        /// <summary>
        /// Page size sent as "limit" by the two customer reports; callers advance "offset"
        /// themselves, e.g. 0, 50, 100.
        /// </summary>
        private const int Limit = 50;
        /// <summary>
        /// Page size for the Spring-style paged endpoints; the caller supplies only the page
        /// number.
        /// </summary>
        private const int PageSize = 20;

        private readonly IAuthService _authService;
        /// <summary>
        /// Stored without a trailing slash so URL building can add "/" itself without producing
        /// "//".
        /// </summary>
        private readonly string _baseC2;

        public CrmManagementService(IAuthService authService)
        {
            _authService = authService;
            // The trim happens once here, so a configured base ending in "/" and one without it
            // give the same URLs.
            _baseC2 = AppConfig.ServerC2BaseUrl.TrimEnd('/');
        }

        // ----------------- url + auth helpers -----------------

        private string CrmUrl(string endpoint, string query = null)
            => $"{_baseC2}/crm_mgnt/v1/{endpoint}/{Helper.getEncryptedPlaintext()}{(string.IsNullOrEmpty(query) ? "" : "?" + query)}";

        /// <summary>
        /// A token is fetched for every request rather than cached here, so each call uses whatever
        /// GetTokenAsync currently returns.
        /// </summary>
        private async Task<Dictionary<string, string>> AuthHeadersAsync()
        {
            var token = await _authService.GetTokenAsync();
            return new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
        }

        /// <summary>Turns an ApiResponse into a CrmResult, surfacing the server's own message on a 4xx body.</summary>
        private static CrmResult<T> ToResult<T>(ApiResponse<T> res, string fallback, string tag)
        {
            // The client-reported success path passes the deserialized data through unchanged.
            if (res.Success) return CrmResult<T>.Ok(res.Data);

            // Some CRM success endpoints answer with an empty 200 body. That is still success.
            var raw = res.RawErrorJson?.Trim();
            // A 2xx that the client did not report as success, with an empty body or the literal
            // "null", counts as success with a default value. For example, status 200 with body
            // "null" gives Ok(null) for a reference type T, so callers must accept a null Data on
            // success.
            if (res.StatusCode >= 200 && res.StatusCode <= 299 && (string.IsNullOrEmpty(raw) || raw == "null"))
                return CrmResult<T>.Ok(default);

            // Any other case, such as a 4xx or 5xx or a 2xx with some other unreadable body, lets
            // CrmFormat build the message, with the caller's fallback text as the default.
            var message = CrmFormat.ExtractError(res.StatusCode, res.RawErrorJson, fallback);
            return CrmResult<T>.Fail(message);
        }

        private Task<CrmResult<TRes>> PostAsync<TReq, TRes>(string url, TReq body, string fallback, string tag)
        {
            // Token retrieval happens inside the wrapped lambda, so a failure to get a token also
            // becomes a failed result rather than an exception.
            return Wrap(async () =>
            {
                var headers = await AuthHeadersAsync();
                var res = await ApiClient.PostAsync<TReq, TRes>(url, body, headers);
                return ToResult(res, fallback, tag);
            }, fallback);
        }

        private Task<CrmResult<TRes>> GetAsync<TRes>(string url, string fallback, string tag)
        {
            return Wrap(async () =>
            {
                var headers = await AuthHeadersAsync();
                var res = await ApiClient.GetAsync<TRes>(url, headers);
                return ToResult(res, fallback, tag);
            }, fallback);
        }

        /// <summary>
        /// Any exception from the token fetch, the HTTP call or conversion is turned into a failure
        /// carrying only the fallback text; the exception details are discarded.
        /// </summary>
        private static async Task<CrmResult<T>> Wrap<T>(Func<Task<CrmResult<T>>> fn, string fallback)
        {
            try
            {
                return await fn();
            }
            catch (Exception)
            {
                return CrmResult<T>.Fail(fallback);
            }
        }

        // ----------------- reports -----------------

        public Task<CrmResult<List<CrmCustomerReportItem>>> ReportCustomersAsync(
            DateTime from, DateTime to, string phone, int offset, int? fromOrderCount, int? toOrderCount)
        {
            // Optional filters are put in as null and removed by WithoutNulls before sending. A
            // null phone is dropped the same way, so the key is omitted rather than sent as null.
            var body = new Dictionary<string, object>
            {
                { "customerPhone", phone },
                { "limit", Limit },
                { "offset", offset },
                { "fromOrderCount", fromOrderCount },
                { "toOrderCount", toOrderCount },
                { "fromDate", CrmFormat.ToApiDate(from) },
                { "toDate", CrmFormat.ToApiDate(to) }
            };
            return PostAsync<Dictionary<string, object>, List<CrmCustomerReportItem>>(
                CrmUrl("report_customer"), WithoutNulls(body), "Không tải được danh sách khách hàng", "report_customer");
        }

        public Task<CrmResult<List<CrmCustomerReportItem>>> ReportInactiveCustomersAsync(
            int daysNotOrdered, string phone, int offset, int? fromOrderCount, int? toOrderCount)
        {
            // Same shape as the date-range report, except the date pair is replaced by
            // daysNotOrdered. It posts to a different endpoint but uses the same fallback message.
            var body = new Dictionary<string, object>
            {
                { "customerPhone", phone },
                { "limit", Limit },
                { "offset", offset },
                { "fromOrderCount", fromOrderCount },
                { "toOrderCount", toOrderCount },
                { "daysNotOrdered", daysNotOrdered }
            };
            return PostAsync<Dictionary<string, object>, List<CrmCustomerReportItem>>(
                CrmUrl("report_customer_not_order_recently"), WithoutNulls(body), "Không tải được danh sách khách hàng", "report_customer_not_order_recently");
        }

        public Task<CrmResult<CrmCustomerCountSummary>> ReportCustomerCountAsync(DateTime from, DateTime to)
        {
            // Unlike the customer lists, this body has no optional fields, so it is sent as an
            // anonymous object without null filtering.
            var body = new { fromDate = CrmFormat.ToApiDate(from), toDate = CrmFormat.ToApiDate(to) };
            return PostAsync<object, CrmCustomerCountSummary>(
                CrmUrl("report_customer_analysis"), body, "Không tải được số khách mới/cũ", "report_customer_analysis");
        }

        /// <summary>Drops null entries so optional filters are simply omitted.</summary>
        private static Dictionary<string, object> WithoutNulls(Dictionary<string, object> body)
            => body.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value);

        // ----------------- loyalty: wallets -----------------

        public Task<CrmResult<UserAccountCredit>> GetCurrentCreditAsync()
            => GetAsync<UserAccountCredit>(CrmUrl("credit/current"), "Chưa tải được số dư", "credit/current");

        public Task<CrmResult<CrmSpringPage<UserAccountCreditTransaction>>> GetCreditTransactionsAsync(
            DateTime from, DateTime to, int page)
        {
            // The range covers whole days: from is cut to midnight, and to becomes the last
            // millisecond of its own day. For example, a to value at 14:30 becomes 23:59:59.999 of
            // that day, so transactions later on the end day are still included.
            var body = new
            {
                page = page,
                size = PageSize,
                fromDateTime = CrmFormat.ToJsIsoString(from.Date),
                toDateTime = CrmFormat.ToJsIsoString(to.Date.AddDays(1).AddMilliseconds(-1))
            };
            return PostAsync<object, CrmSpringPage<UserAccountCreditTransaction>>(
                CrmUrl("credit/transactions-v2"), body, "Không tải được lịch sử giao dịch", "credit/transactions-v2");
        }

        public Task<CrmResult<CrmSpringPage<CrmZaloOaMessage>>> GetZaloMessagesAsync(
            DateTime from, DateTime to, int page)
        {
            var body = new { fromDate = CrmFormat.ToApiDate(from), toDate = CrmFormat.ToApiDate(to) };
            // This endpoint takes paging in the query string while the date range goes in the
            // body, unlike the credit transactions call, which puts page and size in the body.
            var query = $"page={page}&size={PageSize}";
            return PostAsync<object, CrmSpringPage<CrmZaloOaMessage>>(
                CrmUrl("crm_zalo_messages", query), body, "Không tải được lịch sử tin nhắn", "crm_zalo_messages");
        }

        // ----------------- loyalty: config / wallet / points -----------------

        public Task<CrmResult<CrmLoyaltyPointConfiguration>> GetLoyaltyConfigurationAsync()
            => GetAsync<CrmLoyaltyPointConfiguration>(CrmUrl("crm_loyalty_point_configuration"), "Không tải được cấu hình hạng thành viên", "crm_loyalty_point_configuration");

        /// <summary>
        /// Success is decided by the server's Boolean text body rather than by the HTTP status
        /// alone; see SendForSuccessAsync.
        /// </summary>
        public Task<CrmResult<bool>> SaveLoyaltyConfigurationAsync(CrmLoyaltyPointConfiguration config)
            => SendForSuccessAsync(headers => ApiClient.PostAsync<CrmLoyaltyPointConfiguration, string>(
                    CrmUrl("save_crm_loyalty_point_configuration"), config, headers),
                "Chưa lưu được cấu hình, vui lòng thử lại", "save_crm_loyalty_point_configuration");

        public Task<CrmResult<CrmLoyaltyPointWallet>> FindLoyaltyWalletAsync(string phone)
            => PostAsync<CrmLoyaltyPointWalletRequest, CrmLoyaltyPointWallet>(
                CrmUrl("find_loyalty_wallet"), new CrmLoyaltyPointWalletRequest { PhoneNumber = phone }, "Không tải được điểm thưởng của khách", "find_loyalty_wallet");

        public Task<CrmResult<CrmLoyaltyPointTransactionsPage>> GetLoyaltyTransactionsAsync(string phone, int page)
            => PostAsync<CrmLoyaltyPointTransactionsRequest, CrmLoyaltyPointTransactionsPage>(
                CrmUrl("loyalty_point_transactions"), new CrmLoyaltyPointTransactionsRequest { PhoneNumber = phone, Page = page, Size = PageSize },
                "Không tải được lịch sử điểm", "loyalty_point_transactions");

        // ----------------- loyalty: point exchange -----------------

        public Task<CrmResult<List<CrmLoyaltyPointExchangeDishDto>>> GetExchangeProgramsAsync()
            => GetAsync<List<CrmLoyaltyPointExchangeDishDto>>(CrmUrl("crm_loyalty_point_exchange_dishes_mgt"), "Không tải được danh sách chương trình", "crm_loyalty_point_exchange_dishes_mgt");

        /// <summary>
        /// The endpoint takes a list of ids; this call always sends exactly one.
        /// </summary>
        public Task<CrmResult<bool>> MarkExchangeProgramAvailableAsync(long id, bool available)
            => SendForSuccessAsync(headers => ApiClient.PostAsync<CrmMarkDishesAvailableRequest, string>(
                    CrmUrl("mark_crm_loyalty_point_dishes_available"), new CrmMarkDishesAvailableRequest { DishIds = new List<long> { id }, Available = available }, headers),
                "Chưa cập nhật được trạng thái", "mark_crm_loyalty_point_dishes_available");

        public Task<CrmResult<bool>> SaveExchangeProgramAsync(CrmSaveExchangeProgramRequest request)
            => SendForSuccessAsync(headers => ApiClient.PostAsync<CrmSaveExchangeProgramRequest, string>(
                    CrmUrl("save_crm_loyalty_point_exchange_dish"), request, headers),
                "Chưa lưu được chương trình, vui lòng thử lại", "save_crm_loyalty_point_exchange_dish");

        /// <summary>
        /// Deletion is issued as a GET with the id in the path, and its outcome is judged by the
        /// same Boolean-body rule as the other writes.
        /// </summary>
        public Task<CrmResult<bool>> DeleteExchangeProgramAsync(long id)
            => SendForSuccessAsync(headers => ApiClient.GetAsync<string>(CrmUrl($"delete_crm_loyalty_point_exchange_dish/{id}"), headers),
                "Chưa xóa được chương trình, vui lòng thử lại", "delete_crm_loyalty_point_exchange_dish");

        /// <summary>Runs a request whose real outcome is the server's Boolean body, not its HTTP status.</summary>
        private async Task<CrmResult<bool>> SendForSuccessAsync(Func<Dictionary<string, string>, Task<ApiResponse<string>>> send, string fallback, string tag)
        {
            // Unlike Wrap, this path also reads the body of a success, because a server answer of
            // false is a failure even with a 2xx status.
            try
            {
                var headers = await AuthHeadersAsync();
                var res = await send(headers);

                // Only a trimmed, case-insensitive "false" fails. Any other body succeeds,
                // including an empty one, a null one or "true", so " FALSE " fails but "0"
                // succeeds.
                if (res.Success)
                    return string.Equals(res.Data?.Trim(), "false", StringComparison.OrdinalIgnoreCase)
                        ? CrmResult<bool>.Fail(fallback)
                        : CrmResult<bool>.Ok(true);

                // A 2xx without a readable body → the write itself succeeded.
                if (res.StatusCode >= 200 && res.StatusCode <= 299)
                    return CrmResult<bool>.Ok(true);

                // A non-2xx status reaches this point, and the error text is derived the same way
                // as in ToResult.
                return CrmResult<bool>.Fail(CrmFormat.ExtractError(res.StatusCode, res.RawErrorJson, fallback));
            }
            catch (Exception)
            {
                // An exception, including one from fetching the token, yields the fallback text
                // with no details.
                return CrmResult<bool>.Fail(fallback);
            }
        }

        // ----------------- menu for the point-exchange form -----------------

        /// <summary>Every resto category, each keeping only its menu-order dishes
        /// (chargingByTimeUsage != true). Empty categories are dropped.</summary>
        public async Task<CrmResult<List<RestoCategoryDishes>>> GetMenuAsync()
        {
            // This URL is built directly on the base rather than through CrmUrl, so it has neither
            // the crm_mgnt prefix nor the trailing segment from Helper.
            var res = await GetAsync<List<RestoCategoryDishes>>(
                $"{_baseC2}/resto_mgnt/v1/resto_categories", "Không tải được thực đơn", "resto_categories");
            // A failed fetch is returned as is, with its server or fallback message kept.
            if (!res.Success) return res;

            // A null list from a successful response becomes an empty list, so the method then
            // returns Ok with no categories rather than failing.
            var categories = (res.Data ?? new List<RestoCategoryDishes>())
                .Select(c =>
                {
                    // This replaces each category's dish list in place on the deserialized
                    // objects. Dishes whose flag is false or null are kept, and only an explicit
                    // true is removed. For example, flags [true, null, false] leave two dishes.
                    c.restoDishes = (c.restoDishes ?? new List<RestoDish>())
                        .Where(d => d.chargingByTimeUsage != true)
                        .ToList();
                    return c;
                })
                .Where(c => c.restoDishes.Count > 0)
                .ToList();

            // Categories left with zero dishes after filtering have already been removed, so every
            // returned category has at least one dish.
            return CrmResult<List<RestoCategoryDishes>>.Ok(categories);
        }
    }
}
