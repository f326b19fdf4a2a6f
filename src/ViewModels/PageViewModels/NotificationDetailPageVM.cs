/*
 * Loads one notification, identified by the id fixed at construction, and exposes its subject, a
 * publication line and a full HTML document for WebView2. The caller must call LoadAsync after
 * construction. IsLoading starts true so the view shows a loading state until then, and the
 * finally block clears it even when the service call throws.
 */
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.Utils;

namespace Ralvelia.ViewModels.PageViewModels;

public partial class NotificationDetailPageVM : ObservableObject
{
    private readonly IPageNavigationService _navigationService;
    private readonly INotificationService _notificationService;
    private readonly long _notificationId;

    [ObservableProperty]
    private string _subject = string.Empty;

    [ObservableProperty]
    private string _publishedLine = string.Empty;

    [ObservableProperty]
    private bool _isLoading = true;

    /// <summary>HTML document cho WebView2 (thẻ nội dung).</summary>
    [ObservableProperty]
    private string _webHtmlDocument = string.Empty;

    public NotificationDetailPageVM(
        IPageNavigationService navigationService,
        INotificationService notificationService,
        long notificationId)
    {
        _navigationService = navigationService;
        _notificationService = notificationService;
        _notificationId = notificationId;
    }

    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var n = await _notificationService.GetNotificationAsync(_notificationId);
            // A missing notification still produces a displayable page with a placeholder subject
            // and body.
            if (n == null)
            {
                Subject = "Không tìm thấy thông báo";
                PublishedLine = string.Empty;
                WebHtmlDocument = NotificationHtmlHelper.BuildWebViewDocument(
                    "<p>Không tải được nội dung.</p>",
                    "#212121");
                return;
            }

            Subject = n.Subject;
            // The update time takes precedence over the creation time; the invariant culture keeps
            // the 24-hour day/month/year format the same on every machine.
            var dt = n.UpdatedDate ?? n.CreatedDate;
            PublishedLine = "Ngày đăng: " + dt.ToString("HH:mm dd/MM/yyyy", CultureInfo.InvariantCulture);
            // Empty or whitespace-only content is replaced by a placeholder paragraph so the view
            // is never blank.
            var inner = string.IsNullOrWhiteSpace(n.Content)
                ? "<p><em>Không có nội dung</em></p>"
                : n.Content;
            WebHtmlDocument = NotificationHtmlHelper.BuildWebViewDocument(inner, "#212121");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void GoBack()
    {
        // Checking CanGoBack first avoids calling GoBack when there is no history.
        if (_navigationService.CanGoBack)
            _navigationService.GoBack();
    }
}
