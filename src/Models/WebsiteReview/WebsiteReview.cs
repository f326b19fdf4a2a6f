/*
 * Models for listing website reviews and replying to them, mapped to camelCase JSON through
 * JsonPropertyName. WebsiteReview keeps the raw server fields and adds JsonIgnore display
 * properties derived from them. Because it derives from ObservableObject, setting ReplyContent,
 * ReplyDate or IsDeletingReply raises change notices for the derived properties that depend on
 * them, so a bound card updates after a reply is saved or removed. The request classes are sent to
 * the server, WebsiteReviewResponse is read back, and WebsiteReviewPageResult carries one page
 * plus the counts HasMore uses to decide whether to load another.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralvelia.Models.WebsiteReview;

public class WebsiteReviewAttachment
{
    [JsonPropertyName("identifier")]
    public string Identifier { get; set; }

    [JsonPropertyName("viewableLink")]
    public string ViewableLink { get; set; }
}

public class WebsiteReview : ObservableObject
{
    public const int ReplyMaxLength = 1000;

    /// <summary>
    /// Backing fields exist only for the three properties that raise change notices; every other
    /// property is an auto-property with no notification.
    /// </summary>
    private string _replyContent;
    private string _replyDate;
    private bool _isDeletingReply;

    // ID feedback — dùng để gọi reply/delete.
    [JsonPropertyName("id")]
    public long? Id { get; set; }

    [JsonPropertyName("replyContent")]
    public string ReplyContent
    {
        get => _replyContent;
        set
        {
            // SetProperty returns false when the value is unchanged, so the extra notices fire
            // only on a real change. They are needed because ReplyText, HasReply, ShowReplyButton
            // and ShowReplyActions are computed and have no setter of their own to announce a
            // change.
            if (SetProperty(ref _replyContent, value))
            {
                OnPropertyChanged(nameof(ReplyText));
                OnPropertyChanged(nameof(HasReply));
                OnPropertyChanged(nameof(ShowReplyButton));
                OnPropertyChanged(nameof(ShowReplyActions));
            }
        }
    }

    [JsonPropertyName("replyDate")]
    public string ReplyDate
    {
        get => _replyDate;
        set
        {
            if (SetProperty(ref _replyDate, value))
            {
                OnPropertyChanged(nameof(DisplayReplyDate));
            }
        }
    }

    [JsonPropertyName("displayOrderId")]
    public string DisplayOrderId { get; set; }

    [JsonPropertyName("orderDate")]
    public string OrderDate { get; set; }

    [JsonPropertyName("customerPhone")]
    public string CustomerPhone { get; set; }

    [JsonPropertyName("customerName")]
    public string CustomerName { get; set; }

    [JsonPropertyName("maskedName")]
    public string MaskedName { get; set; }

    [JsonPropertyName("merchantOrderSource")]
    public string MerchantOrderSource { get; set; }

    [JsonPropertyName("rating")]
    public double Rating { get; set; }

    [JsonPropertyName("comment")]
    public string Comment { get; set; }

    [JsonPropertyName("expectedRestoReply")]
    public string ExpectedRestoReply { get; set; }

    [JsonPropertyName("createdDate")]
    public string CreatedDate { get; set; }

    [JsonPropertyName("attachments")]
    public List<WebsiteReviewAttachment> Attachments { get; set; }

    [JsonIgnore]
    public bool IsDeletingReply
    {
        get => _isDeletingReply;
        set
        {
            if (SetProperty(ref _isDeletingReply, value))
            {
                OnPropertyChanged(nameof(ShowReplyActions));
            }
        }
    }

    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            // The name wins over the phone, and both are trimmed; the fixed label is used only
            // when both are blank or whitespace.
            if (!string.IsNullOrWhiteSpace(CustomerName))
                return CustomerName.Trim();
            if (!string.IsNullOrWhiteSpace(CustomerPhone))
                return CustomerPhone.Trim();
            return "Khách hàng";
        }
    }

    [JsonIgnore]
    public string DisplayOrderLabel
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(DisplayOrderId))
                return "#" + DisplayOrderId;
            return "";
        }
    }

    [JsonIgnore]
    public string DisplayPhone
    {
        get
        {
            // The phone is shown separately only when DisplayName did not already use it, so a
            // review with a blank name and a phone gives an empty DisplayPhone.
            if (!string.IsNullOrWhiteSpace(CustomerPhone) && (DisplayName != CustomerPhone.Trim()))
                return CustomerPhone.Trim();
            return "";
        }
    }

    private static string FormatDate(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";

        // Only text that parses and contains 'T', meaning it carries a time part, is reformatted.
        // RoundtripKind keeps a trailing Z or offset, so ToLocalTime converts from UTC to the
        // device zone. A parsable date-only string and unparsable text both come back unchanged.
        if (DateTime.TryParse(raw, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
        {
            if (raw.Contains('T'))
            {
                var localTime = dt.ToLocalTime();
                return localTime.ToString("dd/MM/yyyy HH:mm");
            }
        }
        return raw;
    }

    [JsonIgnore]
    public string DisplayCreatedDate => FormatDate(CreatedDate);

    [JsonIgnore]
    public string DisplayOrderDate
    {
        get
        {
            var dateStr = FormatDate(OrderDate);
            // The separator prefix is added only when there is a formatted date, so a missing
            // OrderDate leaves no stray dot.
            if (!string.IsNullOrEmpty(dateStr)) return "· " + dateStr;
            return "";
        }
    }

    /// <summary>
    /// CreatedDate is preferred, and OrderDate is used only when CreatedDate is blank.
    /// </summary>
    [JsonIgnore]
    public string DisplayDate => FormatDate(!string.IsNullOrWhiteSpace(CreatedDate) ? CreatedDate : OrderDate);

    /// <summary>
    /// Tests the trimmed text, so a reply made only of spaces counts as no reply.
    /// </summary>
    [JsonIgnore]
    public bool HasReply => ReplyText.Length > 0;

    [JsonIgnore]
    public string ReplyText => ReplyContent?.Trim() ?? string.Empty;

    [JsonIgnore]
    public bool HasAttachments => Attachments != null && Attachments.Count > 0;

    [JsonIgnore]
    public List<string> ViewableImageLinks =>
        Attachments?
            .Select(a => a.ViewableLink)
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .Select(l => l!)
            .ToList() ?? new List<string>();

    /// <summary>
    /// Replying needs a server Id. ShowReplyButton and ShowReplyActions can never both be true,
    /// since one needs !HasReply and the other HasReply; both are false without an Id, and the
    /// actions also hide while a delete is running.
    /// </summary>
    [JsonIgnore]
    public bool CanReply => Id.HasValue;

    [JsonIgnore]
    public bool ShowReplyButton => CanReply && !HasReply;

    [JsonIgnore]
    public bool ShowReplyActions => CanReply && HasReply && !IsDeletingReply;

    [JsonIgnore]
    public string DisplayReplyDate => FormatDate(ReplyDate);
}

public class WebsiteReviewResponse
{
    [JsonPropertyName("reviews")]
    public List<WebsiteReview> Reviews { get; set; }

    [JsonPropertyName("errorMessage")]
    public string ErrorMessage { get; set; }

    [JsonPropertyName("page")]
    public int? Page { get; set; }

    [JsonPropertyName("pageSize")]
    public int? PageSize { get; set; }

    [JsonPropertyName("totalElements")]
    public int? TotalElements { get; set; }

    [JsonPropertyName("totalPages")]
    public int? TotalPages { get; set; }
}

public class WebsiteReviewRequest
{
    [JsonPropertyName("fromDate")]
    public string FromDate { get; set; }

    [JsonPropertyName("toDate")]
    public string ToDate { get; set; }

    [JsonPropertyName("page")]
    public int Page { get; set; }

    [JsonPropertyName("pageSize")]
    public int PageSize { get; set; }
}

public class WebsiteReviewReplyRequest
{
    [JsonPropertyName("feedbackId")]
    public long FeedbackId { get; set; }

    [JsonPropertyName("replyContent")]
    public string ReplyContent { get; set; }
}

public class WebsiteReviewReplyResult
{
    public bool Success { get; set; }
    public WebsiteReview Review { get; set; }
    public string ErrorMessage { get; set; }
}

public class WebsiteReviewPageResult
{
    public List<WebsiteReview> Reviews { get; set; } = new();
    public int? Page { get; set; }
    public int? TotalElements { get; set; }
    public int? TotalPages { get; set; }
    public string ErrorMessage { get; set; }

    /// <summary>
    /// With TotalElements 50 and 50 loaded, the result is false. With TotalPages 3 and Page 2, 2 +
    /// 1 &gt;= 3 also gives false, which treats Page as zero-based. When neither count was sent,
    /// the result is false, so paging stops.
    /// </summary>
    public bool HasMore(int loadedCount)
    {
        if (TotalElements.HasValue && loadedCount >= TotalElements.Value) return false;
        if (TotalPages.HasValue && Page.HasValue && (Page.Value + 1) >= TotalPages.Value) return false;
        return TotalElements.HasValue || TotalPages.HasValue;
    }
}
