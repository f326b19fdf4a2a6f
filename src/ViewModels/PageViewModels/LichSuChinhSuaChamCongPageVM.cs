/*
 * Shows an employee's attendance-correction requests in two tabs, one for pending requests and one
 * for reviewed ones. Each tab keeps its own list, page counter, has-more flag, server total and
 * loading flag. LoadAsync fetches page 1 of both lists at once, and LoadMore appends the next page
 * to the active tab only. The reviewed list merges approved and rejected results, fetched in
 * parallel, and sorts them newest first. The display properties are computed and not observable,
 * so every load and every tab change raises their change notifications by hand.
 */
using Ralvelia.Converters;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralvelia.Models.Attendance;
using Ralvelia.Navigation;
using Ralvelia.Services;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class LichSuChinhSuaChamCongPageVM : ObservableObject
    {
        private readonly IAttendanceService _attendanceService;
        private readonly IPageNavigationService _nav;
        private readonly EmployeeDetailDto _employeeDetail;
        /// <summary>
        /// Page size sent with every request; the reviewed tab asks for this many of each status,
        /// so one reviewed page can add up to 40 items.
        /// </summary>
        private const int PAGE_LIMIT = 20;

        [ObservableProperty]
        private int selectedTabIndex = 0; // 0 = Chờ duyệt, 1 = Đã duyệt

        /// <summary>
        /// Picks the list from the tab index on each read; the view only re-reads it when
        /// OnSelectedTabIndexChanged raises VisibleItems.
        /// </summary>
        public ObservableCollection<AttendanceCorrectionHistoryItem> VisibleItems
        {
            get
            {
                return SelectedTabIndex == 0 ? PendingItems : ReviewedItems;
            }
        }

        public bool IsPendingTab => SelectedTabIndex == 0;
        public bool IsReviewedTab => SelectedTabIndex == 1;

        /// <summary>
        /// Both loading flags start true so the view shows ShowLoading, not ShowEmpty, until the
        /// first fetch for that tab finishes.
        /// </summary>
        [ObservableProperty]
        private bool isLoadingPending = true;

        [ObservableProperty]
        private bool isLoadingReviewed = true;

        public bool ShowLoading => IsPendingTab ? IsLoadingPending : IsLoadingReviewed;
        public bool ShowEmpty => !ShowLoading && VisibleItems.Count == 0;
        /// <summary>
        /// Load more is hidden while anything is loading, when the active tab has no further pages,
        /// or when its list is empty.
        /// </summary>
        public bool ShowLoadMore => !ShowLoading && !IsLoadingMore && (IsPendingTab ? _pendingHasMore : _reviewedHasMore) && VisibleItems.Count > 0;

        /// <summary>
        /// Shared by both tabs; LoadMore checks it so a second append cannot start while one is
        /// running.
        /// </summary>
        [ObservableProperty]
        private bool isLoadingMore;

        public string EmptyText => IsPendingTab ? "Không có yêu cầu nào đang chờ duyệt" : "Chưa có yêu cầu nào được duyệt";

        public ObservableCollection<AttendanceCorrectionHistoryItem> PendingItems { get; } = new();
        public ObservableCollection<AttendanceCorrectionHistoryItem> ReviewedItems { get; } = new();

        private int _pendingPage = 1;
        private int _reviewedPage = 1;
        private bool _pendingHasMore = true;
        private bool _reviewedHasMore = true;
        private int _pendingTotal;
        private int _reviewedTotal;

        /// <summary>
        /// Falls back to the loaded item count when the server total is 0, e.g. a total of 0 with 3
        /// items loaded shows 3.
        /// </summary>
        public int PendingCount => _pendingTotal > 0 ? _pendingTotal : PendingItems.Count;
        public int ReviewedCount => _reviewedTotal > 0 ? _reviewedTotal : ReviewedItems.Count;

        public LichSuChinhSuaChamCongPageVM(
            IAttendanceService attendanceService,
            IPageNavigationService nav,
            EmployeeDetailDto employeeDetail)
        {
            _attendanceService = attendanceService;
            _nav = nav;
            _employeeDetail = employeeDetail;
        }

        public async Task LoadAsync()
        {
            await Task.WhenAll(
                LoadPendingAsync(page: 1, append: false),
                LoadReviewedAsync(page: 1, append: false)
            );
        }

        private async Task LoadPendingAsync(int page, bool append)
        {
            // First-page loads show the full spinner, while appends only set IsLoadingMore so the
            // loaded list stays visible.
            if (!append) IsLoadingPending = true;
            else IsLoadingMore = true;
            try
            {
                var result = await _attendanceService.GetAttendanceCorrectionsAsync(
                    employeeId: _employeeDetail.GetEmployeeIdInt(),
                    status: "PENDING",
                    page: page,
                    limit: PAGE_LIMIT);

                if (result != null)
                {
                    _pendingTotal = result.Total;
                    // The bound collections are changed on the UI dispatcher, and has-more is
                    // computed after adding, e.g. 40 loaded of a total of 45 gives true, and a
                    // third page reaching 45 gives false.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (!append) PendingItems.Clear();
                        foreach (var item in result.Items) PendingItems.Add(item);
                        _pendingHasMore = PendingItems.Count < _pendingTotal;
                        _pendingPage = page;
                    });
                }
                else
                {
                    // A null result stops further paging but keeps the items already shown.
                    _pendingHasMore = false;
                }
            }
            catch (Exception)
            {
                // A failed first-page load empties the list so the empty text appears; a failed
                // append keeps what is shown and only stops paging.
                if (!append)
                    Application.Current.Dispatcher.Invoke(() => PendingItems.Clear());
                _pendingHasMore = false;
            }
            finally
            {
                // Runs on success, on a null result and on an exception alike, so the flags are
                // always cleared and the dependent properties refreshed.
                IsLoadingPending = false;
                IsLoadingMore = false;
                OnPropertyChanged(nameof(PendingCount));
                OnPropertyChanged(nameof(ShowLoading));
                OnPropertyChanged(nameof(ShowEmpty));
                OnPropertyChanged(nameof(ShowLoadMore));
            }
        }

        private async Task LoadReviewedAsync(int page, bool append)
        {
            if (!append) IsLoadingReviewed = true;
            else IsLoadingMore = true;
            try
            {
                // Fetch approved and rejected, merge
                var approvedTask = _attendanceService.GetAttendanceCorrectionsAsync(
                    employeeId: _employeeDetail.GetEmployeeIdInt(),
                    status: "APPROVED",
                    page: page,
                    limit: PAGE_LIMIT);
                var rejectedTask = _attendanceService.GetAttendanceCorrectionsAsync(
                    employeeId: _employeeDetail.GetEmployeeIdInt(),
                    status: "REJECTED",
                    page: page,
                    limit: PAGE_LIMIT);

                // Both statuses use the same page number, so page 2 fetches the second block of
                // approved and the second block of rejected separately; after WhenAll, reading
                // Result does not block.
                await Task.WhenAll(approvedTask, rejectedTask);
                var approved = approvedTask.Result;
                var rejected = rejectedTask.Result;

                var merged = new List<AttendanceCorrectionHistoryItem>();
                if (approved?.Items != null) merged.AddRange(approved.Items);
                if (rejected?.Items != null) merged.AddRange(rejected.Items);

                // Sort by requested_at desc
                merged.Sort((a, b) =>
                {
                    // A RequestedAt value that fails to parse becomes DateTime.MinValue, so such
                    // items sort after all dated ones; comparing b to a gives newest first.
                    DateTime.TryParse(a.RequestedAt, out var da);
                    DateTime.TryParse(b.RequestedAt, out var db);
                    return db.CompareTo(da);
                });

                // A missing result counts as 0, e.g. 30 approved and 15 rejected give 45, so
                // paging continues until 45 items are loaded.
                var total = (approved?.Total ?? 0) + (rejected?.Total ?? 0);
                _reviewedTotal = total;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (!append) ReviewedItems.Clear();
                    // Each fetched batch is sorted only within itself and appended after earlier
                    // items, so the full list is newest first within each page.
                    foreach (var item in merged) ReviewedItems.Add(item);
                    _reviewedHasMore = ReviewedItems.Count < total;
                    _reviewedPage = page;
                });
            }
            catch (Exception)
            {
                if (!append)
                    Application.Current.Dispatcher.Invoke(() => ReviewedItems.Clear());
                _reviewedHasMore = false;
            }
            finally
            {
                IsLoadingReviewed = false;
                IsLoadingMore = false;
                OnPropertyChanged(nameof(ReviewedCount));
                OnPropertyChanged(nameof(ShowLoading));
                OnPropertyChanged(nameof(ShowEmpty));
                OnPropertyChanged(nameof(ShowLoadMore));
            }
        }

        /// <summary>
        /// Generated hook run by the SelectedTabIndex setter; raises every property that depends on
        /// the active tab so the bindings re-read them.
        /// </summary>
        partial void OnSelectedTabIndexChanged(int value)
        {
            OnPropertyChanged(nameof(IsPendingTab));
            OnPropertyChanged(nameof(IsReviewedTab));
            OnPropertyChanged(nameof(VisibleItems));
            OnPropertyChanged(nameof(ShowLoading));
            OnPropertyChanged(nameof(ShowEmpty));
            OnPropertyChanged(nameof(ShowLoadMore));
            OnPropertyChanged(nameof(EmptyText));
        }

        [RelayCommand]
        private void SelectPendingTab() => SelectedTabIndex = 0;

        [RelayCommand]
        private void SelectReviewedTab() => SelectedTabIndex = 1;

        /// <summary>
        /// Pages only the active tab, asking for its last loaded page plus one; it does nothing
        /// while an append is running or when that tab has no more pages.
        /// </summary>
        [RelayCommand]
        private async Task LoadMore()
        {
            if (IsLoadingMore) return;
            if (IsPendingTab && _pendingHasMore)
                await LoadPendingAsync(_pendingPage + 1, append: true);
            else if (IsReviewedTab && _reviewedHasMore)
                await LoadReviewedAsync(_reviewedPage + 1, append: true);
        }
    }
}
