/*
 * Backs a page where a merchant rates the customer of one order and manages the merchant's
 * existing reviews of that customer. Load copies the customer details from the order into the
 * display fields and resets the new-review form, then ReloadListAsync searches the review service
 * by the order's identifiers and replaces Reviews. Creating, editing and deleting all call the
 * same service, and after each success the code flags the order as changed in
 * DetailReviewNavigationState and reloads the list. BuildPayload turns the current Order plus a
 * rating and comment into the object sent for both create and update, so Order must be set before
 * any of these commands do work.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.Views.Pages;

namespace Ralvelia.ViewModels.PageViewModels;

public partial class CustomerReviewPageVM : ObservableObject
{
    private readonly IMerchantReviewService _reviews;
    private readonly IPageNavigationService? _nav;
    /// <summary>
    /// Raised only after a new review is saved and the list reloaded, so the view can scroll to the
    /// refreshed reviews.
    /// </summary>
    public event Action? ScrollToReviewsRequested;

    /// <summary>
    /// Filled once in the constructor from SampleComments; AppendSuggestion copies a chip's text
    /// into FormComment.
    /// </summary>
    public ObservableCollection<string> SuggestionChips { get; } = [];

    [ObservableProperty]
    private MerchantOrder? order;

    [ObservableProperty]
    private string orderInfoDisplayId = string.Empty;

    [ObservableProperty]
    private string customerNameDisplay = string.Empty;

    [ObservableProperty]
    private string customerPhoneDisplay = string.Empty;

    [ObservableProperty]
    private string customerAddressDisplay = string.Empty;

    [ObservableProperty]
    private int formRating;

    [ObservableProperty]
    private string formComment = string.Empty;

    [ObservableProperty]
    private ObservableCollection<CustomerReviewFromMerchant> reviews = [];

    [ObservableProperty]
    private bool isLoadingList;

    [ObservableProperty]
    private bool isSubmitting;

    /// <summary>
    /// Edit fields are kept apart from FormRating and FormComment, so opening an edit leaves the
    /// draft of a new review untouched.
    /// </summary>
    [ObservableProperty]
    private bool isEditOpen;

    /// <summary>
    /// Held as text; BuildPayload parses it back to a long, and null or unparsable text gives a
    /// null id, which is how SubmitReviewAsync marks a new review.
    /// </summary>
    [ObservableProperty]
    private string? editingReviewId;

    [ObservableProperty]
    private int editRating;

    [ObservableProperty]
    private string editComment = string.Empty;

    [ObservableProperty]
    private bool isEditSubmitting;

    public static IReadOnlyList<string> SampleComments { get; } =
    [
        "Khách hàng dễ thương",
        "Khách hàng tiềm năng",
        "Đánh giá xấu khi chưa phản hồi lại cho quán",
        "Đánh giá không đúng sự thật",
        "Báo bồi hoàn không đúng",
    ];

    public CustomerReviewPageVM(
        IMerchantReviewService reviews,
        IPageNavigationService? nav = null)
    {
        _reviews = reviews;
        _nav = nav;
        foreach (var c in SampleComments)
            SuggestionChips.Add(c);
    }

    /// <summary>
    /// With a null argument the list is reloaded, but only if an earlier call set Order, so null
    /// refreshes the order already shown.
    /// </summary>
    public async void Load(MerchantOrder? merchantOrder)
    {
        if (merchantOrder == null)
        {
            await ReloadListAsync();
            return;
        }

        Order = merchantOrder;
        // Prefers the display id, then orderId, then an empty string.
        OrderInfoDisplayId = merchantOrder.displayOrderId ?? merchantOrder.orderId ?? "";
        CustomerNameDisplay = merchantOrder.customer?.name ?? "N/A";
        CustomerPhoneDisplay = merchantOrder.customer?.mobileNumber ?? "N/A";
        CustomerAddressDisplay = merchantOrder.customer?.address ?? "";

        // Clears the form so a rating typed for a previous order is not carried over.
        FormRating = 0;
        FormComment = string.Empty;
        await ReloadListAsync();
    }

    private async Task ReloadListAsync()
    {
        // Without an order there are no identifiers to search by, so the current list is left as
        // is.
        if (Order == null) return;

        IsLoadingList = true;
        try
        {
            var dto = new SearchCustomerReviewFromMerchantDto
            {
                orderId = Order.orderId ?? "",
                additionalOrderId = Order.displayOrderId ?? "",
                connectorIdx = Order.connectorIdx ?? "",
                orderSource = Order.orderSource.ToString(),
            };
            // A null result becomes an empty list, so Reviews is cleared rather than left stale;
            // the collection is replaced whole, raising one property change.
            var list = await _reviews.SearchCustomerReviewsAsync(dto) ?? [];
            Reviews = new ObservableCollection<CustomerReviewFromMerchant>(list);
        }
        finally
        {
            // Runs even if the search throws, so the loading indicator cannot stay on.
            IsLoadingList = false;
        }
    }

    [RelayCommand]
    private void SetFormStar(object? param)
    {
        // The star parameter may be any type; its text is parsed, so "4" or 4 both give 4, 7 is
        // clamped to 5, and a non-numeric parameter leaves the rating unchanged.
        if (int.TryParse(param?.ToString(), out var n))
            FormRating = Math.Clamp(n, 0, 5);
    }

    [RelayCommand]
    private void AppendSuggestion(string? text)
    {
        // Ignored while a submission is running so the comment cannot change under the request;
        // the chip text replaces FormComment entirely.
        if (string.IsNullOrEmpty(text) || IsSubmitting)
            return;
        FormComment = text;
    }

    [RelayCommand]
    private async Task SubmitReviewAsync()
    {
        if (Order == null) return;

        // Zero means no star was chosen, so the user is told and nothing is sent.
        if (FormRating == 0)
        {
            MessageBox.Show("Vui lòng chọn số sao đánh giá.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (string.IsNullOrWhiteSpace(FormComment))
        {
            MessageBox.Show("Vui lòng nhập nội dung đánh giá.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        IsSubmitting = true;
        try
        {
            // A null id makes the service treat this as a new review.
            var payload = BuildPayload(FormRating, FormComment, null);
            var saved = await _reviews.SaveCustomerReviewAsync(payload);
            // The service signals failure with null; the form keeps its content so the user can
            // retry.
            if (saved != null)
            {
                FormRating = 0;
                FormComment = string.Empty;
                DetailReviewNavigationState.MarkOrderMutated();
                await ReloadListAsync();
                ScrollToReviewsRequested?.Invoke();
            }
            else
                MessageBox.Show("Không thể gửi đánh giá.", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    private CustomerReviewFromMerchant BuildPayload(int rating, string comment, string? id)
    {
        // Relies on every caller having checked Order for null first, as both submit methods do.
        var o = Order!;
        // The id text "12" becomes 12 and null stays null; the comment is trimmed, and
        // whitespace-only text was already rejected by the callers.
        return new CustomerReviewFromMerchant
        {
            id = long.TryParse(id, out var rid) ? rid : null,
            orderId = o.orderId ?? "",
            additionalOrderId = o.displayOrderId ?? "",
            connectorIdx = o.connectorIdx ?? "",
            orderSource = o.orderSource.ToString(),
            merchantName = o.connectorMerchantName ?? "",
            customerName = o.customer?.name ?? "",
            customerPhone = o.customer?.mobileNumber ?? "",
            customerAddress = o.customer?.address ?? "",
            rating = rating,
            comment = comment.Trim(),
        };
    }

    [RelayCommand]
    private void OpenCommunity()
    {
        // The navigation service is optional in the constructor, so without it or an order this
        // does nothing.
        if (_nav == null || Order == null) return;
        _nav.NavigateTo<CustomerExternalReviewsPage, MerchantOrder>(Order);
    }

    [RelayCommand]
    private void OpenEdit(CustomerReviewFromMerchant review)
    {
        // A review with no id leaves EditingReviewId null, and SubmitEditAsync then returns
        // without saving.
        EditingReviewId = review.id?.ToString();
        EditRating = review.RatingInt;
        EditComment = review.comment ?? "";
        IsEditOpen = true;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditOpen = false;
        EditingReviewId = null;
        EditRating = 0;
        EditComment = string.Empty;
    }

    [RelayCommand]
    private void SetEditStar(object? param)
    {
        if (int.TryParse(param?.ToString(), out var n))
            EditRating = Math.Clamp(n, 0, 5);
    }

    [RelayCommand]
    private async Task SubmitEditAsync()
    {
        // With no id there is no existing review to update.
        if (Order == null || string.IsNullOrEmpty(EditingReviewId))
            return;

        if (EditRating == 0)
        {
            MessageBox.Show("Vui lòng chọn số sao đánh giá.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (string.IsNullOrWhiteSpace(EditComment))
        {
            MessageBox.Show("Vui lòng nhập nội dung đánh giá.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        IsEditSubmitting = true;
        try
        {
            var payload = BuildPayload(EditRating, EditComment, EditingReviewId);
            var updated = await _reviews.SaveCustomerReviewAsync(payload);
            if (updated != null)
            {
                // On success the edit dialog closes and its fields clear; on failure they stay
                // open for a retry.
                CancelEdit();
                DetailReviewNavigationState.MarkOrderMutated();
                await ReloadListAsync();
            }
            else
                MessageBox.Show("Không thể cập nhật đánh giá.", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsEditSubmitting = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmDeleteAsync(CustomerReviewFromMerchant? review)
    {
        // A review without a server id cannot be addressed for deletion, so nothing happens.
        if (review?.id == null)
            return;

        var confirm = await MaterialDialogHelper.ShowConfirmYesNoAsync(
            "Xoá đánh giá này?", "Xác nhận", "Đồng ý", "Không");
        // Any result other than true, including a dismissed dialog, cancels.
        if (confirm != true)
            return;

        // Success comes back as a bool; unlike the submit paths, no busy flag is set around this
        // call.
        var ok = await _reviews.DeleteCustomerReviewAsync(review.id.Value.ToString());
        if (ok)
        {
            DetailReviewNavigationState.MarkOrderMutated();
            await ReloadListAsync();
        }
        else
            MessageBox.Show("Không thể xoá đánh giá.", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
