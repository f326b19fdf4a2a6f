using Ralvelia.Models;
using Ralvelia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Ralvelia.ViewModels.PageViewModels;

/// <summary>
/// ViewModel cho trang Chi tiết đơn hàng
/// </summary>
public partial class DetailPageVM : ObservableObject
{
    /// <summary>
    /// Button chỉnh sửa PaymentType có hiển thị hay không
    /// </summary>
    [ObservableProperty]
    private bool showEditPaymentTypeButton;

    /// <summary>
    /// Button Xác nhận đơn web có hiển thị hay không (đơn Fastfood Web)
    /// </summary>
    [ObservableProperty]
    private bool showApproveWebOrderButton;

    /// <summary>
    /// Button Xác nhận đơn web có đang loading không
    /// </summary>
    [ObservableProperty]
    private bool isApprovingWebOrder;

    /// <summary>
    /// Button Đánh dấu hoàn tất có hiển thị hay không (đơn Fastfood Web)
    /// </summary>
    [ObservableProperty]
    private bool showMarkOrderReadyButton;

    /// <summary>
    /// Button Đánh dấu hoàn tất có đang loading không
    /// </summary>
    [ObservableProperty]
    private bool isMarkingOrderReady;

    #region Badge hiển thị PaymentType
    /// <summary>
    /// Text hiển thị trên badge (Tiền mặt/Chuyển khoản/Tại quán)
    /// </summary>
    [ObservableProperty]
    private string paymentTypeBadgeText;

    /// <summary>
    /// Icon Path Data hiển thị trên badge (Material Design style)
    /// </summary>
    [ObservableProperty]
    private string paymentTypeBadgeIcon;

    /// <summary>
    /// Trạng thái thanh toán của đơn hàng
    /// </summary>
    [ObservableProperty]
    private bool showPaymentStatusPending;  // Hiển thị text "Chưa thanh toán"

    /// <summary>
    /// Set by the view model alongside ShowPaymentStatusPending; the two flags choose between the
    /// unpaid and paid text for the payment status badge.
    /// </summary>
    [ObservableProperty]
    private bool showPaymentStatusPaid;     // Hiển thị text "Đã thanh toán"
    #endregion

    #region Badge hiển thị tên nhân viên Merchant đã hoàn thành đơn hàng
    /// <summary>
    /// Text hiển thị trên giá trị của Merchant staff (Tên nhân viên / Không có)
    /// </summary>
    [ObservableProperty]
    private string completeMerchantStaffDisplay;

    /// <summary>
    /// Controls whether the row for the staff member who completed the order is visible, separately
    /// from the text in CompleteMerchantStaffDisplay.
    /// </summary>
    [ObservableProperty]
    private bool showCompleteMerchantStaff;
    #endregion

    #region Hiển thị lý do hủy đơn
    /// <summary>
    /// Hiển thị tên lý do hủy đơn (ví dụ: "Khách không liên lạc được")
    /// </summary>
    [ObservableProperty]
    private string cancelReasonName;

    /// <summary>
    /// Hiển thị mô tả chi tiết lý do hủy đơn
    /// </summary>
    [ObservableProperty]
    private string cancelReasonText;
    #endregion

    #region Hiển thị badge xa khách hàng
    /// <summary>
    /// Khoảng cách đến nhà hàng (km)
    /// </summary>
    [ObservableProperty]
    private float? distanceToMerchant;

    /// <summary>
    /// Hiển thị tên khách hàng
    /// </summary>
    [ObservableProperty]
    private bool showCustomerName;

    /// <summary>
    /// Controls whether the distance badge is visible; DistanceToMerchant is nullable, so a missing
    /// distance should leave this false rather than show an empty badge.
    /// </summary>
    [ObservableProperty]
    private bool showDistanceBadge;
    #endregion

    #region Hiển thị lịch sử mua hàng của khách hàng
    /// <summary>
    /// Hiển thị badge lịch sử mua hàng của khách hàng
    /// </summary>
    [ObservableProperty]
    private bool showCustomerBadge;

    /// <summary>
    /// The text, icon, background, border and foreground of the purchase-history badge are bound as
    /// strings, so the colours must be values the WPF brush converter accepts.
    /// </summary>
    [ObservableProperty]
    private string customerBadgeText;

    [ObservableProperty]
    private string customerBadgeIcon;

    [ObservableProperty]
    private string customerBadgeBackground;

    [ObservableProperty]
    private string customerBadgeBorder;

    [ObservableProperty]
    private string customerBadgeForeground;

    /// <summary>
    /// Shown instead of the history badge when the customer has no purchase history.
    /// </summary>
    [ObservableProperty]
    private bool showNewCustomerBadge;
    #endregion

    #region Hiển thị thông tin khách hàng
    /// <summary>
    /// Hiển thị thông tin phone khách hàng bên dưới tên khách hàng
    /// </summary>
    [ObservableProperty]
    private bool showCustomerPhoneChip;

    /// <summary>
    /// Hiển thị button hiện số điện thoại của khách hàng
    /// </summary>
    [ObservableProperty]
    private bool showRevealSpfPhoneButton;

    /// <summary>
    /// Hiển thị thông tin email khách hàng bên dưới tên khách hàng
    /// </summary>
    [ObservableProperty]
    private bool showCustomerEmailBySource;

    /// <summary>
    /// Hiển thị thông tin địa chỉ khách hàng
    /// </summary>
    [ObservableProperty]
    private bool showCustomerAddressBySource;

    /// <summary>
    /// True while a request to reveal the customer's phone number is in progress; the view can use
    /// it to show loading on the reveal button.
    /// </summary>
    [ObservableProperty]
    private bool isRevealingCustomerPhone;
    #endregion

    #region Hiển thị rating của khách hàng
    /// <summary>
    /// Hiển thị thông tin rating khách hàng bên dưới số điện thoại khách hàng
    /// </summary>
    [ObservableProperty]
    private bool showCustomerRating;

    /// <summary>
    /// The numeric rating, shown next to the star string in CustomerRatingStars.
    /// </summary>
    [ObservableProperty]
    private float customerRatingValue;

    [ObservableProperty]
    private string customerRatingStars;

    /// <summary>
    /// Controls whether the dialog explaining the customer rating is open.
    /// </summary>
    [ObservableProperty]
    private bool isRatingInfoModalVisible;
    #endregion

    /// <summary>
    /// Holds the formatted shipping fee text; it is shown only while ShowShipFee is true.
    /// </summary>
    [ObservableProperty]
    private string shipFeeDisplay;

    /// <summary>
    /// Hiển thị tiền phí ship dưới phương thức thanh toán
    /// </summary>
    [ObservableProperty]
    private bool showShipFee;

    /// <summary>
    /// Holds the QR code content for the payment section of the order; it is kept as a string and
    /// the view renders it as a QR image.
    /// </summary>
    [ObservableProperty]
    private string vietQrCode;
}
