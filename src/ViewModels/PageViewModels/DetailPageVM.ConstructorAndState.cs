/*
 * Holds the state behind an order detail page. The constructor stores the order, navigation and
 * printer services, and many generated observable properties hold what the view binds to: display
 * strings, order line collections, and the inputs for the payment, cancel, prepaid and printer
 * modals. A multi-payment sub-panel is owned here, and its IsEnabled and CanSubmit changes are
 * forwarded as change notifications for the computed payment properties that read it.
 * BuildCompletedPrepaidSection turns a completed order's prepaid list and totals into visibility
 * flags, display rows and an on-complete amount. The remaining computed properties decide when
 * each payment and printer modal's confirm button is enabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.DialogViewModels;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class DetailPageVM : ObservableObject
    {
        /// <summary>
        /// Only the order service is required; the navigation, printer and label printer services
        /// default to null, so any code that uses them has to cope with their absence.
        /// </summary>
        public DetailPageVM(IOrderService orderService, IPageNavigationService? navigationService = null, IPrinterService? printerService = null, ILabelPrinterService? labelPrinterService = null)
        {
            _orderService = orderService;
            _navigationService = navigationService;
            _printerService = printerService;
            _labelPrinterService = labelPrinterService;
            // MultiPayment is created by its property initializer, which runs before this
            // constructor body, so it is non-null here. The handler reacts only to IsEnabled and
            // CanSubmit, the two panel properties that the computed payment flags below read.
            MultiPayment.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MultiPaymentMethodPanelVM.IsEnabled) ||
                    e.PropertyName == nameof(MultiPaymentMethodPanelVM.CanSubmit))
                {
                    RaiseMultiPaymentDependentProperties();
                }
            };
        }

        /// <summary>
        /// Each [ObservableProperty] field makes the CommunityToolkit source generator emit a
        /// public property with a capitalized name (sourcePage becomes SourcePage) that raises
        /// PropertyChanged when set. Writing the lowercase field directly raises nothing, so code
        /// should assign through the generated property.
        /// </summary>
        [ObservableProperty]
        private string sourcePage = string.Empty;

        [ObservableProperty]
        private string orderSourceDisplay = string.Empty;

        [ObservableProperty]
        private string orderStatusDisplay = string.Empty;

        [ObservableProperty]
        private string printStatusDisplay = string.Empty;

        [ObservableProperty]
        private string printLabelStatusDisplay = string.Empty;

        [ObservableProperty]
        private string orderTimeDisplay = string.Empty;

        [ObservableProperty]
        private string pickupTimeDisplay = string.Empty;

        [ObservableProperty]
        private string completeTimeDisplay = string.Empty;

        [ObservableProperty]
        private string canceledTimeDisplay = string.Empty;

        /// <summary>
        /// Money totals start as "0" rather than empty, so the totals area shows a number before
        /// any order has been loaded.
        /// </summary>
        [ObservableProperty]
        private string totalDisplay = "0";

        [ObservableProperty]
        private string subTotalDisplay = "0";

        [ObservableProperty]
        private string merchantFeeDisplay = string.Empty;

        [ObservableProperty]
        private string taxFeeDisplay = string.Empty;

        [ObservableProperty]
        private string prepaidAmountDisplay = string.Empty;

        [ObservableProperty]
        private string remainingAmountDisplay = string.Empty;

        [ObservableProperty]
        private string totalBeforePrepaidDisplay = string.Empty;

        [ObservableProperty]
        private string companyName = string.Empty;

        [ObservableProperty]
        private List<string> companyInfoDetailLines = new();

        [ObservableProperty]
        private string primaryOrderNote = string.Empty;

        [ObservableProperty]
        private string secondaryOrderNote = string.Empty;

        [ObservableProperty]
        private string orderIndexValueDisplay = string.Empty;

        [ObservableProperty]
        private string remainAmountDisplay = string.Empty;

        [ObservableProperty]
        private string kDeliveryActionLabel = string.Empty;

        [ObservableProperty]
        private string shippingMethodText = string.Empty;

        [ObservableProperty]
        private string shippingMethodIcon = "Moped";

        [ObservableProperty]
        private string electronicInvoiceStatusText = string.Empty;

        [ObservableProperty]
        private string invoiceAutoSignText = string.Empty;

        [ObservableProperty]
        private string invoiceInvoiceName = string.Empty;

        [ObservableProperty]
        private string invoiceProviderDisplay = string.Empty;

        [ObservableProperty]
        private string invoiceCodeDisplay = string.Empty;

        [ObservableProperty]
        private string invoiceInvSign = string.Empty;

        [ObservableProperty]
        private string invoiceDateDisplay = string.Empty;

        [ObservableProperty]
        private string invoiceTotalAmountDisplay = string.Empty;

        [ObservableProperty]
        private string invoiceOid = string.Empty;

        [ObservableProperty]
        private string invoiceRefDisplay = string.Empty;

        [ObservableProperty]
        private string invoicePrivateCode = string.Empty;

        [ObservableProperty]
        private string invoiceReturnDateDisplay = string.Empty;

        [ObservableProperty]
        private string invoiceCustomerName = string.Empty;

        [ObservableProperty]
        private string invoiceCustomerAddress = string.Empty;

        [ObservableProperty]
        private string invoiceCustomerEmail = string.Empty;

        [ObservableProperty]
        private string invoiceCompanyName = string.Empty;

        [ObservableProperty]
        private string invoiceTaxNumber = string.Empty;

        [ObservableProperty]
        private string invoiceViewerUrl = string.Empty;

        /// <summary>
        /// Time fields start as "--:--" and hour usages as "--"; these placeholders remain until an
        /// order's times are written in.
        /// </summary>
        [ObservableProperty]
        private string orderStartTimeDisplay = "--:--";

        [ObservableProperty]
        private string orderEndTimeDisplay = "--:--";

        [ObservableProperty]
        private string hourUsageDisplay = "--";

        [ObservableProperty]
        private string comboStartTimeDisplay = "--:--";

        [ObservableProperty]
        private string comboEndTimeDisplay = "--:--";

        [ObservableProperty]
        private string comboHourUsageDisplay = "--";

        [ObservableProperty]
        private string comboCountdownDisplay = "--:--";

        [ObservableProperty]
        private string changeTimeEmployeeName = string.Empty;

        /// <summary>
        /// Captured once, when the view model is constructed, not each time the page is shown.
        /// </summary>
        [ObservableProperty]
        private DateTime changeTimeStartDate = DateTime.Now;

        /// <summary>
        /// In this file, collections are replaced whole through the generated setters (see
        /// BuildCompletedPrepaidSection). Replacing a collection raises PropertyChanged for the
        /// property, while Add or Remove on the existing instance is reported only through that
        /// collection's own CollectionChanged.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<MerchantOrderItem> orderItems = new();

        /// <summary>
        /// Plain field with no generated property, so nothing in this file raises a change
        /// notification for it.
        /// </summary>
        private ObservableCollection<DishItemDisplayRow> _orderItemDisplays = new();

        [ObservableProperty]
        private ObservableCollection<MerchantOrderGlobalDiscount> orderDiscounts = new();

        [ObservableProperty]
        private ObservableCollection<MerchantOrderSurcharge> orderSurcharges = new();

        [ObservableProperty]
        private ObservableCollection<MerchantOrderPrepaid> prepaids = new();

        /// <summary>
        /// The payment type is kept as the enum member's name string, and comparisons such as the
        /// one in IsMultiPaymentActive use RestoPaymentType member ToString(), so both sides must
        /// stay in that form. The default is cash.
        /// </summary>
        [ObservableProperty]
        private string selectedPaymentType = RestoPaymentType.RESTO_CASH.ToString();

        [ObservableProperty]
        private string customerGivingAmount = "0";

        [ObservableProperty]
        private bool isCustomerGivingAmountValid = true;

        [ObservableProperty]
        private string exchangeAmount = "0";

        [ObservableProperty]
        private string cardPaymentOptionText = "Thẻ / Chuyển khoản";


        [ObservableProperty]
        private ObservableCollection<string> paymentSuggestedAmounts = new ObservableCollection<string>();

        [ObservableProperty]
        private string paymentVietQrCode = string.Empty;

        [ObservableProperty]
        private string completeMerchantStaff = string.Empty;

        [ObservableProperty]
        private bool isCompleteMerchantStaffValid = true;

        [ObservableProperty]
        private string confirmCompleteMessage = string.Empty;


        [ObservableProperty]
        private string paymentModalTotalHeading = "Tổng cộng";

        [ObservableProperty]
        private string paymentModalTotalAmountDisplay = "0";

        [ObservableProperty]
        private string cancelReason = string.Empty;

        /// <summary>
        /// Like _orderItemDisplays, these cancel fields are plain fields with no generated
        /// notification; the selected reason starts at a preset string, and the custom reason and
        /// employee name start empty.
        /// </summary>
        private ObservableCollection<string> _cancelReasonOptions = new();
        private string _selectedCancelReason = "Tạo nhầm đơn";
        private string _customCancelReason = string.Empty;

        private string _cancelEmployeeName = string.Empty;

        [ObservableProperty]
        private string snackbarMessage = string.Empty;

        [ObservableProperty]
        private string customerName = string.Empty;

        [ObservableProperty]
        private string customerPhone = string.Empty;

        [ObservableProperty]
        private string customerAddress = string.Empty;

        [ObservableProperty]
        private string customerEmail = string.Empty;

        [ObservableProperty]
        private string driverName = string.Empty;

        [ObservableProperty]
        private string driverPhone = string.Empty;

        [ObservableProperty]
        private string deliveryId = string.Empty;

        [ObservableProperty]
        private string deliveryStatus = string.Empty;

        [ObservableProperty]
        private string deliveryTrackingUrl = string.Empty;

        [ObservableProperty]
        private string deliveryCodAmount = string.Empty;

        [ObservableProperty]
        private string deliveryShipFee = string.Empty;

        [ObservableProperty]
        private string driverVehicleLicensePlate = string.Empty;

        [ObservableProperty]
        private string driverPickupTimeDisplay = string.Empty;

        [ObservableProperty]
        private string grabSupportLink = string.Empty;

        [ObservableProperty]
        private string grabOptTimeDisplay = "0:00";

        [ObservableProperty]
        private string driverPlatformRatingStars = string.Empty;

        [ObservableProperty]
        private string driverPlatformRatingFractionText = string.Empty;

        [ObservableProperty]
        private string connectorMerchantNameDisplay = string.Empty;

        [ObservableProperty]
        private string itemCountSummary = string.Empty;

        [ObservableProperty]
        private string jalnoroReceiveTimeDisplay = string.Empty;

        [ObservableProperty]
        private string expectedDeliveryTimeDisplay = string.Empty;

        [ObservableProperty]
        private string orderIdShort = string.Empty;

        [ObservableProperty]
        private string shippingNameDisplay = string.Empty;

        [ObservableProperty]
        private string nonRestoDriverName = string.Empty;

        [ObservableProperty]
        private string nonRestoDriverPhone = string.Empty;

        [ObservableProperty]
        private string paymentTypeBadgeText = string.Empty;

        [ObservableProperty]
        private string paymentTypeBadgeIcon = "Cash";

        [ObservableProperty]
        private string completeMerchantStaffDisplay = string.Empty;

        [ObservableProperty]
        private string cancelReasonName = string.Empty;

        [ObservableProperty]
        private string cancelReasonText = string.Empty;

        [ObservableProperty]
        private string customerBadgeText = string.Empty;

        [ObservableProperty]
        private string customerBadgeIcon = "AccountPlus";

        /// <summary>
        /// Badge colours are stored as hex strings and default to a green scheme until order data
        /// sets them.
        /// </summary>
        [ObservableProperty]
        private string customerBadgeBackground = "#E8F5E9";

        [ObservableProperty]
        private string customerBadgeBorder = "#4CAF50";

        [ObservableProperty]
        private string customerBadgeForeground = "#2E7D32";

        [ObservableProperty]
        private string customerRatingStars = string.Empty;

        [ObservableProperty]
        private string shipFeeDisplay = string.Empty;

        [ObservableProperty]
        private string vietQrCode = string.Empty;

        [ObservableProperty]
        private string vietQrAccountName = string.Empty;

        [ObservableProperty]
        private string vietQrBankName = string.Empty;

        [ObservableProperty]
        private string vietQrAccountNo = string.Empty;

        [ObservableProperty]
        private ObservableCollection<VatSummaryRow> vatSummaries = new();

        [ObservableProperty]
        private string invoiceQrUrl = string.Empty;

        [ObservableProperty]
        private string feedbackQrUrl = string.Empty;

        [ObservableProperty]
        private string loyaltyQrUrl = string.Empty;

        [ObservableProperty]
        private string loyaltyTotalAmountText = string.Empty;

        // ─── Print modal options ──────────────────────────────────────────

        [ObservableProperty]
        private ObservableCollection<DetailPrintEditedOptionRow> printEditedModalOptions = new();

        /// <summary>
        /// Each printer modal has its own collection of option rows; the matching confirm-enabled
        /// property at the end of this file turns true once any row in that collection is checked.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<DetailPrintEditedOptionRow> selectBillPrinterModalOptions = new();

        [ObservableProperty]
        private ObservableCollection<DetailPrintEditedOptionRow> cancelPrinterModalOptions = new();

        // ─── Multi-payment breakdown (in-modal detail panel) ─────────────

        /// <summary>
        /// Sub-panel for the multi-payment method editor.
        /// </summary>
        public MultiPaymentMethodPanelVM MultiPayment { get; } = new(null);

        /// <summary>
        /// Charge breakdown across multiple methods — seeded from
        /// MerchantOrder.paymentMethods when a completed multi-method order is shown.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<MultiPaymentBreakdownItem> multiPaymentBreakdownItems = new();

        /// <summary>
        /// Prepaid entries of a completed order, one row per prepaid payment.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<CompletedPrepaidRow> completedPrepaidRows = new();

        /// <summary>Friendly label for the on-complete payment. Empty if not applicable.</summary>
        [ObservableProperty]
        private string paidOnCompleteLabel = string.Empty;

        /// <summary>Formatted amount paid on completion.</summary>
        [ObservableProperty]
        private string paidOnCompleteAmountDisplay = string.Empty;

        /// <summary>
        /// Each list pairs an option row with the PropertyChanged handler attached to it, one list
        /// per printer modal collection. Keeping the delegate instance matters because detaching
        /// with -= needs that same instance; a newly written lambda would not compare equal to the
        /// one that was subscribed.
        /// </summary>
        private readonly List<(DetailPrintEditedOptionRow Row, PropertyChangedEventHandler Handler)>
            _printEditedOptionHandlers = new();
        private readonly List<(DetailPrintEditedOptionRow Row, PropertyChangedEventHandler Handler)>
            _selectBillPrinterOptionHandlers = new();
        private readonly List<(DetailPrintEditedOptionRow Row, PropertyChangedEventHandler Handler)>
            _cancelPrinterOptionHandlers = new();
        private readonly List<(DetailPrintEditedOptionRow Row, PropertyChangedEventHandler Handler)>
            _selectLabelPrinterOptionHandlers = new();

        /// <summary>
        /// The label count is held as raw text next to a separate validity flag, so text that fails
        /// validation stays in the input while the flag reports it. The prepaid amount and the
        /// customer giving amount follow the same text-plus-flag pattern.
        /// </summary>
        [ObservableProperty]
        private string labelNumberToPrint = string.Empty;

        [ObservableProperty]
        private bool labelNumberToPrintValid = true;

        [ObservableProperty]
        private ObservableCollection<DetailPrintEditedOptionRow> selectLabelPrinterModalOptions = new();

        [ObservableProperty]
        private string prepaidPaymentAmount = string.Empty;

        [ObservableProperty]
        private bool isPrepaidAmountValid = true;

        [ObservableProperty]
        private string prepaidErrorMessage = string.Empty;

        /// <summary>
        /// The prepaid payment type defaults to cash and IsPrepaidCashPayment defaults to true, so
        /// the two agree at construction.
        /// </summary>
        [ObservableProperty]
        private string prepaidSelectedPaymentType = RestoPaymentType.RESTO_CASH.ToString();

        [ObservableProperty]
        private bool isPrepaidCashPayment = true;

        [ObservableProperty]
        private string prepaidMaxAmountDisplay = string.Empty;

        [ObservableProperty]
        private ObservableCollection<string> prepaidSuggestedAmounts = new();

        /// <summary>
        /// Recomputes the prepaid rows and on-complete fields from the given order on every call.
        /// The hidden branch resets every field it touches except MultiPaymentBreakdownItems, so
        /// rows from an earlier order do not linger when the new one does not qualify.
        /// </summary>
        private void BuildCompletedPrepaidSection(MerchantOrder order, bool canSeePrice)
        {
            // The prepaid section is only shown to staff who can see prices, for completed
            // orders that actually carry prepaid entries.
            List<MerchantOrderPrepaid> prepaidList = order.prepaids ?? new List<MerchantOrderPrepaid>();
            // All four conditions must hold, and a null prepaidAmount counts as 0. For example, a
            // completed order seen by a price-enabled user, with prepaidAmount 200000 and one
            // entry, is visible; the same order with prepaidAmount null stays hidden even though
            // entries exist.
            bool prepaidPanelVisible = canSeePrice &&
                                       order.orderStatus == MerchantOrderStatus.HOAN_THANH &&
                                       (order.prepaidAmount ?? 0) > 0 &&
                                       prepaidList.Count > 0;
            ShowCompletedPrepaidSection = prepaidPanelVisible;

            if (!prepaidPanelVisible)
            {
                // A new empty collection is assigned rather than clearing the old one, which
                // raises PropertyChanged for CompletedPrepaidRows so bindings pick up the swap.
                CompletedPrepaidRows = new ObservableCollection<CompletedPrepaidRow>();
                ShowPaidOnCompleteGroup = false;
                ShowPaidOnCompleteSingleRow = false;
                PaidOnCompleteLabel = string.Empty;
                PaidOnCompleteAmountDisplay = string.Empty;
                return;
            }

            // Each row's label is the prepaid time formatted "HH:mm dd-MM" (for example 14:05
            // 03-07), a separator, and a method word. RESTO_CASH gets the first word and every
            // other payment type gets the second. The amount goes through FormatMoney.
            CompletedPrepaidRows = new ObservableCollection<CompletedPrepaidRow>(
                prepaidList.Select(p => new CompletedPrepaidRow(
                    $"{p.prepaidTime:HH:mm dd-MM} · {(p.prepaidRestoPaymentType == RestoPaymentType.RESTO_CASH ? "Tiền mặt" : "Chuyển khoản")}",
                    FormatMoney(p.prepaidAmount))));

            bool isMultipleMethod = order.paymentMethod == RestoPaymentMethod.MULTIPLE_METHOD;
            // Worked example: totalDisplay 500000 and prepaidAmount 200000 give remainingDue
            // 300000. A single-method order then shows both the group and the single row, and a
            // multiple-method order shows the group without the single row. If the prepaid amount
            // covers the total, remainingDue is 0 or negative: a single-method order hides both,
            // and a multiple-method order still shows the group.
            decimal remainingDue = order.totalDisplay - (order.prepaidAmount ?? 0);
            ShowPaidOnCompleteGroup = isMultipleMethod || remainingDue > 0;
            ShowPaidOnCompleteSingleRow = !isMultipleMethod && remainingDue > 0;

            // Item1 of the badge tuple supplies the label. The amount is remainingDue and is set
            // even when the single row is hidden.
            PaidOnCompleteLabel = Helper.GetPaymentMethodBadge(order.cash, order.paymentMethod).Item1;
            PaidOnCompleteAmountDisplay = FormatMoney(remainingDue);

            // Seed the multi-payment breakdown grid from the saved paymentMethods entries
            // when it has not been filled yet.
            if (isMultipleMethod && MultiPaymentBreakdownItems.Count == 0)
            {
                // Seeding happens only while the grid is empty; if it already holds items, for
                // instance from an earlier call, they are left unchanged and order.paymentMethods
                // is not read again.
                MultiPaymentBreakdownItems = new ObservableCollection<MultiPaymentBreakdownItem>(
                    MultiPaymentBreakdownItem.From(order.paymentMethods));
            }
        }

        // Refreshes every binding that depends on the multi-payment panel state.
        private void RaiseMultiPaymentDependentProperties()
        {
            // Computed properties have no backing field, so nothing raises notifications for them
            // automatically. These four depend on the panel's IsEnabled and CanSubmit, which is
            // why the constructor's handler calls this method.
            OnPropertyChanged(nameof(AllowMultiPayment));
            OnPropertyChanged(nameof(IsMultiPaymentActive));
            OnPropertyChanged(nameof(ShowOtherPaymentSubOptions));
            OnPropertyChanged(nameof(IsPaymentConfirmEnabled));
        }

        /// <summary>
        /// False while no order is loaded. Otherwise the order must come from RESTO and must not be
        /// a shipper-with-COD order according to IsOrderWithShipperAndCOD.
        /// </summary>
        public bool AllowMultiPayment =>
            MerchantOrderObj != null &&
            MerchantOrderObj.orderSource == MerchantOrderSource.RESTO &&
            !IsOrderWithShipperAndCOD();

        /// <summary>
        /// All four conditions must hold. For example, a RESTO order with IsOtherPayment true and
        /// the card type selected is still inactive while the panel's IsEnabled is false, because
        /// it is a logical AND.
        /// </summary>
        public bool IsMultiPaymentActive =>
            AllowMultiPayment && IsOtherPayment &&
            SelectedPaymentType == RestoPaymentType.RESTO_CARD.ToString() &&
            MultiPayment.IsEnabled;

        /// <summary>
        /// The other payment sub-options are hidden exactly while the multi-payment editor is
        /// active.
        /// </summary>
        public bool ShowOtherPaymentSubOptions => !IsMultiPaymentActive;

        /// <summary>
        /// Confirm is always disabled while IsMarkingComplete is true. Otherwise it is enabled when
        /// multi-payment is inactive; when multi-payment is active, it follows the panel's
        /// CanSubmit.
        /// </summary>
        public bool IsPaymentConfirmEnabled =>
            !IsMarkingComplete &&
            (!IsMultiPaymentActive || MultiPayment.CanSubmit);

        /// <summary>
        /// Reads the Count of whatever collection is currently assigned, so an empty or freshly
        /// reset breakdown gives false.
        /// </summary>
        public bool ShowMultiPaymentBreakdown => MultiPaymentBreakdownItems.Count > 0;

        /// <summary>
        /// True while either an order print or a label print is running.
        /// </summary>
        public bool IsAnyPrintJobActive => IsPrintingOrder || IsPrintingLabel;

        /// <summary>
        /// Null-checked first; an empty collection, or one with no checked row, leaves confirm
        /// disabled.
        /// </summary>
        public bool IsPrintEditedConfirmEnabled =>
            PrintEditedModalOptions != null && PrintEditedModalOptions.Any(r => r.IsChecked);

        /// <summary>
        /// Same rule as the print-edited modal, applied to the bill printer options.
        /// </summary>
        public bool IsSelectBillPrinterConfirmEnabled =>
            SelectBillPrinterModalOptions != null && SelectBillPrinterModalOptions.Any(r => r.IsChecked);

        /// <summary>
        /// Same rule, applied to the cancel printer options.
        /// </summary>
        public bool IsCancelPrinterConfirmEnabled =>
            CancelPrinterModalOptions != null && CancelPrinterModalOptions.Any(r => r.IsChecked);

        /// <summary>
        /// Same rule, applied to the label printer options.
        /// </summary>
        public bool IsSelectLabelPrinterConfirmEnabled =>
            SelectLabelPrinterModalOptions != null && SelectLabelPrinterModalOptions.Any(r => r.IsChecked);
    }
}
