/*
 * Holds the bindable state of two modals on the detail page: the one that changes an order's start
 * and end time, and the payment modal. Each [ObservableProperty] partial property gets its change
 * notification from the CommunityToolkit.Mvvm source generator, so the view binds to these
 * properties directly. The partial On...Changed hooks are the only logic here. Typing a customer
 * amount re-checks it against PaymentModal.FinalTotal. Changing the payment segment, the
 * other-payment sub-option, the dynamic QR state or the success icon each calls
 * UpdateExchangeAmount.
 */
using Ralvelia.Converters;
using Ralvelia.DAO;
using Ralvelia.DTO.Request;
using Ralvelia.DTO.Response;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.Services.Popup;
using Ralvelia.Services.Request.Order;
using Ralvelia.Services.Request.Table;
using Ralvelia.Stores;
using Ralvelia.Utils;
using Ralvelia.ViewModels.MainWindowViewModels;
using Ralvelia.ViewModels.PageViewModels.TableViewModels;
using Ralvelia.Views.Popups;
using Ralvelia.Views.Popups.CashierPopup;
using Ralvelia.Views.Popups.CashierPopup.CreateOrderPopup;
using Ralvelia.Views.Popups.CashierPopup.DailyExpensesPopup;
using Ralvelia.Views.Popups.CashierPopup.DetailPopup;
using Ralvelia.Views.Popups.CashierPopup.OrderOptionsPopup;
using Ralvelia.Views.Popups.CashierPopup.PaymentPopup;
using Ralvelia.Views.Popups.CashierPopup.ProductPopup;
using Ralvelia.Views.Popups.CashierPopup.ReservationPopup;
using Ralvelia.Views.Popups.CashierPopup.TableActionPopup;
using Ralvelia.Views.Popups.ErrorPopup;
using Ralvelia.Views.Popups.ManagerPopup.ChangeOrderTimePopup;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WpfBorder = System.Windows.Controls.Border;
using Microsoft.Win32;
using Ralvelia.Models.Enum;
using Ralvelia.Services.LiveData.Print;
using SkiaSharp;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using Velopack.Locators;
using System.Drawing;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel.__Internals;
using System.CodeDom.Compiler;
using Ralvelia.Models.Report;
using System.Web;
using Ralvelia.Views.Popups.CashierPopup.VeHoiLaiPopup;
using System.Windows.Media.Animation;
using Point = System.Windows.Point;
using Ralvelia.Models.Request;
using Match = System.Text.RegularExpressions.Match;
using Ralvelia.Converters.Menu;
using QRCoder;
using Ralvelia.Stores.Voice;
using Ralvelia.Services.Request.Printer;
using Ralvelia.Models.Response;
using Ralvelia.Bases;
using Ralvelia.Models.Validations;
using Ralvelia.Stores.Print;
using Ralvelia.Stores.Lock;
using Services.Popup;
using static System.Net.WebRequestMethods;
using Ralvelia.Constant;
using Ralvelia.Models.Enums;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class DetailPageVM : ObservableObject
    {
        #region Change Order Start Time children popup

        /// <summary>
        /// Binding flag for showing the change-order-time modal; it starts hidden.
        /// </summary>
        [ObservableProperty]
        public partial bool IsChangeOrderTimeModalVisible { get; set; } = false;

        /// <summary>
        /// Starts false and is the state flag paired with the time-change modal's visibility flag.
        /// </summary>
        [ObservableProperty]
        public partial bool IsChangingOrderTime { get; set; } = false;

        /// <summary>
        /// Tên nhân viên
        /// </summary>
        [ObservableProperty]
        [NotNull]
        public partial string? ChangeTimeEmployeeName { get; set; } = "";

        /// <summary>
        /// Validation flag for the employee name; it starts false so no error shows before any
        /// check runs.
        /// </summary>
        [ObservableProperty]
        public partial bool ChangeTimeEmployeeNameError { get; set; } = false;

        /// <summary>
        /// Ngày giờ bắt đầu nhận phòng
        /// </summary>
        [ObservableProperty]
        public partial DateTime ChangeTimeStartDate { get; set; } = DateTime.Now;

        /// <summary>
        /// Validation flag for the start date, starting cleared like the other time-change error
        /// flags.
        /// </summary>
        [ObservableProperty]
        public partial bool ChangeTimeStartDateError { get; set; } = false;

        /// <summary>
        /// Ngày giờ trả phòng
        /// </summary>
        [ObservableProperty]
        public partial DateTime? ChangeTimeEndDate { get; set; }

        /// <summary>
        /// Validation flag for the end date; it starts false.
        /// </summary>
        [ObservableProperty]
        public partial bool ChangeTimeEndDateError { get; set; } = false;

        /// <summary>
        /// Kept as its own boolean beside the nullable ChangeTimeEndDate, so whether an end date
        /// applies can be bound and toggled apart from the date value.
        /// </summary>
        [ObservableProperty]
        public partial bool HasChangeTimeEndDate { get; set; } = false;

        /// <summary>
        /// Ngày giờ trả phòng ban đầu
        /// </summary>
        [ObservableProperty]
        public partial bool OriginalOrderHasEndTime { get; set; } = false;

        /// <summary>
        /// Mode flag for the time-change modal; it starts false.
        /// </summary>
        [ObservableProperty]
        public partial bool IsComboTimeChangeMode { get; set; } = false;

        #endregion


        #region Payment Modal Properties

        /// <summary>
        /// Danh sách sản phẩm cho payment modal
        /// </summary>
        [ObservableProperty]
        [NotNull]
        public partial ObservableCollection<MerchantOrderItem> OrderItems { get; set; } = [];

        /// <summary>
        /// Danh sách giảm giá cho payment modal
        /// </summary>
        [ObservableProperty]
        [NotNull]
        public partial ObservableCollection<MerchantOrderGlobalDiscount> OrderDiscounts { get; set; } = [];

        /// <summary>
        /// Danh sách phụ thu cho payment modal
        /// </summary>
        [ObservableProperty]
        [NotNull]
        public partial ObservableCollection<MerchantOrderSurcharge> OrderSurcharges { get; set; } = [];

        /// <summary>
        /// Danh sách thanh toán trước phòng cho payment modal
        /// </summary>
        [ObservableProperty]
        [NotNull]
        public partial ObservableCollection<MerchantOrderPrepaid> Prepaids { get; set; } = [];

        /// <summary>
        /// Visibility flag for the payment modal; it starts hidden.
        /// </summary>
        [ObservableProperty]
        public partial bool IsPaymentModalVisible { get; set; } = false;

        /// <summary>
        /// Declared nullable but marked [NotNull], so nullable analysis treats reads as non-null;
        /// the selection starts as "cash".
        /// </summary>
        [ObservableProperty]
        [NotNull]
        public partial string? SelectedPaymentType { get; set; } = "cash";

        /// <summary>
        /// Held as text so the view can bind a free-form input box; the hook below parses it into a
        /// number.
        /// </summary>
        [ObservableProperty]
        [NotNull]
        public partial string? CustomerGivingAmount { get; set; } = "";

        /// <summary>
        /// Runs on each change of the typed amount and stores the result in
        /// IsCustomerGivingAmountValid.
        /// </summary>
        partial void OnCustomerGivingAmountChanged(string? value)
        {
            // Valid only if the text parses and the value is at least the final total. With
            // invariant culture and NumberStyles.Any, "150,000" parses as 150000, which passes
            // against a total of 120000. "150.000" parses as 150 and fails. "" and "abc" fail to
            // parse. Because && short-circuits, PaymentModal is read only when parsing succeeds,
            // so it must be set by then.
            this.IsCustomerGivingAmountValid = decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var decimalValue) && decimalValue >= this.PaymentModal!.FinalTotal;
        }

        /// <summary>
        /// Starts true so the input is not flagged before the cashier types anything.
        /// </summary>
        [ObservableProperty]
        public partial bool IsCustomerGivingAmountValid { get; set; } = true;

        /// <summary>
        /// Kept as display text rather than a number.
        /// </summary>
        [ObservableProperty]
        [NotNull]
        public partial string? ExchangeAmount { get; set; } = "";

        /// <summary>
        /// The selected tab index in the payment modal; 0 is the initial tab.
        /// </summary>
        [ObservableProperty]
        public partial int PaymentSegmentIndex { get; set; } = 0;

        /// <summary>
        /// Reruns UpdateExchangeAmount so the exchange text follows the newly selected payment
        /// segment.
        /// </summary>
        partial void OnPaymentSegmentIndexChanged(int value)
        {
            this.UpdateExchangeAmount();
        }

        /// <summary>
        /// Starts at None, meaning no alternative payment method is chosen.
        /// </summary>
        [ObservableProperty]
        public partial OtherPaymentSubOption OtherPaymentSubOption { get; set; } = OtherPaymentSubOption.None;

        /// <summary>
        /// Reruns UpdateExchangeAmount when the alternative payment method changes.
        /// </summary>
        partial void OnOtherPaymentSubOptionChanged(OtherPaymentSubOption value)
        {
            this.UpdateExchangeAmount();
        }

        /// <summary>
        /// Bound label text for the card option; it starts empty.
        /// </summary>
        [ObservableProperty]
        [NotNull]
        public partial string? CardPaymentOptionText { get; set; } = "";

        /// <summary>
        /// Danh sách số tiền gợi ý thanh toán
        /// </summary>
        [ObservableProperty]
        [NotNull]
        public partial ObservableCollection<string> PaymentSuggestedAmounts { get; set; } = [];

        /// <summary>
        /// Trạng thái đang tạo QR code động
        /// </summary>
        [ObservableProperty]
        public partial bool IsGeneratingDynamicQr { get; set; } = false;

        /// <summary>
        /// Trạng thái đã có QR code động
        /// </summary>
        [ObservableProperty]
        public partial bool HasDynamicQrCode { get; set; } = false;

        /// <summary>
        /// Reruns UpdateExchangeAmount when a dynamic QR code is gained or dropped.
        /// </summary>
        partial void OnHasDynamicQrCodeChanged(bool value)
        {
            this.UpdateExchangeAmount();
        }

        /// <summary>
        /// Hình ảnh QR code động dưới dạng BitmapImage để hiển thị trong UI
        /// </summary>
        [ObservableProperty]
        public partial BitmapImage? DynamicQrCodeImage { get; set; }

        [ObservableProperty]
        public partial bool ShowPaymentSuccessIcon { get; set; } = false;

        /// <summary>
        /// Reruns UpdateExchangeAmount when the success icon is shown or hidden.
        /// </summary>
        partial void OnShowPaymentSuccessIconChanged(bool value)
        {
            this.UpdateExchangeAmount();
        }

        /// <summary>
        /// Hiển thị section QR Code trong payment modal
        /// </summary>
        [ObservableProperty]
        public partial bool ShowDynamicQrSection { get; set; } = false;

        /// <summary>
        /// Hiển thị section QR Code VietQr trong payment modal
        /// </summary>
        [ObservableProperty]
        public partial bool ShowVietQrOfflineSection { get; set; } = false;

        /// <summary>
        /// Trạng thái đang tạo VietQr offline
        /// </summary>
        [ObservableProperty]
        public partial bool IsGeneratingPaymentVietQr { get; set; } = false;

        /// <summary>
        /// Trạng thái đã tạo QR PaymentCode
        /// </summary>
        [ObservableProperty]
        public partial bool HasPaymentVietQrCode { get; set; } = false;

        /// <summary>
        /// Holds the generated payment QR content as a string; it starts empty, paired with
        /// HasPaymentVietQrCode.
        /// </summary>
        [ObservableProperty]
        public partial string PaymentVietQrCode { get; set; } = "";
        #endregion
    }
}
