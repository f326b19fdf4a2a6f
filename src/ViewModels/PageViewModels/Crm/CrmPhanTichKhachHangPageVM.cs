/*
 * Drives a customer report page in which every filter change (mode, dates, inactive-day option,
 * phone, order-count bucket) funnels into ApplyFilters. ApplyFilters either restores a cached
 * result for the current filter key that is under five minutes old, or starts a fresh first-page
 * fetch. FetchPageAsync queries the CRM service, and on a time-range reset it also asks for
 * new/old customer counts. It drops responses superseded by a newer request id, then replaces or
 * appends rows and caches the accumulated state. Nothing loads until OnNavigatedTo first runs, and
 * stats and view-state properties are recomputed after each change.
 */
using System.Collections.ObjectModel;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.Views.Components.Crm;
using Ralvelia.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.PageViewModels.Crm;

/// <summary>
/// Customer Analysis: customers bucketed by order count, either inside a date range or inactive
/// for N days, filterable by phone and bucket, paged 50 at a time.
/// </summary>
public partial class CrmPhanTichKhachHangPageVM : ObservableObject
{
    /// <summary>
    /// ApplyFilters ignores entries older than this and refetches; stale entries are overwritten
    /// rather than evicted.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Chip id meaning no bucket filter; it also stands in for a null _bucketId inside the cache
    /// key.
    /// </summary>
    private const string AllBucketId = "all";

    private readonly ICrmManagementService _crmService;
    private readonly IPageNavigationService _nav;

    private int _totalCustomers;
    private int _totalOrders;
    private CrmCustomerCountSummary? _counts;
    /// <summary>
    /// Bumped by each reset fetch and each cache restore; a fetch whose captured id no longer
    /// matches discards its result and leaves the loading flags alone.
    /// </summary>
    private int _requestId;
    /// <summary>
    /// Count of rows loaded so far for the current filters; the next load-more request starts here.
    /// </summary>
    private int _offset;
    private bool _hasMore;
    /// <summary>
    /// Blocks overlapping load-more calls only; reset fetches ignore it.
    /// </summary>
    private bool _fetching;
    /// <summary>
    /// Property-change hooks can fire before navigation; this gate keeps them from fetching until
    /// OnNavigatedTo.
    /// </summary>
    private bool _started;
    private string? _bucketId;

    [ObservableProperty]
    private bool isTimeRangeMode = true;

    /// <summary>
    /// Inverse view of IsTimeRangeMode; its change notification is raised from
    /// OnIsTimeRangeModeChanged.
    /// </summary>
    public bool IsInactiveMode
    {
        get => !IsTimeRangeMode;
        set => IsTimeRangeMode = !value;
    }

    [ObservableProperty]
    private DateTime fromDate = DateTime.Today.AddDays(-30);

    [ObservableProperty]
    private DateTime toDate = DateTime.Today;

    public DateTime MinDate { get; } = DateTime.Today.AddMonths(-24);

    [ObservableProperty]
    private string phoneDraft = string.Empty;

    public ObservableCollection<CrmInactiveOption> InactiveOptions { get; } = new();
    public ObservableCollection<CrmSelectableChip> BucketChips { get; } = new();

    [ObservableProperty]
    private bool isLoading = true;

    [ObservableProperty]
    private bool isLoadingMore;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private IReadOnlyList<CrmStatItem> stats = Array.Empty<CrmStatItem>();

    public ObservableCollection<CrmCustomerRowVM> Rows { get; } = new();

    /// <summary>
    /// These derived properties raise no notifications themselves; RaiseViewState raises them.
    /// </summary>
    public bool ShowList => !IsLoading && ErrorMessage == null && Rows.Count > 0;
    public bool ShowState => !ShowList;

    public CrmStateKind StateKind => IsLoading
        ? CrmStateKind.Loading
        : ErrorMessage == null ? CrmStateKind.Empty : CrmStateKind.Error;

