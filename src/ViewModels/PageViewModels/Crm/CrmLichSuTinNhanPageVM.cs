/*
 * Loads and pages the Zalo messages sent in a chosen date range from ICrmManagementService. The
 * first OnNavigatedTo starts loading. Later date changes, Refresh and Retry reset to page 0, and
 * LoadMore appends the next page. A request counter drops responses that a newer reset has
 * superseded. The list and state-panel properties are derived from IsLoading, ErrorMessage and
 * Messages, and RaiseViewState re-notifies them together whenever a current request finishes or
 * those inputs change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.Views.Components.Crm;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.PageViewModels.Crm;

public partial class CrmLichSuTinNhanPageVM : ObservableObject
{
    private readonly ICrmManagementService _crmService;
    /// <summary>
    /// Incremented on each reset. A response whose captured id no longer matches is discarded.
    /// </summary>
    private int _requestId;
    private int _page;
    private bool _hasMore;
    private bool _fetching;
    /// <summary>
    /// Gates Reload, so the initial date values and any date edits made before the first navigation
    /// do not fetch.
    /// </summary>
    private bool _started;

    /// <summary>
    /// Fixed at construction as twelve months before that day.
    /// </summary>
    public DateTime MinDate { get; } = DateTime.Today.AddMonths(-12);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private CrmMessageCardVM? selectedMessage;

    [ObservableProperty] private bool isLoadingMore;
    [ObservableProperty] private string? errorMessage;
    [ObservableProperty] private int totalElements;

    public bool HasSelection => SelectedMessage is not null;

    public string SummaryText => IsLoading ? "Đang tải tin nhắn…" : $"{CrmFormat.FormatNumber(TotalElements)} tin nhắn đã gửi trong khoảng này";

    public ObservableCollection<CrmMessageCardVM> Messages { get; } = new();

    public CrmLichSuTinNhanPageVM(ICrmManagementService crmService)
    {
        _crmService = crmService;
    }

    public void OnNavigatedTo()
    {
        if (_started) return;
        _started = true;
        Reload();
    }

    [RelayCommand]
    private void SelectMessage(CrmMessageCardVM? message)
    {
        // A null argument is ignored, so this command never clears the selection.
        if (message is not null) SelectedMessage = message;
    }

    [RelayCommand]
    private void Refresh() => Reload();
    [RelayCommand]
    private void Retry() => Reload();

    [RelayCommand]
    private Task LoadMore() => FetchAsync(reset: false);

    private void Reload()
    {
        if (!_started) return;
        IsLoading = true;
        // Clearing _hasMore blocks LoadMore until the reset's result says more pages exist.
        _hasMore = false;
        _ = FetchAsync(reset: true);
    }

    private async Task FetchAsync(bool reset)
    {
        // Load-more is skipped while a fetch runs or when no pages remain. A reset always
        // proceeds, even mid-fetch, and its new id makes the older result stale.
        if (!reset && (_fetching || !_hasMore)) return;
        var requestId = reset ? ++_requestId : _requestId;
        // For example, after page 2 has loaded, load-more requests page 3, while a reset requests
        // page 0.
        var page = reset ? 0 : _page + 1;

        _fetching = true;
        if (reset) ErrorMessage = null; else IsLoadingMore = true;
        try
        {
            var result = await _crmService.GetZaloMessagesAsync(FromDate, ToDate, page);
            // A stale response touches nothing. The finally block also skips, leaving the flags to
            // the newer request.
            if (requestId != _requestId) return;

            if (!result.Success)
            {
                // A failed load-more keeps the list and shows no error. _page and _hasMore stay
                // unchanged, so the next LoadMore retries the same page.
                if (reset) { Messages.Clear(); SelectedMessage = null; ErrorMessage = result.Error; }
                return;
            }

            var content = result.Data?.Content ?? new List<CrmZaloOaMessage>();
            if (reset) Messages.Clear();
            foreach (var message in content) Messages.Add(new CrmMessageCardVM(message));
            // After a reset, the first message is selected, or nothing when the list is empty.
            if (reset) SelectedMessage = Messages.FirstOrDefault();

            TotalElements = result.Data?.TotalElements ?? 0;
            _page = page;
            // More pages exist only when the service reports Last as false and this page was
            // non-empty. Missing Data counts as no more pages.
            _hasMore = result.Data?.Last == false && content.Count > 0;
        }
        finally
        {
            // Only the current request clears the loading flags.
            if (requestId == _requestId)
            {
                _fetching = false;
                IsLoading = false;
                IsLoadingMore = false;
                RaiseViewState();
            }
        }
    }

    public bool ShowList => !IsLoading && ErrorMessage is null && Messages.Count > 0;
    public bool ShowState => !ShowList;
    /// <summary>
    /// When not loading, no error means the empty state.
    /// </summary>
    public CrmStateKind StateKind => IsLoading ? CrmStateKind.Loading : ErrorMessage is null ? CrmStateKind.Empty : CrmStateKind.Error;
    public string StateTitle => ErrorMessage is null ? "Chưa có tin nhắn nào được gửi" : "Chưa tải được dữ liệu";
    public string StateMessage => ErrorMessage ?? "Tin nhắn ZNS gửi cho khách trong khoảng ngày đã chọn sẽ hiện ở đây.";
    public string? StateActionText => ErrorMessage is null ? null : "Thử lại";

    private void RaiseViewState()
    {
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(ShowList));
        OnPropertyChanged(nameof(ShowState));
        OnPropertyChanged(nameof(StateKind));
        OnPropertyChanged(nameof(StateTitle));
        OnPropertyChanged(nameof(StateMessage));
        OnPropertyChanged(nameof(StateActionText));
    }

    partial void OnFromDateChanged(DateTime value) => Reload();
    partial void OnToDateChanged(DateTime value) => Reload();
    /// <summary>
    /// The generated setters call these only on an actual change. Date changes reload, which does
    /// nothing before the first navigation.
    /// </summary>
    partial void OnIsLoadingChanged(bool value) => RaiseViewState();
    partial void OnErrorMessageChanged(string? value) => RaiseViewState();
    partial void OnTotalElementsChanged(int value) => OnPropertyChanged(nameof(SummaryText));

    /// <summary>Keeps the "selected" highlight in step with whichever row is current.</summary>
    partial void OnSelectedMessageChanged(CrmMessageCardVM? oldValue, CrmMessageCardVM? newValue)
    {
        if (oldValue is not null) oldValue.IsSelected = false;
        if (newValue is not null) newValue.IsSelected = true;
    }
    [ObservableProperty]
    private DateTime fromDate = DateTime.Today.AddDays(-30);

    [ObservableProperty]
    private DateTime toDate = DateTime.Today;

    [ObservableProperty]
    private bool isLoading = true;
}
