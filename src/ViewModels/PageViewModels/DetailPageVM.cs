/*
 * Holds the bindable state of the order detail page: the loaded MerchantOrder, many visibility
 * flags for sections and buttons, busy flags for in-flight actions, flags that open modals,
 * generated QR bitmaps and guards for the printer-selection lists. Each [ObservableProperty] field
 * gets a generated public property from CommunityToolkit.Mvvm that raises PropertyChanged, so the
 * view binds to those properties and code must assign them rather than the fields. Plain private
 * fields such as the polling timers, the payment cancellation source and the recursion guards
 * raise no notification and only carry state between operations. The class is partial because the
 * source generator adds the properties in a generated part.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Navigation;
using Ralvelia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using QRCoder;
using SystemProcess = System.Diagnostics.Process;

namespace Ralvelia.ViewModels.PageViewModels;

/// <summary>
/// View model for the Detail page.
/// </summary>
public partial class DetailPageVM : ObservableObject
{
    /// <summary>
    /// Compile-time constant, so its text is fixed in the build and changing the wording needs a
    /// recompile.
    /// </summary>
    private const string HoTroConfirmCompleteFallbackMessage = "Không thể đánh dấu đơn này đã hoàn thành. Lưu ý, khi thanh toán gói sử dụng phải có email khách và gia hạn cho từng tài khoản. Đồng thời gói sử dụng của tài khoản mới không được khác gói hiện tại nếu gói sử dụng hiện tại còn thời hạn";

    /// <summary>
    /// Only the order service is non-nullable; the navigation, printer and label printer services
    /// below are nullable, so each use of them has to null-check or use ?. first.
    /// </summary>
    private readonly IOrderService _orderService;
    private readonly IPageNavigationService? _navigationService;
    private readonly IPrinterService? _printerService;
    private readonly ILabelPrinterService? _labelPrinterService;
    /// <summary>
    /// DispatcherTimer raises Tick on the dispatcher thread it belongs to, so a tick handler can
    /// set the bound properties directly; the field stays null until a timer is created.
    /// </summary>
    private DispatcherTimer? _deliveryPollingTimer;

    /// <summary>
    /// The generator turns this field into MerchantOrderObj; assign that property, because writing
    /// the field directly skips PropertyChanged and the view keeps showing the old order.
    /// </summary>
    [ObservableProperty]
    private MerchantOrder merchantOrderObj;

    [ObservableProperty]
    private bool showTotalBeforePrepaidInfo;

    [ObservableProperty]
    private bool isRestoOrWebsite;

    [ObservableProperty]
    private bool isOrderCompleted;

    [ObservableProperty]
    private bool isOrderCanceled;

    [ObservableProperty]
    private bool isOrderActive;

    [ObservableProperty]
    private bool showCustomerInfo;

    [ObservableProperty]
    private bool showDriverInfo;

    [ObservableProperty]
    private bool showDeliverySearching;

    [ObservableProperty]
    private bool showDeliveryInfo;

    [ObservableProperty]
    private bool showCancelButton;

    [ObservableProperty]
    private bool showCancelCompletedButton;

    /// <summary>
    /// Plain field, not observable: changing it notifies nothing, so any visible effect has to go
    /// through the observable flags.
    /// </summary>
    private bool _isCancelCompletedMode = false;

    [ObservableProperty]
    private bool showEditButton;

    [ObservableProperty]
    private bool showPayButton;

    [ObservableProperty]
    private bool showDeliveryButton;

    [ObservableProperty]
    private bool showReOrderButton;

    [ObservableProperty]
    private bool showVietQrSection;

    [ObservableProperty]
    private bool showCompanyInfo;

    [ObservableProperty]
    private bool showPrepaidInfo;

    [ObservableProperty]
    private bool showMerchantFee;

    [ObservableProperty]
    private bool showTaxFee;

    [ObservableProperty]
    private bool showOrderNote;

    [ObservableProperty]
    private bool showSecondaryOrderNote;

    [ObservableProperty]
    private bool showCancelReason;

    [ObservableProperty]
    private bool showMergedOrderInfo;

    [ObservableProperty]
    private bool showOrderIndexRow;

    [ObservableProperty]
    private bool showActionButtons;

    /// <summary>
    /// Hiển thị nút Hoàn thành đơn merchant (chuẩn) — tách riêng khỏi nhóm đối soát (<see cref="ShowManualCompleteButton"/>).
    /// </summary>
    [ObservableProperty]
    private bool showCompleteOrderButton;

    [ObservableProperty]
    private bool hasDiscounts;

    [ObservableProperty]
    private bool hasSurcharges;

    /// <summary>
    /// When true, uses “Còn phải trả” label for merchant remain amount row.
    /// </summary>
    [ObservableProperty]
    private bool showRemainAmountInsteadOfSurchargeLabel;

    [ObservableProperty]
    private bool showStaffName;

    [ObservableProperty]
    private bool showDishFormulaButton;

    [ObservableProperty]
    private bool showShareButton;

    [ObservableProperty]
    private bool showPrepaidButton;

    [ObservableProperty]
    private bool showKDeliveryActionButton;

    [ObservableProperty]
    private bool showKDeliveryCancelButton;

    [ObservableProperty]
    private bool isKDeliveryActionLoading;

    [ObservableProperty]
    private bool isHoTroAccount;

    [ObservableProperty]
    private bool showShippingMethodLabel;

    [ObservableProperty]
    private bool showElectronicInvoiceSection;

    [ObservableProperty]
    private bool isElectronicInvoiceIssued;

    [ObservableProperty]
    private bool isInvoiceInfoModalVisible;

    [ObservableProperty]
    private bool hasInvoiceData;

    [ObservableProperty]
    private bool isInvoiceAutoSigned;

    [ObservableProperty]
    private bool showInvoicePrivateCode;

    [ObservableProperty]
    private bool showViewInvoiceButton;

    [ObservableProperty]
    private bool showTimeUsageBillingSection;

    [ObservableProperty]
    private bool isCalculatingTimeUsage;

    /// <summary>
    /// True nếu đã một lần tính lại tiền theo giờ sử dụng (hoàn tất) — khóa ô nhập thời gian; hiển thị nút in lại khi đủ điều kiện.
    /// </summary>
    [ObservableProperty]
    private bool isOrderAmountFinalized;

    [ObservableProperty]
    private bool showComboHourlySection;

    [ObservableProperty]
    private bool canChangeComboOrderTime;

    [ObservableProperty]
    private bool isComboCountdownExpired;

    [ObservableProperty]
    private bool isComboCountdownWarning;

    [ObservableProperty]
    private bool isComboNotStartedYet;

    /// <summary>
    /// Hourly single combo: minimum-hour surcharge amount from API; extended when rental passes 24h ceiling.
    /// </summary>
    private double? _singleHourlyComboMinimumHourUsage;

    /// <summary>
    /// Đếm ngược tải lại đơn khi gói giờ còn to-from > 5 phút (tắt khi order complete/cancel).
    /// </summary>
    private DispatcherTimer? _comboCountdownTimer;

    [ObservableProperty]
    private bool canChangeOrderTime;

    [ObservableProperty]
    private bool isChangeOrderTimeModalVisible;

    [ObservableProperty]
    private bool isChangingOrderTime;

    [ObservableProperty]
    private bool changeTimeEmployeeNameError;

    /// <summary>
    /// When true, the order end time may change only the time portion of <see cref="MerchantOrder.EstimatedEndedOn"/> (calendar date stays unchanged).
    /// </summary>
    [ObservableProperty]
    private bool changeTimeStartDateError;

    /// <summary>
    /// Nullable, so null is the unselected state and is distinct from every real date.
    /// </summary>
    [ObservableProperty]
    private DateTime? changeTimeEndDate;

    [ObservableProperty]
    private bool changeTimeEndDateError;

    /// <summary>
    /// True when <see cref="ChangeTimeEndDate"/> has a value (used to toggle button style).
    /// </summary>
    [ObservableProperty]
    private bool hasChangeTimeEndDate;

    /// <summary>
    /// True when <see cref="MerchantOrder.EstimatedEndedOn"/> had a value when the modal opened (time-only edit applies to end time only).
    /// </summary>
    [ObservableProperty]
    private bool originalOrderHasEndTime;

    /// <summary>
    /// True when modal is used to change combo duration end time.
    /// </summary>
    [ObservableProperty]
    private bool isComboTimeChangeMode;

    [ObservableProperty]
    private bool isPaymentModalVisible;

    /// <summary>
    /// An int field starts at 0, so segment index 0 is the starting state until something assigns
    /// another value.
    /// </summary>
    [ObservableProperty]
    private int paymentSegmentIndex;

    /// <summary>
    /// An enum field starts at its zero value until it is assigned.
    /// </summary>
    [ObservableProperty]
    private OtherPaymentSubOption otherPaymentSubOption;

    // Shared QR states for both payment and confirm modals
    [ObservableProperty]
    private bool isGeneratingDynamicQr;

    [ObservableProperty]
    private bool hasDynamicQrCode;

    /// <summary>
    /// Null until an image is set. A BitmapImage built off the UI thread has to be frozen before
    /// the view can render it.
    /// </summary>
    [ObservableProperty]
    private BitmapImage? dynamicQrCodeImage;

    [ObservableProperty]
    private bool showPaymentSuccessIcon;

    [ObservableProperty]
    private bool showDynamicQrSection;

    // Offline QR states - only for payment modal (not synced between modals)
    [ObservableProperty]
    private bool showVietQrOfflineSection;

    [ObservableProperty]
    private bool isGeneratingPaymentVietQr;

    [ObservableProperty]
    private bool hasPaymentVietQrCode;

    [ObservableProperty]
    private BitmapImage? paymentVietQrCodeImage;

    [ObservableProperty]
    private bool showManualCompleteButton;

    [ObservableProperty]
    private bool isManualCompleteModalVisible;

    [ObservableProperty]
    private bool showCashDrawerResult;

    /// <summary>
    /// Explicit false matches the default bool value; the flag only changes when assigned through
    /// IsCashDrawerOpening.
    /// </summary>
    [ObservableProperty]
    private bool isCashDrawerOpening = false;

    [ObservableProperty]
    private bool cashDrawerOpenedSuccessfully = false;

    /// <summary>
    /// Cancelling this source is the way to signal payment polling to stop. It starts null, and if
    /// it is replaced without being cancelled, any loop still holding the earlier token keeps
    /// running.
    /// </summary>
    private CancellationTokenSource? _paymentPollingCts = null;

    [ObservableProperty]
    private bool isCancelModalVisible;

    [ObservableProperty]
    private bool isConfirmKDeliveryCancelModalVisible;

    /// <summary>
    /// Validation flags kept as plain fields: setting them raises no PropertyChanged, so a view
    /// bound to them would not refresh on its own.
    /// </summary>
    private bool _cancelEmployeeNameError;
    private bool _customCancelReasonError; // Error flag for custom reason field

    [ObservableProperty]
    private bool isMarkingComplete;

    [ObservableProperty]
    private bool isCanceling;

    [ObservableProperty]
    private bool isCancelingDeliveryPartner;

    [ObservableProperty]
    private bool isLoadingDelivery;

    [ObservableProperty]
    private bool isGeneratingQr;

    [ObservableProperty]
    private bool isDuplicatingOrder;

    [ObservableProperty]
    private bool showSnackbar;

    [ObservableProperty]
    private bool showDriverPickupTime;

    [ObservableProperty]
    private bool showActualShipFee;

    [ObservableProperty]
    private bool showGrabSupportLink;

    [ObservableProperty]
    private bool showCancelDeliveryPartnerButton;

    // ── Grab timer "Phương tiện dự kiến" opt adjust ──────────────────────────
    private const int GrabOptInitTotalSeconds = 500;
    /// <summary>
    /// Consts named in seconds; being const, their values are compiled into every place that uses
    /// them.
    /// </summary>
    private const int GrabOptDefaultMaxIncrementSeconds = 20;
    private const int GrabOptDefaultMaxDecrementSeconds = 59;
    /// <summary>
    /// Starts at GrabOptInitTotalSeconds, 500 s, which reads as 8:20 in minutes and seconds. It is
    /// a plain field, so changing it does not update the view by itself.
    /// </summary>
    private int _grabOptDisplayTotalSeconds = GrabOptInitTotalSeconds;

    [ObservableProperty]
    private bool showGrabEstimateOptSection;
    [ObservableProperty]
    private bool grabOptDecreaseEnabled;

    [ObservableProperty]
    private bool grabOptIncreaseEnabled;

    [ObservableProperty]
    private bool showGrabOptConfirmButton;

    [ObservableProperty]
    private bool isLoadingGrabAdjustOpt;
    // ── End Grab opt ──────────────────────────────────────────────────────────

    [ObservableProperty]
    private bool showDriverReviewButton;

    [ObservableProperty]
    private bool showCustomerReviewButton;

    [ObservableProperty]
    private bool showCustomerAnalysisButton;

    [ObservableProperty]
    private bool showDriverPlatformRating;

    /// <summary>
    /// Plain backing field; writing it raises no PropertyChanged.
    /// </summary>
    private double _driverPlatformRatingValueBacking;

    [ObservableProperty]
    private bool showConnectorMerchantName;

    [ObservableProperty]
    private bool showJalnoroReceiveTime;

    [ObservableProperty]
    private bool showExpectedDeliveryTime;

    [ObservableProperty]
    private bool showPickupTime;

    [ObservableProperty]
    private bool showVatIncludedSection;

    [ObservableProperty]
    private bool showDriverSection;

    [ObservableProperty]
    private bool showShippingSection;

    [ObservableProperty]
    private bool showPaymentTypeBadge;

    [ObservableProperty]
    private bool showEditPaymentTypeButton;

    [ObservableProperty]
    private bool showApproveWebOrderButton;

    [ObservableProperty]
    private bool isApprovingWebOrder;

    [ObservableProperty]
    private bool showMarkOrderReadyButton;

    [ObservableProperty]
    private bool isMarkingOrderReady;

    /// <summary>
    /// Null until set; while null, an equality check against any non-null order id is false.
    /// </summary>
    private string? _markedReadyOrderId;

    [ObservableProperty]
    private bool showPaymentStatusPending;

    [ObservableProperty]
    private bool showPaymentStatusPaid;

    /// <summary>
    /// Plain flag with no change notification, so bindings can't track it.
    /// </summary>
    private bool _canSeeOrderPriceDetails;

    [ObservableProperty]
    private bool showCompleteMerchantStaff;

    /// <summary>
    /// Nullable float; null means no distance value is present, which is different from a distance
    /// of 0.
    /// </summary>
    [ObservableProperty]
    private float? distanceToMerchant;

    [ObservableProperty]
    private bool showCustomerName;

    [ObservableProperty]
    private bool showDistanceBadge;

    [ObservableProperty]
    private bool showCustomerBadge;

    [ObservableProperty]
    private bool showNewCustomerBadge;

    [ObservableProperty]
    private bool showCustomerPhoneChip;

    [ObservableProperty]
    private bool showRevealSpfPhoneButton;

    [ObservableProperty]
    private bool isRevealingCustomerPhone;

    [ObservableProperty]
    private bool showCustomerEmailBySource;

    [ObservableProperty]
    private bool showCustomerAddressBySource;

    [ObservableProperty]
    private bool showCustomerRating;

    /// <summary>
    /// A float field starts at 0 until a rating is assigned.
    /// </summary>
    [ObservableProperty]
    private float customerRatingValue;

    [ObservableProperty]
    private bool isRatingInfoModalVisible;

    [ObservableProperty]
    private bool showShipFee;

    [ObservableProperty]
    private bool hasVietQrCode;

    [ObservableProperty]
    private BitmapImage? vietQrCodeImage;

    [ObservableProperty]
    private bool showContactSubscribeQrOffline;

    [ObservableProperty]
    private bool showInvoiceQrSection;

    [ObservableProperty]
    private bool isInvoiceQrExpanded;

    /// <summary>
    /// Besides its own notification, a change here also raises PropertyChanged for
    /// InvoiceQrValueDiffSeparator and InvoiceQrValueDiffNote, so bindings on those two names
    /// re-read them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InvoiceQrValueDiffSeparator))]
    [NotifyPropertyChangedFor(nameof(InvoiceQrValueDiffNote))]
    private bool showInvoiceQrValueDiffNote;

    [ObservableProperty]
    private BitmapImage? invoiceQrCodeImage;

    [ObservableProperty]
    private bool showFeedbackSection;

    [ObservableProperty]
    private bool isFeedbackExpanded;

    [ObservableProperty]
    private BitmapImage? feedbackQrCodeImage;

    [ObservableProperty]
    private bool showLoyaltyQrSection;

    [ObservableProperty]
    private bool isLoyaltyQrExpanded;

    [ObservableProperty]
    private BitmapImage? loyaltyQrCodeImage;

    #region Print Properties

    [ObservableProperty]
    private bool isPrintingOrder;

    [ObservableProperty]
    private bool isPrintingQRCode;

    [ObservableProperty]
    private bool isPrintingLabel;

    [ObservableProperty]
    private bool showPrintButtons;

    [ObservableProperty]
    private bool showPrintEditedButton;

    [ObservableProperty]
    private bool showPrintCancelButton;

    [ObservableProperty]
    private bool showPrintLabelButton;

    [ObservableProperty]
    private bool showPrintLabelAllButton;

    [ObservableProperty]
    private bool isPrintEditedModalVisible;

    [ObservableProperty]
    private bool isSelectBillPrinterModalVisible;

    /// <summary>
    /// Paired with _isUpdatingSelectAllBillPrinters: while that guard is true, a change to this
    /// flag and a change to a single printer's IsSelected must not trigger each other again.
    /// </summary>
    [ObservableProperty]
    private bool selectAllBillPrinters;

    /// <summary>
    /// Avoid recursion: item handler / SelectAll sync must not run easing or set <see cref="IndividualBillPrinterInfo.IsSelected"/> again during updates.
    /// </summary>
    private bool _isUpdatingSelectAllBillPrinters;

    [ObservableProperty]
    private bool isCancelPrinterModalVisible;

    /// <summary>
    /// Works with _isUpdatingSelectAllCancelPrinters the same way as the bill printer pair, so that
    /// a bulk select does not loop back through each row's handler.
    /// </summary>
    [ObservableProperty]
    private bool selectAllCancelPrinters;

    /// <summary>
    /// Avoid recursion: item handler / SelectAll sync must not run easing or set <see cref="IndividualCancelPrinterInfo.IsSelected"/> again during updates.
    /// </summary>
    private bool _isUpdatingSelectAllCancelPrinters;

    [ObservableProperty]
    private bool isLabelSelectModalVisible;

    [ObservableProperty]
    private bool isSelectLabelPrinterModalVisible;

    /// <summary>
    /// Paired with _isUpdatingSelectAllLabelPrinters and SelectAllLabelPrintersOnPropertyChanged;
    /// the guard keeps updates of the label printer rows from re-entering this flag's sync.
    /// </summary>
    [ObservableProperty]
    private bool selectAllLabelPrinters;

    /// <summary>
    /// Guard so SelectAll binding / <see cref="SelectAllLabelPrintersOnPropertyChanged"/> do not recurse while updating label printer rows.
    /// </summary>
    private bool _isUpdatingSelectAllLabelPrinters;

    /// <summary>
    /// Set when the user chooses a sticker (SpecialType 2) on the label picker; the printer modal prints this number only.
    /// </summary>
    private int? _pendingLabelNumberToPrint;

    #endregion

    #region Prepaid Properties

    /// <summary>
    /// Each modal has its own visibility flag, so more than one can be true at the same time unless
    /// code clears the others.
    /// </summary>
    [ObservableProperty]
    private bool isPrepaidModalVisible;

    [ObservableProperty]
    private bool isMarkingPrepaid;

    [ObservableProperty]
    private bool isPrepaidGeneratingQr;

    [ObservableProperty]
    private bool hasPrepaidVietQrCode;

    [ObservableProperty]
    private BitmapImage? prepaidVietQrCodeImage;

    [ObservableProperty]
    private bool showPrepaidQrRegistration;

    [ObservableProperty]
    private bool showPrepaidQrSection;

    [ObservableProperty]
    private bool showCompletedPrepaidSection;

    /// <summary>
    /// Only for order Restaurant
    /// </summary>
    [ObservableProperty]
    private bool showPaidOnCompleteGroup;

    [ObservableProperty]
    private bool showPaidOnCompleteSingleRow;

    // Polling state
    private bool _isDeliveryPollingInProgress;
    /// <summary>
    /// Plain fields alongside _isDeliveryPollingInProgress; both ids are null until polling state
    /// is stored, and changing them notifies nothing.
    /// </summary>
    private string? _pollingOrderId;
    private string? _pollingDeliveryId;
    #endregion
}
