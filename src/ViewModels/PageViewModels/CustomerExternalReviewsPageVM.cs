/*
 * Fetches the reviews that merchants have left for a customer, found by phone number and loaded
 * ten at a time, and turns them into a star summary and the flags that show or hide parts of the
 * page. Load resets all state, bumps a generation counter and fetches page zero; LoadMoreAsync
 * moves to the next page and appends to the list. FetchPageAsync is the only caller of the review
 * service. After its await it compares the generation it saved against the current one, so a reply
 * that belongs to an earlier Load is dropped. The row classes at the top only hold strings that
 * are already formatted for display.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralvelia.Models;
using Ralvelia.Services;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels.PageViewModels;

/// <summary>Một dòng món: tên + số lượng (tổng) + số tiền tổng.</summary>
public class DishAnalysisRow
{
    public string DishName { get; set; } = string.Empty;

    public string DishCount { get; set; } = "0";

    public string DishPriceDisplay { get; set; } = "0đ";
}

/// <summary>Một dòng khuyến mại: tên + số lần + tổng tiền giảm.</summary>
public class DiscountAnalysisRow
{
    public string DiscountName { get; set; } = string.Empty;

    public string DiscountCount { get; set; } = "0";

    public string DiscountPriceDisplay { get; set; } = "0đ";
}

/// <summary>Một nhóm ngày trong lịch sử giao dịch.</summary>
public class OrderHistoryDayGroup
{
    public string Date { get; set; } = string.Empty;

    public string OrderCount { get; set; } = "0";

    public ObservableCollection<OrderHistoryItem> Orders { get; set; } = new();
}

/// <summary>Một đơn hàng trong lịch sử (hiển thị 1 dòng).</summary>
public class OrderHistoryItem
{
    public string OrderId { get; set; } = string.Empty;

    public string DisplayOrderId { get; set; } = string.Empty;

    public string OrderSource { get; set; } = string.Empty;

    public string OrderSourceDisplay { get; set; } = string.Empty;

    /// <summary>Thời gian khởi tạo, đã format.</summary>
    public string TimeDisplay { get; set; } = "--:--";

    public string ConnectorIdx { get; set; } = "0";

    /// <summary>Toàn bộ đơn gốc để hiển thị chi tiết khi bấm vào.</summary>
    public MerchantOrder? FullOrder { get; set; }
}

public partial class CustomerExternalReviewsPageVM : ObservableObject
{
    private readonly IMerchantReviewService _reviews;
    /// <summary>
    /// Sets the request size and is also used to work out whether the server has more pages.
    /// </summary>
    private const int PageSize = 10;
    private int _page;
    private bool _hasMore = true;
    private string _phone = string.Empty;
    /// <summary>
    /// Load increments this, and each fetch keeps a copy, so a response that arrives after a newer
    /// Load can be recognised and ignored.
    /// </summary>
    private int _loadGeneration;

    [ObservableProperty]
    private string customerPhoneDisplay = string.Empty;

    [ObservableProperty]
    private bool initialLoading = true;

    [ObservableProperty]
    private bool isLoadingMore;

    [ObservableProperty]
    private ObservableCollection<CommunityMerchantReviewRowDto> rows = new();

    [ObservableProperty]
    private ObservableCollection<CommunityRatingBreakdownRow> ratingBreakdown = new();

    [ObservableProperty]
    private double averageRating;

    [ObservableProperty]
    private int totalReviews;

    [ObservableProperty]
    private string averageRatingDisplay = "";

    [ObservableProperty]
    private bool showOverview;

    [ObservableProperty]
    private bool showLoadMore;

    [ObservableProperty]
    private bool showEmptyCommunity;

    [ObservableProperty]
    private bool showMissingPhone;

    [ObservableProperty]
    private bool showEndAllMessage;

    [ObservableProperty]
    private bool showAllReviewsDivider;

    [ObservableProperty]
    private string endAllReviewsText = "";

    public CustomerExternalReviewsPageVM(IMerchantReviewService reviews)
    {
        _reviews = reviews;
    }

    /// <summary>
    /// Every list and flag is reset before the phone check, so nothing from the previous customer
    /// stays on screen. Without a phone number the service is not called and only the missing-phone
    /// state is shown.
    /// </summary>
    public async void Load(MerchantOrder order)
    {
        _phone = order.customer?.mobileNumber ?? "";
        CustomerPhoneDisplay = string.IsNullOrEmpty(_phone) ? "—" : _phone;
        // The counter is bumped before any await, so a fetch still running for the previous order
        // sees a different generation and discards its result.
        _loadGeneration++;
        _page = 0;
        _hasMore = true;
        Rows.Clear();
        RatingBreakdown.Clear();
        TotalReviews = 0;
        ShowOverview = false;
        ShowLoadMore = false;
        // A superseded load-more no longer clears its own spinner, so it is cleared here.
        IsLoadingMore = false;
        AverageRatingDisplay = "";
        ShowEmptyCommunity = false;
        ShowEndAllMessage = false;
        ShowAllReviewsDivider = false;
        EndAllReviewsText = "";
        ShowMissingPhone = false;

        if (string.IsNullOrEmpty(_phone))
        {
            InitialLoading = false;
            ShowMissingPhone = true;
            return;
        }

        InitialLoading = true;
        await FetchPageAsync(true);
    }

    /// <summary>
    /// Map keys may come as "5.0" or "5", so the decimal form is tried first; a missing star level
    /// counts as 0.
    /// </summary>
    private static int CountStarsInMap(Dictionary<string, int> map, int star)
    {
        if (map.TryGetValue($"{star}.0", out int v)) return v;
        if (map.TryGetValue(star.ToString(), out v)) return v;
        return 0;
    }

    /// <summary>
    /// Builds one row per star from 5 down to 1. For example, {"5.0":3,"4":1} with a total of 4
    /// gives 75%, 25%, 0, 0, 0. The list stays empty when there is no map or the total is not
    /// positive.
    /// </summary>
    private void RebuildRatingBreakdown(Dictionary<string, int>? map, int totalFromMap)
    {
        RatingBreakdown.Clear();
        if (map == null || totalFromMap <= 0)
            return;
        foreach (int star in new[] { 5, 4, 3, 2, 1 })
        {
            int c = CountStarsInMap(map, star);
            double pct = totalFromMap > 0 ? (c * 100.0 / totalFromMap) : 0;
            RatingBreakdown.Add(new CommunityRatingBreakdownRow { StarLevel = star, Count = c, Percent = pct });
        }
    }

    private async Task FetchPageAsync(bool isInitial)
    {
        // A Load call always passes this guard, because Load has just set _hasMore back to true
        // and checked the phone.
        if (!_hasMore || string.IsNullOrEmpty(_phone))
            return;
        if (isInitial) InitialLoading = true;
        else IsLoadingMore = true;
        int gen = _loadGeneration;

        try
        {
            var req = new SearchAllCustomerReviewFromMerchantDto
            {
                customerPhone = _phone,
                page = _page,
                size = PageSize
            };
            var res = await _reviews.SearchAllCustomerReviewsAsync(req);
            // Load was called again during the await, so this response belongs to a customer who
            // is no longer shown.
            if (gen != _loadGeneration)
                return;
            // A missing response or review list stops paging. On the first page the rows are
            // replaced with an empty list; on a later page the rows already shown are kept.
            if (res?.reviews == null)
            {
                _hasMore = false;
                if (isInitial)
                    Rows = new ObservableCollection<CommunityMerchantReviewRowDto>();
                ShowAllReviewsDivider = false;
                ShowEndAllMessage = false;
                ShowLoadMore = false;
                ShowEmptyCommunity = !string.IsNullOrEmpty(_phone) && Rows.Count == 0;
                EndAllReviewsText = string.Empty;
                return;
            }

            if (isInitial)
            {
                // The first page replaces the collection object rather than clearing it, which
                // raises a change notification for Rows.
                Rows = new ObservableCollection<CommunityMerchantReviewRowDto>(res.reviews);
            }
            else
            {
                foreach (var r in res.reviews)
                    Rows.Add(r);
            }

            // The summary is recomputed from each response's map, so the latest page's counts
            // replace the earlier ones.
            if (res.ratingCountMap != null && res.ratingCountMap.Count > 0)
            {
                TotalReviews = res.ratingCountMap.Values.Sum();
                // Each key becomes a star number, for example "4.0" to 4. {"5.0":2,"3":1} gives a
                // total of 3 and a weighted sum of 13, shown as "4.3". Keys that cannot be parsed
                // still add to the total but add nothing to the weighted sum.
                int weighted = res.ratingCountMap
                    .Sum(kv => (int.TryParse(kv.Key?.Replace(".0", "").Trim() ?? "0", out int s) ? s : 0) * kv.Value);
                if (TotalReviews > 0)
                {
                    AverageRating = (double)weighted / TotalReviews;
                    AverageRatingDisplay = AverageRating.ToString("0.0");
                    ShowOverview = true;
                    RebuildRatingBreakdown(res.ratingCountMap, TotalReviews);
                }
                else
                {
                    ShowOverview = false;
                }
            }
            else
            {
                ShowOverview = false;
                TotalReviews = 0;
                RatingBreakdown.Clear();
            }

            // Uses the server's total rather than the row count. With 25 results, page 1 gives 25
            // > 20, so there are more; page 2 gives 25 > 30, so there are none.
            _hasMore = res.totalElements > (_page + 1) * PageSize;
            ShowLoadMore = _hasMore && Rows.Count > 0;
            ShowAllReviewsDivider = Rows.Count > 0;
            ShowEndAllMessage = Rows.Count > 0 && !_hasMore;
            ShowEmptyCommunity = Rows.Count == 0 && !_hasMore;
            EndAllReviewsText = ShowEndAllMessage
                ? $"Đã hiển thị tất cả {Rows.Count} nhận xét"
                : string.Empty;
        }
        finally
        {
            // Only the current generation clears the spinners, so a stale fetch cannot hide the
            // spinner of a newer load.
            if (gen == _loadGeneration)
            {
                InitialLoading = false;
                IsLoadingMore = false;
            }
        }
    }

    [RelayCommand]
    private async Task LoadMoreAsync()
    {
        // Ignores repeated taps while a page is loading or while the button is hidden. The page
        // number is advanced before the fetch that uses it.
        if (!ShowLoadMore || IsLoadingMore) return;
        _page++;
        await FetchPageAsync(false);
    }
}
