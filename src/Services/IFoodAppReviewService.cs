/*
 * Per-app review fetching with differing inputs: Grab takes a date range as strings, SPF takes
 * nothing, and the other three take a page with a size that defaults to 20.
 */
using System.Threading.Tasks;
using Ralvelia.Models.FoodAppReview;

namespace Ralvelia.Services;

public interface IFoodAppReviewService
{
    Task<PaginatedReviewResult> GetGrabReviewsAsync(string fromDate, string toDate);
    Task<PaginatedReviewResult> GetSpfReviewsAsync();
    Task<PaginatedReviewResult> GetKDeliveryReviewsAsync(int page, int pageSize = 20);
    Task<PaginatedReviewResult> GetXanhReviewsAsync(int page, int pageSize = 20);
    Task<PaginatedReviewResult> GetBefoodReviewsAsync(int page, int pageSize = 20);
    Task<MerchantOrderReview> GetReviewDetailAsync(MerchantOrderReview review);
}
