/*
 * Wraps the restaurant-management HTTP API behind IDineInService. Each call asks the auth service
 * for a token, wraps it in a bearer header with GetAuthHeaders, builds an endpoint from one of two
 * base URLs, and calls ApiClient with GET or POST. Some endpoints also carry a path segment from
 * Helper.GetEncryptedPlaintextMerchantOrder or post device info from Helper.GetCurrentDeviceInfo.
 * Exceptions are caught and written to Debug output, never rethrown. The fallback depends on the
 * return type: null, an empty list, false, or an error tuple. No state is shared between calls
 * beyond the injected auth service and the two URLs, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Utils;

namespace Ralvelia.Services
{
    public class DineInService : IDineInService
    {
        private readonly IAuthService _authService;
        /// <summary>
        /// Used only by GetKitchenAcceptedOrdersV3Async; every other endpoint is built on
        /// _baseUrlC2.
        /// </summary>
        private readonly string _baseUrl;
        private readonly string _baseUrlC2;

        /// <summary>
        /// Both base URLs are copied from AppConfig once, here, so a later change to AppConfig does
        /// not reach an existing instance.
        /// </summary>
        public DineInService(IAuthService authService)
        {
            _authService = authService;
            _baseUrl = AppConfig.ServerBaseUrl;
            _baseUrlC2 = AppConfig.ServerC2BaseUrl;
        }

        /// <summary>
        /// Returns null both when the call throws and when the server answers without success or
        /// data, so callers must null-check and cannot tell the two cases apart.
        /// </summary>
        public async Task<RestoMenu> GetMenuAsync()
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = GetAuthHeaders(token);
                var endpoint = $"{_baseUrlC2}/resto_mgnt/v1/order_resto_categories";

                var response = await ApiClient.GetAsync<RestoMenu>(endpoint, headers);
                // Both checks are needed: a successful response with a null body also falls
                // through to the null return.
                if (response.Success && response.Data != null)
                    return response.Data;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error fetching menu: {ex.Message}");
            }
            return null;
        }
        /// <summary>
        /// orderId goes into the path as given, without escaping; a null id makes the URL end in
        /// "resto_order/".
        /// </summary>
        public async Task<RestoOrder> GetRestoOrderAsync(string orderId)
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = GetAuthHeaders(token);
                var endpoint = $"{_baseUrlC2}/resto_mgnt/v1/resto_order/{orderId}";

                var response = await ApiClient.GetAsync<RestoOrder>(endpoint, headers);
                if (response.Success && response.Data != null)
                    return response.Data;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error fetching RestoOrder: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Posts the whole order and returns the server's MerchantOrder, or null on any failure.
        /// </summary>
        public async Task<MerchantOrder> SaveRestoOrderV3Async(RestoOrder order)
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = GetAuthHeaders(token);
                var endpoint = $"{_baseUrlC2}/resto_mgnt/v1/save_resto_order_v3";

                var response = await ApiClient.PostAsync<RestoOrder, MerchantOrder>(endpoint, order, headers);
                if (response.Success && response.Data != null)
                    return response.Data;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error saving RestoOrder v3: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Same request body as SaveRestoOrderV3Async, but sent to the createqr endpoint, which
        /// answers with a RestoOrder rather than a MerchantOrder.
        /// </summary>
        public async Task<RestoOrder> SaveRestoOrderV3CreateQrAsync(RestoOrder order)
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = GetAuthHeaders(token);
                var endpoint = $"{_baseUrlC2}/resto_mgnt/v1/save_resto_order_v3_createqr";

                var response = await ApiClient.PostAsync<RestoOrder, RestoOrder>(endpoint, order, headers);
                if (response.Success && response.Data != null)
                    return response.Data;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error saving RestoOrder v3 createqr: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Posts the order to the v4 QR endpoint and gets back a MerchantOrder, with the same
        /// null-on-failure rule as the v3 save.
        /// </summary>
        public async Task<MerchantOrder> SaveRestoOrderV4WithQrAsync(RestoOrder order)
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = GetAuthHeaders(token);
                var endpoint = $"{_baseUrlC2}/resto_mgnt/v1/save_resto_order_v4_with_qr";
                var response = await ApiClient.PostAsync<RestoOrder, MerchantOrder>(endpoint, order, headers);
                if (response.Success && response.Data != null)
                    return response.Data;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error saving RestoOrder v4 with QR: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Posts the current device info to the encrypted-segment endpoint and returns its order
        /// list. Failure gives an empty list, so "no orders" and "request failed" look the same to
        /// the caller.
        /// </summary>
        public async Task<List<MerchantOrder>> GetDonHangTaiQuanAsync()
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = GetAuthHeaders(token);
                var deviceInfo = Helper.GetCurrentDeviceInfo();
                var encryptedPlaintext = Helper.GetEncryptedPlaintextMerchantOrder();
                var endpoint = $"{_baseUrlC2}/api/v1/resto_accepted_orders_v2/{encryptedPlaintext}";

                var response = await ApiClient.PostAsync<DeviceInfoDto, List<MerchantOrder>>(endpoint, deviceInfo, headers);
                if (response.Success && response.Data != null)
                    return response.Data;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error fetching DonHangTaiQuan: {ex.Message}");
            }
            return new List<MerchantOrder>();
        }

        /// <summary>
        /// The only method built on _baseUrl instead of _baseUrlC2. The request copies deviceInfo
        /// and deviceId from the helper's device info and adds the ready-order flag.
        /// </summary>
        public async Task<List<MerchantOrder>> GetKitchenAcceptedOrdersV3Async(bool showReadyOrder, string sortType = null)
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = GetAuthHeaders(token);
                var deviceInfo = Helper.GetCurrentDeviceInfo();
                // A sortType that MerchantOrderSortType.IsValid rejects is sent as null rather
                // than passed through. The default null also stays null.
                var request = new KitchenAcceptedOrdersRequest
                {
                    deviceInfo = deviceInfo.deviceInfo,
                    deviceId = deviceInfo.deviceId,
                    showReadyOrder = showReadyOrder,
                    sortType = MerchantOrderSortType.IsValid(sortType) ? sortType : null
                };
                var encryptedPlaintext = Helper.GetEncryptedPlaintextMerchantOrder();
                var endpoint = $"{_baseUrl}/api/v1/kitchen_accepted_orders_v3/{encryptedPlaintext}";
                var response = await ApiClient.PostAsync<KitchenAcceptedOrdersRequest, List<MerchantOrder>>(endpoint, request, headers);
                if (response.Success && response.Data != null)
                    return response.Data;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error fetching kitchen accepted orders v3: {ex.Message}");
            }
            return new List<MerchantOrder>();
        }
        
        /// <summary>
        /// Unlike the other methods, this one reports why it failed. Success gives (data, null). A
        /// non-success response gives (null, response.Error), or a fixed Vietnamese fallback when
        /// Error is null. An exception gives (null, exception message). restoOrderForCheck must not
        /// be null: its fields are read while the body is built, and a null order comes back as
        /// (null, the NullReferenceException message).
        /// </summary>
        public async Task<(RestoDiscountCheckResponse? Response, string? ErrorMessage)> CheckDiscountAsync(string discountCode, decimal totalAmount, decimal? totalForMinimum, RestoOrder? restoOrderForCheck)
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = GetAuthHeaders(token);
                var endpoint = $"{_baseUrlC2}/resto_mgnt/v1/check_discount_with_phone";

                // A null customerEmail is sent as an empty string, a blank or whitespace phone is
                // sent as null, and the full order is attached for the server's check.
                var reqBody = new RestoDiscountCheckRequest
                {
                    selectedDiscountCode = discountCode,
                    totalShoppingCartAmount = totalAmount,
                    totalForCheckMinimumOrderAmount = totalForMinimum,
                    forEmail = restoOrderForCheck.customerEmail ?? string.Empty,
                    forContactBookId = restoOrderForCheck.contactBookId,
                    phoneNumber = string.IsNullOrWhiteSpace(restoOrderForCheck.customerPhone) ? null : restoOrderForCheck.customerPhone,
                    restoOrder = restoOrderForCheck
                };

                var response = await ApiClient.PostAsync<RestoDiscountCheckRequest, RestoDiscountCheckResponse>(endpoint, reqBody, headers);
                if (response.Success && response.Data != null)
                    return (response.Data, null);
                return (null, response.Error ?? "Không kiểm tra được mã giảm giá.");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error checking discount: {ex.Message}");
                return (null, ex.Message);
            }
        }

        /// <summary>
        /// Returns null, not an empty list, both for a blank phone and for any failure, so callers
        /// must null-check. A blank phone returns before a token is requested.
        /// </summary>
        public async Task<List<RestoDiscount>> GetDiscountsAvailableForPhoneAsync(string phoneNumber)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(phoneNumber))
                    return null;
                var token = await _authService.GetTokenAsync();
                var headers = GetAuthHeaders(token);
                var endpoint = $"{_baseUrlC2}/resto_mgnt/v1/resto_discounts_available_for_phone";
                // The phone is trimmed before sending, so " 0901 " is posted as "0901".
                var body = new RestoDiscountForPhoneRequest { phoneNumber = phoneNumber.Trim() };
                var response = await ApiClient.PostAsync<RestoDiscountForPhoneRequest, List<RestoDiscount>>(endpoint, body, headers);
                if (response.Success && response.Data != null)
                    return response.Data;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error fetching discounts available for phone: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// The response body is ignored. Success means ApiClient reported success and the status is
        /// exactly 200 or 201, so a 204 counts as false.
        /// </summary>
        public async Task<bool> SaveRestoDishAsync(RestoDish dish)
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = GetAuthHeaders(token);
                var endpoint = $"{_baseUrlC2}/resto_mgnt/v1/save_resto_dish";
                var response = await ApiClient.PostAsync<RestoDish, object>(endpoint, dish, headers);
                return response.Success && (response.StatusCode == 200 || response.StatusCode == 201);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error saving RestoDish: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Uses the same 200/201 success rule as SaveRestoDishAsync, with the body discarded.
        /// </summary>
        public async Task<bool> SaveRestoOptionGroupAsync(RestoOptionGroup group)
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = GetAuthHeaders(token);
                var endpoint = $"{_baseUrlC2}/resto_mgnt/v1/save_resto_option_group";
                var response = await ApiClient.PostAsync<RestoOptionGroup, object>(endpoint, group, headers);
                return response.Success && (response.StatusCode == 200 || response.StatusCode == 201);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error saving RestoOptionGroup: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// The whole order is posted so the server can pick the matching sales programs. Failure
        /// yields an empty list, not null.
        /// </summary>
        public async Task<List<RestoSalesProgram>> GetSalesProgramsForOrderAsync(RestoOrder order)
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = GetAuthHeaders(token);
                var endpoint = $"{_baseUrlC2}/resto_mgnt/v1/resto_sales_programs_available_for_order";
                var response = await ApiClient.PostAsync<RestoOrder, List<RestoSalesProgram>>(endpoint, order, headers);
                if (response.Success && response.Data != null)
                    return response.Data;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error fetching Resto Sales Programs: {ex.Message}");
            }
            return new List<RestoSalesProgram>();
        }

        /// <summary>
        /// page and size go into the query string unescaped, and keyword is posted in an anonymous
        /// JSON body. Only the content list of the paged response is returned; paging metadata is
        /// dropped.
        /// </summary>
        public async Task<List<Models.ContactBook>> QueryContactBooksAsync(string keyword, int page, int size)
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = GetAuthHeaders(token);
                var encryptedPlaintext = Helper.GetEncryptedPlaintextMerchantOrder();
                var endpoint = $"{_baseUrlC2}/contact_mgnt/v1/query_contact_book/{encryptedPlaintext}?page={page}&size={size}";
                var response = await ApiClient.PostAsync<object, ContactBookPageResponse>(endpoint, new { keyword = keyword }, headers);
                // The null-conditional check covers both a null Data and a null content, so either
                // case falls through to the empty list.
                if (response.Success && response.Data?.content != null)
                {
                    return response.Data.content;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error fetching contact books: {ex.Message}");
            }
            return new List<Models.ContactBook>();
        }
        
        /// <summary>
        /// GET with the encrypted segment in the path. Returns null when no details come back or
        /// the call fails.
        /// </summary>
        public async Task<RestoShiftDetailsDto> GetShiftDetailsAsync()
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = GetAuthHeaders(token);
                var encryptedPlaintext = Helper.GetEncryptedPlaintextMerchantOrder();
                var endpoint = $"{_baseUrlC2}/resto_mgnt/v1/shift_details/{encryptedPlaintext}";
                var response = await ApiClient.GetAsync<RestoShiftDetailsDto>(endpoint, headers);
                if (response.Success && response.Data != null)
                    return response.Data;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error fetching RestoShiftDetails: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Posts the start request to the encrypted-segment endpoint and returns the created shift,
        /// or null on failure.
        /// </summary>
        public async Task<RestoShift> StartShiftAsync(RestoStartShiftRequest request)
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = GetAuthHeaders(token);
                var encryptedPlaintext = Helper.GetEncryptedPlaintextMerchantOrder();
                var endpoint = $"{_baseUrlC2}/resto_mgnt/v1/start_shift/{encryptedPlaintext}";
                var response = await ApiClient.PostAsync<RestoStartShiftRequest, RestoShift>(endpoint, request, headers);
                if (response.Success && response.Data != null)
                    return response.Data;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error starting RestoShift: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Closing returns the shift details DTO rather than a RestoShift, so the caller gets the
        /// final figures in one call. Failure returns null.
        /// </summary>
        public async Task<RestoShiftDetailsDto> CloseShiftWithDetailsAsync(RestoCloseShiftRequest request)
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = GetAuthHeaders(token);
                var encryptedPlaintext = Helper.GetEncryptedPlaintextMerchantOrder();
                var endpoint = $"{_baseUrlC2}/resto_mgnt/v1/close_shift_with_details/{encryptedPlaintext}";
                
                var response = await ApiClient.PostAsync<RestoCloseShiftRequest, RestoShiftDetailsDto>(endpoint, request, headers);
                if (response.Success && response.Data != null)
                    return response.Data;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error closing RestoShift: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Plain GET with no encrypted segment. Failure gives an empty list.
        /// </summary>
        public async Task<List<RestoExpense>> GetRestoExpensesAsync()
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = GetAuthHeaders(token);
                var endpoint = $"{_baseUrlC2}/resto_mgnt/v1/resto_expenses";
                var response = await ApiClient.GetAsync<List<RestoExpense>>(endpoint, headers);
                if (response.Success && response.Data != null)
                    return response.Data;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error fetching Resto Expenses: {ex.Message}");
            }
            return new List<RestoExpense>();
        }

        /// <summary>
        /// Same 200/201 rule as the other save methods, written as an if, so every other outcome
        /// falls through to false.
        /// </summary>
        public async Task<bool> SaveRestoCashTopupAsync(RestoCashTopup topup)
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = GetAuthHeaders(token);
                var endpoint = $"{_baseUrlC2}/resto_mgnt/v1/save_resto_cash_topup";
                var response = await ApiClient.PostAsync<RestoCashTopup, object>(endpoint, topup, headers);
                if (response.Success && (response.StatusCode == 200 || response.StatusCode == 201))
                    return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error saving Resto Cash Topup: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Builds a new dictionary per call with only the Authorization header. A null token yields
        /// "Bearer " with nothing after it.
        /// </summary>
        private Dictionary<string, string> GetAuthHeaders(string token)
        {
            return new Dictionary<string, string>
            {
                { "Authorization", $"Bearer {token}" }
            };
        }
    }
}
