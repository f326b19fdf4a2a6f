/*
 * Wraps the server endpoints for reviews a merchant writes about drivers and about customers. Each
 * public method first gets a bearer token through the auth service. It then builds a URL from the
 * configured base address, ending with a segment from EncPath, and sends the call through
 * ApiClient. GetHeadersAsync gates every request, so no network call is made without a token.
 * Every method catches all exceptions and turns any failure into null or false, so callers cannot
 * tell a missing token, a rejected request and a thrown error apart.
 */
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Utils;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ralvelia.Services
{
    public class MerchantReviewService : IMerchantReviewService
    {
        private readonly IAuthService _authService;
        /// <summary>
        /// Read once in the constructor, so a later change to AppConfig.ServerBaseUrl does not
        /// reach an instance that already exists.
        /// </summary>
        private readonly string _baseUrl;

        public MerchantReviewService(IAuthService authService)
        {
            _authService = authService;
            _baseUrl = AppConfig.ServerBaseUrl;
        }

        /// <summary>
        /// Lấy headers có Authorization.
        /// </summary>
        private async Task<Dictionary<string, string>> GetHeadersAsync()
        {
            var token = await _authService.GetTokenAsync();
            // Callers check for this null return to skip the request; an empty string counts as no
            // token, just like null.
            if (string.IsNullOrEmpty(token)) return null;
            return new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
        }

        /// <summary>
        /// Encrypted path_variable.
        /// </summary>
        private static string EncPath() => Helper.getEncryptedPlaintext();

        // ===================================================================
        // Review nhà hàng đánh giá tài xế (driver_review_from_mer controller)
        // ===================================================================

        public async Task<List<DriverReviewFromMerchant>> SearchDriverReviewsAsync(SearchDriverReviewFromMerchantDto dto)
        {
            try
            {
                var headers = await GetHeadersAsync();
                // Returning here happens before the URL is built, so EncPath is not evaluated when
                // there is no token.
                if (headers == null) return null;

                var response = await ApiClient.PostAsync<SearchDriverReviewFromMerchantDto, List<DriverReviewFromMerchant>>(
                    $"{_baseUrl}/driver_review_from_mer/v1/search_driver_review/{EncPath()}",
                    dto, headers);
                // The call fails only when there is no response, or when Success is false and the
                // status is outside 200–299. For example, Success false with status 200 still
                // passes and yields Data or an empty list.
                if (response == null || (!response.Success && (response.StatusCode < 200 || response.StatusCode > 299))) return null;
                // A successful response with no body becomes an empty list, so a null from this
                // method means failure and never means no matches.
                return response.Data ?? new List<DriverReviewFromMerchant>();
            }
            catch { return null; }
        }

        public async Task<DriverReviewFromMerchant> SaveDriverReviewAsync(DriverReviewFromMerchant review)
        {
            try
            {
                var headers = await GetHeadersAsync();
                if (headers == null) return null;

                var response = await ApiClient.PostAsync<DriverReviewFromMerchant, DriverReviewFromMerchant>(
                    $"{_baseUrl}/driver_review_from_mer/v1/save_driver_review/{EncPath()}",
                    review, headers);
                if (response == null || (!response.Success && (response.StatusCode < 200 || response.StatusCode > 299))) return null;
                // When the server sends back no body, the review that was submitted is returned as
                // it was sent. A non-null result therefore does not show that the server echoed
                // any stored fields.
                return response.Data ?? review;
            }
            catch { return null; }
        }

        public async Task<bool> DeleteDriverReviewAsync(string reviewId)
        {
            try
            {
                var headers = await GetHeadersAsync();
                if (headers == null) return false;

                // Deletion is sent as a GET, with reviewId placed in the path as it stands.
                var response = await ApiClient.GetAsync<bool>(
                    $"{_baseUrl}/driver_review_from_mer/v1/delete_driver_review/{reviewId}/{EncPath()}",
                    headers);
                // True only when the call succeeded and the payload itself is true; a successful
                // response whose Data is false counts as not deleted.
                return response != null && response.Success && response.Data;
            }
            catch { return false; }
        }

        // ===================================================================
        // Review nhà hàng đánh giá khách hàng (cust_review_from_mer controller)
        // ===================================================================

        public async Task<List<CustomerReviewFromMerchant>> SearchCustomerReviewsAsync(SearchCustomerReviewFromMerchantDto dto)
        {
            try
            {
                var headers = await GetHeadersAsync();
                if (headers == null) return null;

                var response = await ApiClient.PostAsync<SearchCustomerReviewFromMerchantDto, List<CustomerReviewFromMerchant>>(
                    $"{_baseUrl}/cust_review_from_mer/v1/search_customer_review/{EncPath()}",
                    dto, headers);
                // Same acceptance rule as the driver search: a non-2xx status fails only when
                // Success is also false.
                if (response == null || (!response.Success && (response.StatusCode < 200 || response.StatusCode > 299))) return null;
                // As with drivers, an empty body becomes an empty list rather than null.
                return response.Data ?? new List<CustomerReviewFromMerchant>();
            }
            catch { return null; }
        }

        public async Task<CustomerReviewFromMerchant> SaveCustomerReviewAsync(CustomerReviewFromMerchant review)
        {
            try
            {
                var headers = await GetHeadersAsync();
                if (headers == null) return null;

                var response = await ApiClient.PostAsync<CustomerReviewFromMerchant, CustomerReviewFromMerchant>(
                    $"{_baseUrl}/cust_review_from_mer/v1/save_customer_review/{EncPath()}",
                    review, headers);
                if (response == null || (!response.Success && (response.StatusCode < 200 || response.StatusCode > 299))) return null;
                // Falls back to the submitted review when Data is null, as SaveDriverReviewAsync
                // does.
                return response.Data ?? review;
            }
            catch { return null; }
        }

        public async Task<bool> DeleteCustomerReviewAsync(string reviewId)
        {
            try
            {
                var headers = await GetHeadersAsync();
                if (headers == null) return false;

                var response = await ApiClient.GetAsync<bool>(
                    $"{_baseUrl}/cust_review_from_mer/v1/delete_customer_review/{reviewId}/{EncPath()}",
                    headers);
                // Same rule as DeleteDriverReviewAsync: success needs both Success and a true
                // payload.
                return response != null && response.Success && response.Data;
            }
            catch { return false; }
        }

        // ===================================================================
        // Tìm kiếm tổng hợp
        // ===================================================================

        public async Task<AllDriverReviewFromMerchantDto> SearchAllDriverReviewsAsync(SearchAllDriverReviewFromMerchantDto dto)
        {
            try
            {
                var headers = await GetHeadersAsync();
                if (headers == null) return null;

                var response = await ApiClient.PostAsync<SearchAllDriverReviewFromMerchantDto, AllDriverReviewFromMerchantDto>(
                    $"{_baseUrl}/driver_review_from_mer/v1/search_all_driver_review/{EncPath()}",
                    dto, headers);
                // Stricter than the list searches: a response with Success false yields null
                // whatever its status code. A successful response with no Data also yields null.
                return response != null && response.Success ? response.Data : null;
            }
            catch { return null; }
        }

        public async Task<AllCustomerReviewFromMerchantDto> SearchAllCustomerReviewsAsync(SearchAllCustomerReviewFromMerchantDto dto)
        {
            try
            {
                var headers = await GetHeadersAsync();
                if (headers == null) return null;

                var response = await ApiClient.PostAsync<SearchAllCustomerReviewFromMerchantDto, AllCustomerReviewFromMerchantDto>(
                    $"{_baseUrl}/cust_review_from_mer/v1/search_all_customer_review/{EncPath()}",
                    dto, headers);
                // Same acceptance rule as SearchAllDriverReviewsAsync, so null can also mean a
                // successful reply without a body.
                return response != null && response.Success ? response.Data : null;
            }
            catch { return null; }
        }
    }
}
