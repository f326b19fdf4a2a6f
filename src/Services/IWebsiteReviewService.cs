/*
 * Declares paged reading of website reviews with optional string date bounds, and adding or
 * deleting a reply by long feedback id.
 */
using Ralvelia.Models.WebsiteReview;

namespace Ralvelia.Services;

public interface IWebsiteReviewService
{
    Task<WebsiteReviewPageResult> GetWebsiteReviewsAsync(
        string? fromDate,
        string? toDate,
        int page,
        int pageSize
    );
    Task<WebsiteReviewReplyResult> ReplyAsync(long feedbackId, string replyContent);
    Task<WebsiteReviewReplyResult> DeleteReplyAsync(long feedbackId);
}
