using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Views.Pages;

namespace Ralvelia.ViewModels.PageViewModels;

/// <summary>
/// Danh sách thông báo: tải theo trang, lọc Tất cả / Chưa đọc, mở chi tiết và đánh dấu đã đọc.
/// </summary>
public partial class ThongBaoPageVM : ObservableObject
{
    private const int PageSize = 10;

    private readonly IPageNavigationService _navigationService;
    private readonly INotificationService _notificationService;

    /// <summary>Every notification loaded so far, newest page last; the filter reads from it.</summary>
    private readonly List<NotificationDto> _loaded = new();
    private int _nextPageIndex;

    [ObservableProperty]
    private ObservableCollection<NotificationDto> _notifications = new();

    [ObservableProperty]
    private ThongBaoFilterKind _selectedFilter = ThongBaoFilterKind.All;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadMoreCommand))]
    private bool _isLoadingMore;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadMoreCommand))]
    private bool _hasMore;

    public bool IsAllFilter => SelectedFilter == ThongBaoFilterKind.All;
    public bool IsUnreadFilter => SelectedFilter == ThongBaoFilterKind.Unread;
    public bool IsEmpty => !IsLoading && Notifications.Count == 0;

    public CountOrderState Counts => CountOrderState.Instance;

    public ThongBaoPageVM(IPageNavigationService pageNavigationService, INotificationService notificationService)
    {
        _navigationService = pageNavigationService;
        _notificationService = notificationService;
    }

    public Task InitializeAsync() => RefreshAsync();

    /// <summary>
    /// Reloads from the first page and recounts the unread badge.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsLoading = true;
        try
        {
            _loaded.Clear();
            _nextPageIndex = 0;
            HasMore = false;
            await LoadNextPageAsync();
            CountOrderState.Instance.ThongBaoChuaDocCount = await _notificationService.CountUnreadNotificationsAsync();
        }
        finally
        {
            IsLoading = false;
            ApplyFilter();
        }
    }

    private bool CanLoadMore() => HasMore && !IsLoadingMore;

    [RelayCommand(CanExecute = nameof(CanLoadMore))]
    private async Task LoadMoreAsync()
    {
        IsLoadingMore = true;
        try
        {
            await LoadNextPageAsync();
        }
        finally
        {
            IsLoadingMore = false;
            ApplyFilter();
        }
    }

    /// <summary>
    /// A failed page leaves what is loaded and lets the user try again.
    /// </summary>
    private async Task LoadNextPageAsync()
    {
        var page = await _notificationService.FindNotificationsAsync(_nextPageIndex, PageSize);
        if (page?.Content == null) return;

        // A notification already listed (the list shifted while paging) is not added twice.
        foreach (var n in page.Content)
        {
            if (!_loaded.Any(x => x.NotificationId == n.NotificationId))
                _loaded.Add(n);
        }

        _nextPageIndex++;
        // TotalPages of 0 or below counts as one page; a short page also ends the list.
        var totalPages = page.TotalPages > 0 ? page.TotalPages : 1;
        HasMore = _nextPageIndex < totalPages && page.Content.Count >= PageSize;
    }

    [RelayCommand]
    private void SetFilter(ThongBaoFilterKind kind)
    {
        SelectedFilter = kind;
    }

    partial void OnSelectedFilterChanged(ThongBaoFilterKind value)
    {
        OnPropertyChanged(nameof(IsAllFilter));
        OnPropertyChanged(nameof(IsUnreadFilter));
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var visible = SelectedFilter == ThongBaoFilterKind.Unread
            ? _loaded.Where(n => !n.AlreadyRead)
            : _loaded;
        Notifications = new ObservableCollection<NotificationDto>(visible);
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// Opens the detail page, then marks the notification read.
    /// </summary>
    [RelayCommand]
    private async Task OpenNotificationAsync(NotificationDto notification)
    {
        if (notification == null) return;

        // Resolved from DI like the other pages; without a provider only the read mark is sent.
        var page = App.ServiceProvider?.GetRequiredService<NotificationDetailPage>();
        if (page != null)
        {
            page.Initialize(_navigationService, notification.NotificationId);
            _navigationService.NavigateTo(page);
        }

        await MarkAsReadAsync(notification);
    }

    /// <summary>
    /// Marks an unread notification read on the server; on success it counts as read in the list
    /// and the unread badge goes down by one (never below zero).
    /// </summary>
    public async Task MarkAsReadAsync(NotificationDto notification)
    {
        if (notification == null || notification.AlreadyRead) return;

        if (!await _notificationService.MarkNotificationAsReadAsync(notification.NotificationId)) return;

        notification.AlreadyRead = true;
        notification.AlreadyReadAt = DateTime.Now;
        var counts = CountOrderState.Instance;
        counts.ThongBaoChuaDocCount = Math.Max(counts.ThongBaoChuaDocCount - 1, 0);
        ApplyFilter();
    }
}