    public string StateTitle => ErrorMessage == null ? "Không có khách hàng phù hợp" : "Chưa tải được dữ liệu";

    public string StateMessage => ErrorMessage
        ?? (IsTimeRangeMode ? "Thử mở rộng khoảng ngày hoặc bỏ bớt bộ lọc số đơn."
            : $"Không có khách nào chưa quay lại trong {InactiveLabel}.");

    public string? StateActionText => ErrorMessage == null ? null : "Thử lại";

    /// <summary>
    /// Falls back to a day-count text when the option lookup yields no label.
    /// </summary>
    private string InactiveLabel =>
        CrmFormat.InactiveDayOptions.FirstOrDefault(o => o.Days == _inactiveDays).Label ?? $"{_inactiveDays} ngày";

    private readonly Dictionary<string, CacheEntry> _cache = new();
    private List<CrmCustomerReportItem> _customers = new();
    /// <summary>
    /// The constructor marks whichever inactive option matches this starting value as selected.
    /// </summary>
    private int _inactiveDays = 7;
    private string _phone = string.Empty;

    public CrmPhanTichKhachHangPageVM(ICrmManagementService crmService, IPageNavigationService nav)
    {
        _crmService = crmService;
        _nav = nav;

        foreach (var (days, label) in CrmFormat.InactiveDayOptions)
            InactiveOptions.Add(new CrmInactiveOption(days, label, days == _inactiveDays, OnInactiveDaysSelected));

        BucketChips.Add(new CrmSelectableChip(AllBucketId, "Tất cả", "#394ACB") { IsSelected = true });
        foreach (var b in CrmFormat.OrderBuckets)
            BucketChips.Add(new CrmSelectableChip(b.Id, b.Label, b.Color));

        // IsLoading starts true, so these initial stats show placeholders.
        RebuildStats();
    }

    public void OnNavigatedTo()
    {
        // Only the first navigation triggers a load; later visits keep the existing rows.
        if (_started) return;
        _started = true;
        ApplyFilters();
    }

    private void OnInactiveDaysSelected(int days)
    {
        if (_inactiveDays == days) return;
        _inactiveDays = days;
        ApplyFilters();
    }

    [RelayCommand]
    private void SubmitPhone()
    {
        // Comparing the trimmed value means an unchanged filter, e.g. only added spaces, causes no
        // refetch.
        var value = PhoneDraft.Trim();
        if (value == _phone) return;
        _phone = value;
        ApplyFilters();
    }

    [RelayCommand]
    private void ClearPhone()
    {
        // Refetches only if a non-empty phone filter was applied.
        PhoneDraft = string.Empty;
        SubmitPhone();
    }

    [RelayCommand]
    private void SelectBucket(string id)
    {
        // Tapping "all" or the already selected chip clears the filter, so tapping bucket X twice
        // returns to all.
        var next = id == AllBucketId || id == _bucketId ? null : id;
        _bucketId = next;
        foreach (var chip in BucketChips) chip.IsSelected = chip.Id == (next ?? AllBucketId);
        ApplyFilters();
    }

    [RelayCommand]
    private void OpenCustomer(CrmCustomerRowVM? row)
    {
        if (row == null || string.IsNullOrEmpty(row.RawPhone)) return;
        _nav.NavigateTo<CustomerAnalysisPage, CustomerAnalysisNavigationParameter>(
            new CustomerAnalysisNavigationParameter { PhoneCustomer = row.RawPhone });
    }

    [RelayCommand]
    private void Retry()
    {
        // Goes straight to a reset fetch; failed results are never cached, so there is nothing to
        // bypass.
        IsLoading = true;
        _ = FetchPageAsync(reset: true);
    }

    [RelayCommand]
    private void Refresh()
    {
        // Drops only the current key's entry; the fetch repopulates it and other keys stay cached.
        _cache.Remove(CacheKey());
        IsLoading = true;
        _ = FetchPageAsync(reset: true);
    }

