/*
 * Shows customer reviews from five delivery apps, one tab per app, and keeps each tab's last
 * result so switching tabs does not refetch. Grab (tab 0) is fetched by a date range and
 * ShopeeFood (tab 1) in one call, while tabs 2 to 4 are fetched in pages of PAGE_SIZE through
 * LoadMoreAsync. Changing SelectedTabIndex either restores a cached tab or starts
 * LoadCurrentTabAsync. When the CRM feature is off, how far back reviews are shown is limited to
 * NON_CRM_MAX_DAYS, both for the Grab date pickers and for paging.
 */
using Ralvelia.Models.FoodAppReview;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class ReviewFromFoodAppPageVM : ObservableObject
    {
        private readonly IFoodAppReviewService _reviewService;
        private readonly IPageNavigationService _nav;

        /// <summary>
        /// Page size for tabs 2 to 4; a page shorter than this ends paging in EvaluateHasMore.
        /// </summary>
        private const int PAGE_SIZE = 20;
        private const int NON_CRM_MAX_DAYS = 7;

        /// <summary>
        /// The position in this array is the tab index that every switch below relies on (0 Grab, 1
        /// ShopeeFood, 2 KDelivery, 3 Xanh, 4 Befood), so reordering entries changes which service
        /// call a tab makes.
        /// </summary>
        public static readonly (string apiFoodCode, string label, string color)[] Tabs =
        {
            ("GRAB",   "Grab",        "#00b14f"),
            ("SPF",    "ShopeeFood",  "#FE5621"),
            ("KDLRY",  "KDelivery",   "#28347c"),
            ("XANH",   "Xanh",        "#28bdbf"),
            ("BEFOOD", "Befood",      "#FFC418"),
        };

        public bool AllowCrmFeature => State.FeatureState.Instance.AllowCrmFeature;
        public bool ShowCrmWarning => !AllowCrmFeature;

        /// <summary>
        /// Earliest date allowed without CRM: with NON_CRM_MAX_DAYS = 7 it is today minus 6 days,
        /// giving a 7-day window that includes today.
        /// </summary>
        private DateTime NonCrmFloor => DateTime.Today.AddDays(-(NON_CRM_MAX_DAYS - 1));
        /// <summary>Giá trị DatePicker.DisplayDateStart cho điểm danh Grab. null = không giới hạn.</summary>
        public DateTime? GrabMinDate => AllowCrmFeature ? null : (DateTime?)NonCrmFloor;
        public DateTime TodayDate => DateTime.Today;

        /// <summary>
        /// Falls back to the Grab label for an index outside Tabs, which SwitchTab can set from a
        /// parsed string.
        /// </summary>
        public string ActiveTabLabel =>
            SelectedTabIndex >= 0 && SelectedTabIndex < Tabs.Length
                ? Tabs[SelectedTabIndex].label : "Grab";

        public bool IsGrabTabSelected => SelectedTabIndex == 0;
        public bool ShowError => !IsLoading && !string.IsNullOrWhiteSpace(ErrorMessage);
        public bool ShowEmpty => !IsLoading && !ShowError && Reviews.Count == 0;
        public bool ShowList => !IsLoading && Reviews.Count > 0;

        [ObservableProperty] private int selectedTabIndex;
        [ObservableProperty] private bool isLoading;
        [ObservableProperty] private bool isLoadingMore;
        [ObservableProperty] private string summaryText = "Đánh giá từ khách hàng";
        [ObservableProperty] private string? errorMessage;
        [ObservableProperty] private bool showCrmModal;

        [ObservableProperty] private DateTime grabFromDate = DateTime.Today.AddDays(-(NON_CRM_MAX_DAYS - 1));
        [ObservableProperty] private DateTime grabToDate = DateTime.Today;

        public ObservableCollection<MerchantOrderReview> Reviews { get; } = new();

        /// <summary>
        /// Per-tab state keyed by tab index; _loaded separates a tab that loaded with no reviews
        /// from one never loaded, and only tabs present there are restored from _cache on a tab
        /// switch.
        /// </summary>
        private readonly Dictionary<int, List<MerchantOrderReview>> _cache = new();
        private readonly Dictionary<int, bool> _loaded = new();
        private readonly Dictionary<int, string?> _errorCache = new();

        /// <summary>
        /// Paging position shared by tabs 2 to 4, reset to page 1 by every LoadCurrentTabAsync.
        /// </summary>
        private int _currentPage = 1;
        private bool _hasMore = true;

        private Dictionary<string, string>? _spfPrefetchMap;
        private bool _spfPrefetchStarted = false;

        public ReviewFromFoodAppPageVM(IFoodAppReviewService reviewService, IPageNavigationService nav)
        {
            _reviewService = reviewService;
            _nav           = nav;
            // Không trigger OnSelectedTabIndexChanged — OnLoaded sẽ tự nhận tab 0
            SelectedTabIndex = 0;
        }

        /// <summary>
        /// Each call with CRM off schedules the modal again: it waits 800 ms on a pool thread, then
        /// sets ShowCrmModal through the UI dispatcher.
        /// </summary>
        public void OnLoaded()
        {
            if (!_spfPrefetchStarted)
            {
                _spfPrefetchStarted = true;
                _ = PrefetchSpfInBackgroundAsync();
            }

            if (!_loaded.ContainsKey(0))
                _ = LoadCurrentTabAsync();
            if (!AllowCrmFeature)
                _ = Task.Run(async () =>
                {
                    await Task.Delay(800);
                    Application.Current.Dispatcher.Invoke(() => ShowCrmModal = true);
                });
        }

        /// <summary>
        /// Fills tab 1's cache without touching Reviews. On failure it removes the loaded flag, so
        /// opening tab 1 later runs a real load instead of showing the empty list.
        /// </summary>
        private async Task PrefetchSpfInBackgroundAsync()
        {
            try
            {
                var result = await _reviewService.GetSpfReviewsAsync();
                _cache[1]       = result.Reviews;
                _errorCache[1]  = result.ErrorMessage;
                _loaded[1]      = true;
            }
            catch (Exception)
            {
                _cache[1]       = new List<MerchantOrderReview>();
                _errorCache[1]  = null;
                _loaded.Remove(1);
            }
        }

        // ── Commands ──────────────────────────────────────────────────────────

        [RelayCommand]
        private async Task LoadCurrentTabAsync()
        {
            // Resets the list, the error and paging state before the request so a new load never
            // mixes with the previous tab's rows.
            IsLoading = true;
            Reviews.Clear();
            ErrorMessage = null;
            _currentPage = 1;
            _hasMore     = true;
            // The tab is captured because the user may switch while awaiting; results are still
            // cached under this tab but only shown if it is still selected.
            var tab = SelectedTabIndex;

            try
            {
                PaginatedReviewResult result;
                if (tab is 2 or 3 or 4)
                {
                    result = tab switch
                    {
                        2 => await _reviewService.GetKDeliveryReviewsAsync(1, PAGE_SIZE),
                        3 => await _reviewService.GetXanhReviewsAsync(1, PAGE_SIZE),
                        4 => await _reviewService.GetBefoodReviewsAsync(1, PAGE_SIZE),
                        _ => new PaginatedReviewResult()
                    };
                    // For the first page, totalLoaded is just this page's count.
                    if (tab == SelectedTabIndex)
                        _hasMore = EvaluateHasMore(tab, result, result.Reviews, result.Reviews.Count);
                }
                else
                {
                    result = tab switch
                    {
                        0 => await _reviewService.GetGrabReviewsAsync(
                                GrabFromDate.ToString("yyyy-MM-dd"),
                                GrabToDate.ToString("yyyy-MM-dd")),
                        1 => await _reviewService.GetSpfReviewsAsync(),
                        _ => new PaginatedReviewResult()
                    };
                    // Grab and ShopeeFood arrive in one response, so they never page.
                    if (tab == SelectedTabIndex)
                        _hasMore = false;
                }

                var reviews = result.Reviews;
                // The cached list is the same object later extended by LoadMoreAsync, so a
                // returning tab shows every page loaded so far.
                _cache[tab]      = reviews;
                _errorCache[tab]  = result.ErrorMessage;
                _loaded[tab]      = true;

                if (tab != SelectedTabIndex) return;

                ErrorMessage = result.ErrorMessage;

                foreach (var r in reviews)
                    Reviews.Add(r);

                UpdateSummary();
            }
            catch (Exception)
            {
                // A failed load does not mark the tab loaded, so coming back to it retries.
                if (tab == SelectedTabIndex)
                    ErrorMessage = "Không thể tải đánh giá. Vui lòng thử lại.";
            }
            finally
            {
                IsLoading = false;
                NotifyListState();
            }
        }

        [RelayCommand]
        private async Task LoadMoreAsync()
        {
            // Guards against overlapping page requests and against paging tabs 0 and 1.
            if (IsLoadingMore || !_hasMore || SelectedTabIndex is not (2 or 3 or 4)) return;

            IsLoadingMore = true;
            // The page number is advanced before the request and restored in the catch, so a
            // failed page is requested again next time.
            _currentPage++;
            var tab = SelectedTabIndex;

            try
            {
                var result = tab switch
                {
                    2 => await _reviewService.GetKDeliveryReviewsAsync(_currentPage, PAGE_SIZE),
                    3 => await _reviewService.GetXanhReviewsAsync(_currentPage, PAGE_SIZE),
                    4 => await _reviewService.GetBefoodReviewsAsync(_currentPage, PAGE_SIZE),
                    _ => new PaginatedReviewResult()
                };
                // A page of a tab left while it loaded is dropped.
                if (tab != SelectedTabIndex) return;

                var newReviews = result.Reviews;
                // Counts the new page before it is appended to the cache: with Total 45, 20 cached
                // and 20 new, totalLoaded is 40 < 45 so paging continues; the next page of 5 is
                // shorter than PAGE_SIZE and stops it.
                var totalLoaded = (_cache.ContainsKey(SelectedTabIndex) ? _cache[SelectedTabIndex].Count : 0)
                                  + newReviews.Count;
                _hasMore = EvaluateHasMore(SelectedTabIndex, result, newReviews, totalLoaded);

                if (_cache.ContainsKey(SelectedTabIndex))
                    _cache[SelectedTabIndex].AddRange(newReviews);

                foreach (var r in newReviews)
                    Reviews.Add(r);

                UpdateSummary();
            }
            catch (Exception)
            {
                _currentPage--;
            }
            finally
            {
                IsLoadingMore = false;
            }
        }

        /// <summary>
        /// Decides whether another page should be requested, checking in order: a short page, the
        /// server's end signal, and the non-CRM date window.
        /// </summary>
        private bool EvaluateHasMore(int tabIndex, PaginatedReviewResult result,
            List<MerchantOrderReview> pageReviews, int totalLoaded)
        {
            if (pageReviews.Count < PAGE_SIZE) return false;

            // KDelivery reports a HasNextPage flag; Xanh and Befood report a Total that is
            // compared with the rows loaded so far.
            var hasNextPage = tabIndex == 2 ? result.HasNextPage == true
                : result.Total.HasValue && totalLoaded < result.Total.Value;
            if (!hasNextPage) return false;

            if (!AllowCrmFeature)
            {
                // Without CRM, paging stops once the last review of the page is older than
                // NonCrmFloor.
                var last = pageReviews[pageReviews.Count - 1].EffectiveCreatedAt;
                if (last.HasValue && last.Value.Date < NonCrmFloor)
                    return false;
            }

            return true;
        }

        [RelayCommand]
        private async Task RefreshGrabWithDateAsync()
        {
            // Dropping tab 0 from the cache makes a later switch to Grab fetch the new date range
            // even when Grab is not the current tab.
            _cache.Remove(0);
            _loaded.Remove(0);
            if (SelectedTabIndex == 0)
                await LoadCurrentTabAsync();
        }

        [RelayCommand]
        private void NavigateToDetail(MerchantOrderReview? review)
        {
            if (review is null) return;
            // The detail page is resolved from the container each time, then given the navigation
            // service and the review before being shown.
            var detailPage = App.ServiceProvider?.GetRequiredService<ReviewFromFoodAppDetailPage>();
            if (detailPage is not null)
            {
                detailPage.Initialize(_nav);
                detailPage.SetReview(review);
                _nav.NavigateTo(detailPage);
            }
        }

        [RelayCommand]
        private void SwitchTab(object? param)
        {
            // XAML may pass the tab index as an int or as a string; anything else, or an
            // unparsable string, leaves the tab unchanged.
            if (param is int i)
                SelectedTabIndex = i;  // triggers OnSelectedTabIndexChanged
            else if (param is string s && int.TryParse(s, out int p))
                SelectedTabIndex = p;
        }

        [RelayCommand]
        private void DismissCrmModal() => ShowCrmModal = false;

        // ── Helpers ───────────────────────────────────────────────────────────

        public bool CanLoadMore => _hasMore && !IsLoadingMore && SelectedTabIndex is 2 or 3 or 4;

        /// <summary>
        /// The summary shows the review count and the mean Rating to one decimal, e.g. ratings 5, 4
        /// and 4 give 4.3.
        /// </summary>
        private void UpdateSummary()
        {
            if (Reviews.Count == 0)
            {
                SummaryText = "Đánh giá từ khách hàng";
                return;
            }
            double avg = Reviews.Average(r => r.Rating);
            SummaryText = $"{Reviews.Count} đánh giá  ·  ★ {avg:F1}";
        }

        /// <summary>
        /// The Show* and CanLoadMore properties are computed, so they must be raised by hand
        /// whenever loading, errors or the list change.
        /// </summary>
        private void NotifyListState()
        {
            OnPropertyChanged(nameof(ShowError));
            OnPropertyChanged(nameof(ShowEmpty));
            OnPropertyChanged(nameof(ShowList));
            OnPropertyChanged(nameof(CanLoadMore));
        }

        partial void OnSelectedTabIndexChanged(int value)
        {
            OnPropertyChanged(nameof(IsGrabTabSelected));
            OnPropertyChanged(nameof(CanLoadMore));
            OnPropertyChanged(nameof(ActiveTabLabel));

            // A loaded tab is shown from cache together with its cached error; otherwise a fresh
            // load starts.
            if (_loaded.ContainsKey(value))
            {
                Reviews.Clear();
                foreach (var r in _cache[value]) Reviews.Add(r);
                ErrorMessage = _errorCache.TryGetValue(value, out var cached) ? cached : null;
                UpdateSummary();
                NotifyListState();
            }
            else
            {
                _ = LoadCurrentTabAsync();
            }
        }
        partial void OnIsLoadingChanged(bool value) => NotifyListState();
        partial void OnErrorMessageChanged(string? value) => NotifyListState();

        /// <summary>
        /// Setting GrabFromDate inside its own change handler runs the handler again with the
        /// clamped value, which then passes both checks. For example, a date 10 days back without
        /// CRM becomes the floor, 6 days back.
        /// </summary>
        partial void OnGrabFromDateChanged(DateTime value)
        {
            if (!AllowCrmFeature && value.Date < NonCrmFloor.Date)
            {
                GrabFromDate = NonCrmFloor;
                return;
            }
            if (value.Date > GrabToDate.Date)
                GrabFromDate = GrabToDate;
        }

        /// <summary>
        /// Clamps the end date to the non-CRM floor, then to today, then to no earlier than
        /// GrabFromDate, stopping after the first adjustment.
        /// </summary>
        partial void OnGrabToDateChanged(DateTime value)
        {
            if (!AllowCrmFeature && value.Date < NonCrmFloor.Date)
            {
                GrabToDate = NonCrmFloor;
                return;
            }
            if (value.Date > DateTime.Today)
            {
                GrabToDate = DateTime.Today;
                return;
            }
            if (value.Date < GrabFromDate.Date)
                GrabToDate = GrabFromDate;
        }
    }
}
