/*
 * Wraps the order, delivery, payment and address endpoints of two backend servers behind async
 * methods that hand back plain values instead of raw responses. Most methods get a bearer token
 * from the injected auth service, build a URL from one of the two base URLs captured at
 * construction, and send a GET or POST through ApiClient. The result is turned into the payload,
 * an empty list, null or false. Most bodies sit in try blocks that turn any exception into that
 * same fallback, so a network error looks like an empty or failed result. A few methods branch on
 * the order source or on flags in GlobalCurrentUserState to pick a route.
 */
using System.Text.Json;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.State;
using Ralvelia.Utils;

namespace Ralvelia.Services;

/// <summary>
/// Stateless apart from the three readonly fields. Each call builds its own headers, so one
/// instance can serve concurrent calls as far as this class is concerned.
/// </summary>
public class OrderService : IOrderService
{
    /// <summary>
    /// Token source for every request. It is asked again on each call rather than cached here, so a
    /// token refreshed by the auth service takes effect on the next call.
    /// </summary>
    private readonly IAuthService _authService;
    /// <summary>
    /// Root for partner, delivery, history and merchant-order endpoints. Relative paths from
    /// GetMarkReadyUrl and GetOrderDetailsUrl are appended to this one.
    /// </summary>
    private readonly string _baseUrl;
    /// <summary>
    /// Root for resto management, completion, cancellation, QR, kitchen and food-app endpoints.
    /// Each method hard-codes which of the two roots it uses.
    /// </summary>
    private readonly string _baseUrlC2;

    /// <summary>
    /// Reads both base URLs from AppConfig once. A later change to AppConfig is not seen by an
    /// instance that already exists.
    /// </summary>
    public OrderService(IAuthService authService)
    {
        _authService = authService;
        _baseUrl = AppConfig.ServerBaseUrl;
        _baseUrlC2 = AppConfig.ServerC2BaseUrl;
    }