    [RelayCommand]
    private Task LoadMore() => FetchPageAsync(reset: false);

    /// <summary>
    /// For example, inactive mode with 7 days, no phone and no bucket gives "inactiveDays|7||all".
    /// </summary>
    private string CacheKey() => string.Join('|',
        IsTimeRangeMode ? "timeRange" : "inactiveDays",
        IsTimeRangeMode ? $"{CrmFormat.ToApiDate(FromDate)}~{CrmFormat.ToApiDate(ToDate)}" : _inactiveDays.ToString(),
        _phone,
        _bucketId ?? AllBucketId);

    private void ApplyFilters()
    {
        if (!_started) return;

        // The restore bumps _requestId so any in-flight fetch for older filters is discarded, and
        // it clears _fetching so load-more works at once.
        if (_cache.TryGetValue(CacheKey(), out var cached) && DateTime.Now - cached.At < CacheTtl)
        {
            _requestId++;
            _fetching = false;
            // Sharing the cached list is fine because later pages build a new list through Concat
            // instead of adding to this one.
            _customers = cached.Customers;
            _totalCustomers = cached.TotalCustomers;
            _totalOrders = cached.TotalOrders;
            _counts = cached.Counts;
            _offset = cached.Offset;
            _hasMore = cached.HasMore;
            ErrorMessage = null;
            IsLoading = false;
            IsLoadingMore = false;
            RenderRows();
            return;
        }

        IsLoading = true;
        // Keeps load-more from running until the first page of the new filters arrives.
        _hasMore = false;
        RebuildStats();
        _ = FetchPageAsync(reset: true);
    }

    private async Task FetchPageAsync(bool reset)
    {
        // Resets always proceed and supersede whatever is running.
        if (!reset && (_fetching || !_hasMore)) return;

        // A reset claims a new id, while load-more reuses the current one, so a later reset
        // invalidates both.
        var requestId = reset ? ++_requestId : _requestId;
        _fetching = true;
        // Filters are captured before awaiting, so the request and the cache key describe the same
        // query.
        var offset = reset ? 0 : _offset;
        var bucket = CrmFormat.OrderBuckets.FirstOrDefault(b => b.Id == _bucketId);
        var timeRange = IsTimeRangeMode;
        var from = FromDate;
        var to = ToDate;
        var key = CacheKey();

        // A reset clears the old error; a load-more shows the footer spinner instead.
        if (reset) ErrorMessage = null;
        else IsLoadingMore = true;

        try
        {
            var listTask = timeRange
                ? _crmService.ReportCustomersAsync(from, to, _phone, offset, bucket?.From, bucket?.To)
                : _crmService.ReportInactiveCustomersAsync(_inactiveDays, _phone, offset, bucket?.From, bucket?.To);
            // New/old counts are requested only on a time-range reset; otherwise an already
            // completed result with null data stands in.
            var countTask = reset && timeRange
                ? _crmService.ReportCustomerCountAsync(from, to)
                : Task.FromResult(CrmResult<CrmCustomerCountSummary?>.Ok(null));

            await Task.WhenAll(listTask, countTask);
            // A newer reset or cache restore has taken over, so this response must not touch any
            // state.
            if (requestId != _requestId) return;

            var listResult = listTask.Result;
            if (!listResult.Success)
            {
                // A failed reset clears rows and shows the error, while a failed load-more keeps
                // existing rows silently; neither is cached.
                if (reset)
                {
                    _customers = new List<CrmCustomerReportItem>();
                    ErrorMessage = listResult.Error;
                    RenderRows();
                }

                return;
            }

            var page = listResult.Data ?? new List<CrmCustomerReportItem>();
            // Totals ride on the first row; an empty page keeps earlier totals on load-more and
            // yields zero on reset.
            _totalCustomers = page.FirstOrDefault()?.TotalRecords ?? (reset ? 0 : _totalCustomers);
            _totalOrders = page.FirstOrDefault()?.TotalOrdersCount ?? (reset ? 0 : _totalOrders);
            _customers = reset ? page : _customers.Concat(page).ToList();
            if (reset) _counts = countTask.Result.Success ? countTask.Result.Data : null;
            _offset = offset + page.Count;
            // Assumes pages of 50. With 120 total, pages of 50, 50 and 20 give offsets 100 (more,
            // since 100 < 120) and then 120 (a short page, so done).
            _hasMore = page.Count >= 50 && _offset < _totalCustomers;

            // Caching the accumulated list and offset lets a restore bring back every loaded page
            // and continue paging from there.
            _cache[key] = new CacheEntry(_customers, _totalCustomers, _totalOrders, _counts, _offset, _hasMore, DateTime.Now);

            if (reset) RenderRows();
            else foreach (var c in page) Rows.Add(new CrmCustomerRowVM(c));
            RebuildStats();
        }
        finally
        {
            // Only the current request clears the flags, so a superseded fetch cannot hide its
            // replacement's spinner.
            if (requestId == _requestId)
            {
                _fetching = false;
                IsLoading = false;
                IsLoadingMore = false;
                RaiseViewState();
            }
        }
    }

