/*
 * Gives the app access to the merchant's reviews of drivers and customers: search, save, delete,
 * and aggregated searches. Each public method first gets an auth header from GetHeadersAsync and
 * builds a route from the base URL with the EncPath segment last. It then calls ApiClient and
 * turns a missing token, a rejected response or an exception into null or false rather than
 * throwing. Searches and saves POST the dto or review as the body, and deletes use GET with the
 * review id in the path.
 */
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Ralvelia.Services
{
    public class MerchantReviewService : IMerchantReviewService
    {
        /// <summary>
        /// Supplies the token that GetHeadersAsync turns into the Authorization header for every
        /// request.
        /// </summary>
        private readonly IAuthService _authService;
        /// <summary>
        /// Copied once in the constructor, so a later change to AppConfig.ServerBaseUrl does not
        /// reach an instance that already exists.
        /// </summary>
        private readonly string _baseUrl;

        public MerchantReviewService(IAuthService authService)
        {
            _authService = authService;
            _baseUrl = AppConfig.ServerBaseUrl;
        }

        /// <summary>
        /// Returns null instead of a header map when the token is null or empty; every caller takes
        /// that null as a reason to skip the request and return null or false.
        /// </summary>
        private async Task<Dictionary<string, string>> GetHeadersAsync()
        {
            var token = await _authService.GetTokenAsync();
            if (string.IsNullOrEmpty(token)) return null;

            return new Dictionary<string, string>
            {
                { "Authorization", $"Bearer {token}" }
            };
        }

        /// <summary>
        /// Called for each request, so every URL ends with the value Helper.getEncryptedPlaintext
        /// gives at that moment.
        /// </summary>
        private static string EncPath()
        {
            return Helper.getEncryptedPlaintext();
        }

        // ── Driver Reviews (merchant's reviews of drivers) ──────────────

        public async Task<List<DriverReviewFromMerchant>> SearchDriverReviewsAsync(SearchDriverReviewFromMerchantDto dto)
        {
            // An exception from the token lookup or the request is caught by the handler below,
            // and the method returns null.
            try
            {
                var headers = await GetHeadersAsync();
                if (headers == null) return null;

                var response = await ApiClient.PostAsync<SearchDriverReviewFromMerchantDto, List<DriverReviewFromMerchant>>(
                    $"{_baseUrl}/driver_review_from_mer/v1/search_driver_review/{EncPath()}",
                    dto, headers);

                // Null comes back only when the call failed and the status is outside 200–299. For
                // example, Success false with status 204 falls through, as does any successful
                // call. A missing body then becomes an empty list, so an empty result can be told
                // apart from a failure.
                if (!response.Success && (response.StatusCode < 200 || response.StatusCode > 299)) return null;
                return response.Data ?? new List<DriverReviewFromMerchant>();
            }
            catch (Exception) { return null; }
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

                if (!response.Success && (response.StatusCode < 200 || response.StatusCode > 299)) return null;
                // A response with no body returns the review that was sent in, so the caller gets
                // a non-null object whenever the guard above lets the call through.
                return response.Data ?? review;
            }
            catch (Exception) { return null; }
        }

        public async Task<bool> DeleteDriverReviewAsync(string reviewId)
        {
            try
            {
                var headers = await GetHeadersAsync();
                if (headers == null) return false;

                // Deletion uses GET, with the review id and the EncPath segment as the last two
                // path parts.
                var response = await ApiClient.GetAsync<bool>(
                    $"{_baseUrl}/driver_review_from_mer/v1/delete_driver_review/{reviewId}/{EncPath()}", headers);

                // True requires both a successful response and a body of true; a successful call
                // whose body is false still reports false.
                return response.Success && response.Data;
            }
            catch (Exception) { return false; }
        }

        // ── Customer Reviews (merchant's reviews of customers) ──────────

        public async Task<List<CustomerReviewFromMerchant>> SearchCustomerReviewsAsync(SearchCustomerReviewFromMerchantDto dto)
        {
            try
            {
                var headers = await GetHeadersAsync();
                if (headers == null) return null;

                var response = await ApiClient.PostAsync<SearchCustomerReviewFromMerchantDto, List<CustomerReviewFromMerchant>>(
                    $"{_baseUrl}/cust_review_from_mer/v1/search_customer_review/{EncPath()}",
                    dto, headers);

                // Uses the same null rule as the driver search: a failed call with a 2xx status
                // still yields the data or an empty list.
                if (!response.Success && (response.StatusCode < 200 || response.StatusCode > 299)) return null;
                return response.Data ?? new List<CustomerReviewFromMerchant>();
            }
            catch (Exception) { return null; }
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

                if (!response.Success && (response.StatusCode < 200 || response.StatusCode > 299)) return null;
                // Falls back to the review sent in when the body is empty, as the driver save
                // does.
                return response.Data ?? review;
            }
            catch (Exception) { return null; }
        }

        public async Task<bool> DeleteCustomerReviewAsync(string reviewId)
        {
            try
            {
                var headers = await GetHeadersAsync();
                if (headers == null) return false;

                var response = await ApiClient.GetAsync<bool>(
                    $"{_baseUrl}/cust_review_from_mer/v1/delete_customer_review/{reviewId}/{EncPath()}", headers);

                // Returns false on a missing token, a failed call, a false body or an exception,
                // so false alone does not show which of these happened.
                return response.Success && response.Data;
            }
            catch (Exception) { return false; }
        }

        // ── All Reviews (aggregated) ────────────────────────

        public async Task<AllDriverReviewFromMerchantDto> SearchAllDriverReviewsAsync(SearchAllDriverReviewFromMerchantDto dto)
        {
            try
            {
                var headers = await GetHeadersAsync();
                if (headers == null) return null;

                var response = await ApiClient.PostAsync<SearchAllDriverReviewFromMerchantDto, AllDriverReviewFromMerchantDto>(
                    $"{_baseUrl}/driver_review_from_mer/v1/search_all_driver_review/{EncPath()}",
                    dto, headers);

                // Unlike the single-type searches, this checks only Success: any failed call
                // returns null whatever its status, and a successful call with no body also gives
                // null rather than an empty object.
                return response.Success ? response.Data : null;
            }
            catch (Exception) { return null; }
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

                // Follows the same rule as the aggregated driver search, so null here can mean
                // failure or an empty body.
                return response.Success ? response.Data : null;
            }
            catch (Exception) { return null; }
        }
    }
}
