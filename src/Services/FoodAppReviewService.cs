/*
 * Fetches pages of food-app reviews by posting a request body to a per-platform CRM endpoint and
 * turning every outcome into a PaginatedReviewResult. Each public fetch builds its body and hands
 * it to FetchAsync. FetchAsync gets a bearer header from the auth service, posts through ApiClient
 * and, on success, copies the reviews, paging flag, total and a trimmed server message. A missing
 * token, a failed response and any exception all end in the same result shape with only an error
 * message set, so callers read ErrorMessage to detect failure. The detail call uses the same
 * header and URL path but answers null instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ralvelia.Models.FoodAppReview;
using Ralvelia.State;
using Ralvelia.Utils;

namespace Ralvelia.Services
{
    /// <summary>
    /// Reviews that customers left on the food apps (Grab, ShopeeFood, KDelivery, Xanh, Befood),
    /// read through the CRM endpoints. A failed call gives an empty page carrying the message to
    /// show, never an exception.
    /// </summary>
    public class FoodAppReviewService : IFoodAppReviewService
    {
        private const string GRAB_ENDPOINT = "get_grab_reviews";
        private const string SPF_ENDPOINT = "get_spf_reviews";
        private const string KDELIVERY_ENDPOINT = "get_kdelivery_reviews";
        private const string XANH_ENDPOINT = "get_xanh_reviews";
        private const string BEFOOD_ENDPOINT = "get_befood_reviews";
        private const string DETAIL_ENDPOINT = "get_food_app_review_detail";
        /// <summary>
        /// Shown when no better message exists: no token, an exception, or as the default handed to
        /// CrmFormat.ExtractError.
        /// </summary>
        private const string FALLBACK_ERROR = "Không tải được đánh giá, vui lòng thử lại";

        private readonly IAuthService _authService;
        private readonly string _baseUrl;

        public FoodAppReviewService(IAuthService authService)
        {
            _authService = authService;
            // Trailing slashes are trimmed once here so that Url can join the parts with a single
            // '/'. The base URL is read at construction, so a later change to the config is not
            // picked up.
            _baseUrl = Config.AppConfig.ServerC2BaseUrl.TrimEnd('/');
        }

        public Task<PaginatedReviewResult> GetGrabReviewsAsync(string fromDate, string toDate)
            => FetchAsync(GRAB_ENDPOINT, new GrabReviewRequest { FromDate = fromDate, ToDate = toDate });

        /// <summary>
        /// Every ShopeeFood connector of the merchant is listed with no prefetched orders, so the
        /// server fetches their reviews itself.
        /// </summary>
        public Task<PaginatedReviewResult> GetSpfReviewsAsync()
        {
            var request = new SpfReviewRequest();
            // A null connector list counts as empty, so the request is still sent with no
            // connectors instead of throwing.
            foreach (var connector in GlobalCurrentUserState.Instance.ConnectorsSpf ?? new())
                if (!string.IsNullOrEmpty(connector?.connectorIdx))
                    request.ConnectorToPrefetchOrderJson[connector.connectorIdx] = null!;
            return FetchAsync(SPF_ENDPOINT, request);
        }

        /// <summary>
        /// page and pageSize are passed through unchecked; pageSize is 20 when omitted. The Xanh
        /// and Befood calls below build the same body.
        /// </summary>
        public Task<PaginatedReviewResult> GetKDeliveryReviewsAsync(int page, int pageSize = 20)
            => FetchAsync(KDELIVERY_ENDPOINT, new PaginatedReviewRequest { Page = page, PageSize = pageSize });

        public Task<PaginatedReviewResult> GetXanhReviewsAsync(int page, int pageSize = 20)
            => FetchAsync(XANH_ENDPOINT, new PaginatedReviewRequest { Page = page, PageSize = pageSize });

        public Task<PaginatedReviewResult> GetBefoodReviewsAsync(int page, int pageSize = 20)
            => FetchAsync(BEFOOD_ENDPOINT, new PaginatedReviewRequest { Page = page, PageSize = pageSize });

        /// <summary>
        /// The review with its full details and related orders; null when the call fails, so the
        /// caller keeps the review it has.
        /// </summary>
        public async Task<MerchantOrderReview> GetReviewDetailAsync(MerchantOrderReview review)
        {
            try
            {
                var headers = await GetHeadersAsync();
                // With no token no request is made. null! returns null despite the non-nullable
                // return type, so callers must check for null.
                if (headers == null) return null!;
                var response = await ApiClient.PostAsync<MerchantOrderReview, MerchantOrderReview>(Url(DETAIL_ENDPOINT), review, headers);
                // A successful response with no data also yields null here.
                return response.Success ? response.Data! : null!;
            }
            catch (Exception)
            {
                return null!;
            }
        }

        private async Task<PaginatedReviewResult> FetchAsync<TReq>(string endpoint, TReq body)
        {
            try
            {
                var headers = await GetHeadersAsync();
                if (headers == null)
                    return new PaginatedReviewResult { ErrorMessage = FALLBACK_ERROR };

                var response = await ApiClient.PostAsync<TReq, CrmFoodAppReviewInfo>(Url(endpoint), body, headers);
                // A success whose Data is null falls through to the error path below, so it is not
                // reported as an empty page.
                if (response.Success && response.Data != null)
                {
                    var data = response.Data;
                    return new PaginatedReviewResult
                    {
                        Reviews = data.Reviews ?? new List<MerchantOrderReview>(),
                        HasNextPage = data.HasNextPage,
                        Total = data.Total,
                        ErrorMessage = string.IsNullOrWhiteSpace(data.ErrorMessage) ? null : data.ErrorMessage.Trim()
                    };
                }

                // A 428 answer keeps the subscription text; a 4xx body's own message is shown as is.
                return new PaginatedReviewResult
                {
                    ErrorMessage = CrmFormat.ExtractError(response.StatusCode, response.RawErrorJson, FALLBACK_ERROR)
                };
            }
            catch (Exception)
            {
                return new PaginatedReviewResult { ErrorMessage = FALLBACK_ERROR };
            }
        }

        /// <summary>
        /// Helper.getEncryptedPlaintext() is called again for every URL built, so each request gets
        /// its own trailing segment.
        /// </summary>
        private string Url(string endpoint) => $"{_baseUrl}/crm_mgnt/v1/{endpoint}/{Helper.getEncryptedPlaintext()}";

        private async Task<Dictionary<string, string>?> GetHeadersAsync()
        {
            var token = await _authService.GetTokenAsync();
            // A null or empty token gives null headers. Both callers treat that as a failure
            // before sending anything.
            if (string.IsNullOrEmpty(token))
                return null;

            return new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + token }
            };
        }
    }
}
