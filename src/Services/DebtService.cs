/*
 * Looks up, lists and records merchant debts over HTTP, with each public call returning the
 * response data or null. Every call builds a bearer header from the auth service, then appends a
 * segment from Helper to one of three fixed paths. Paths are added after the configured base URL,
 * and lookup parameters are escaped into the query string. Failure reporting is uniform: a failed
 * response and any exception both produce null, so callers cannot tell the two apart.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ralvelia.Config;
using Ralvelia.Models.Debt;
using Ralvelia.Utils;

namespace Ralvelia.Services
{
    public class DebtService : IDebtService
    {
        private readonly IAuthService _authService;
        private readonly string _baseUrlC2;

        /// <summary>
        /// Both lookup methods share this path and differ only in the query key, orderId or phone.
        /// </summary>
        private const string DebtTrackingPath = "/api/v1/merchant/debt_tracking";
        private const string DebtPaymentPath = "/api/v1/merchant/debt_payment";
        private const string DebtListPath = "/api/v1/merchant/debt_list";

        public DebtService(IAuthService authService)
        {
            _authService = authService;
            // The base is used as configured, and each path constant begins with "/".
            _baseUrlC2 = AppConfig.ServerC2BaseUrl;
        }

        /// <summary>
        /// Get debt list with pagination and search
        /// </summary>
        public async Task<DebtListResponse?> GetDebtListAsync(DebtListRequest request)
        {
            try
            {
                var headers = await BuildAuthHeadersAsync();
                var encryptedPath = Helper.GetEncryptedPlaintextMerchantOrder();
                var url = $"{_baseUrlC2}{DebtListPath}/{encryptedPath}";

                var response = await ApiClient.PostAsync<DebtListRequest, DebtListResponse>(url, request, headers);
                // Only data from a reported success is returned; the status and error body of a
                // failure are discarded.
                return response.Success ? response.Data : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Lookup debt by order ID
        /// </summary>
        public async Task<DebtTrackingResponse?> GetDebtTrackingByOrderIdAsync(string orderId)
        {
            try
            {
                var headers = await BuildAuthHeadersAsync();
                var encryptedPath = Helper.GetEncryptedPlaintextMerchantOrder();
                // A null orderId makes Uri.EscapeDataString throw; the catch below turns that into
                // a null result.
                var encodedOrderId = Uri.EscapeDataString(orderId);
                var url = $"{_baseUrlC2}{DebtTrackingPath}/{encryptedPath}?orderId={encodedOrderId}";

                var response = await ApiClient.GetAsync<DebtTrackingResponse>(url, headers);
                return response.Success ? response.Data : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Lookup debt by customer phone number
        /// </summary>
        public async Task<DebtTrackingResponse?> GetDebtTrackingByPhoneAsync(string phone)
        {
            // A blank or whitespace phone returns an empty response object without any request.
            // This differs from a failed request, which returns null.
            if (string.IsNullOrWhiteSpace(phone))
                return new DebtTrackingResponse();

            try
            {
                var headers = await BuildAuthHeadersAsync();
                var encryptedPath = Helper.GetEncryptedPlaintextMerchantOrder();
                // The phone is trimmed before escaping, so surrounding spaces never reach the
                // query string, and characters such as "+" are percent-encoded.
                var encodedPhone = Uri.EscapeDataString(phone.Trim());
                var url = $"{_baseUrlC2}{DebtTrackingPath}/{encryptedPath}?phone={encodedPhone}";

                var response = await ApiClient.GetAsync<DebtTrackingResponse>(url, headers);
                return response.Success ? response.Data : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Record a debt payment
        /// </summary>
        public async Task<DebtPaymentResponse?> RecordDebtPaymentAsync(DebtPaymentRequest request)
        {
            try
            {
                var headers = await BuildAuthHeadersAsync();
                var encryptedPath = Helper.GetEncryptedPlaintextMerchantOrder();
                var url = $"{_baseUrlC2}{DebtPaymentPath}/{encryptedPath}";

                var response = await ApiClient.PostAsync<DebtPaymentRequest, DebtPaymentResponse>(url, request, headers);
                // A null result means the payment may not have been recorded, but it cannot show
                // whether the server was reached.
                return response.Success ? response.Data : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Build authentication headers with JWT token
        /// </summary>
        private async Task<Dictionary<string, string>> BuildAuthHeadersAsync()
        {
            // The token is fetched on every call, and any exception from it propagates to the
            // caller's try block, which returns null.
            var token = await _authService.GetTokenAsync();

            return new Dictionary<string, string>
            {
                { "Authorization", $"Bearer {token}" }
            };
        }
    }
}
