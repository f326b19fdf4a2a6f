/*
 * Reads and updates the merchant's notifications on the second configured server address. Each
 * request gets a token from the auth service, puts it in a bearer header through GetAuthHeaders,
 * and adds a segment from Helper.GetEncryptedPlaintextMerchantOrder to the path.
 * CountUnreadNotificationsAsync builds on FindNotificationsAsync, walking pages until one signals
 * the end. Failures, including thrown exceptions, come back as null or false.
 */
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ralvelia.Services
{
    public class NotificationService : INotificationService
    {
        private readonly IAuthService _authService;
        private readonly string _baseUrlC2;

        public NotificationService(IAuthService authService)
        {
            _authService = authService;
            _baseUrlC2 = AppConfig.ServerC2BaseUrl;
        }

        public async Task<NotificationListResponse> FindNotificationsAsync(int pageIndex, int pageSize = 10)
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                if (string.IsNullOrEmpty(token))
                {
                    return null;
                }

                var encryptedStoreId = Helper.GetEncryptedPlaintextMerchantOrder();
                // The page index goes straight into the query string;
                // CountUnreadNotificationsAsync asks for page 0 first.
                var path = $"{_baseUrlC2}/notification_mgnt/v1/find_notifications/{encryptedStoreId}" +
                           $"?page={pageIndex}&size={pageSize}";

                var response = await ApiClient.GetAsync<NotificationListResponse>(path, GetAuthHeaders(token));
                // A successful response with no Data is treated as failure, so null covers a
                // missing token, an error and an empty reply alike.
                if (response != null && response.Success && response.Data != null)
                {
                    return response.Data;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        public async Task<NotificationDto> GetNotificationAsync(long notificationId)
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                if (string.IsNullOrEmpty(token))
                {
                    return null;
                }

                var encryptedStoreId = Helper.GetEncryptedPlaintextMerchantOrder();
                var path = $"{_baseUrlC2}/notification_mgnt/v1/notification_user/{notificationId}/{encryptedStoreId}";

                var response = await ApiClient.GetAsync<NotificationDto>(path, GetAuthHeaders(token));
                if (response != null && response.Success && response.Data != null)
                {
                    return response.Data;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Caps the walk at maxPages requests, so at most maxPages × pageSize notifications are
        /// inspected; with maxPages 0 it returns 0 without making any call.
        /// </summary>
        public async Task<int> CountUnreadNotificationsAsync(int pageSize = 50, int maxPages = 25)
        {
            int totalUnread = 0;
            int page = 0;

            while (page < maxPages)
            {
                var data = await FindNotificationsAsync(page, pageSize);
                // A failed fetch also comes back as null here, so an error partway through ends
                // the loop and the count from earlier pages is returned instead of an error.
                if (data?.Content == null || data.Content.Count == 0)
                {
                    break;
                }

                totalUnread += data.Content.Count(n => !n.AlreadyRead);

                // A TotalPages of zero or less is read as one page, so the loop stops after page
                // 0.
                int totalPages = data.TotalPages > 0 ? data.TotalPages : 1;
                // Example: with pageSize 50 and TotalPages 3, pages 0, 1 and 2 are fetched and the
                // loop stops at 2, since 2 >= 3 - 1. A page with fewer than 50 items also ends the
                // walk, even if TotalPages reports more.
                if (page >= totalPages - 1 || data.Content.Count < pageSize)
                {
                    break;
                }

                page++;
            }

            return totalUnread;
        }

        public async Task<bool> MarkNotificationAsReadAsync(long notificationId)
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                if (string.IsNullOrEmpty(token))
                {
                    return false;
                }

                var encryptedStoreId = Helper.GetEncryptedPlaintextMerchantOrder();
                var path = $"{_baseUrlC2}/notification_mgnt/v1/mark_notification_as_read/{notificationId}/{encryptedStoreId}";

                var response = await ApiClient.GetAsync<bool>(path, GetAuthHeaders(token));
                // True only when the call succeeded and the server's payload is itself true.
                return response != null && response.Success && response.Data;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the same header shape as the review service does, but takes a token the caller
        /// has already fetched.
        /// </summary>
        private static Dictionary<string, string> GetAuthHeaders(string token)
        {
            return new Dictionary<string, string>
            {
                { "Authorization", $"Bearer {token}" }
            };
        }
    }
}
