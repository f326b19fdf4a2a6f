/*
 * Backs a page where a merchant rates and comments on the driver of one order, and edits or
 * deletes earlier reviews. Load stores the order, fills the driver display fields and fetches the
 * review list through the review service. Every successful create, edit or delete calls
 * DetailReviewNavigationState.MarkOrderMutated and then reloads the list from the service instead
 * of patching it locally. The new-review form (FormRating, FormComment) and the inline edit form
 * (Edit* fields) keep separate state, so editing an old review leaves a half-written new one
 * untouched.
 */
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Windows;

namespace Ralvelia.ViewModels.PageViewModels
{
    /// <summary>
    /// Gửi / sửa / xóa đánh giá tài xế cho đơn đã chọn.
    /// </summary>
    public partial class DriverReviewPageVM : ObservableObject
    {
        /// <summary>
        /// Shared by all instances; each instance copies these into its own SuggestionChips in the
        /// constructor.
        /// </summary>
        public static IReadOnlyList<string> SampleComments { get; } = new[]
        {
            "Tài xế thân thiện",
            "Giao hàng nhanh",
            "Giao hàng chậm",
            "Tài xế không liên lạc được",
            "Làm đổ/hư hàng",
            "Thái độ không tốt"
        };

        private readonly IMerchantReviewService _reviews;
        /// <summary>
        /// Optional; when it is null, OpenCommunity does nothing.
        /// </summary>
        private readonly IPageNavigationService? _nav;

        [ObservableProperty]
        private MerchantOrder? order;

        [ObservableProperty]
        private string orderInfoDisplayId = string.Empty;

        [ObservableProperty]
        private string driverNameDisplay = string.Empty;

        [ObservableProperty]
        private string driverPhoneDisplay = string.Empty;

        /// <summary>
        /// Zero means no star picked yet; both submit paths refuse to send a zero rating.
        /// </summary>
        [ObservableProperty]
        private int formRating;

        [ObservableProperty]
        private string formComment = string.Empty;

        [ObservableProperty]
        private bool isLoadingList;

        [ObservableProperty]
        private bool isSubmitting;

        /// <summary>
        /// Replaced with a new collection on each reload rather than cleared and refilled.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<DriverReviewFromMerchant> reviews = new();

        // Inline edit state
        [ObservableProperty]
        private bool isEditOpen;

        /// <summary>
        /// The review id kept as text; BuildPayload parses it back to a long when saving.
        /// </summary>
        [ObservableProperty]
        private string? editingReviewId;

        [ObservableProperty]
        private int editRating;

        [ObservableProperty]
        private string editComment = string.Empty;

        [ObservableProperty]
        private bool isEditSubmitting;

        public ObservableCollection<string> SuggestionChips { get; } = new();

        /// <summary>
        /// Fired after a review is submitted successfully so the page can
        /// scroll to the reviews list.
        /// </summary>
        public event Action? ScrollToReviewsRequested;

        public DriverReviewPageVM(IMerchantReviewService reviews, IPageNavigationService? nav = null)
        {
            _reviews = reviews;
            _nav = nav;

            foreach (var s in SampleComments) SuggestionChips.Add(s);
        }

        /// <summary>
        /// Called by host page after navigation.
        /// </summary>
        public async void Load(MerchantOrder? merchantOrder)
        {
            // A null argument keeps the current order and form and just refreshes its list, or
            // does nothing if no order was ever loaded.
            if (merchantOrder == null)
            {
                await ReloadListAsync();
                return;
            }

            Order = merchantOrder;
            OrderInfoDisplayId = merchantOrder.displayOrderId ?? merchantOrder.orderId ?? "";
            // The driver object wins over the delivery-partner fields, and "N/A" shows when both
            // are missing; BuildPayload uses the same order but sends an empty string instead.
            DriverNameDisplay = merchantOrder.driver?.name ?? merchantOrder.deliveryPartner?.driverName ?? "N/A";
            DriverPhoneDisplay = merchantOrder.driver?.mobileNumber ?? merchantOrder.deliveryPartner?.driverPhone ?? "N/A";
            FormRating = 0;
            FormComment = string.Empty;

            await ReloadListAsync();
        }

        private async Task ReloadListAsync()
        {
            // Without an order there is nothing to search by, so the list is left as it is.
            if (Order == null) return;
            IsLoadingList = true;
            try
            {
                var dto = new SearchDriverReviewFromMerchantDto
                {
                    orderId = Order.orderId ?? string.Empty,
                    additionalOrderId = Order.displayOrderId ?? string.Empty,
                    connectorIdx = Order.connectorIdx ?? string.Empty,
                    orderSource = Order.orderSource.ToString(),
                };
                // A null result from the service becomes an empty list, so the page shows no
                // reviews rather than failing.
                var list = await _reviews.SearchDriverReviewsAsync(dto) ?? new();
                Reviews = new ObservableCollection<DriverReviewFromMerchant>(list);
            }
            finally
            {
                // Runs even if the search throws, so the loading indicator never stays on; the
                // exception still reaches the caller.
                IsLoadingList = false;
            }
        }

        [RelayCommand]
        private void SetFormStar(object? param)
        {
            // The parameter arrives as an object (for example a string from XAML), so it goes
            // through ToString; "7" becomes 5, and text that does not parse leaves the rating
            // unchanged.
            if (int.TryParse(param?.ToString(), out var n))
                FormRating = Math.Clamp(n, 0, 5);
        }