    private void RenderRows()
    {
        Rows.Clear();
        foreach (var c in _customers) Rows.Add(new CrmCustomerRowVM(c));
        RebuildStats();
        RaiseViewState();
    }

    private void RebuildStats()
    {
        // Shows an ellipsis for every value while loading.
        string V(string value) => IsLoading ? "…" : value;

        var cells = new List<(string Label, string Value)>
        {
            ("Khách hàng", V(CrmFormat.FormatNumber(_totalCustomers))),
            ("Tổng đơn", V(CrmFormat.FormatNumber(_totalOrders))),
        };

        if (IsTimeRangeMode)
        {
            cells.Add(("Khách mới", V(_counts != null ? CrmFormat.FormatNumber(_counts.NewCustomerCount) : "—")));
            cells.Add(("Khách cũ", V(_counts != null ? CrmFormat.FormatNumber(_counts.OldCustomerCount) : "—")));
        }
        else
        {
            cells.Add(("Chưa đặt trong", V(InactiveLabel)));
        }

        // The third argument is false for the first cell only.
        Stats = cells.Select((s, i) => new CrmStatItem(s.Label, s.Value, i > 0)).ToList();
    }

    private void RaiseViewState()
    {
        RebuildStats();
        OnPropertyChanged(nameof(ShowList));
        OnPropertyChanged(nameof(ShowState));
        OnPropertyChanged(nameof(StateKind));
        OnPropertyChanged(nameof(StateTitle));
        OnPropertyChanged(nameof(StateMessage));
        OnPropertyChanged(nameof(StateActionText));
    }

    /// <summary>One cached result set, complete enough to restore a query without a refetch.</summary>
    private sealed record CacheEntry(
        List<CrmCustomerReportItem> Customers,
        int TotalCustomers,
        int TotalOrders,
        CrmCustomerCountSummary? Counts,
        int Offset,
        bool HasMore,
        DateTime At);

    /// <summary>
    /// The mode is part of the cache key, so switching mode re-applies filters after notifying the
    /// inverse property.
    /// </summary>
    partial void OnIsTimeRangeModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsInactiveMode));
        ApplyFilters();
    }

    /// <summary>
    /// Each date change refilters separately; changing both dates starts two fetches, and the first
    /// is discarded by the request-id check.
    /// </summary>
    partial void OnFromDateChanged(DateTime value) => ApplyFilters();

    partial void OnToDateChanged(DateTime value) => ApplyFilters();

    /// <summary>
    /// Loading and error changes alter stats placeholders and which view state shows, so both
    /// refresh the derived properties.
    /// </summary>
    partial void OnIsLoadingChanged(bool value) => RaiseViewState();

    partial void OnErrorMessageChanged(string? value) => RaiseViewState();
}
