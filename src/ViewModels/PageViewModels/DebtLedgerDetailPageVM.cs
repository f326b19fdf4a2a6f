/*
 * Drives the detail page for one order's outstanding debt: it loads a tracking record for the
 * order, exposes the amounts, customer, dish and payment lists to the view, and records new
 * payments against the remaining debt. Initialize must be called with the order id before anything
 * loads, because every lookup and request is keyed by that stored id. Whenever Tracking changes,
 * the payment and dish collections are rebuilt and every derived display property is re-raised. A
 * successful payment clears the form, sets a shared refresh flag and reloads the tracking record,
 * so the shown balances come from the service rather than being computed locally.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Ralvelia.Models;
using Ralvelia.Models.Debt;
using Ralvelia.Models.Enum;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class DebtLedgerDetailPageVM : ObservableObject
    {
        private readonly IDebtService _debtService;

        public DebtLedgerDetailPageVM(IDebtService debtService)
        {
            _debtService = debtService;
            // Field initializers run before this body, so SelectedPaymentOption is already Cash
            // and the highlight applied inside BuildPaymentOptions marks the Cash entry as
            // selected.
            BuildPaymentOptions();
        }

        private void BuildPaymentOptions()
        {
            // Clearing first means a repeat call rebuilds the seven entries instead of appending
            // duplicates.
            PaymentOptions.Clear();

            PaymentOptions.Add(new PaymentOptionItem
            {
                Key = PaymentOptionKey.Cash,
                Title = "Tiền mặt",
                Subtitle = "Thu bằng tiền mặt",
                IconKind = "Cash",
                IconColor = "#1e8a4a",
                IconBackground = "#E3F3EA",
            });
            PaymentOptions.Add(new PaymentOptionItem
            {
                Key = PaymentOptionKey.Transfer,
                Title = "Chuyển khoản",
                Subtitle = "Chuyển khoản ngân hàng",
                IconKind = "Bank",
                IconColor = "#1565c0",
                IconBackground = "#E4ECF8",
            });
            // Entries with ImageSource and no IconKind fall back to PaymentOptionItem's default
            // IconColor, and HasImage makes the view draw the image instead of an icon.
            PaymentOptions.Add(new PaymentOptionItem
            {
                Key = PaymentOptionKey.Vnpay,
                Title = "VNPAY",
                Subtitle = "Thanh toán qua VNPAY",
                ImageSource = "pack://application:,,,/Assets/Images/vnpay-logo.png",
                IconBackground = "#E0EAF6",
            });
            PaymentOptions.Add(new PaymentOptionItem
            {
                Key = PaymentOptionKey.Zalopay,
                Title = "Zalopay",
                Subtitle = "Thanh toán qua Zalopay",
                ImageSource = "pack://application:,,,/Assets/Images/zalopay-logo.png",
                IconBackground = "#E0EBFF",
            });
            PaymentOptions.Add(new PaymentOptionItem
            {
                Key = PaymentOptionKey.Momo,
                Title = "Ví MoMo",
                Subtitle = "Thanh toán qua ví MoMo",
                ImageSource = "pack://application:,,,/Assets/Images/momo-logo.png",
                IconBackground = "#F7E6EF",
            });
            PaymentOptions.Add(new PaymentOptionItem
            {
                Key = PaymentOptionKey.CardScanning,
                Title = "Quẹt thẻ",
                Subtitle = "Quẹt thẻ (VISA/Master)",
                ImageSource = "pack://application:,,,/Assets/Images/card-logo.png",
                IconBackground = "#E4ECF8",
            });
            PaymentOptions.Add(new PaymentOptionItem
            {
                Key = PaymentOptionKey.GrabVoucher,
                Title = "Voucher Grab",
                Subtitle = "Thanh toán bằng voucher Grab",
                IconKind = "TicketPercent",
                IconColor = "#00a048",
                IconBackground = "#E0F6EA",
            });

            // The items are new objects, so their IsSelected flags start false and have to be set
            // against the current selection here.
            ApplySelectionHighlight();
        }

        [RelayCommand]
        private void SelectPaymentOption(PaymentOptionItem? option)
        {
            // A null parameter from the view is ignored and the current selection is kept.
            if (option == null) return;

            // Assigning the key fires OnSelectedPaymentOptionChanged, which re-runs
            // ApplySelectionHighlight. Reselecting the same key changes nothing.
            SelectedPaymentOption = option.Key;
        }

        private void ApplySelectionHighlight()
        {
            foreach (var option in PaymentOptions)
            {
                // Exactly one item ends up selected, because the keys in PaymentOptions are
                // distinct.
                option.IsSelected = option.Key == SelectedPaymentOption;
            }
        }

        /// <summary>Map Key chọn UI → trường thanh toán của API.</summary>
        private (RestoPaymentType PaymentType, RestoPaymentMethod? PaymentMethod) ResolvePaymentFields()
        {
            // Only Cash maps to RESTO_CASH with no method. Every other option is sent as
            // RESTO_CARD with its own method value. For example, Momo yields (RESTO_CARD, MOMO).
            // An unknown key falls back to the cash pair.
            return SelectedPaymentOption switch
            {
                PaymentOptionKey.Cash => (RestoPaymentType.RESTO_CASH, null),
                PaymentOptionKey.Vnpay => (RestoPaymentType.RESTO_CARD, RestoPaymentMethod.VNPAY),
                PaymentOptionKey.Zalopay => (RestoPaymentType.RESTO_CARD, RestoPaymentMethod.ZALOPAY),
                PaymentOptionKey.Transfer => (RestoPaymentType.RESTO_CARD, RestoPaymentMethod.TRANSFER),
                PaymentOptionKey.Momo => (RestoPaymentType.RESTO_CARD, RestoPaymentMethod.MOMO),
                PaymentOptionKey.CardScanning => (RestoPaymentType.RESTO_CARD, RestoPaymentMethod.CARD_SCANNING),
                PaymentOptionKey.GrabVoucher => (RestoPaymentType.RESTO_CARD, RestoPaymentMethod.GRAB_VOUCHER),
                _ => (RestoPaymentType.RESTO_CASH, null),
            };
        }

        private string _orderId = string.Empty;

        public void Initialize(string orderId)
        {
            _orderId = orderId;
            // The load is started without being awaited, so Initialize returns while the request
            // is still running. IsLoading covers the gap.
            _ = LoadTrackingAsync();
        }

        /// <summary>
        /// Each [ObservableProperty] field generates a public property that raises change
        /// notification and calls the matching partial On...Changed hook defined below.
        /// </summary>
        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string? _errorMessage;

        [ObservableProperty]
        private DebtTrackingResponse? _tracking;

        [ObservableProperty]
        private bool _itemsExpanded;

        [ObservableProperty]
        private bool _isSubmittingPayment;

        [ObservableProperty]
        private string? _paymentErrorMessage;

        [ObservableProperty]
        private string? _paymentSuccessMessage;

        [ObservableProperty]
        private bool _isCollectPanelExpanded;

        [ObservableProperty]
        private PaymentOptionKey _selectedPaymentOption = PaymentOptionKey.Cash;

        public ObservableCollection<DebtTrackingEntry> Payments { get; } = new();

        public ObservableCollection<DishLineDisplay> DishLines { get; } = new();

        public ObservableCollection<PaymentOptionItem> PaymentOptions { get; } = new();

        /// <summary>
        /// This depends on IsLoading, Tracking and ErrorMessage, none of which raise it
        /// automatically. It is raised by hand in OnTrackingChanged and in the finally block of
        /// LoadTrackingAsync.
        /// </summary>
        public bool ShowContent => !IsLoading && Tracking != null && string.IsNullOrEmpty(ErrorMessage);

        public string DisplayOrderId => MerchantOrder?.displayOrderId ?? _orderId;

        /// <summary>
        /// The tracking record holds orders keyed by id. Only the entry matching _orderId is used,
        /// and when it is absent, every customer, time and dish value derived from it is empty.
        /// </summary>
        public MerchantOrder? MerchantOrder =>
            Tracking?.merchantOrders != null && Tracking.merchantOrders.TryGetValue(_orderId, out var order)
                ? order
                : null;

        public double RemainingDebtAmount => Tracking?.remainingDebtAmount ?? 0;

        public double OrderTotalAmount => Tracking?.orderTotalAmount ?? 0;

        public double TotalPaidAmount => Tracking?.totalPaidAmount ?? 0;

        /// <summary>
        /// A negative remaining amount also counts as paid off.
        /// </summary>
        public bool IsPaidOff => RemainingDebtAmount <= 0;

        // Disable hẳn nút "Thu tiền" khi đơn đã tất toán (debt = 0) — không cho thu thêm
        // khoản dư / số tiền vượt nợ từ đây theo yêu cầu nghiệp vụ.
        public bool CanCollect => RemainingDebtAmount > 0;

        public string DebtAccent => IsPaidOff ? "#1e8a4a" : "#B8720A";

        public string StatusText => IsPaidOff ? "Đã tất toán" : "Còn nợ";

        public string RemainingDisplay => Helper.FormatDebtMoney(RemainingDebtAmount);

        public string OrderTotalDisplay => Helper.FormatDebtMoney(OrderTotalAmount);

        public string TotalPaidDisplay => Helper.FormatDebtMoney(TotalPaidAmount);

        public bool HasCustomerInfo => !string.IsNullOrWhiteSpace(MerchantOrder?.customer?.name)
                                   || !string.IsNullOrWhiteSpace(MerchantOrder?.customer?.mobileNumber);

        public string CustomerLine
        {
            get
            {
                var name = MerchantOrder?.customer?.name ?? string.Empty;
                var phone = MerchantOrder?.customer?.mobileNumber ?? string.Empty;

                // With both parts present the result is "name · phone". A blank or whitespace-only
                // name yields the phone alone, which may itself be empty.
                if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(phone))
                {
                    return $"{name} · {phone}";
                }
                if (string.IsNullOrWhiteSpace(name))
                {
                    return phone;
                }
                return name;
            }
        }

        public string CompleteTimeDisplay => MerchantOrder?.completeTime.HasValue == true
            ? Helper.FormatDate(MerchantOrder.completeTime)
            : string.Empty;

        public bool HasDishLines => DishLines.Count > 0;

        public bool ShowEmptyPayments => Payments.Count == 0;

        /// <summary>
        /// This text embeds DishLines.Count, so it is also re-raised when Tracking changes and the
        /// list is rebuilt, not only when ItemsExpanded flips.
        /// </summary>
        public string DishToggleButtonText => ItemsExpanded
            ? "Thu gọn món trong đơn"
            : $"Món trong đơn ({DishLines.Count})";

        public string CollectToggleButtonText => IsCollectPanelExpanded
            ? "Thu gọn"
            : "Thu tiền";

        [ObservableProperty]
        private string _paymentAmount = string.Empty;

        [ObservableProperty]
        private string _paymentNote = string.Empty;

        [RelayCommand]
        private void ToggleItemsExpanded()
        {
            ItemsExpanded = !ItemsExpanded;
        }

        [RelayCommand]
        private void ToggleCollectPanel()
        {
            IsCollectPanelExpanded = !IsCollectPanelExpanded;

            // Đóng form thu tiền → xóa thông báo lỗi cũ, không xóa số tiền chưa lưu
            if (!IsCollectPanelExpanded)
            {
                PaymentErrorMessage = null;
            }
        }

        partial void OnItemsExpandedChanged(bool value)
        {
            OnPropertyChanged(nameof(DishToggleButtonText));
        }

        partial void OnPaymentAmountChanged(string value)
        {
            // Chỉ chấp nhận chữ số (thu tiền mặt/CK không cần số thập phân / biểu tượng)
            var filtered = new string(value.Where(char.IsDigit).ToArray());
            if (filtered != value)
            {
                // Tránh vòng lặp vì gán lại -> PaymentAmount sẽ được gọi lại; giá trị đã được lọc nên kết thúc ngay
                PaymentAmount = filtered;
            }
        }

        partial void OnIsCollectPanelExpandedChanged(bool value)
        {
            OnPropertyChanged(nameof(CollectToggleButtonText));
        }

        partial void OnSelectedPaymentOptionChanged(PaymentOptionKey value)
        {
            ApplySelectionHighlight();
        }

        partial void OnTrackingChanged(DebtTrackingResponse? value)
        {
            // The Tracking setter only fires this when the value actually differs. That is why
            // LoadTrackingAsync also calls these two methods itself, so a reload that returns the
            // same instance still refreshes.
            RefreshDerivedCollections();
            NotifyDisplayProperties();
            OnPropertyChanged(nameof(ShowContent));
            OnPropertyChanged(nameof(HasDishLines));
            OnPropertyChanged(nameof(ShowEmptyPayments));
            OnPropertyChanged(nameof(DishToggleButtonText));
        }

        public async Task LoadTrackingAsync()
        {
            // With no order id set there is nothing to query, so IsLoading is never raised.
            if (string.IsNullOrEmpty(_orderId))
            {
                return;
            }

            IsLoading = true;
            ErrorMessage = null;

            try
            {
                var result = await _debtService.GetDebtTrackingByOrderIdAsync(_orderId);
                if (result != null)
                {
                    // On a null result, Tracking keeps its previous value, but the error message
                    // hides the content through ShowContent.
                    Tracking = result;
                    RefreshDerivedCollections();
                    NotifyDisplayProperties();
                }
                else
                {
                    // Tracking null (API lỗi/timeout) → set thông báo lỗi thân thiện,
                    // tránh hiển thị "Không có dữ liệu" trống do ShowContent = false
                    ErrorMessage = "Không thể tải thông tin công nợ, vui lòng thử lại";
                }
            }
            finally
            {
                // This runs even if the service call throws, so the loading state is cleared
                // before the exception reaches the caller.
                IsLoading = false;
                OnPropertyChanged(nameof(ShowContent));
            }
        }

        [RelayCommand]
        private void ExpandCollectPanel()
        {
            IsCollectPanelExpanded = true;
        }

        [RelayCommand]
        private void CollapseCollectPanel()
        {
            IsCollectPanelExpanded = false;
        }

        [RelayCommand]
        private async Task RecordPaymentAsync()
        {
            // An empty field fails to parse and is reported the same way as zero. Because input is
            // digits only, "150000" parses to 150000.
            if (!double.TryParse(PaymentAmount, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount <= 0)
            {
                PaymentErrorMessage = "Vui lòng nhập số tiền thu hợp lệ";
                return;
            }

            // Không cho thu vượt công nợ còn lại
            if (amount > RemainingDebtAmount)
            {
                PaymentErrorMessage = "Số tiền thu vượt quá công nợ còn lại";
                return;
            }

            // The payment fields are resolved before the busy state is set, and the selection is
            // captured at submit time.
            var (paymentType, paymentMethod) = ResolvePaymentFields();

            PaymentErrorMessage = null;
            PaymentSuccessMessage = null;
            IsSubmittingPayment = true;

            try
            {
                var request = new DebtPaymentRequest
                {
                    orderIds = new System.Collections.Generic.List<string> { _orderId },
                    amount = amount,
                    note = string.IsNullOrWhiteSpace(PaymentNote) ? null : PaymentNote.Trim(),
                    paymentType = paymentType,
                    paymentMethod = paymentMethod,
                };

                var result = await _debtService.RecordDebtPaymentAsync(request);
                if (result != null)
                {
                    PaymentAmount = string.Empty;
                    PaymentNote = string.Empty;
                    // Resetting to Cash also moves the option highlight back through
                    // OnSelectedPaymentOptionChanged.
                    SelectedPaymentOption = PaymentOptionKey.Cash;
                    PaymentSuccessMessage = "Ghi nhận thanh toán thành công";

                    // This static flag is raised on DebtLedgerRefreshState rather than on this
                    // instance, so other code can see that debt data has changed.
                    DebtLedgerRefreshState.Pending = true;
                    // Setting the property directly skips ToggleCollectPanel's error clearing. Any
                    // earlier error was already cleared before the request.
                    IsCollectPanelExpanded = false;

                    // The reload runs inside the try, so IsSubmittingPayment stays true until
                    // fresh balances, and with them CanCollect, have arrived.
                    await LoadTrackingAsync();
                }
                else
                {
                    PaymentErrorMessage = "Không thể ghi nhận thanh toán, vui lòng thử lại";
                }
            }
            finally
            {
                IsSubmittingPayment = false;
            }
        }

        private void RefreshDerivedCollections()
        {
            // Both lists are rebuilt from scratch, so a Tracking of null or an order missing from
            // it leaves them empty. ShowEmptyPayments and HasDishLines then read their counts.
            Payments.Clear();
            DishLines.Clear();

            if (Tracking?.payments != null)
            {
                foreach (var payment in Tracking.payments)
                {
                    Payments.Add(payment);
                }
            }

            if (MerchantOrder?.items != null)
            {
                foreach (var item in MerchantOrder.items)
                {
                    // A positive discount price wins. For example, discount 0 and original 45000
                    // shows 45000. The price shown is the fare value alone and does not involve
                    // quantity.
                    var price = item.fare.discount_price > 0
                        ? item.fare.discount_price
                        : item.fare.original_price;

                    DishLines.Add(new DishLineDisplay
                    {
                        Title = $"{item.quantity}× {item.name}",
                        PriceText = Helper.FormatDebtMoney((double)price)
                    });
                }
            }
        }

        /// <summary>
        /// These are all computed from Tracking or MerchantOrder with no backing fields, so each
        /// one must be raised by name for bindings to update.
        /// </summary>
        private void NotifyDisplayProperties()
        {
            OnPropertyChanged(nameof(DisplayOrderId));
            OnPropertyChanged(nameof(MerchantOrder));
            OnPropertyChanged(nameof(RemainingDebtAmount));
            OnPropertyChanged(nameof(OrderTotalAmount));
            OnPropertyChanged(nameof(TotalPaidAmount));
            OnPropertyChanged(nameof(IsPaidOff));
            OnPropertyChanged(nameof(CanCollect));
            OnPropertyChanged(nameof(DebtAccent));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(RemainingDisplay));
            OnPropertyChanged(nameof(OrderTotalDisplay));
            OnPropertyChanged(nameof(TotalPaidDisplay));
            OnPropertyChanged(nameof(HasCustomerInfo));
            OnPropertyChanged(nameof(CustomerLine));
            OnPropertyChanged(nameof(CompleteTimeDisplay));
        }

        public static string FormatPaymentAmount(double amount)
        {
            // Zero and positive amounts get "+". A negative amount has no sign at all, because
            // Math.Abs strips the minus, so -20000 is formatted like 20000. IsDeduction lets the
            // view tell such entries apart.
            var prefix = amount >= 0 ? "+" : string.Empty;
            return prefix + Helper.FormatDebtMoney(Math.Abs(amount));
        }

        public static string FormatPaymentTime(System.DateTime? dt)
        {
            if (!dt.HasValue)
            {
                return string.Empty;
            }

            // The time comes first, then the date from Helper.FormatDate, for example "14:05 · "
            // followed by the formatted date.
            return $"{dt.Value:HH:mm} · " + Helper.FormatDate(dt);
        }

        public static bool IsDeduction(DebtTrackingEntry entry)
        {
            // Only strictly negative entries count. A zero amount is not a deduction.
            return entry.amount < 0;
        }

        // --- Option thanh toán trả về từ UI ---
        public enum PaymentOptionKey
        {
            Cash,
            Transfer,
            Vnpay,
            Zalopay,
            Momo,
            CardScanning,
            GrabVoucher,
        }

        // --- Sub-classes ---
        public sealed class DishLineDisplay
        {
            /// <summary>
            /// These are init-only, so each line is fixed once built and is replaced wholesale on
            /// refresh.
            /// </summary>
            public string Title { get; init; } = string.Empty;
            public string PriceText { get; init; } = string.Empty;
        }

        public sealed partial class PaymentOptionItem : ObservableObject
        {
            public PaymentOptionKey Key { get; init; }
            public string Title { get; init; } = string.Empty;
            public string Subtitle { get; init; } = string.Empty;
            public string? ImageSource { get; init; }
            public string? IconKind { get; init; }
            public string IconColor { get; init; } = "#1565c0";
            public string IconBackground { get; init; } = "#E8EEF8";

            /// <summary>
            /// Observable so the option list can restyle a row when ApplySelectionHighlight flips
            /// it.
            /// </summary>
            [ObservableProperty]
            private bool _isSelected;

            public bool HasImage => !string.IsNullOrEmpty(ImageSource);
            /// <summary>
            /// An image takes precedence over an icon, so at most one of HasImage and HasIcon is
            /// true. An option with neither shows neither.
            /// </summary>
            public bool HasIcon => !HasImage && !string.IsNullOrEmpty(IconKind);
        }
    }
}