    /// <summary>
    /// POSTs the current device info and returns accepted orders. An empty list stands for a failed
    /// call, a null payload and an exception alike.
    /// </summary>
    public async Task<List<MerchantOrder>> GetAcceptedOrdersAsync(bool forcingSfLoad = false)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var deviceInfo = Helper.GetCurrentDeviceInfo();
            // The flag is only ever raised here, never cleared. When the argument is false,
            // forcingSfLoad keeps whatever value Helper.GetCurrentDeviceInfo produced.
            if (forcingSfLoad)
            {
                deviceInfo.forcingSfLoad = true;
            }
            // The encrypted segment becomes the last path part. The merchant-order variant of the
            // helper is used here, not getEncryptedPlaintext.
            var encrytedPlainText = Helper.GetEncryptedPlaintextMerchantOrder();
            var url = $"{_baseUrl}/api/v1/accepted_orders_v3/{encrytedPlainText}";
            var response = await ApiClient.PostAsync<DeviceInfoDto, List<MerchantOrder>>(url, deviceInfo, headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return new List<MerchantOrder>();
        }
        catch (Exception)
        {
            return new List<MerchantOrder>();
        }
    }

    /// <summary>
    /// Same result shape as GetAcceptedOrdersAsync, but the caller's prefetch request is the body
    /// instead of device info, and the route is the v4 prefetch one.
    /// </summary>
    public async Task<List<MerchantOrder>> GetAcceptedOrdersWithPrefetchAsync(MerchantFutureRequest prefetchSpfOrder)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var encrytedPlainText = Helper.GetEncryptedPlaintextMerchantOrder();
            var url = $"{_baseUrl}/api/v1/accepted_orders_v4_prefetch/{encrytedPlainText}";

            var response = await ApiClient.PostAsync<MerchantFutureRequest, List<MerchantOrder>>(url, prefetchSpfOrder, headers);
            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return new List<MerchantOrder>();
        }
        catch (Exception)
        {
            return new List<MerchantOrder>();
        }
    }

    /// <summary>
    /// Unlike the accepted-orders calls, failure yields null rather than an empty object, so
    /// callers must null-check.
    /// </summary>
    public async Task<MerchantFutureOrderDto?> GetFutureOrdersAsync(bool forcingSfLoad = false)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var deviceInfo = Helper.GetCurrentDeviceInfo();
            if (forcingSfLoad)
            {
                deviceInfo.forcingSfLoad = true;
            }
            var encrytedPlainText = Helper.GetEncryptedPlaintextMerchantOrder();
            var url = $"{_baseUrl}/api/v1/future_orders_v4/{encrytedPlainText}";
            var response = await ApiClient.PostAsync<DeviceInfoDto, MerchantFutureOrderDto>(url, deviceInfo, headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Cancels the delivery attached to an order and returns the order to show afterwards, or null
    /// when nothing was cancelled. A null order, a missing partner or an empty deliveryID returns
    /// null before any token is requested.
    /// </summary>
    public async Task<MerchantOrder?> CancelDeliveryPartnerAsync(MerchantOrder order)
    {
        try
        {
            // Check if order has a delivery partner
            if (order?.deliveryPartner == null || string.IsNullOrEmpty(order.deliveryPartner.deliveryID))
            {
                return null;
            }

            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            // This route family uses getEncryptedPlaintext, the non-merchant-order helper.
            var encrytedPlainText = Helper.getEncryptedPlaintext();
            ApiResponse<MerchantOrder?> response;
            // K-delivery orders go through the online-order delivery route and get a bool back.
            // All other sources use the resto delivery route and get an updated order back.
            if (Helper.IsKDeliveryOrder(order.orderSource))
            {
                // Joins the enum name of the source and the order id with five @ characters. For
                // example, order id "A1" becomes "<source name>@@@@@A1". Neither part is escaped
                // before it goes into the path.
                var id = order.orderSource.ToString() + "@@@@@" + order.orderId;
                var url = $"{_baseUrl}/resto_online_order_dlvr/v1/cancel_delivery_online_order/{id}/{order.deliveryPartner.deliveryID}/{encrytedPlainText}";
                var cancelOnlineResponse = await ApiClient.GetAsync<bool>(url, headers);
                
                // Verify the API call was successful and the cancellation succeeded
                if (cancelOnlineResponse.Success && cancelOnlineResponse.Data)
                {
                    // Replace the delivery partner with an empty one to indicate cancellation
                    var deliveryCanceled =  new MerchantOrderDeliveryPartner();
                    // Mutates the caller's order and returns that same reference, so any UI bound
                    // to it sees an empty partner in place of the old one.
                    order.deliveryPartner = deliveryCanceled;
                    return order;
                }
                return null;
            }
            else
            {
                var url = $"{_baseUrl}/resto_dlvr/v1/cancel_delivery/{order.orderId}/{order.deliveryPartner.deliveryID}/{encrytedPlainText}";
                // The server's order replaces the caller's; the passed-in order is not modified on
                // this branch.
                response = await ApiClient.GetAsync<MerchantOrder?>(url, headers);
                
                // Verify the API call was successful
                if (response.Success)
                {
                    // A successful call can still return null here if the server sent no order
                    // body, and callers see that the same way as a failure.
                    return  response.Data;
                }
                return null;
            }

        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Prefetch counterpart of GetFutureOrdersAsync. The caller's request is the body, and null is
    /// the failure value.
    /// </summary>
    public async Task<MerchantFutureOrderDto?> GetFutureOrdersWithPrefetchAsync(MerchantFutureRequest prefetchSpfOrder)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var encrytedPlainText = Helper.GetEncryptedPlaintextMerchantOrder();
            var url = $"{_baseUrl}/api/v1/future_orders_prefetch/{encrytedPlainText}";

            var response = await ApiClient.PostAsync<MerchantFutureRequest, MerchantFutureOrderDto>(url, prefetchSpfOrder, headers);
            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Plain GET with no body and no encrypted segment. Failures yield an empty list.
    /// </summary>
    public async Task<List<MerchantOrder>> GetJustCanceledOrdersAsync()
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var url = $"{_baseUrl}/api/v1/just_canceled_orders";
            var response = await ApiClient.GetAsync<List<MerchantOrder>>(url, headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return new List<MerchantOrder>();
        }
        catch (Exception)
        {
            return new List<MerchantOrder>();
        }
    }

    /// <summary>
    /// Returns true only when the order was confirmed ready. SPF orders can be sent straight to the
    /// external merchant API, skipping the backend. All other cases use the backend route chosen by
    /// order source.
    /// </summary>
    public async Task<bool> MarkOrderReadyAsync(MerchantOrder order)
    {
        try
        {
            // Comparing the nullable flag with true means a null flag counts as off.
            if (GlobalCurrentUserState.Instance.IsTurnOnSpfClient == true)
            {
                // The direct path is taken only when IsFoSpfCliPart is false or null and the order
                // is an SPF order.
                if (GlobalCurrentUserState.Instance.IsFoSpfCliPart != true && Helper.IsSpfOrder(order.orderSource))
                {
                    // The connector must match both connectorIdx and merchant name. A null
                    // connector list also yields null, and that returns false without falling back
                    // to the backend route.
                    var connector = GlobalCurrentUserState.Instance.ConnectorsSpf?
                        .FirstOrDefault(c => c.connectorIdx == order.connectorIdx && c.merchantName == order.connectorMerchantName);
                    if (connector == null)
                    {
                        return false;
                    }
                    // The helper's result is returned as is. Null flags become false, null reuse
                    // times become 0, and a null NumberOfSecondV becomes 5.
                    return await HelperForSPF.MarkOrderReadySpfAsync(
                        connector.HeadersMap,
                        connector.merchantId?.ToString() ?? string.Empty,
                        connector.merchantTokenKey,
                        "https://gmerchant.deliverynow.vn/api/v5/order/ready",
                        order.orderId,
                        GlobalCurrentUserState.Instance.SpfClientSign == true,
                        GlobalCurrentUserState.Instance.SpfClientSignReuseTimes ?? 0,
                        GlobalCurrentUserState.Instance.UsingSpfAlternativeProvider == true,
                        GlobalCurrentUserState.Instance.UsingSpfGateway == true,
                        GlobalCurrentUserState.Instance.UsingSpfThirdV == true,
                        GlobalCurrentUserState.Instance.UsingSpfSecondV == true,
                        GlobalCurrentUserState.Instance.NumberOfSecondV ?? 5,
                        GlobalCurrentUserState.Instance.UsingSpfFourNa == true);
                }
            }

            // Reached for every order not handled by the direct SPF path, including SPF orders
            // when the client path is off.
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            // Sources without a mark-ready route get an empty string, and the method returns false
            // without sending anything.
            var url = GetMarkReadyUrl(order);
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }

            // The relative path from GetMarkReadyUrl is prefixed with _baseUrl. It needs both
            // transport success and a true body.
            var response = await ApiClient.GetAsync<bool>($"{_baseUrl}{url}", headers);
            
            // Verify the API call was successful and the mark ready was successful
            return response.Success && response.Data;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Only transport success counts. The string body is ignored, and an empty JSON object is sent
    /// because the endpoint is a POST.
    /// </summary>
    public async Task<bool> MarkCanceledNotifiedAsync(string orderId)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var requestBody = new { };
            var response = await ApiClient.PostAsync<object, string?>($"{_baseUrlC2}/api/v1/orders/canceled_notified/{orderId}", requestBody, headers);
            
            return response.Success;
        }
        catch (Exception)
        {
            return false;
        }
    }
    /// <summary>
    /// Approves a web order and reads the result leniently. Only an explicit false in the body
    /// counts as rejection once the call itself has succeeded.
    /// </summary>
    public async Task<bool> ApproveWebOrderAsync(string orderId)
    {
        // Checked before the try and before any token fetch, so an empty id never reaches the
        // server.
        if (string.IsNullOrEmpty(orderId))
        {
            return false;
        }
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var requestBody = new { };
            var response = await ApiClient.PostAsync<object, object>(
                $"{_baseUrlC2}/api/v1/approve_web_order/{orderId}", requestBody, headers);
            if (!response.Success)
            {
                return false;
            }
            // C2 may return Data as a raw boolean ("true") or as a JSON object wrapping the value
            // (e.g. {"success":...}). Stay permissive: only flag failure when
            // the body explicitly carries a specific known field that is false.
            var data = response.Data?.ToString()?.Trim();
            if (string.IsNullOrEmpty(data))
            {
                return true; // Empty body — HTTP 2xx already conveyed success.
            }
            // A plain boolean body decides directly. bool.TryParse ignores case, so "False" also
            // returns false.
            if (bool.TryParse(data, out var raw))
            {
                return raw;
            }
            // Bodies that are not objects, such as arrays or numbers, skip this block and end up
            // as true at the end of the method.
            if (data.StartsWith("{"))
            {
                try
                {
                    using var doc = JsonDocument.Parse(data);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        // Only a JSON false literal rejects. A string "false", a 0 or a missing
                        // success field all count as success.
                        if (doc.RootElement.TryGetProperty("success", out var succ) && succ.ValueKind == JsonValueKind.False)
                        {
                            return false;
                        }
                    }
                }
                catch { /* ignore unstructured payload — keep treating as success */ }
            }
            // Fallback for every body that passed the earlier checks.
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Gets an SPF order already mapped to MerchantOrder. A null, empty or whitespace argument
    /// returns null before any token is requested.
    /// </summary>
    public async Task<MerchantOrder?> GetSpfOrderDetailsAsMerchantOrderAsync(string orderKey, string connectorIdx)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(orderKey) || string.IsNullOrWhiteSpace(connectorIdx))
            {
                return null;
            }

            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            // Escaping keeps a key that contains characters such as "/" or "?" inside a single
            // path segment. For example, "a/b" becomes "a%2Fb".
            var encodedOrderKey = Uri.EscapeDataString(orderKey);
            var encodedConnectorIdx = Uri.EscapeDataString(connectorIdx);
            var url = $"{_baseUrl}/api/partner/v2/spf_order_details_as_merchant_order/{encodedOrderKey}/{encodedConnectorIdx}";

            var response = await ApiClient.GetAsync<MerchantOrder>(url, headers);
            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Differs from the TikTok variant only in the endpoint segment and the name passed to the
    /// shared helper.
    /// </summary>
    public Task<MerchantOrder?> GetShopeeOrderDetailsAsMerchantOrderAsync(string orderKey, string connectorIdx)
        => GetMarketplaceOrderDetailsAsMerchantOrderAsync("shopee_order_details_as_merchant_order", "Shopee", orderKey, connectorIdx);

    public Task<MerchantOrder?> GetTiktokOrderDetailsAsMerchantOrderAsync(string orderKey, string connectorIdx)
        => GetMarketplaceOrderDetailsAsMerchantOrderAsync("tiktok_order_details_as_merchant_order", "TikTok", orderKey, connectorIdx);

    /// <summary>
    /// Shared body for the marketplace detail lookups: same whitespace guard and escaping as the
    /// SPF version, with the route segment chosen by the caller.
    /// </summary>
    private async Task<MerchantOrder?> GetMarketplaceOrderDetailsAsMerchantOrderAsync(
        string endpoint, string logName, string orderKey, string connectorIdx)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(orderKey) || string.IsNullOrWhiteSpace(connectorIdx))
            {
                return null;
            }

            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var url = $"{_baseUrl}/api/partner/v2/{endpoint}/{Uri.EscapeDataString(orderKey)}/{Uri.EscapeDataString(connectorIdx)}";

            var response = await ApiClient.GetAsync<MerchantOrder>(url, headers);
            if (response.Success && response.Data != null)
            {
                return response.Data;
            }
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Looks up one order's details on the partner route picked by GetOrderDetailsUrl. An unknown
    /// source returns null without calling the server.
    /// </summary>
    public async Task<MerchantOrder?> GetOrderDetailsAsync(string orderId, string orderSource, int connectorIdx)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var url = GetOrderDetailsUrl(orderId, orderSource, connectorIdx);
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            var response = await ApiClient.GetAsync<MerchantOrder>($"{_baseUrl}{url}", headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// With a date, the by-date route is used and the date is sent as a yyyy-MM-dd query value, so
    /// the time of day is dropped. Without one, the default history route is used.
    /// </summary>
    public async Task<MerchantOrderHistoryDto?> GetOrderHistoryAsync(DateTime? selectedDate = null)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var encrytedPlainText = Helper.GetEncryptedPlaintextMerchantOrder();
            var url = selectedDate.HasValue
                ? $"{_baseUrl}/api/v1/orders_history_by_date_v3/{encrytedPlainText}?date={selectedDate.Value:yyyy-MM-dd}"
                : $"{_baseUrl}/api/v1/orders_history_v3/{encrytedPlainText}";

            var response = await ApiClient.GetAsync<MerchantOrderHistoryDto>(url, headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }
    /// <summary>
    /// Prefetch history is POSTed with the caller's body. Unlike GetOrderHistoryAsync, these routes
    /// carry no encrypted segment.
    /// </summary>
    public async Task<MerchantOrderHistoryDto?> GetOrderHistoryWithPrefetchAsync(MerchantPrefetchOrder prefetchOrder, DateTime? selectedDate = null)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var url = selectedDate.HasValue
                ? $"{_baseUrl}/api/v1/orders_history_by_date_prefetch_v3?date={selectedDate.Value:yyyy-MM-dd}"
                : $"{_baseUrl}/api/v1/orders_history_prefetch_v3";

            var response = await ApiClient.PostAsync<MerchantPrefetchOrder, MerchantOrderHistoryDto>(url, prefetchOrder, headers);
            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the server's completion result. When there is no usable body, it builds a failure
    /// response from the message in the raw error JSON. It returns null only when no such message
    /// exists or an exception occurs.
    /// </summary>
    public async Task<RestoMarkOrderCompleteResponse?> MarkOrderCompleteAsync(RestoOrderCompleteRequest request)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var response = await ApiClient.PostAsync<RestoOrderCompleteRequest, RestoMarkOrderCompleteResponse>(
                $"{_baseUrlC2}/api/v1/resto_mark_complete_with_confirm",
                request,
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            // Lets the UI show the backend's own reason, for example from a 4xx body such as
            // {"message":"..."}, instead of a generic failure.
            var backendMessage = ExtractMessageFromRawErrorJson(response.RawErrorJson);
            if (!string.IsNullOrWhiteSpace(backendMessage))
            {
                return new RestoMarkOrderCompleteResponse
                {
                    success = false,
                    message = backendMessage,
                    order = null
                };
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Simpler completion call that needs both transport success and a true body. It carries no
    /// message back.
    /// </summary>
    public async Task<bool> RestoMarkCompleteAsync(RestoOrderCompleteRequest request)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var response = await ApiClient.PostAsync<RestoOrderCompleteRequest, bool>(
                $"{_baseUrlC2}/api/v1/resto_mark_complete",
                request,
                headers);

            return response.Success && response.Data;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The reason goes in the body as orderCancelReason. A true result needs both transport success
    /// and a true body.
    /// </summary>
    public async Task<bool> CancelRestoOrderAsync(string orderId, string cancelReason)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var requestBody = new { orderCancelReason = cancelReason };
            var response = await ApiClient.PostAsync<object, bool>(
                $"{_baseUrlC2}/api/v1/resto_mark_cancel_V2/{orderId}",
                requestBody,
                headers);

            return response.Success && response.Data;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Success here means status code 200 exactly. Another 2xx code such as 204 returns false, and
    /// the string body is never read.
    /// </summary>
    public async Task<bool> CancelCompletedRestoOrderAsync(string orderId, string cancelReason)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var encrytedPlainText = Helper.getEncryptedPlaintext();
            var requestBody = new { orderCancelReason = cancelReason };
            var response = await ApiClient.PostAsync<object, string?>(
                $"{_baseUrlC2}/admin_report_internal/v1/resto_mark_cancel_from_complete/{orderId}/{encrytedPlainText}",
                requestBody,
                headers);

            return response.StatusCode == 200;
        }
        catch (Exception)
        {
            return false;
        }
    }
    /// <summary>
    /// Needs status 200 and a true body together. It uses the admin route with the non-merchant
    /// encrypted segment.
    /// </summary>
    public async Task<bool> ChangeRestoPaymentMethodAsync(string orderId, RestoOrderChangePaymentTypeDto request)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);
            var encrytedPlainText = Helper.getEncryptedPlaintext();
            var response = await ApiClient.PostAsync<RestoOrderChangePaymentTypeDto, bool>(
                $"{_baseUrlC2}/admin_report_internal/v1/resto_change_payment_method_V2/{orderId}/{encrytedPlainText}",
                request,
                headers);
            return response.StatusCode == 200 && response.Data;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Wraps the id in RestoOrderMoveToHistoryRequest. It returns null on any failure, and unlike
    /// MarkOrderCompleteAsync it does not read the error body.
    /// </summary>
    public async Task<RestoMarkOrderCompleteResponse?> MoveCompleteOrderToHistoryAsync(string orderId)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var response = await ApiClient.PostAsync<RestoOrderMoveToHistoryRequest, RestoMarkOrderCompleteResponse>(
                $"{_baseUrlC2}/api/v1/resto_move_complete_to_history",
                new RestoOrderMoveToHistoryRequest { orderId = orderId },
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The account flag picks between two QR routes. Both get the same body of order id and decimal
    /// amount, and both return the server's string or null.
    /// </summary>
    public async Task<string?> GenerateVietQrCodeAsync(string orderId, decimal amount, bool isHoTroAccount)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var encrytedPlainText = Helper.GetEncryptedPlaintextMerchantOrder();
            var url = isHoTroAccount
                ? $"{_baseUrlC2}/resto_mgnt/v1/vietqr_generate_qrcode_jalnoro/{encrytedPlainText}"
                : $"{_baseUrlC2}/resto_mgnt/v1/generate_offline_qrcode/{encrytedPlainText}";
            var requestBody = new { orderId = orderId, amount = amount };
            var response = await ApiClient.PostAsync<object, string?>(url, requestBody, headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Sends the full completion request to get a QR string. Null covers every failure.
    /// </summary>
    public async Task<string?> GenerateDynamicQrCodeAsync(RestoOrderCompleteRequest request)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var response = await ApiClient.PostAsync<RestoOrderCompleteRequest, string?>(
                $"{_baseUrlC2}/resto_mgnt/v1/resto_generate_qrcode",
                request,
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the order from the resto management route. Callers get payment state from the returned
    /// MerchantOrder.
    /// </summary>
    public async Task<MerchantOrder?> GetOrderPaymentStatusAsync(string orderId)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var response = await ApiClient.GetAsync<MerchantOrder>(
                $"{_baseUrlC2}/resto_mgnt/v1/resto_order_as_merchant_order/{orderId}",
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Marks an order prepaid and returns the updated order, or null.
    /// </summary>
    public async Task<MerchantOrder?> MarkPrepaidAsync(RestoOrderPrepaidRequest request)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var response = await ApiClient.PostAsync<RestoOrderPrepaidRequest, MerchantOrder>(
                $"{_baseUrlC2}/api/v1/resto_mark_prepaid",
                request,
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Has no try block, so an exception from the auth service or ApiClient reaches the caller. An
    /// empty or null token returns null before any request is sent.
    /// </summary>
    public async Task<MerchantOrder?> KDeliveryChangeStatusAsync(string orderId, int statusCode, string connectorIdx)
    {
        var token = await _authService.GetTokenAsync();
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        var url = $"{_baseUrl}/api/partner/v2/kdelivery_change_status/{orderId}/{statusCode}/{connectorIdx}";
        var response = await ApiClient.GetAsync<MerchantOrder>(url, GetAuthHeaders(token));
        // On success the payload is returned even if it is null.
        return response.Success ? response.Data : null;
    }

    /// <summary>
    /// Same token guard and lack of exception handling as KDeliveryChangeStatusAsync.
    /// </summary>
    public async Task<MerchantOrder?> KDeliveryCancelAsync(string orderId, string connectorIdx)
    {
        var token = await _authService.GetTokenAsync();
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        var url = $"{_baseUrl}/api/partner/v2/kdelivery_cancel/{orderId}/{connectorIdx}";
        var response = await ApiClient.GetAsync<MerchantOrder>(url, GetAuthHeaders(token));
        return response.Success ? response.Data : null;
    }

    /// <summary>
    /// K-delivery orders POST the whole order, while other orders GET by id. Both branches set from
    /// to the same fixed value before returning, and null covers both a failure and an empty body.
    /// </summary>
    public async Task<RestoOrderDeliveryInfo?> GetRestoOrderDeliveryInfoAsync(MerchantOrder order)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            if (Helper.IsKDeliveryOrder(order.orderSource))
            {
                var response = await ApiClient.PostAsync<MerchantOrder, RestoOrderDeliveryInfo>(
                    $"{_baseUrl}/resto_mgnt/v1/online_order_delivery",
                    order,
                    headers);
                if (response.Success && response.Data != null)
                {
                    response.Data.from = "DonHangMoi";
                    return response.Data;
                }
                return null;
            }
            else
            {
                var response = await ApiClient.GetAsync<RestoOrderDeliveryInfo>(
                    $"{_baseUrl}/resto_mgnt/v1/resto_order_delivery/{order.orderId}",
                    headers);
                if (response.Success && response.Data != null)
                {
                    response.Data.from = "DonHangMoi";
                    return response.Data;
                }
                return null;
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Lists delivery partner discounts. An empty list stands for failure.
    /// </summary>
    public async Task<List<DeliveryPartnerDiscountDto>> GetDeliveryDiscountsAsync()
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);
            var encrytedPlainText = Helper.getEncryptedPlaintext();
            var response = await ApiClient.GetAsync<List<DeliveryPartnerDiscountDto>>(
                $"{_baseUrl}/resto_dlvr/v1/delivery_discounts/{encrytedPlainText}",
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return new List<DeliveryPartnerDiscountDto>();
        }
        catch (Exception)
        {
            return new List<DeliveryPartnerDiscountDto>();
        }
    }

    /// <summary>
    /// Sends the quote request and returns the priced quote, or null.
    /// </summary>
    public async Task<GrabExpressQuoteResponse?> GetDeliveryQuoteAsync(GrabExpressQuoteRequest request)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);
            var encrytedPlainText = Helper.getEncryptedPlaintext();
            var response = await ApiClient.PostAsync<GrabExpressQuoteRequest, GrabExpressQuoteResponse>(
                $"{_baseUrl}/resto_dlvr/v1/get_quote/{encrytedPlainText}",
                request,
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Creates a delivery for an in-house order and returns the updated order. restoOrderId is put
    /// into the path unescaped.
    /// </summary>
    public async Task<MerchantOrder?> CreateDeliveryAsync(string restoOrderId, GrabExpressQuoteRequest request)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);
            var encrytedPlainText = Helper.getEncryptedPlaintext();
            var response = await ApiClient.PostAsync<GrabExpressQuoteRequest, MerchantOrder>(
                $"{_baseUrl}/resto_dlvr/v1/create_delivery/{restoOrderId}/{encrytedPlainText}",
                request,
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Online-order counterpart of CreateDeliveryAsync. It returns only the delivery partner, not
    /// the whole order, and the combined id is put into the path unescaped.
    /// </summary>
    public async Task<MerchantOrderDeliveryPartner?> CreateOnlineOrderDeliveryAsync(string sourceWithOrderId, GrabExpressQuoteRequest request)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);
            var encrytedPlainText = Helper.getEncryptedPlaintext();
            var response = await ApiClient.PostAsync<GrabExpressQuoteRequest, MerchantOrderDeliveryPartner>(
                $"{_baseUrl}/resto_online_order_dlvr/v1/create_delivery_online_order/{sourceWithOrderId}/{encrytedPlainText}",
                request,
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Refreshes a delivery's state by GET and returns the updated order, or null.
    /// </summary>
    public async Task<MerchantOrder?> UpdateDeliveryAsync(string orderId, string deliveryId)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);
            var encrytedPlainText = Helper.getEncryptedPlaintext();
            var response = await ApiClient.GetAsync<MerchantOrder>(
                $"{_baseUrl}/resto_dlvr/v1/update_delivery/{orderId}/{deliveryId}/{encrytedPlainText}",
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Online-order counterpart of UpdateDeliveryAsync. It returns the partner object only.
    /// </summary>
    public async Task<MerchantOrderDeliveryPartner?> UpdateOnlineOrderDeliveryAsync(string sourceWithOrderId, string deliveryId)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);
            var encrytedPlainText = Helper.getEncryptedPlaintext();
            var response = await ApiClient.GetAsync<MerchantOrderDeliveryPartner>(
                $"{_baseUrl}/resto_online_order_dlvr/v1/update_delivery_online_order/{sourceWithOrderId}/{deliveryId}/{encrytedPlainText}",
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Gets the store record from the second server. Null covers every failure.
    /// </summary>
    public async Task<RestoStore?> GetRestoStoreAsync()
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var response = await ApiClient.GetAsync<RestoStore>(
                $"{_baseUrlC2}/resto_mgnt/v1/store",
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Anonymous-type members take their names from the parameters, so the body carries
    /// customerName, customerPhone and orderSource. Only transport success is checked.
    /// </summary>
    public async Task<bool> UpdateCustomerInfoAsync(string orderId, string customerName, string customerPhone, string orderSource)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var requestBody = new { customerName, customerPhone, orderSource };
            var response = await ApiClient.PostAsync<object, string?>(
                $"{_baseUrlC2}/api/v1/orders/update_customer_info/{orderId}",
                requestBody,
                headers);

            return response.Success;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The keyword is escaped into the query string. A null keyword makes Uri.EscapeDataString
    /// throw, and the catch turns that into an empty list.
    /// </summary>
    public async Task<List<AddressPoi>> FindAddressAsync(string keyword)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);
            var encrytedPlainText = Helper.getEncryptedPlaintext();
            var encodedKeyword = Uri.EscapeDataString(keyword);
            var response = await ApiClient.GetAsync<List<AddressPoi>>(
                $"{_baseUrl}/resto_dlvr/v1/find_address_v2/{encrytedPlainText}?keyword={encodedKeyword}",
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return new List<AddressPoi>();
        }
        catch (Exception)
        {
            return new List<AddressPoi>();
        }
    }

    /// <summary>
    /// POSTs the chosen place and returns the server's enriched copy, or null.
    /// </summary>
    public async Task<AddressPoi?> GetAddressDetailsAsync(AddressPoi poi)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);
            var encrytedPlainText = Helper.getEncryptedPlaintext();
            var response = await ApiClient.PostAsync<AddressPoi, AddressPoi>(
                $"{_baseUrl}/resto_dlvr/v1/get_address_details/{encrytedPlainText}",
                poi,
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the inventory variant of the encrypted segment. Failure returns null rather than an
    /// empty list.
    /// </summary>
    public async Task<List<RestoFormulaDishDto>?> QueryDishFormulaAsync(RestoFormulaDishRequest request)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var encrytedPlainText = Helper.GetEncryptedPlaintextInventory();
            var response = await ApiClient.PostAsync<RestoFormulaDishRequest, List<RestoFormulaDishDto>>(
                $"{_baseUrlC2}/resto_inventory_mgnt/v1/query_dish_formula/{encrytedPlainText}",
                request,
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Combines orders on the server and returns the resulting order, or null.
    /// </summary>
    public async Task<MerchantOrder?> CombineOrdersV2Async(CombineRestoOrderV2Dto request)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var response = await ApiClient.PostAsync<CombineRestoOrderV2Dto, MerchantOrder>(
                $"{_baseUrlC2}/resto_mgnt/v1/combine_resto_orders_V2",
                request,
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Marks individual dishes ready and returns the server's completion result, or null.
    /// </summary>
    public async Task<RestoMarkOrderCompleteResponse?> RestoMarkDishesReadyAsync(RestoOrderDishReadyRequest request)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var response = await ApiClient.PostAsync<RestoOrderDishReadyRequest, RestoMarkOrderCompleteResponse>(
                $"{_baseUrlC2}/api/v1/resto_mark_dish_ready",
                request,
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }
    /// <summary>
    /// Marks a whole order ready from the kitchen side. Null covers both an empty body and an
    /// error.
    /// </summary>
    public async Task<RestoMarkOrderCompleteResponse?> KitchenRestoMarkOrderReadyAsync(RestoOrderReadyRequest request)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var response = await ApiClient.PostAsync<RestoOrderReadyRequest, RestoMarkOrderCompleteResponse>(
                $"{_baseUrlC2}/api/v1/kitchen_resto_mark_ready",
                request,
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Food-app counterpart of RestoMarkDishesReadyAsync, on its own route.
    /// </summary>
    public async Task<RestoMarkOrderCompleteResponse?> FoodAppMarkDishesReadyAsync(FoodAppOrderDishReadyRequest request)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var response = await ApiClient.PostAsync<FoodAppOrderDishReadyRequest, RestoMarkOrderCompleteResponse>(
                $"{_baseUrlC2}/api/v1/food_app_mark_dish_ready",
                request,
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Marks an external food-app order ready and returns the updated order, or null.
    /// </summary>
    public async Task<MerchantOrder?> FoodAppMarkOrderReadyAsync(FoodAppExternalOrderReadyRequest request)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var response = await ApiClient.PostAsync<FoodAppExternalOrderReadyRequest, MerchantOrder>(
                $"{_baseUrlC2}/api/v1/food_app_mark_order_ready",
                request,
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Records kitchen acceptance of an external food-app order and returns the updated order, or
    /// null.
    /// </summary>
    public async Task<MerchantOrder?> FoodAppMarkKitchenAcceptAsync(FoodAppExternalOrderKitchenAcceptRequest request)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var response = await ApiClient.PostAsync<FoodAppExternalOrderKitchenAcceptRequest, MerchantOrder>(
                $"{_baseUrlC2}/api/v1/food_app_mark_kitchen_accept",
                request,
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<MerchantOrder?> GrabAdjustOptAsync(GrabAdjustOptDto request)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            // Unlike most methods here, an empty token stops the call before any request is sent.
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }
            var headers = GetAuthHeaders(token);

            var response = await ApiClient.PostAsync<GrabAdjustOptDto, MerchantOrder>(
                $"{_baseUrl}/api/partner/v2/grab_adjust_opt",
                request,
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Asks the server to compute the final amount. Pricing happens there; the returned order holds
    /// the result.
    /// </summary>
    public async Task<MerchantOrder?> CalculateFinalOrderAmountAsync(RestoOrderInfoDto request)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var response = await ApiClient.PostAsync<RestoOrderInfoDto, MerchantOrder>(
                $"{_baseUrlC2}/resto_mgnt/v1/calculate_final_order_amount",
                request,
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Changes the order time and returns the updated order, or null.
    /// </summary>
    public async Task<MerchantOrder?> ChangeOrderTimeAsync(RestoOrderChangeTimeRequest request)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var response = await ApiClient.PostAsync<RestoOrderChangeTimeRequest, MerchantOrder>(
                $"{_baseUrlC2}/api/v1/resto_change_order_time",
                request,
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the top-level string "message" of a JSON object. For example, {"message":"x"} gives
    /// "x", while {"message":5}, an array or invalid JSON gives null.
    /// </summary>
    private static string? ExtractMessageFromRawErrorJson(string? rawErrorJson)
    {
        if (string.IsNullOrWhiteSpace(rawErrorJson))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(rawErrorJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (doc.RootElement.TryGetProperty("message", out var messageElement) &&
                messageElement.ValueKind == JsonValueKind.String)
            {
                return messageElement.GetString();
            }
        }
        catch (Exception)
        {
            // Ignore invalid JSON and fallback to default behavior
        }

        return null;
    }

    /// <summary>
    /// Builds a new dictionary on each call. A null token yields "Bearer " with nothing after it,
    /// because null interpolates as empty.
    /// </summary>
    private Dictionary<string, string> GetAuthHeaders(string token)
    {
        return new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
    }

    /// <summary>
    /// Partner sources need the connector index in the path. RESTO and WEBSITE share one route
    /// keyed by order id alone. Any other source maps to an empty string, which MarkOrderReadyAsync
    /// treats as failure.
    /// </summary>
    private string GetMarkReadyUrl(MerchantOrder order)
    {
        return order.orderSource switch
        {
            MerchantOrderSource.GRAB => $"/api/partner/v2/grab_mark_ready/{order.orderId}/{order.connectorIdx}",
            MerchantOrderSource.SPF => $"/api/partner/v2/spf_mark_ready/{order.orderId}/{order.connectorIdx}",
            MerchantOrderSource.BEFOOD => $"/api/partner/v2/befood_mark_ready/{order.orderId}/{order.connectorIdx}",
            MerchantOrderSource.XANH => $"/api/partner/v2/xanh_mark_ready/{order.orderId}/{order.connectorIdx}",
            MerchantOrderSource.RESTO => $"/api/v1/resto_mark_ready/{order.orderId}",
            MerchantOrderSource.WEBSITE => $"/api/v1/resto_mark_ready/{order.orderId}",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Matches the raw source string exactly and case-sensitively. For KDELIVERY, details come from
    /// the change-status route with NOT_CONFIRMED as the status segment.
    /// </summary>
    private string GetOrderDetailsUrl(string orderId, string orderSource, int connectorIdx)
    {
        return orderSource switch
        {
            "GRAB" => $"/api/partner/v2/grab_details_by_connector/{orderId}/{connectorIdx}",
            "BEFOOD" => $"/api/partner/v2/befood_details_by_connector/{orderId}/{connectorIdx}",
            "KDELIVERY" => $"/api/partner/v2/kdelivery_change_status/{orderId}/NOT_CONFIRMED/{connectorIdx}",
            _ => string.Empty
        };
    }

     /// <summary>
     /// Reuses the ready-request type with ready set to true as the print request. Only transport
     /// success is checked.
     /// </summary>
     public async Task<bool> RequestPrintOrderAsync(string orderId)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);
            var request = new RestoOrderReadyRequest
            {
                orderId = orderId,
                ready = true
            };
            var response = await ApiClient.PostAsync<RestoOrderReadyRequest, RestoMarkOrderCompleteResponse>(
                $"{_baseUrlC2}/api/v1/request_print_order",
                request,
                headers);

            return response.Success;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds a new resto order from an existing merchant order and returns it, or null on failure.
    /// </summary>
    public async Task<MerchantOrder?> ReOrderAsync(RenewRestoOrderFromMerchantOrderRequest request)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = GetAuthHeaders(token);

            var encrytedPlainText = Helper.GetEncryptedPlaintextMerchantOrder();
            var response = await ApiClient.PostAsync<RenewRestoOrderFromMerchantOrderRequest, MerchantOrder>(
                $"{_baseUrl}/api/v1/create_resto_order_from_merchant_order_V2/{encrytedPlainText}",
                request,
                headers);

            if (response.Success && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
