/*
 * Loads the reviews merchants have left for an order's driver, page by page, and derives the
 * rating summary and visibility flags the view binds to. Load resets all state from the order's
 * driver phone and fetches page zero, while LoadMore advances the page counter and appends the
 * next page. A generation counter shared by both paths lets a late reply from an earlier Load be
 * dropped without touching the current state. Each accepted reply recomputes the average, the star
 * breakdown and the flags that choose between the load-more button, end-of-list text and empty
 * message.
 */
using Ralvelia.Models;
using Ralvelia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels.PageViewModels;

public partial class DriverExternalReviewsPageVM : ObservableObject
{
	private readonly IMerchantReviewService _reviews;
	private const int PageSize = 10;
	private int _page;
	private bool _hasMore = true;
	private string _phone = string.Empty;
	/// <summary>
	/// FetchPageAsync captures this before awaiting and discards its result if the value changed
	/// meanwhile.
	/// </summary>
	private int _loadGeneration;

	[ObservableProperty]
	private string driverPhoneDisplay = string.Empty;

	[ObservableProperty]
	private bool initialLoading = true;

	[ObservableProperty]
	private bool isLoadingMore;

	[ObservableProperty]
	private ObservableCollection<CommunityMerchantReviewRowDto> rows = new();

	[ObservableProperty]
	private ObservableCollection<CommunityRatingBreakdownRow> ratingBreakdown = new();

	[ObservableProperty]
	private string averageRatingDisplay = "";

	[ObservableProperty]
	private double averageRating;

	[ObservableProperty]
	private int totalReviews;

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

	public DriverExternalReviewsPageVM(IMerchantReviewService reviews)
	{
		_reviews = reviews;
	}

	public async void Load(MerchantOrder order)
	{
		// The driver's mobile number wins, then the delivery partner's phone, else empty.
		_phone = order.driver?.mobileNumber ?? order.deliveryPartner?.driverPhone ?? "";
		DriverPhoneDisplay = string.IsNullOrEmpty(_phone) ? "—" : _phone;
		// Bumped before the reset so any fetch still running for the previous order is ignored
		// when it returns.
		_loadGeneration++;
		_page = 0;
		_hasMore = true;
		Rows.Clear();
		RatingBreakdown.Clear();
		TotalReviews = 0;
		ShowOverview = false;
		ShowLoadMore = false;
		IsLoadingMore = false;
		AverageRatingDisplay = "";
		ShowEmptyCommunity = false;
		ShowEndAllMessage = false;
		ShowAllReviewsDivider = false;
		EndAllReviewsText = "";
		ShowMissingPhone = false;

		// Without a phone nothing is requested and only the missing-phone message shows.
		if (string.IsNullOrEmpty(_phone))
		{
			InitialLoading = false;
			ShowMissingPhone = true;
			return;
		}

		InitialLoading = true;
		await FetchPageAsync(isInitial: true);
	}

	/// <summary>
	/// Map keys may come as "5.0" or "5"; the decimal form is tried first and an absent star counts
	/// as zero.
	/// </summary>
	private static int CountStarsInMap(Dictionary<string, int> map, int star)
	{
		if (map.TryGetValue($"{star}.0", out var c))
			return c;
		if (map.TryGetValue(star.ToString(), out c))
			return c;
		return 0;
	}

	private void RebuildRatingBreakdown(Dictionary<string, int> map, int totalFromMap)
	{
		RatingBreakdown.Clear();
		if (map == null || totalFromMap <= 0)
			return;
		// Always yields five rows, 5 down to 1; with 3 five-star reviews out of 12 the first row
		// gets Percent 25.
		foreach (var star in new[] { 5, 4, 3, 2, 1 })
		{
			var c = CountStarsInMap(map, star);
			var pct = totalFromMap > 0 ? (c / (double)totalFromMap) * 100d : 0;
			RatingBreakdown.Add(new CommunityRatingBreakdownRow { StarLevel = star, Count = c, Percent = pct });
		}
	}

	private async Task FetchPageAsync(bool isInitial)
	{
		if (!_hasMore || string.IsNullOrEmpty(_phone))
			return;

		if (isInitial)
			InitialLoading = true;
		else
			IsLoadingMore = true;
		var gen = _loadGeneration;

		try
		{
			var request = new SearchAllDriverReviewFromMerchantDto
			{
				driverPhone = _phone,
				page = _page,
				size = PageSize,
			};

			var response = await _reviews.SearchAllDriverReviewsAsync(request);
			// A reply for an earlier order is dropped.
			if (gen != _loadGeneration)
				return;
			if (response?.reviews == null)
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
				Rows = new ObservableCollection<CommunityMerchantReviewRowDto>(response.reviews);
			else
			{
				foreach (var item in response.reviews)
					Rows.Add(item);
			}

			if (response.ratingCountMap != null && response.ratingCountMap.Count > 0)
			{
				TotalReviews = response.ratingCountMap.Values.Sum();
				// Keys like "4.0" parse to 4; an unparsable key adds nothing to the sum yet still
				// counts in TotalReviews. For {"5.0":2,"3":1} the sum is 13 over 3 reviews, giving
				// 4.33 shown as "4.3".
				var sumStars = response.ratingCountMap.Sum(kv =>
				{
					var key = kv.Key?.Replace(".0", "").Trim() ?? "0";
					int.TryParse(key, out var r);
					return r * kv.Value;
				});
				if (TotalReviews > 0)
				{
					AverageRating = sumStars / (double)TotalReviews;
					AverageRatingDisplay = AverageRating.ToString("0.0");
					ShowOverview = true;
					RebuildRatingBreakdown(response.ratingCountMap, TotalReviews);
				}
				else
					ShowOverview = false;
			}
			else
			{
				ShowOverview = false;
				TotalReviews = 0;
				RatingBreakdown.Clear();
			}

			// With 25 elements, page 1 gives 25 > 20 so more remain; page 2 gives 25 > 30, ending
			// the list.
			_hasMore = response.totalElements > (_page + 1) * PageSize;
			ShowLoadMore = _hasMore && Rows.Count > 0;
			ShowAllReviewsDivider = Rows.Count > 0;
			ShowEndAllMessage = Rows.Count > 0 && !_hasMore;
			ShowEmptyCommunity = Rows.Count == 0 && !_hasMore;
			EndAllReviewsText = ShowEndAllMessage ? $"Đã hiển thị tất cả {Rows.Count} nhận xét" : string.Empty;
		}
		finally
		{
			// Only the current generation clears the spinners, so a stale reply cannot hide a
			// newer load's indicator.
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
		if (!ShowLoadMore || IsLoadingMore)
			return;
		// Incremented before fetching because the request reads _page for the page to ask for.
		_page++;
		await FetchPageAsync(isInitial: false);
	}
}