        [RelayCommand]
        private void AppendSuggestion(string? text)
        {
            if (string.IsNullOrEmpty(text) || IsSubmitting) return;
            // Replaces the whole comment with the chip text rather than adding to it, and is
            // ignored while a submit is in flight.
            FormComment = text;
        }

        [RelayCommand]
        private async Task SubmitReviewAsync()
        {
            if (Order == null) return;
            if (FormRating == 0)
            {
                MessageBox.Show("Vui lòng chọn số sao đánh giá.", "Thông báo",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(FormComment))
            {
                MessageBox.Show("Vui lòng nhập nội dung đánh giá.", "Thông báo",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            IsSubmitting = true;
            try
            {
                // A null id tells BuildPayload to leave id empty, so the save creates a new
                // review.
                var payload = BuildPayload(FormRating, FormComment, null);
                var created = await _reviews.SaveDriverReviewAsync(payload);
                if (created != null)
                {
                    // The form is cleared only on success; after a failure the user keeps what
                    // they typed.
                    FormRating = 0;
                    FormComment = string.Empty;
                    DetailReviewNavigationState.MarkOrderMutated();
                    // The reload comes before the scroll event so the page scrolls to a list that
                    // already holds the new review.
                    await ReloadListAsync();
                    ScrollToReviewsRequested?.Invoke();
                }
                else
                {
                    MessageBox.Show("Không thể gửi đánh giá.", "Lỗi",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                IsSubmitting = false;
            }
        }

        private DriverReviewFromMerchant BuildPayload(int rating, string comment, string? id)
        {
            // Assumes the caller has already checked Order for null, as both submit commands do.
            var o = Order!;
            return new DriverReviewFromMerchant
            {
                id = string.IsNullOrEmpty(id) ? null : (long.TryParse(id, out var l) ? l : null),
                orderId = o.orderId ?? string.Empty,
                additionalOrderId = o.displayOrderId ?? string.Empty,
                connectorIdx = o.connectorIdx ?? string.Empty,
                orderSource = o.orderSource.ToString(),
                merchantName = o.connectorMerchantName ?? string.Empty,
                driverName = o.driver?.name ?? o.deliveryPartner?.driverName ?? string.Empty,
                driverPhone = o.driver?.mobileNumber ?? o.deliveryPartner?.driverPhone ?? string.Empty,
                rating = rating,
                comment = comment.Trim(),
            };
        }

        [RelayCommand]
        private void OpenCommunity()
        {
            if (_nav == null || Order == null) return;
            // Opens the external driver reviews page with the current order as its argument.
            _nav.NavigateTo<DriverExternalReviewsPage, MerchantOrder>(Order);
        }

        // ── Edit ──────────────────────────────────────────────

        [RelayCommand]
        private void OpenEdit(DriverReviewFromMerchant review)
        {
            // Converts the numeric id to text; a review with no id gives null here, and SubmitEdit
            // then refuses to run.
            EditingReviewId = review.id?.ToString();
            EditRating = review.RatingInt;
            EditComment = review.comment ?? "";
            IsEditOpen = true;
        }

        [RelayCommand]
        private void CancelEdit()
        {
            // Also called after a successful edit, so it is the one place that resets all edit
            // state.
            IsEditOpen = false;
            EditingReviewId = null;
            EditRating = 0;
            EditComment = string.Empty;
        }

        [RelayCommand]
        private void SetEditStar(object? param)
        {
            // Same parsing and 0 to 5 clamp as SetFormStar, but for the edit form.
            if (int.TryParse(param?.ToString(), out var n))
                EditRating = Math.Clamp(n, 0, 5);
        }

        [RelayCommand]
        private async Task SubmitEditAsync()
        {
            // Needs both an order and a review id, since an empty id would make BuildPayload
            // create a new review instead of updating one.
            if (Order == null || string.IsNullOrEmpty(EditingReviewId)) return;
            if (EditRating == 0)
            {
                MessageBox.Show("Vui lòng chọn số sao đánh giá.", "Thông báo",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(EditComment))
            {
                MessageBox.Show("Vui lòng nhập nội dung đánh giá.", "Thông báo",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            IsEditSubmitting = true;
            try
            {
                // Uses the same save call as a new review; the non-null id is what makes it an
                // update.
                var payload = BuildPayload(EditRating, EditComment, EditingReviewId);
                var updated = await _reviews.SaveDriverReviewAsync(payload);
                if (updated != null)
                {
                    CancelEdit();
                    DetailReviewNavigationState.MarkOrderMutated();
                    await ReloadListAsync();
                }
                else
                {
                    MessageBox.Show("Không thể cập nhật đánh giá.", "Lỗi",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                IsEditSubmitting = false;
            }
        }

        [RelayCommand]
        private async Task ConfirmDeleteAsync(DriverReviewFromMerchant review)
        {
            // A review without an id cannot be addressed on the server, so it is skipped before
            // any dialog appears.
            if (!review.id.HasValue) return;
            var confirm = await MaterialDialogHelper.ShowConfirmYesNoAsync(
                "Xoá đánh giá này?", "Xác nhận", "Đồng ý", "Không");
            // Both a "no" answer and a null result count as not confirmed.
            if (confirm != true) return;

            // Unlike the submit paths, deleting sets no busy flag, so nothing here stops a second
            // delete during this call.
            var ok = await _reviews.DeleteDriverReviewAsync(review.id.Value.ToString());
            if (ok)
            {
                DetailReviewNavigationState.MarkOrderMutated();
                await ReloadListAsync();
            }
            else
            {
                MessageBox.Show("Không thể xoá đánh giá.", "Lỗi",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
