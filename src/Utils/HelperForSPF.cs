/*
 * Every SPF call goes through SendWithRetryAsync, which calls SendSpfAsync up to the configured
 * number of attempts. SendSpfAsync merges the connector headers, adds cached or newly fetched
 * signature headers when signing is on, then calls SPF directly through ApiClient or sends the
 * call packed through the backend gateway. The answer becomes an SpfRawResponse, which is Ok only
 * if the SPF body also reports no error. The public readers reshape that body into the result
 * classes, and the history reader loops over pages. Two static caches are shared by all callers
 * and threads: signatures keyed by merchant and URL path, and connector checks keyed by
 * connectorId.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Ralvelia.Config;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;

namespace Ralvelia.Models;

/// <summary>
/// Client side of the ShopeeFood (SPF) connection, used when the SPF client mode is on: reads
/// orders from the SPF merchant API with each connector's headers and token, marks orders ready,
/// reveals masked phones and checks the connection. Each read result has the same shape as the
/// placeholder the callers send when they make no SPF call, so the server reads both alike.
/// Signatures for the SPF calls (spfClientSign) and the gateway transport (usingSpfGateway) come
/// from the backend, through ApiClient, on the routes
/// {AppConfig.ServerC2BaseUrl}/api/partner/v2/.../{Helper.getEncryptedPlaintext()}.
/// </summary>
public static class HelperForSPF
{
    private const string SPF_MERCHANT_API_BASE = "https://gmerchant.deliverynow.vn/api/v5";
    private const string SPF_ORDER_DETAIL_URL = SPF_MERCHANT_API_BASE + "/order/get_detail";
    private const string SPF_STORE_INFO_URL = SPF_MERCHANT_API_BASE + "/seller/store/get_basic_infos_for_partner_web";

    private const string SPF_CLIENT_SIGN_PATH = "/api/partner/v2/spf_client_sign";
    private const string SPF_GATEWAY_PATH = "/api/partner/v2/spf_gateway";
    private const string MERCHANT_CONNECTION_STATUS_PATH = "/api/partner/v2/merchant_connection_status_v2";

    /// <summary>
    /// Number of items asked for in the present and future lists, and the page size for history.
    /// </summary>
    private const int SPF_PAGE_SIZE = 50;
    /// <summary>
    /// History stops after this many pages even if the body reports more; for example, total_pages
    /// 35 still gives only 20 requests.
    /// </summary>
    private const int SPF_HISTORY_MAX_PAGES = 20;
    /// <summary>
    /// Pause between failed attempts. There is no pause after the last attempt or after a 401/403.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan ConnectionCacheTtl = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Signature headers per merchant and SPF path, each usable for a number of further calls.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SignCacheEntry> SignCache = new();

    /// <summary>
    /// Last connection check per connectorId.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (bool Connected, DateTime CheckedAtUtc)> ConnectionCache = new();

    #region Orders

    /// <summary>
    /// Current (online) orders of one SPF merchant. Null only without a merchant id or url.
    /// </summary>
    public static async Task<object?> GetSpfOrdersPresentAsync(
        Dictionary<string, string> headersMap, string merchantId, string merchantTokenKey, string url,
        int? retrySpfDonOnline, bool? spfClientSign, int? spfClientSignReuseTimes, bool? usingSpfAlternativeProvider,
        bool? usingSpfGateway, bool? usingSpfThirdV, bool? usingSpfSecondV, int? numberOfSecondV)
    {
        // Returns null before any network call, so callers can tell "nothing to ask" apart from a
        // failed call, which still returns a result object.
        if (string.IsNullOrEmpty(merchantId) || string.IsNullOrWhiteSpace(url)) return null;

        // usingSpfFourNa is always off for order reads; only the order actions below pass it
        // through.
        var options = SpfCallOptions.From(retrySpfDonOnline, spfClientSign, spfClientSignReuseTimes, usingSpfAlternativeProvider,
            usingSpfGateway, usingSpfThirdV, usingSpfSecondV, numberOfSecondV, usingSpfFourNa: false);
        // Taken before the call, so it marks the start of the whole retry loop, not of the
        // successful attempt.
        long firstRequestTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var body = new { next_item_id = string.Empty, request_count = SPF_PAGE_SIZE };

        // attempts counts every try, so retried_times is attempts minus one: three tries give 2,
        // and one successful try gives 0.
        var (response, attempts) = await SendWithRetryAsync("POST", url, headersMap, merchantId, merchantTokenKey, body, options);

        bool ok = response.Ok;
        return new SpfPresentResult
        {
            error_code = ok ? 0 : response.StatusCode,
            error_message = ok ? string.Empty : response.Error,
            merchant_id = merchantId,
            status = ok ? "success" : "fail",
            data = new SpfPresentData
            {
                success = ok,
                reason = ok ? string.Empty : response.Error,
                first_request_time = firstRequestTime,
                retried_times = Math.Max(0, attempts - 1),
                restaurants = ok ? ExtractList(response.Body, "restaurants", "orders") : EmptyArray()
            }
        };
    }

    /// <summary>
    /// Pre-orders (future orders) of one SPF merchant. Null only without a merchant id or url.
    /// </summary>
    public static async Task<object?> GetSpfOrdersFutureAsync(
        Dictionary<string, string> headersMap, string merchantId, string merchantTokenKey, string url,
        int? retrySpfDonFuture, bool? spfClientSign, int? spfClientSignReuseTimes, bool? usingSpfAlternativeProvider,
        bool? usingSpfGateway, bool? usingSpfThirdV, bool? usingSpfSecondV, int? numberOfSecondV)
    {
        if (string.IsNullOrEmpty(merchantId) || string.IsNullOrWhiteSpace(url)) return null;

        var options = SpfCallOptions.From(retrySpfDonFuture, spfClientSign, spfClientSignReuseTimes, usingSpfAlternativeProvider,
            usingSpfGateway, usingSpfThirdV, usingSpfSecondV, numberOfSecondV, usingSpfFourNa: false);
        var body = new { next_item_id = string.Empty, request_count = SPF_PAGE_SIZE, is_pre_order = true };

        var (response, _) = await SendWithRetryAsync("POST", url, headersMap, merchantId, merchantTokenKey, body, options);

        bool ok = response.Ok;
        return new SpfFutureResult
        {
            status = response.StatusCode,
            msg = ok ? "success" : (string.IsNullOrEmpty(response.Error) ? "fail" : response.Error),
            restaurantId = merchantId,
            id = ok ? merchantId : "fail",
            response = new SpfFutureResponse
            {
                success = ok,
                data = ok ? response.Body : string.Empty,
                status = response.StatusCode,
                code = ok ? 0 : ReadSpfCode(response.Body),
                result = ok ? ExtractList(response.Body, "orders", "restaurants") : EmptyArray()
            }
        };
    }

    /// <summary>
    /// Orders of one SPF merchant in a time range (unix seconds), all pages joined. Null only
    /// without a merchant id or url.
    /// </summary>
    public static async Task<object?> GetSpfOrdersHistoryAsync(
        Dictionary<string, string> headersMap, string merchantId, string merchantTokenKey, long fromDate, long toDay,
        string restaurantId, string merchantRealId, string historyUrl,
        int? retrySpfDonLichSu, bool? spfClientSign, int? spfClientSignReuseTimes, bool? usingSpfAlternativeProvider,
        bool? usingSpfGateway, bool? usingSpfThirdV, bool? usingSpfSecondV, int? numberOfSecondV)
    {
        if (string.IsNullOrEmpty(merchantId) || string.IsNullOrWhiteSpace(historyUrl)) return null;

        var options = SpfCallOptions.From(retrySpfDonLichSu, spfClientSign, spfClientSignReuseTimes, usingSpfAlternativeProvider,
            usingSpfGateway, usingSpfThirdV, usingSpfSecondV, numberOfSecondV, usingSpfFourNa: false);

        // Collects the orders from every page. Each JsonElement is turned into a JsonNode by
        // re-parsing its raw text so the JsonArray can hold it.
        var orders = new JsonArray();
        int page = 1;
        // Starts at 1 so the do-while runs once; the real count is read from each page's body.
        int totalPages = 1;
        // Only gives last a value; the do-while always replaces it on its first pass.
        SpfRawResponse last = SpfRawResponse.Fail(0, "no request");
        do
        {
            var body = new
            {
                from_time = fromDate,
                to_time = toDay,
                restaurant_id = restaurantId ?? string.Empty,
                merchant_id = merchantRealId ?? string.Empty,
                page,
                page_size = SPF_PAGE_SIZE
            };
            (last, _) = await SendWithRetryAsync("POST", historyUrl, headersMap, merchantId, merchantTokenKey, body, options);
            // A failed page stops paging, and orders from earlier pages are kept.
            if (!last.Ok) break;

            foreach (var order in ExtractList(last.Body, "orders", "data").EnumerateArray())
                orders.Add(JsonNode.Parse(order.GetRawText()));

            // A missing, zero or negative count becomes 1, and large counts are capped: 0 gives 1,
            // 7 gives 7, 35 gives 20.
            totalPages = Math.Min(SPF_HISTORY_MAX_PAGES, Math.Max(1, ReadTotalPages(last.Body)));
            page++;
        } while (page <= totalPages);

        // A partial history counts as success: if page 3 fails after pages 1–2 returned orders,
        // those orders are reported as success. It is a failure only when no order was gathered at
        // all.
        bool ok = last.Ok || orders.Count > 0;
        return new SpfHistoryResult
        {
            e = ok ? 0 : last.StatusCode,
            c = ok ? "success" : "fail",
            entityId = merchantId,
            d = ok ? "success" : "fail",
            h = new SpfHistoryData
            {
                success = ok,
                message = ok ? string.Empty : last.Error,
                page = Math.Max(0, page - 1),
                totalPages = ok ? totalPages : 0,
                orders = JsonSerializer.SerializeToElement(orders)
            }
        };
    }

    #endregion

    #region Order actions

    /// <summary>
    /// Marks an SPF order ready on the SPF merchant API.
    /// </summary>
    public static async Task<bool> MarkOrderReadySpfAsync(
        Dictionary<string, string> headersMap, string merchantId, string merchantTokenKey, string url, string orderId,
        bool spfClientSign, int spfClientSignReuseTimes, bool usingSpfAlternativeProvider, bool usingSpfGateway,
        bool usingSpfThirdV, bool usingSpfSecondV, int numberOfSecondV, bool usingSpfFourNa)
    {
        // Returns false without a call when url or orderId is blank. merchantId is not checked
        // here.
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(orderId)) return false;

        // The retry setting is null, so this makes one attempt unless the second version is on.
        var options = SpfCallOptions.From(null, spfClientSign, spfClientSignReuseTimes, usingSpfAlternativeProvider,
            usingSpfGateway, usingSpfThirdV, usingSpfSecondV, numberOfSecondV, usingSpfFourNa);
        var (response, _) = await SendWithRetryAsync("POST", url, headersMap, merchantId, merchantTokenKey, BuildOrderIdBody(orderId), options);
        return response.Ok;
    }

    /// <summary>
    /// The customer's full phone of an SPF order (SPF shows it masked), or null when the order
    /// detail carries none.
    /// </summary>
    public static async Task<string?> RevealSpfPhoneAsync(
        Dictionary<string, string> headersMap, string merchantId, string merchantTokenKey, string orderId,
        bool spfClientSign, int spfClientSignReuseTimes, bool usingSpfAlternativeProvider, bool usingSpfGateway,
        bool usingSpfThirdV, bool usingSpfSecondV, int numberOfSecondV, bool usingSpfFourNa)
    {
        if (string.IsNullOrWhiteSpace(orderId)) return null;

        var options = SpfCallOptions.From(null, spfClientSign, spfClientSignReuseTimes, usingSpfAlternativeProvider,
            usingSpfGateway, usingSpfThirdV, usingSpfSecondV, numberOfSecondV, usingSpfFourNa);
        // Always reads the fixed order-detail endpoint rather than a URL given by the caller.
        var (response, _) = await SendWithRetryAsync("POST", SPF_ORDER_DETAIL_URL, headersMap, merchantId, merchantTokenKey, BuildOrderIdBody(orderId), options);
        if (!response.Ok) return null;

        try
        {
            using var doc = JsonDocument.Parse(response.Body);
            // A detail in which every phone is masked or too short also gives null.
            return FindPhone(doc.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    #endregion

    #region Connection status

    /// <summary>
    /// Connection state of every platform from the backend. With the SPF client mode on (and this
    /// device not told to skip it), the SPF entries are checked here per connector instead: a
    /// cached answer younger than five minutes is reused when useCache is set, and a connector
    /// that cannot be reached keeps its previous state.
    /// </summary>
    public static async Task<MerchantConnectionStatusV2?> UpdateMerchantConnectionStatus(
        bool? isTurnOnSpfClient, ObservableCollection<MerchantConnector> connectorsSpf, int retrySpfCheckConnection,
        bool spfClientSign, int spfClientSignReuseTimes, bool usingSpfAlternativeProvider, bool usingSpfGateway,
        bool usingSpfThirdV, bool usingSpfSecondV, int numberOfSecondV, bool useCache,
        Dictionary<string, bool> previousSpfConnected, bool skipSpfPartnerconnections)
    {
        // With useCache off, the whole connection cache is emptied for every connector, not just
        // these, so each check below asks SPF again.
        if (!useCache) ConnectionCache.Clear();

        MerchantConnectionStatusV2? status = null;
        var response = await ApiClient.GetAsync<MerchantConnectionStatusV2>(
            $"{AppConfig.ServerC2BaseUrl}{MERCHANT_CONNECTION_STATUS_PATH}/{Helper.getEncryptedPlaintext()}",
            BackendHeaders());
        // A failed backend call leaves status null; the SPF checks below can still create one.
        if (response.Success) status = response.Data;

        // Only an explicit true turns the SPF checks on; null counts as off.
        if (isTurnOnSpfClient != true || skipSpfPartnerconnections) return status;

        // Connectors without a connectorId are dropped, and duplicates by connectorId keep their
        // first entry, so each connector is checked once.
        var connectors = connectorsSpf?
            .Where(c => c != null && !string.IsNullOrEmpty(c.connectorId))
            .GroupBy(c => c.connectorId)
            .Select(g => g.First())
            .ToList();
        if (connectors == null || connectors.Count == 0) return status;

        var options = SpfCallOptions.From(retrySpfCheckConnection, spfClientSign, spfClientSignReuseTimes, usingSpfAlternativeProvider,
            usingSpfGateway, usingSpfThirdV, usingSpfSecondV, numberOfSecondV, usingSpfFourNa: false);
        // All connectors are checked in parallel. WhenAll returns the results in input order.
        var checks = await Task.WhenAll(connectors.Select(async c =>
            (c.connectorId, connected: await CheckSpfConnectorAsync(c, options, useCache, previousSpfConnected))));

        // When the backend call failed, the new status holds only SPF entries.
        status ??= new MerchantConnectionStatusV2();
        // The backend's dictionary is copied, not changed. Local results overwrite entries with
        // the same connectorId, and other backend entries stay.
        var spf = status.spf_connected != null ? new Dictionary<string, bool>(status.spf_connected) : new Dictionary<string, bool>();
        foreach (var (connectorId, connected) in checks)
            spf[connectorId] = connected;
        status.spf_connected = spf;
        return status;
    }

    /// <summary>
    /// Null or empty counts as not connected.
    /// </summary>
    public static bool HasAnyConnected(Dictionary<string, bool>? connected) =>
        connected != null && connected.Values.Any(v => v);

    /// <summary>
    /// Forgets every cached SPF signature, so the next call asks the backend for a fresh one.
    /// </summary>
    public static void ClearSpfSignCache() => SignCache.Clear();

    private static async Task<bool> CheckSpfConnectorAsync(MerchantConnector connector, SpfCallOptions options, bool useCache, Dictionary<string, bool>? previous)
    {
        // A connector without a merchant id or token is reported as disconnected with no call and
        // nothing cached.
        if (string.IsNullOrEmpty(connector.merchantId) || string.IsNullOrEmpty(connector.merchantTokenKey)) return false;

        // An answer five minutes old or older is ignored and refreshed.
        if (useCache && ConnectionCache.TryGetValue(connector.connectorId, out var cached)
            && DateTime.UtcNow - cached.CheckedAtUtc < ConnectionCacheTtl)
        {
            return cached.Connected;
        }

        var (response, _) = await SendWithRetryAsync("GET", SPF_STORE_INFO_URL, connector.HeadersMap, connector.merchantId, connector.merchantTokenKey, null, options);
        bool connected;
        if (response.Ok)
        {
            connected = true;
        }
        else if (response.StatusCode == 0)
        {
            // Not reached at all: the connection state is unknown, so the last one stands.
            connected = previous != null && previous.TryGetValue(connector.connectorId, out var before) && before;
            // Returned without caching, so the next check asks SPF again.
            return connected;
        }
        else
        {
            // Any HTTP refusal, including a body-level error on HTTP 200, counts as disconnected
            // and is cached.
            connected = false;
        }

        ConnectionCache[connector.connectorId] = (connected, DateTime.UtcNow);
        return connected;
    }

    #endregion

    #region Transport

    /// <summary>
    /// Makes up to options.Attempts tries and returns the last response with the number of tries
    /// made. With 3 attempts and a steady 500, that is three calls, two 300 ms pauses and the pair
    /// (500 response, 3).
    /// </summary>
    private static async Task<(SpfRawResponse Response, int Attempts)> SendWithRetryAsync(
        string method, string url, Dictionary<string, string>? headersMap, string merchantId, string merchantTokenKey,
        object? body, SpfCallOptions options)
    {
        SpfRawResponse response = SpfRawResponse.Fail(0, "no request");
        int attempt = 0;
        while (attempt < options.Attempts)
        {
            attempt++;
            try
            {
                response = await SendSpfAsync(method, url, headersMap, merchantId, merchantTokenKey, body, options);
            }
            catch (Exception ex)
            {
                // An exception becomes status 0, which the connection check reads as "unknown"
                // rather than "disconnected".
                response = SpfRawResponse.Fail(0, ex.Message);
            }

            if (response.Ok) break;
            if (response.StatusCode is 401 or 403)
            {
                // A refused token or signature is not fixed by asking again with the same one.
                DropSignature(merchantId, url);
                // Leaves the loop at once, so the returned count is the number of tries made so
                // far.
                break;
            }
            if (attempt < options.Attempts) await Task.Delay(RetryDelay);
        }
        return (response, attempt);
    }

    private static async Task<SpfRawResponse> SendSpfAsync(
        string method, string url, Dictionary<string, string>? headersMap, string merchantId, string merchantTokenKey,
        object? body, SpfCallOptions options)
    {
        // Built anew for each attempt from the caller's map, so signature headers never leak into
        // that map.
        var headers = BuildSpfHeaders(headersMap, merchantId, merchantTokenKey);

        if (options.ClientSign)
        {
            // Signature headers overwrite connector headers of the same name; the merged map
            // ignores case.
            var signHeaders = await GetSignHeadersAsync(method, url, merchantId, body, options);
            // Without a signature the call is not sent. Status 0 lets the retry loop try again.
            if (signHeaders == null) return SpfRawResponse.Fail(0, "Không lấy được chữ ký SPF");
            foreach (var header in signHeaders)
                headers[header.Key] = header.Value;
        }

        // Gateway mode sends the already signed headers through the backend instead of calling SPF
        // directly.
        if (options.Gateway)
            return await SendThroughGatewayAsync(method, url, headers, body);

        ApiResponse<JsonElement> response = string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase)
            ? await ApiClient.GetAsync<JsonElement>(url, headers)
            : await ApiClient.PostAsync<object, JsonElement>(url, body ?? new { }, headers);

        if (!response.Success)
            return SpfRawResponse.Fail(response.StatusCode, response.Error ?? string.Empty, response.RawErrorJson ?? string.Empty);

        // A JsonElement left at default is Undefined. It becomes an empty string, which counts as
        // success.
        string raw = response.Data.ValueKind == JsonValueKind.Undefined ? string.Empty : response.Data.GetRawText();
        return SpfRawResponse.FromBody(response.StatusCode, raw);
    }

    /// <summary>
    /// Sends the packed request (url, method, headers, body; gzip, base64, HMAC) to the backend,
    /// which makes the SPF call and answers with the signed, packed SPF response.
    /// </summary>
    private static async Task<SpfRawResponse> SendThroughGatewayAsync(string method, string url, Dictionary<string, string> headers, object? body)
    {
        // The three values from EncodeRequest are sent together, unchanged, in one envelope.
        var (payload, timestamp, signature) = SpfGatewayHelper.EncodeRequest(url, method, headers, body);
        var envelope = new SpfGatewayEnvelope { payload = payload, timestamp = timestamp, signature = signature };

        var response = await ApiClient.PostAsync<SpfGatewayEnvelope, SpfGatewayEnvelope>(
            $"{AppConfig.ServerC2BaseUrl}{SPF_GATEWAY_PATH}/{Helper.getEncryptedPlaintext()}",
            envelope,
            BackendHeaders());
        // A missing or empty payload is reported as status 0, like a network failure, so it is
        // retried.
        if (!response.Success || response.Data == null || string.IsNullOrEmpty(response.Data.payload))
            return SpfRawResponse.Fail(0, response.Error ?? "Gateway không phản hồi");

        var result = SpfGatewayHelper.DecodeResponse<SpfGatewayResult>(response.Data.payload, response.Data.timestamp, response.Data.signature);
        if (result == null) return SpfRawResponse.Fail(0, "Gateway trả về rỗng");
        // A non-2xx SPF status is passed back with its body, so 401/403 still stops retries and
        // drops the signature, as in direct mode.
        if (result.status < 200 || result.status > 299)
            return SpfRawResponse.Fail(result.status, $"HTTP {result.status}", result.body ?? string.Empty);
        return SpfRawResponse.FromBody(result.status, result.body ?? string.Empty);
    }

    /// <summary>
    /// Signature headers for one SPF call. A signature is reused for spfClientSignReuseTimes more
    /// calls to the same merchant and path, then asked for again.
    /// </summary>
    private static async Task<Dictionary<string, string>?> GetSignHeadersAsync(string method, string url, string merchantId, object? body, SpfCallOptions options)
    {
        // The key is the merchant id plus the URL path, so calls that differ only in their query
        // string share a signature.
        string cacheKey = SignCacheKey(merchantId, url);
        // TryUse spends one use. An exhausted entry falls through to a new request, and its
        // replacement takes its place.
        if (SignCache.TryGetValue(cacheKey, out var entry) && entry.TryUse())
            return entry.Headers;

        var request = new SpfSignRequest
        {
            merchantId = merchantId ?? string.Empty,
            method = method,
            url = url,
            body = body == null ? string.Empty : JsonSerializer.Serialize(body),
            usingSpfAlternativeProvider = options.AlternativeProvider,
            usingSpfThirdV = options.ThirdV,
            usingSpfSecondV = options.SecondV,
            usingSpfFourNa = options.FourNa
        };
        var response = await ApiClient.PostAsync<SpfSignRequest, Dictionary<string, string>>(
            $"{AppConfig.ServerC2BaseUrl}{SPF_CLIENT_SIGN_PATH}/{Helper.getEncryptedPlaintext()}",
            request,
            BackendHeaders());
        // A failed signature request is not cached, so the next attempt asks again.
        if (!response.Success || response.Data == null) return null;

        // With reuse 0 the entry serves only this call. With reuse 2 the next two calls on the
        // same key reuse it and the third fetches a new one.
        SignCache[cacheKey] = new SignCacheEntry(response.Data, options.SignReuseTimes);
        return response.Data;
    }

    private static void DropSignature(string merchantId, string url) => SignCache.TryRemove(SignCacheKey(merchantId, url), out _);

    private static string SignCacheKey(string merchantId, string url)
    {
        // A relative or unparsable URL is used whole as the path.
        string path = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : url;
        return $"{merchantId}|{path}";
    }

    private static Dictionary<string, string> BuildSpfHeaders(Dictionary<string, string>? headersMap, string merchantId, string merchantTokenKey)
    {
        // Case-insensitive, so the Accept and entity-id checks below match however the caller
        // spelled those headers.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (headersMap != null)
        {
            foreach (var header in headersMap)
            {
                // Content headers belong to the body and the client sets Host and length itself.
                if (string.IsNullOrWhiteSpace(header.Key) || header.Value == null) continue;
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)
                    || header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                    || header.Key.Equals("Host", StringComparison.OrdinalIgnoreCase))
                    continue;
                headers[header.Key] = header.Value;
            }
        }

        // The token is added only when no header name already contains 'access-token', so the
        // caller's own token header wins.
        if (!string.IsNullOrEmpty(merchantTokenKey) && !headers.Keys.Any(k => k.Contains("access-token", StringComparison.OrdinalIgnoreCase)))
            headers["x-foody-access-token"] = merchantTokenKey;
        // The entity id is added only when the caller did not supply one.
        if (!string.IsNullOrEmpty(merchantId) && !headers.ContainsKey("x-foody-entity-id"))
            headers["x-foody-entity-id"] = merchantId;
        if (!headers.ContainsKey("Accept"))
            headers["Accept"] = "application/json, text/plain, */*";
        return headers;
    }

    private static Dictionary<string, string> BackendHeaders()
    {
        var headers = new Dictionary<string, string>();
        // Backend calls use the logged-in user's JWT. With no user or token, the request goes out
        // without Authorization.
        string? token = GlobalCurrentUserState.Instance.User?.JwtToken;
        if (!string.IsNullOrEmpty(token)) headers["Authorization"] = $"Bearer {token}";
        return headers;
    }

    #endregion

    #region JSON reading

    /// <summary>
    /// Digit-only ids are sent as JSON numbers and all others as strings. '123' becomes 123, while
    /// '-5', ' 12' or 'A12' stay strings, and so does a number too large for long.
    /// </summary>
    private static object BuildOrderIdBody(string orderId) =>
        long.TryParse(orderId, NumberStyles.None, CultureInfo.InvariantCulture, out var numericId)
            ? new { order_id = (object)numericId }
            : new { order_id = (object)orderId };

    /// <summary>
    /// An SPF body counts as failed when it says so: a non-zero code/error_code or a result other
    /// than "success".
    /// </summary>
    private static bool IsSpfBodySuccess(string body)
    {
        // An empty body counts as success, so an empty 2xx answer is Ok.
        if (string.IsNullOrWhiteSpace(body)) return true;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Arrays and scalar bodies carry no error fields, so they count as success.
            if (root.ValueKind != JsonValueKind.Object) return true;
            // Codes that are not integers are ignored, so a code of 1.5 or "1" does not fail the
            // body.
            if (ReadNumber(root, "code") is long code && code != 0) return false;
            if (ReadNumber(root, "error_code") is long errorCode && errorCode != 0) return false;
            if (root.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.String
                && !string.Equals(result.GetString(), "success", StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }
        catch (JsonException)
        {
            // A body that is not JSON counts as a refusal, so the call fails and may be retried.
            return false;
        }
    }

    private static int ReadSpfCode(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return 0;
            // code wins over error_code when both are present.
            long? code = ReadNumber(doc.RootElement, "code") ?? ReadNumber(doc.RootElement, "error_code");
            return code.HasValue ? (int)code.Value : 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    private static long? ReadNumber(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var value) ? value : null;

    private static int ReadTotalPages(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Looks at the root first, then at a data object. A non-object root or a missing data
            // property yields a default element, which is skipped.
            foreach (var scope in new[] { doc.RootElement, doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("data", out var d) ? d : default })
            {
                if (scope.ValueKind != JsonValueKind.Object) continue;
                // The first match among the three spellings wins.
                foreach (var name in new[] { "total_pages", "total_page", "totalPages" })
                {
                    if (ReadNumber(scope, name) is long pages) return (int)pages;
                }
            }
        }
        catch (JsonException)
        {
        }
        // When no count can be read, the body counts as a single page.
        return 1;
    }

    /// <summary>
    /// The first list found at data.{name} or {name} for the given names, or at data itself; an
    /// empty array when there is none.
    /// </summary>
    private static JsonElement ExtractList(string body, params string[] names)
    {
        try
        {
            // A blank body reads as an empty array.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "[]" : body);
            var root = doc.RootElement;
            // Clone keeps the element valid after the document is disposed at the end of the
            // using.
            if (root.ValueKind == JsonValueKind.Array) return root.Clone();
            if (root.ValueKind == JsonValueKind.Object)
            {
                bool hasData = root.TryGetProperty("data", out var data);
                foreach (var name in names)
                {
                    // Names are tried in order, each first inside data and then at the top level.
                    // So with (restaurants, orders), a top-level restaurants list wins over
                    // data.orders.
                    if (hasData && data.ValueKind == JsonValueKind.Object && data.TryGetProperty(name, out var inData) && inData.ValueKind == JsonValueKind.Array)
                        return inData.Clone();
                    if (root.TryGetProperty(name, out var top) && top.ValueKind == JsonValueKind.Array)
                        return top.Clone();
                }
                if (hasData && data.ValueKind == JsonValueKind.Array) return data.Clone();
            }
        }
        catch (JsonException)
        {
        }
        // A body that fails to parse also falls back to an empty array.
        return EmptyArray();
    }

    private static JsonElement EmptyArray()
    {
        // The clone outlives its disposed document, giving a standalone empty array.
        using var doc = JsonDocument.Parse("[]");
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// The first unmasked phone in the order detail: a string property whose name contains
    /// "phone" or "mobile" and that holds at least 8 digits and no "*".
    /// </summary>
    private static string? FindPhone(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                // An object's own properties are checked before nested ones, so a phone at the
                // order level beats one deeper in the tree.
                foreach (var property in element.EnumerateObject())
                {
                    if (property.Value.ValueKind == JsonValueKind.String
                        && (property.Name.Contains("phone", StringComparison.OrdinalIgnoreCase) || property.Name.Contains("mobile", StringComparison.OrdinalIgnoreCase)))
                    {
                        string value = property.Value.GetString()?.Trim() ?? string.Empty;
                        // Masked or short values are skipped: '0912***678' and '12345' fail, while
                        // '+84 900 000 001' passes with 11 digits.
                        if (!value.Contains('*') && value.Count(char.IsDigit) >= 8) return value;
                    }
                }
                foreach (var property in element.EnumerateObject())
                {
                    // Depth-first search: the first match in property order is returned.
                    var found = FindPhone(property.Value);
                    if (found != null) return found;
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    var found = FindPhone(item);
                    if (found != null) return found;
                }
                break;
        }
        return null;
    }

    #endregion

    #region Types

    private sealed record SpfCallOptions(
        int Attempts, bool ClientSign, int SignReuseTimes, bool AlternativeProvider, bool Gateway,
        bool ThirdV, bool SecondV, int NumberOfSecondV, bool FourNa)
    {
        /// <summary>
        /// Attempts come from the retry setting of the call (at least one); with the second
        /// version on, numberOfSecondV attempts are made instead.
        /// </summary>
        public static SpfCallOptions From(int? retry, bool? clientSign, int? signReuseTimes, bool? alternativeProvider,
            bool? gateway, bool? thirdV, bool? secondV, int? numberOfSecondV, bool usingSpfFourNa)
        {
            // A null, zero or negative retry setting gives one attempt: null gives 1, 0 gives 1, 3
            // gives 3.
            int attempts = Math.Max(1, retry ?? 1);
            // numberOfSecondV defaults to 5 when null and is kept even when the second version is
            // off.
            int secondVAttempts = Math.Max(1, numberOfSecondV ?? 5);
            // The second version replaces the retry setting completely; for example, retry 3 with
            // numberOfSecondV 2 makes 2 attempts.
            if (secondV == true) attempts = secondVAttempts;
            // Null flags count as off, and a negative reuse count is raised to 0.
            return new SpfCallOptions(attempts, clientSign == true, Math.Max(0, signReuseTimes ?? 0), alternativeProvider == true,
                gateway == true, thirdV == true, secondV == true, secondVAttempts, usingSpfFourNa);
        }
    }

    private sealed class SignCacheEntry
    {
        /// <summary>
        /// Uses left after the first call. It is decremented atomically because parallel calls can
        /// share one entry.
        /// </summary>
        private int _remainingUses;

        public SignCacheEntry(Dictionary<string, string> headers, int reuseTimes)
        {
            Headers = headers;
            _remainingUses = reuseTimes;
        }

        public Dictionary<string, string> Headers { get; }

        /// <summary>
        /// Once below zero the entry stays spent; each later TryUse keeps decrementing and returns
        /// false.
        /// </summary>
        public bool TryUse() => System.Threading.Interlocked.Decrement(ref _remainingUses) >= 0;
    }

    private readonly record struct SpfRawResponse(bool Ok, int StatusCode, string Body, string Error)
    {
        /// <summary>
        /// Fail never gives Ok whatever the status, and a null error becomes an empty string.
        /// </summary>
        public static SpfRawResponse Fail(int statusCode, string error, string body = "") => new(false, statusCode, body, error ?? string.Empty);

        /// <summary>
        /// Reached only after a 2xx answer. It is Ok only when the body reports no SPF error; a
        /// refusal keeps the status, e.g. 200, with a fixed message.
        /// </summary>
        public static SpfRawResponse FromBody(int statusCode, string body) =>
            IsSpfBodySuccess(body)
                ? new(true, statusCode, body, string.Empty)
                : new(false, statusCode, body, "SPF từ chối yêu cầu");
    }

    /// <summary>
    /// The same shape serves both ways: the request sent to the gateway and the backend's answer.
    /// </summary>
    private sealed class SpfGatewayEnvelope
    {
        public string payload { get; set; } = string.Empty;
        public long timestamp { get; set; }
        public string signature { get; set; } = string.Empty;
    }

    private sealed class SpfGatewayResult
    {
        public int status { get; set; }
        public string? body { get; set; }
    }

    private sealed class SpfSignRequest
    {
        /// <summary>
        /// Carries the call's variant flags to the backend along with the method, URL and body text
        /// being signed.
        /// </summary>
        public string merchantId { get; set; } = string.Empty;
        public string method { get; set; } = string.Empty;
        public string url { get; set; } = string.Empty;
        public string body { get; set; } = string.Empty;
        public bool usingSpfAlternativeProvider { get; set; }
        public bool usingSpfThirdV { get; set; }
        public bool usingSpfSecondV { get; set; }
        public bool usingSpfFourNa { get; set; }
    }

    // Result shapes: the same fields as the placeholders of DonHangMoiPageVM (present),
    // DonHangTuongLaiPageVM (future) and LichSuPageVM (history).
    private sealed class SpfPresentResult
    {
        /// <summary>
        /// These names are serialised exactly as written, so their spelling must stay the same for
        /// the result to keep the placeholder's shape.
        /// </summary>
        public int error_code { get; set; }
        public string error_message { get; set; } = string.Empty;
        public string merchant_id { get; set; } = string.Empty;
        public string status { get; set; } = string.Empty;
        public SpfPresentData data { get; set; } = new();
    }

    private sealed class SpfPresentData
    {
        public bool success { get; set; }
        public string reason { get; set; } = string.Empty;
        public long first_request_time { get; set; }
        public int retried_times { get; set; }
        /// <summary>
        /// Kept as a JsonElement, so the SPF list is passed on as raw JSON without a typed model.
        /// </summary>
        public JsonElement restaurants { get; set; }
    }

    private sealed class SpfFutureResult
    {
        public int status { get; set; }
        public string msg { get; set; } = string.Empty;
        public string restaurantId { get; set; } = string.Empty;
        public string id { get; set; } = string.Empty;
        public SpfFutureResponse response { get; set; } = new();
    }

    private sealed class SpfFutureResponse
    {
        public bool success { get; set; }
        public string data { get; set; } = string.Empty;
        public int status { get; set; }
        public int code { get; set; }
        public JsonElement result { get; set; }
    }

    private sealed class SpfHistoryResult
    {
        public int e { get; set; }
        public string c { get; set; } = string.Empty;
        public string entityId { get; set; } = string.Empty;
        public string d { get; set; } = string.Empty;
        public SpfHistoryData h { get; set; } = new();
    }

    private sealed class SpfHistoryData
    {
        public bool success { get; set; }
        public string message { get; set; } = string.Empty;
        public int page { get; set; }
        public int totalPages { get; set; }
        public JsonElement orders { get; set; }
    }

    #endregion
}
