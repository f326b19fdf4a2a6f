/*
 * Loads pages of website reviews and posts or deletes the shop's reply to one, each as an
 * authenticated POST to the CRM API. Every call first asks GetHeadersAsync for a bearer header;
 * without a token it returns an empty result without contacting the server. Each URL is the base
 * URL plus crm_mgnt/v1, the endpoint name and the value from Helper.getEncryptedPlaintext. Error
 * text is taken from the response body and passed through NormalizeError so blank messages become
 * null; exceptions produce empty result objects.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Ralvelia.Models.WebsiteReview;
using Ralvelia.Utils;

namespace Ralvelia.Services
{
    public class WebsiteReviewService : IWebsiteReviewService
    {
        private const string ENDPOINT = "get_resto_feedback_reviews";
        private const string REPLY_ENDPOINT = "reply_resto_feedback";
        private const string DELETE_REPLY_ENDPOINT = "delete_resto_feedback_reply";
        private readonly IAuthService _authService;
        private readonly string _baseUrl;

        public WebsiteReviewService(IAuthService authService)
        {
            _authService = authService;
            // Dropping a trailing slash keeps the '/' in the URL templates from doubling, whether
            // or not the configured value ends with one.
            _baseUrl = Config.AppConfig.ServerC2BaseUrl.TrimEnd('/');
        }

        public Task<WebsiteReviewReplyResult> ReplyAsync(long feedbackId, string replyContent)
            => PostReplyAsync(REPLY_ENDPOINT, new WebsiteReviewReplyRequest
            {
                FeedbackId = feedbackId,
                ReplyContent = replyContent
            });

        /// <summary>
        /// Shares PostReplyAsync with ReplyAsync; only FeedbackId is set, so ReplyContent keeps its
        /// default.
        /// </summary>
        public Task<WebsiteReviewReplyResult> DeleteReplyAsync(long feedbackId)
            => PostReplyAsync(DELETE_REPLY_ENDPOINT, new WebsiteReviewReplyRequest
            {
                FeedbackId = feedbackId
            });

        /// <summary>
        /// Four outcomes: no token gives a default result; a 2xx status gives Success true; any
        /// other status gives an ErrorMessage; an exception gives a default result.
        /// </summary>
        private async Task<WebsiteReviewReplyResult> PostReplyAsync(string endpoint, WebsiteReviewReplyRequest body)
        {
            try
            {
                var headers = await GetHeadersAsync();
                if (headers == null)
                    return new WebsiteReviewReplyResult();

                var url = $"{_baseUrl}/crm_mgnt/v1/{endpoint}/{Helper.getEncryptedPlaintext()}";
                var response = await ApiClient.PostAsync<WebsiteReviewReplyRequest, WebsiteReview>(url, body, headers);

                // Success follows the HTTP status alone, so a 2xx whose body did not deserialize
                // still reports Success with Review null.
                var statusOk = response.StatusCode >= 200 && response.StatusCode <= 299;
                if (statusOk)
                {
                    return new WebsiteReviewReplyResult
                    {
                        Success = true,
                        Review = response.Success ? response.Data : null
                    };
                }

                var errorMessage = ExtractErrorMessage(response.RawErrorJson);
                // The 428 message is used only when the body supplied no errorMessage of its own.
                if (string.IsNullOrEmpty(errorMessage) && response.StatusCode == 428)
                    errorMessage = "Cần gói website còn hạn để phản hồi đánh giá";

                return new WebsiteReviewReplyResult
                {
                    ErrorMessage = errorMessage
                };
            }
            catch (Exception)
            {
                return new WebsiteReviewReplyResult();
            }
        }

        /// <summary>
        /// Reads only a top-level string property "errorMessage"; {"errorMessage":"  Expired "}
        /// gives "Expired", while a non-object root, a missing or non-string property, or malformed
        /// JSON gives null.
        /// </summary>
        private static string? ExtractErrorMessage(string? rawJson)
        {
            if (string.IsNullOrWhiteSpace(rawJson))
                return null;
            try
            {
                using var doc = JsonDocument.Parse(rawJson);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    if (doc.RootElement.TryGetProperty("errorMessage", out var errorEl) &&
                        errorEl.ValueKind == JsonValueKind.String)
                        return NormalizeError(errorEl.GetString());
                }
            }
            catch (JsonException)
            {
            }
            return null;
        }

        /// <summary>
        /// Unlike PostReplyAsync, success here needs response.Success and non-null Data rather than
        /// a status range.
        /// </summary>
        public async Task<WebsiteReviewPageResult> GetWebsiteReviewsAsync(string? fromDate, string? toDate, int page, int pageSize)
        {
            try
            {
                var headers = await GetHeadersAsync();
                if (headers == null)
                    return new WebsiteReviewPageResult();

                var encryptedPlaintext = Helper.getEncryptedPlaintext();
                var url = $"{_baseUrl}/crm_mgnt/v1/{ENDPOINT}/{encryptedPlaintext}";

                var requestObj = new WebsiteReviewRequest
                {
                    FromDate = fromDate,
                    ToDate = toDate,
                    Page = page,
                    PageSize = pageSize
                };

                var response = await ApiClient.PostAsync<WebsiteReviewRequest, WebsiteReviewResponse>(url, requestObj, headers);

                if (response.Success && response.Data != null)
                {
                    var data = response.Data;
                    // A null Reviews list becomes an empty one so callers can enumerate it;
                    // ErrorMessage can still be set on this path.
                    return new WebsiteReviewPageResult
                    {
                        Reviews = data.Reviews ?? new List<WebsiteReview>(),
                        Page = data.Page,
                        TotalElements = data.TotalElements,
                        TotalPages = data.TotalPages,
                        ErrorMessage = NormalizeError(data.ErrorMessage)
                    };
                }

                // On failure only ErrorMessage is filled, and only when the failed response still
                // carried a parsed body.
                return new WebsiteReviewPageResult
                {
                    ErrorMessage = NormalizeError(response.Data?.ErrorMessage)
                };
            }
            catch (Exception)
            {
                return new WebsiteReviewPageResult();
            }
        }

        /// <summary>
        /// "   " gives null and "  Expired " gives "Expired".
        /// </summary>
        private static string? NormalizeError(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            var trimmed = raw.Trim();
            return trimmed.Length > 0 ? trimmed : null;
        }

        /// <summary>
        /// A null or empty token returns null, which every caller treats as a reason not to send
        /// the request.
        /// </summary>
        private async Task<Dictionary<string, string>?> GetHeadersAsync()
        {
            var token = await _authService.GetTokenAsync();
            if (string.IsNullOrEmpty(token))
                return null;

            return new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + token }
            };
        }
    }
}
