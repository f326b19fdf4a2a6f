/*
 * Notification contract: paged lookup with a default page size of 10, fetch by long id, mark as
 * read, and an unread count that defaults to a page size of 50 and at most 25 pages.
 */
using Ralvelia.Models;

namespace Ralvelia.Services;

public interface INotificationService
{
    Task<NotificationListResponse?> FindNotificationsAsync(int pageIndex, int pageSize = 10);
    Task<NotificationDto?> GetNotificationAsync(long notificationId);
    Task<bool> MarkNotificationAsReadAsync(long notificationId);
    Task<int> CountUnreadNotificationsAsync(int pageSize = 50, int maxPages = 25);
}
