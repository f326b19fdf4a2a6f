/*
 * Backs a page where the user reviews the pickup and dropoff details of an order, checks delivery
 * prices and books a delivery. LoadDeliveryInfo fills the bound properties from the navigation
 * parameter, the discount list and the store, then records a snapshot that HasUnsavedChanges
 * compares against. CheckPriceCommand validates the fields, builds a GrabExpressQuoteRequest,
 * keeps it in _lastQuoteRequest and turns the response into QuoteRows; PlaceDeliveryOrderCommand
 * then resends that stored request with the chosen row's amount. In the TaiQuan cart flow (source
 * page TaiQuan with no merchant order) no delivery is created: the chosen shipping amount and
 * dropoff details go back to the caller through GoBack. Picked locations return through
 * HandleLocationResult, which replaces one address and drops any shown quotes.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class OrderDeliveryPageVM : ObservableObject
    {
        /// <summary>
        /// Services come from the constructor; the navigation service may be absent, which is why
        /// navigation calls below use ?. or a null check.
        /// </summary>
        private readonly IOrderService _orderService;
        private readonly IPageNavigationService _navigationService;

        /// <summary>
        /// Each [ObservableProperty] field gets a generated public property with change
        /// notification (IsLoading from isLoading and so on); the code below assigns the generated
        /// properties so bound views update.
        /// </summary>
        [ObservableProperty]
        private bool isLoading = false;

        [ObservableProperty]
        private bool isSearching = false;

        [ObservableProperty]
        private bool isSavingDeliveryPartner = false;

        [ObservableProperty]
        private bool hasError = false;

        /// <summary>
        /// Order passed in by the caller; null for the TaiQuan cart flow or when only a resto order
        /// is given. Its prepaidAmount lowers the displayed current amount, and its display id
        /// becomes the quote's merchantOrderID.
        /// </summary>
        private MerchantOrder? _merchantOrder;

        /// <summary>
        /// True when the navigation parameter says so or the merchant order's source is a food-app
        /// source; together with _merchantOrder it picks which create-delivery service call is
        /// used.
        /// </summary>
        private bool _isFoodAppOrder = false;

        /// <summary>
        /// Carries the resto order whose fields feed the dropoff section, the quote packages and
        /// the COD amount; nearly every operation returns early when it or its restoOrder is null.
        /// </summary>
        private RestoOrderDeliveryInfo? _deliveryInfo;

        [ObservableProperty]
        private string errorMessage = string.Empty;

        [ObservableProperty]
        private string sourcePage = string.Empty;

        [ObservableProperty]
        private string pickupAddress = string.Empty;

        [ObservableProperty]
        private double pickupAddressLat;

        [ObservableProperty]
        private double pickupAddressLng;

        [ObservableProperty]
        private string pickupName = string.Empty;

        [ObservableProperty]
        private string pickupPhone = string.Empty;

        [ObservableProperty]
        private string pickupEmail = string.Empty;

        [ObservableProperty]
        private string pickupNote = string.Empty;

        /// <summary>
        /// Validity flags start true so no field shows an error before the first
        /// CheckDeliveryInfoValid run.
        /// </summary>
        [ObservableProperty]
        private bool isPickupAddressValid = true;

        [ObservableProperty]
        private bool isPickupNameValid = true;

        [ObservableProperty]
        private bool isPickupPhoneValid = true;

        [ObservableProperty]
        private bool isPickupEmailValid = true;

        [ObservableProperty]
        private bool isPickupInfoExpanded = false;

        [ObservableProperty]
        private bool isDropoffInfoExpanded = false;

        [ObservableProperty]
        private string dropoffAddress = string.Empty;

        [ObservableProperty]
        private double? dropoffAddressLat;

        [ObservableProperty]
        private double? dropoffAddressLng;

        [ObservableProperty]
        private string dropoffName = string.Empty;

        [ObservableProperty]
        private string dropoffPhone = string.Empty;

        [ObservableProperty]
        private string dropoffEmail = string.Empty;

        [ObservableProperty]
        private string dropoffNote = string.Empty;

        [ObservableProperty]
        private bool isDropoffAddressValid = true;

        [ObservableProperty]
        private bool isDropoffNameValid = true;

        [ObservableProperty]
        private bool isDropoffPhoneValid = true;

        [ObservableProperty]
        private bool isDropoffEmailValid = true;

        [ObservableProperty]
        private bool isCashOnDelivery = false;

        [ObservableProperty]
        private string maxCodDisplay = string.Empty;

        [ObservableProperty]
        private string currentOrderAmountDisplay = string.Empty;

        [ObservableProperty]
        private bool showCurrentOrderAmount = false;

        [ObservableProperty]
        private ObservableCollection<DeliveryPartnerDiscountDto> deliveryDiscounts = new ObservableCollection<DeliveryPartnerDiscountDto>();

        [ObservableProperty]
        private string selectedDiscountCode = string.Empty;

        [ObservableProperty]
        private bool isDeliveryDiscountExpanded = true;

        [ObservableProperty]
        private ObservableCollection<DeliveryQuoteDisplayRow> quoteRows = new ObservableCollection<DeliveryQuoteDisplayRow>();

        [ObservableProperty]
        private bool hasQuotes = false;

        [ObservableProperty]
        private bool isSandbox;

        [ObservableProperty]
        private bool showSnackbar = false;

        [ObservableProperty]
        private string snackbarMessage = string.Empty;

        [ObservableProperty]
        private bool isRemindModalVisible = false;

        /// <summary>
        /// Set in LoadDeliveryInfo; switches the quote request to an empty package list with no
        /// COD, keeps the reminder modal hidden and makes booking a row return the amount to the
        /// caller instead of creating a delivery.
        /// </summary>
        [ObservableProperty]
        private bool isTaiQuanCartFlow = false;

        [ObservableProperty]
        private string quoteActionButtonLabel = "Đặt đơn";

        /// <summary>
        /// Request built by the last CheckPriceAsync; PlaceDeliveryOrderAsync mutates and resends
        /// it, so prices must be checked before any row can be booked.
        /// </summary>
        private GrabExpressQuoteRequest? _lastQuoteRequest;

        /// <summary>
        /// Recomputed on every read against the load snapshot; false while no snapshot exists or
        /// while HasError is set.
        /// </summary>
        public bool HasUnsavedChanges => CheckDirtyAgainstSnapshot();

        /// <summary>
        /// Immutable copy of the editable fields taken right after a successful load; only these
        /// fields count toward unsaved changes.
        /// </summary>
        private sealed class DeliveryEditSnapshot
        {
            public string PickupAddress { get; init; } = string.Empty;
            public double PickupAddressLat { get; init; }
            public double PickupAddressLng { get; init; }
            public string PickupName { get; init; } = string.Empty;
            public string PickupPhone { get; init; } = string.Empty;
            public string PickupEmail { get; init; } = string.Empty;
            public string PickupNote { get; init; } = string.Empty;
            public string DropoffAddress { get; init; } = string.Empty;
            public double? DropoffAddressLat { get; init; }
            public double? DropoffAddressLng { get; init; }
            public string DropoffName { get; init; } = string.Empty;
            public string DropoffPhone { get; init; } = string.Empty;
            public string DropoffEmail { get; init; } = string.Empty;
            public string DropoffNote { get; init; } = string.Empty;
            public bool IsCashOnDelivery { get; init; }
            public string SelectedDiscountCode { get; init; } = string.Empty;
        }

        private DeliveryEditSnapshot? _loadSnapshot;

        public OrderDeliveryPageVM(IOrderService orderService, IPageNavigationService? navigationService = null)
        {
            _orderService = orderService;
            _navigationService = navigationService!;
        }

        /// <summary>
        /// Entry point called with the navigation parameter; being async void, it returns to the
        /// caller at the first await, so properties may still be filling after it returns.
        /// </summary>
        public async void LoadDeliveryInfo(OrderDeliveryNavigationParameter parameter)
        {
            SourcePage = parameter.SourcePage;
            _merchantOrder = parameter.MerchantOrder;
            _isFoodAppOrder = parameter.IsFoodAppOrder || (_merchantOrder != null && Helper.IsFoodAppOrder(_merchantOrder.orderSource));
            _deliveryInfo = parameter.RestoOrderDeliveryInfo;
            // The cart flow needs TaiQuan as source page, compared case-insensitively, and no
            // merchant order; "taiquan" with a null order qualifies, "TaiQuan" with an order does
            // not.
            IsTaiQuanCartFlow = string.Equals(parameter.SourcePage, "TaiQuan", System.StringComparison.OrdinalIgnoreCase)
                && parameter.MerchantOrder == null;
            QuoteActionButtonLabel = IsTaiQuanCartFlow ? "Áp dụng" : "Đặt đơn";

            // Without delivery info only the source-page state above is set: no loading and no
            // snapshot, so HasUnsavedChanges stays false.
            if (_deliveryInfo == null)
                return;

            IsLoading = true;
            HasError = false;

            try
            {
                // Discounts load first and the first one is preselected, so a fresh page sends
                // that promo code unless the user clears it through SelectDiscount.
                var discounts = await _orderService.GetDeliveryDiscountsAsync();
                DeliveryDiscounts = new ObservableCollection<DeliveryPartnerDiscountDto>(discounts);
                if (discounts.Count > 0)
                {
                    SelectedDiscountCode = discounts[0].code;
                }

                // The limit comes from app settings with a 1,000,000 fallback and is only
                // displayed here; it is enforced in CreateGrabExpressQuoteRequest.
                var grabExpressMaxCod = GetGrabExpressMaxCOD(GlobalCurrentUserState.Instance.AppSetings);
                MaxCodDisplay = $"Giao hàng COD tối đa {FormatMoney(grabExpressMaxCod)}";

                if (_deliveryInfo.restoOrder != null)
                {
                    var store = _deliveryInfo.restoStore;
                    // A missing store is fetched once and written back onto _deliveryInfo so later
                    // uses reuse it; if it stays null the pickup fields keep their empty defaults
                    // and fail validation.
                    if (store == null)
                    {
                        store = await _orderService.GetRestoStoreAsync();
                        if (store != null)
                            _deliveryInfo.restoStore = store;
                    }

                    if (store != null)
                    {
                        PickupAddress = store.address ?? string.Empty;
                        // Missing coordinates become 0, which CheckDeliveryInfoValid treats as no
                        // pickup location.
                        PickupAddressLat = store.addressLat ?? 0;
                        PickupAddressLng = store.addressLong ?? 0;
                        PickupName = store.name ?? string.Empty;
                        PickupPhone = store.phoneNumber ?? string.Empty;
                        PickupNote = store.defaultShippingNote ?? string.Empty;
                    }

                    var order = _deliveryInfo.restoOrder;
                    DropoffAddress = order.deliveryAddress;
                    DropoffAddressLat = order.deliveryLat;
                    DropoffAddressLng = order.deliveryLong;
                    DropoffName = order.customerName;
                    DropoffEmail = order.customerEmail;
                    DropoffPhone = order.customerPhone;
                    DropoffNote = order.comment;
                    // COD is on only when the payment type string equals the RESTO_CASH enum name.
                    IsCashOnDelivery = order.restoPaymentType == RestoPaymentType.RESTO_CASH.ToString();
                    ShowCurrentOrderAmount = order.totalAmount > 0;
                    // Shows the total minus the merchant order's prepaid part, e.g. total 200,000
                    // with 50,000 prepaid shows 150,000; hidden when the total is zero or less.
                    CurrentOrderAmountDisplay = order.totalAmount > 0 ? $"*Đơn hàng hiện tại {FormatMoney(order.totalAmount - (_merchantOrder?.prepaidAmount ?? 0))}" : string.Empty;
                }
            }
            catch (System.Exception)
            {
                HasError = true;
                ErrorMessage = "Không thể tải thông tin giao hàng";
            }
            finally
            {
                IsLoading = false;
                // The snapshot is taken only after an error-free load that had a resto order, so
                // values written during loading never count as user edits.
                if (!HasError && _deliveryInfo?.restoOrder != null)
                    CaptureSnapshotAfterLoad();
            }
        }

        /// <summary>
        /// Copies the current bound values; called only from LoadDeliveryInfo's finally block.
        /// </summary>
        private void CaptureSnapshotAfterLoad()
        {
            _loadSnapshot = new DeliveryEditSnapshot
            {
                PickupAddress = PickupAddress,
                PickupAddressLat = PickupAddressLat,
                PickupAddressLng = PickupAddressLng,
                PickupName = PickupName,
                PickupPhone = PickupPhone,
                PickupEmail = PickupEmail,
                PickupNote = PickupNote,
                DropoffAddress = DropoffAddress,
                DropoffAddressLat = DropoffAddressLat,
                DropoffAddressLng = DropoffAddressLng,
                DropoffName = DropoffName,
                DropoffPhone = DropoffPhone,
                DropoffEmail = DropoffEmail,
                DropoffNote = DropoffNote,
                IsCashOnDelivery = IsCashOnDelivery,
                SelectedDiscountCode = SelectedDiscountCode ?? string.Empty
            };
        }

        /// <summary>
        /// Compares field by field with ordinal string equality and returns at the first
        /// difference; a null SelectedDiscountCode counts as empty.
        /// </summary>
        private bool CheckDirtyAgainstSnapshot()
        {
            if (_loadSnapshot == null || HasError)
                return false;

            var s = _loadSnapshot;
            if (!string.Equals(s.PickupAddress, PickupAddress, System.StringComparison.Ordinal)) return true;
            // Coordinates are equal when they differ by less than 1e-6, so floating-point noise
            // below that is not a change.
            if (!Near(s.PickupAddressLat, PickupAddressLat) || !Near(s.PickupAddressLng, PickupAddressLng)) return true;
            if (!string.Equals(s.PickupName, PickupName, System.StringComparison.Ordinal)) return true;
            if (!string.Equals(s.PickupPhone, PickupPhone, System.StringComparison.Ordinal)) return true;
            if (!string.Equals(s.PickupEmail, PickupEmail, System.StringComparison.Ordinal)) return true;
            if (!string.Equals(s.PickupNote, PickupNote, System.StringComparison.Ordinal)) return true;
            if (!string.Equals(s.DropoffAddress, DropoffAddress, System.StringComparison.Ordinal)) return true;
            if (!NullableNear(s.DropoffAddressLat, DropoffAddressLat)
                || !NullableNear(s.DropoffAddressLng, DropoffAddressLng)) return true;
            if (!string.Equals(s.DropoffName, DropoffName, System.StringComparison.Ordinal)) return true;
            if (!string.Equals(s.DropoffPhone, DropoffPhone, System.StringComparison.Ordinal)) return true;
            if (!string.Equals(s.DropoffEmail, DropoffEmail, System.StringComparison.Ordinal)) return true;
            if (!string.Equals(s.DropoffNote, DropoffNote, System.StringComparison.Ordinal)) return true;
            if (s.IsCashOnDelivery != IsCashOnDelivery) return true;
            if (!string.Equals(s.SelectedDiscountCode, SelectedDiscountCode ?? string.Empty, System.StringComparison.Ordinal)) return true;

            return false;
        }

        private static bool Near(double a, double b) => System.Math.Abs(a - b) < 1e-6;

        /// <summary>
        /// Two missing values are equal, one missing and one present differ, otherwise the Near
        /// tolerance applies.
        /// </summary>
        private static bool NullableNear(double? a, double? b)
        {
            if (!a.HasValue && !b.HasValue) return true;
            if (!a.HasValue || !b.HasValue) return false;
            return Near(a.Value, b.Value);
        }

        /// <summary>
        /// Asks before leaving only when there are unsaved edits and a navigation service;
        /// otherwise it returns without navigating.
        /// </summary>
        public async System.Threading.Tasks.Task PromptNavigateBackAsync()
        {
            if (!HasUnsavedChanges || _navigationService == null)
                return;

            var confirm = await MaterialDialogHelper.ShowConfirmYesNoAsync(
                "Bạn có muốn áp dụng thay đổi này không?",
                "Xác nhận",
                "Đồng ý",
                "Không");

            // A null result, the dialog closed without a choice, keeps the user on the page.
            if (confirm == null)
                return;

            if (confirm == true)
            {
                // Accepting copies the dropoff edits onto the resto order before navigating; the
                // TaiQuan source page also receives them as a parameter, other pages get null.
                ApplyEditsToRestoOrder();
                if (string.Equals(SourcePage, "TaiQuan", System.StringComparison.OrdinalIgnoreCase))
                    _navigationService.GoBack(BuildExitApplyParameter());
                else
                    _navigationService.GoBack(null);
            }
            else
            {
                // Declining navigates back without touching the order, so the edits are discarded.
                _navigationService.GoBack(null);
            }
        }

        /// <summary>
        /// Writes only the dropoff fields back onto the resto order object; pickup edits, COD and
        /// the discount are not stored.
        /// </summary>
        private void ApplyEditsToRestoOrder()
        {
            if (_deliveryInfo?.restoOrder == null)
                return;
            var o = _deliveryInfo.restoOrder;
            o.customerName = DropoffName;
            o.customerPhone = DropoffPhone;
            o.customerEmail = DropoffEmail;
            o.deliveryAddress = DropoffAddress;
            o.deliveryLat = DropoffAddressLat;
            o.deliveryLong = DropoffAddressLng;
            o.comment = DropoffNote;
        }

        /// <summary>
        /// Null dropoff coordinates become 0 in the returned parameter.
        /// </summary>
        private OrderDeliveryExitApplyParameter BuildExitApplyParameter()
        {
            return new OrderDeliveryExitApplyParameter
            {
                DropoffName = DropoffName,
                DropoffPhone = DropoffPhone,
                DropoffEmail = DropoffEmail,
                DropoffAddress = DropoffAddress,
                DropoffLat = DropoffAddressLat ?? 0,
                DropoffLng = DropoffAddressLng ?? 0,
                DropoffNote = DropoffNote
            };
        }

        /// <summary>
        /// Name and phone are required on both sides; email is optional but must match the pattern
        /// when given. The flags set here drive per-field error display.
        /// </summary>
        private bool CheckDeliveryInfoValid()
        {
            // IsValidPhoneNumber accepts blank input, so this non-blank check is what makes the
            // phone required.
            var fullPickupPhoneValid = !string.IsNullOrWhiteSpace(PickupPhone) && IsValidPhoneNumber(PickupPhone);
            var fullDropoffPhoneValid = !string.IsNullOrWhiteSpace(DropoffPhone) && IsValidPhoneNumber(DropoffPhone);
            var fullPickupEmailValid = string.IsNullOrWhiteSpace(PickupEmail) || IsValidEmail(PickupEmail);
            var fullDropoffEmailValid = string.IsNullOrWhiteSpace(DropoffEmail) || IsValidEmail(DropoffEmail);

            var fullPickupInfoValid = !string.IsNullOrWhiteSpace(PickupName) && fullPickupPhoneValid && fullPickupEmailValid;
            var fullDropoffInfoValid = !string.IsNullOrWhiteSpace(DropoffName) && fullDropoffPhoneValid && fullDropoffEmailValid;

            // An address needs text and a non-zero latitude; longitude is not checked.
            IsPickupAddressValid = !string.IsNullOrWhiteSpace(PickupAddress) && PickupAddressLat != 0;
            IsPickupNameValid = !string.IsNullOrWhiteSpace(PickupName);
            IsPickupPhoneValid = fullPickupPhoneValid;
            IsPickupEmailValid = fullPickupEmailValid;

            IsDropoffAddressValid = !string.IsNullOrWhiteSpace(DropoffAddress) && (DropoffAddressLat ?? 0) != 0;
            IsDropoffNameValid = !string.IsNullOrWhiteSpace(DropoffName);
            IsDropoffPhoneValid = fullDropoffPhoneValid;
            IsDropoffEmailValid = fullDropoffEmailValid;

            // Sections with a bad contact field are expanded so the error is visible; an address
            // error alone does not expand them.
            if (!fullPickupInfoValid)
                IsPickupInfoExpanded = true;
            if (!fullDropoffInfoValid)
                IsDropoffInfoExpanded = true;

            return fullPickupInfoValid && IsPickupAddressValid && fullDropoffInfoValid && IsDropoffAddressValid;
        }

        /// <summary>
        /// Returns null when there is no resto order, or after a snackbar when the COD amount
        /// exceeds the configured maximum; callers treat null as stop.
        /// </summary>
        private GrabExpressQuoteRequest? CreateGrabExpressQuoteRequest()
        {
            if (_deliveryInfo?.restoOrder == null)
                return null;

            var grabExpressMaxCod = GetGrabExpressMaxCOD(GlobalCurrentUserState.Instance.AppSetings);
            var order = _deliveryInfo.restoOrder;
            var request = new GrabExpressQuoteRequest();

            // Cart flow sends no order id, zero COD and no packages.
            if (IsTaiQuanCartFlow)
            {
                request.merchantOrderID = string.Empty;
                request.cashOnDelivery = new GrabExpressCashOnDelivery { amount = 0 };
                request.isCashOnDelivery = false;
                request.packages = new System.Collections.Generic.List<GrabExpressPackage>();
            }
            else
            {
                // Uses the merchant order's display id when present, otherwise the TQ-/WEB- form
                // from GetRestoOrderFormatId.
                request.merchantOrderID = _merchantOrder != null ? _merchantOrder.displayOrderId : GetRestoOrderFormatId(order);
                // COD here is the full order total; with a 1,000,000 limit a cash order of
                // 1,200,000 stops below, while a non-cash order sends 0. The amount actually
                // collected is recomputed with the chosen shipping fee in PlaceDeliveryOrderAsync.
                var codAmount = IsCashOnDelivery && order.totalAmount > 0 ? order.totalAmount : 0;
                if (codAmount > grabExpressMaxCod)
                {
                    ShowSnackbarMessage($"COD không được quá {FormatMoney(grabExpressMaxCod)} đồng");
                    return null;
                }

                request.cashOnDelivery = new GrabExpressCashOnDelivery { amount = codAmount };
                request.isCashOnDelivery = IsCashOnDelivery;
                // Every dish, including any dish counted by CalculateShippingFeeTotalAmount,
                // becomes one package with the same fixed dimensions and weight.
                request.packages = order.restoOrderDishes.Select(d => new GrabExpressPackage
                {
                    name = d.name,
                    description = string.Empty,
                    quantity = d.quantity,
                    price = d.price,
                    dimensions = new GrabExpressDimensions
                    {
                        width = 10,
                        height = 10,
                        depth = 10,
                        weight = 300
                    }
                }).ToList();
            }

            request.origin = new GrabExpressLocation
            {
                address = PickupAddress,
                coordinates = new GrabExpressCoordinate
                {
                    latitude = PickupAddressLat,
                    longitude = PickupAddressLng
                }
            };
            // A null dropoff coordinate is sent as -1; validation rejects a null latitude before
            // this point but not a null longitude.
            request.destination = new GrabExpressLocation
            {
                address = DropoffAddress,
                coordinates = new GrabExpressCoordinate
                {
                    latitude = DropoffAddressLat ?? -1,
                    longitude = DropoffAddressLng ?? -1
                }
            };
            request.sender = new GrabExpressContact
            {
                firstName = PickupName,
                phone = PickupPhone,
                email = PickupEmail,
                instruction = PickupNote
            };
            request.recipient = new GrabExpressContact
            {
                firstName = DropoffName,
                phone = DropoffPhone,
                email = DropoffEmail,
                instruction = DropoffNote
            };
            // An empty string is sent when the user has deselected every discount.
            request.promoCode = SelectedDiscountCode;

            return request;
        }

        /// <summary>
        /// Exposed as CheckPriceCommand by the toolkit's source generator.
        /// </summary>
        [RelayCommand]
        private async Task CheckPriceAsync()
        {
            if (!CheckDeliveryInfoValid())
                return;

            // Stops unless a resto order exists and, outside the cart flow, either the resto order
            // id or the merchant order id is set.
            if (_deliveryInfo?.restoOrder == null ||
                (_deliveryInfo.restoOrder.id == null && _merchantOrder?.orderId == null && !IsTaiQuanCartFlow))
                return;

            var request = CreateGrabExpressQuoteRequest();
            if (request == null)
                return;

            // Stored before the call so a later booking sends exactly the request that produced
            // the shown prices.
            _lastQuoteRequest = request;

            IsSearching = true;
            try
            {
                var response = await _orderService.GetDeliveryQuoteAsync(request);
                
                if (response != null)
                {
                    // The request's COD flag is copied onto the response because BuildQuoteRows
                    // reads it from there.
                    response.isCashOnDelivery = request.isCashOnDelivery;
                    IsSandbox = response.isSandbox;
                    BuildQuoteRows(response);
                    // Collapses the input sections once quotes arrive; the reminder modal opens
                    // only outside the cart flow.
                    IsPickupInfoExpanded = false;
                    IsDropoffInfoExpanded = false;
                    IsDeliveryDiscountExpanded = false;
                    IsRemindModalVisible = !IsTaiQuanCartFlow;
                }
                else
                {
                    ShowSnackbarMessage("Không thể kiểm tra giá giao hàng");
                }
            }
            catch (System.Exception)
            {
                ShowSnackbarMessage("Không thể kiểm tra giá giao hàng");
            }
            finally
            {
                IsSearching = false;
            }
        }

        /// <summary>
        /// Books the chosen quote row, which the view passes as the command parameter.
        /// </summary>
        [RelayCommand]
        private async Task PlaceDeliveryOrderAsync(DeliveryQuoteDisplayRow quoteRow)
        {
            // Requires a prior price check; without _lastQuoteRequest there is nothing to book.
            if (quoteRow == null || _lastQuoteRequest == null || _deliveryInfo?.restoOrder == null)
                return;

            if (IsTaiQuanCartFlow)
            {
                GoBackWithTaiQuanGrabApply(quoteRow);
                return;
            }

            IsSavingDeliveryPartner = true;
            // The stored request is changed in place, so booking another row after a failure
            // resends it with that row's amount and COD.
            _lastQuoteRequest.selectedShippingQuoteAmount = quoteRow.Amount;
            // COD is recalculated only when the quote used a positive COD; e.g. a 200,000 total
            // with nothing prepaid, no shipping-fee dish and a 25,000 quote becomes 225,000 to
            // collect.
            if (_lastQuoteRequest.cashOnDelivery.amount > 0)
            {
                _lastQuoteRequest.cashOnDelivery.amount = GetTotalCodAmount(quoteRow.Amount);
            }

            try
            {
                // Orders without a merchant record, or not from a food app, go through
                // CreateDeliveryAsync with the resto order id; food-app orders use
                // CreateOnlineOrderDeliveryAsync.
                if (_merchantOrder == null || !_isFoodAppOrder)
                {
                    var result = await _orderService.CreateDeliveryAsync(_deliveryInfo.restoOrder.orderId!, _lastQuoteRequest);
                    if (result != null)
                    {
                        ShowSnackbarMessage("Đã đặt đơn giao hàng thành công");
                        // The short delay lets the success snackbar show before the page is left.
                        await Task.Delay(600);
                        GoBackWithMerchantOrder(result);
                    }
                    else
                    {
                        ShowSnackbarMessage("Không thể tạo được đơn giao hàng, vui lòng kiểm tra lại thông tin bao gồm đúng mã giảm phí ship");
                    }
                }
                else
                {
                    // The online id joins the order source name and the resto order id with five @
                    // characters, e.g. source X and order 123 give X@@@@@123.
                    var orderId = _merchantOrder.orderSource.ToString() + "@@@@@" + _deliveryInfo.restoOrder.orderId;
                    var deliveryPartner = await _orderService.CreateOnlineOrderDeliveryAsync(orderId, _lastQuoteRequest);
                    if (deliveryPartner != null)
                    {
                        // The returned partner is stored on the merchant order before that order
                        // is sent back.
                        _merchantOrder.deliveryPartner = deliveryPartner;
                        ShowSnackbarMessage("Đã đặt đơn giao hàng thành công");
                        await Task.Delay(600);
                        GoBackWithMerchantOrder(_merchantOrder);
                    }
                    else
                    {
                        ShowSnackbarMessage("Không thể tạo được đơn giao hàng, vui lòng kiểm tra lại thông tin bao gồm đúng mã giảm phí ship");
                    }
                }
            }
            catch (System.Exception)
            {
                ShowSnackbarMessage("Không thể tạo được đơn giao hàng, vui lòng kiểm tra lại thông tin bao gồm đúng mã giảm phí ship");
            }
            finally
            {
                IsSavingDeliveryPartner = false;
            }
        }

        [RelayCommand]
        private void SelectDiscount(DeliveryPartnerDiscountDto? discount)
        {
            if (discount == null)
                return;
            // Tapping the selected discount again clears it; tapping another one selects it
            // instead.
            SelectedDiscountCode = SelectedDiscountCode == discount.code ? string.Empty : discount.code;
        }

        [RelayCommand]
        private void CloseRemindModal()
        {
            IsRemindModalVisible = false;
        }

        [RelayCommand]
        private void OpenSelectPickupLocation()
        {
            // The picked location comes back through HandleLocationResult, whose LocationType says
            // which side to update.
            _navigationService?.NavigateTo<SelectLocationPage, SelectLocationNavigationParameter>(
                new SelectLocationNavigationParameter
                {
                    CurrentAddress = PickupAddress,
                    LocationType = SelectLocationType.PICKUP,
                });
        }

        [RelayCommand]
        private void OpenSelectDropoffLocation()
        {
            _navigationService?.NavigateTo<SelectLocationPage, SelectLocationNavigationParameter>(
                new SelectLocationNavigationParameter
                {
                    CurrentAddress = DropoffAddress,
                    LocationType = SelectLocationType.DROPOFF,
                });
        }

        /// <summary>
        /// Ignores results without address text; otherwise updates the side named by LocationType
        /// and recomputes its validity flag with the same rule as CheckDeliveryInfoValid.
        /// </summary>
        public void HandleLocationResult(SelectLocationResultParameter result)
        {
            if (result?.SelectedAddress == null || string.IsNullOrWhiteSpace(result.SelectedAddress.address))
                return;

            var selectedAddress = result.SelectedAddress;
            if (result.LocationType == SelectLocationType.PICKUP)
            {
                PickupAddress = selectedAddress.address;
                PickupAddressLat = selectedAddress.location.latitude;
                PickupAddressLng = selectedAddress.location.longitude;
                IsPickupAddressValid = !string.IsNullOrWhiteSpace(selectedAddress.address) && selectedAddress.location.latitude != 0;
            }
            else if (result.LocationType == SelectLocationType.DROPOFF)
            {
                DropoffAddress = selectedAddress.address;
                DropoffAddressLat = selectedAddress.location.latitude;
                DropoffAddressLng = selectedAddress.location.longitude;
                IsDropoffAddressValid = !string.IsNullOrWhiteSpace(selectedAddress.address) && selectedAddress.location.latitude != 0;
            }

            // Any address change clears the quotes because they were priced for the old route; the
            // user must check prices again before booking.
            QuoteRows.Clear();
            HasQuotes = false;
        }

        [RelayCommand]
        private void GoBack()
        {
            _navigationService?.GoBack(null);
        }

        /// <summary>
        /// Cart-flow result; a row with an amount of zero or less is ignored and the page stays
        /// open.
        /// </summary>
        private void GoBackWithTaiQuanGrabApply(DeliveryQuoteDisplayRow quoteRow)
        {
            if (quoteRow.Amount <= 0)
                return;

            var applyParameter = new GrabExpressTaiQuanApplyParameter
            {
                ShippingAmount = quoteRow.Amount,
                DropoffName = DropoffName,
                DropoffPhone = DropoffPhone,
                DropoffEmail = DropoffEmail,
                DropoffAddress = DropoffAddress,
                DropoffLat = DropoffAddressLat ?? 0,
                DropoffLng = DropoffAddressLng ?? 0
            };
            _navigationService?.GoBack(applyParameter);
        }

        /// <summary>
        /// The listed order-list source pages, compared case-insensitively, receive true; any other
        /// source page receives the merchant order in a DetailNavigationParameter.
        /// </summary>
        private void GoBackWithMerchantOrder(MerchantOrder merchantOrder)
        {
            if (string.Equals(SourcePage, "DonHangMoi", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(SourcePage, "DonHangTuongLai", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(SourcePage, "DonDatTruoc", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(SourcePage, "DonDattruoc", System.StringComparison.OrdinalIgnoreCase))
            {
                _navigationService?.GoBack(true);
            }
            else
            {
                var parameter = new DetailNavigationParameter
                {
                    SourcePage = SourcePage,
                    MerchantOrder = merchantOrder
                };
                _navigationService?.GoBack(parameter);
            }
        }

        /// <summary>
        /// Builds a new collection and assigns it once so the bound list is swapped in a single
        /// step.
        /// </summary>
        private void BuildQuoteRows(GrabExpressQuoteResponse response)
        {
            var rows = new ObservableCollection<DeliveryQuoteDisplayRow>();
            foreach (var quote in response.quotes ?? new System.Collections.Generic.List<GrabExpressQuote>())
            {
                // Distance is divided by 1000 and shown with up to two decimals, e.g. 2345 shows
                // 2.35km, and zero or less shows a dash. With a successful positive discount the
                // original price is quote plus discount, e.g. 20,000 plus 5,000 shows 25,000.
                var row = new DeliveryQuoteDisplayRow
                {
                    Amount = quote.amount,
                    Distance = quote.distance,
                    DistanceDisplay = quote.distance > 0 ? $"Khoảng cách {(quote.distance / 1000):0.##}km" : "Khoảng cách -",
                    HasDiscount = (quote.discountInfo?.success ?? false) && quote.discountInfo.amount > 0,
                    OriginalAmountDisplay = (quote.discountInfo?.success ?? false) && quote.discountInfo.amount > 0
                        ? FormatMoney(quote.amount + quote.discountInfo.amount)
                        : string.Empty,
                    AmountDisplay = FormatMoney(quote.amount),
                    ShowAmount = quote.amount > 0
                };

                // The COD line appears only for cash quotes on orders with a positive total.
                if (response.isCashOnDelivery == true && _deliveryInfo?.restoOrder?.totalAmount > 0)
                {
                    row.CodDisplay = $"COD: {FormatMoney(GetTotalCodAmount(quote.amount))}";
                    row.ShowCod = true;
                }

                row.IsSandbox = response.isSandbox;
                rows.Add(row);
            }

            QuoteRows = rows;
            // HasQuotes needs at least one row with a positive amount; rows priced at 0 alone
            // leave it false.
            HasQuotes = rows.Count > 0 && rows.Any(r => r.ShowAmount);
        }

        /// <summary>
        /// Amount to collect: 0 unless COD is on; otherwise total minus prepaid, plus the quote
        /// only when the order has no shipping-fee dish and is not an IsKDeliveryOrder source.
        /// Total 200,000, prepaid 50,000 and a 25,000 quote give 175,000 without a fee dish and
        /// 150,000 with one.
        /// </summary>
        private decimal GetTotalCodAmount(decimal quoteAmount)
        {
            if (_deliveryInfo?.restoOrder == null || !IsCashOnDelivery)
                return 0;

            var order = _deliveryInfo.restoOrder;
            var shippingFeeTotalAmount = CalculateShippingFeeTotalAmount(order);
            if (shippingFeeTotalAmount > 0)
                return order.totalAmount - (order.prepaidAmount ?? 0);
            if (shippingFeeTotalAmount == 0 && Helper.IsKDeliveryOrder(_deliveryInfo.orderSource))
                return order.totalAmount - (order.prepaidAmount ?? 0);
            return order.totalAmount - (order.prepaidAmount ?? 0) + quoteAmount;
        }

        /// <summary>
        /// Whole-number format with the current culture's group separator, e.g. 1234567 as
        /// 1,234,567 under en-US; fractions are rounded away.
        /// </summary>
        private static string FormatMoney(decimal amount) => amount.ToString("#,##0");

        /// <summary>
        /// Empty when the order has no id; otherwise TQ- for FROM_RESTO orders and WEB- for any
        /// other source, e.g. id 42 gives TQ-42 or WEB-42.
        /// </summary>
        private static string GetRestoOrderFormatId(RestoOrder restoOrder)
        {
            if (restoOrder.id == null)
                return string.Empty;
            return (restoOrder.restoOrderSource == "FROM_RESTO" ? "TQ-" : "WEB-") + restoOrder.id;
        }

        /// <summary>
        /// Falls back to 1,000,000 when settings are null, the key is missing or its value does not
        /// parse as a decimal in the current culture.
        /// </summary>
        private static decimal GetGrabExpressMaxCOD(System.Collections.Generic.Dictionary<string, string> appSettings)
        {
            if (appSettings == null)
                return 1000000;
            if (appSettings.TryGetValue("GRAB_EXPRESS_MAX_COD", out var value) && decimal.TryParse(value, out var result))
                return result;
            return 1000000;
        }

        /// <summary>
        /// Sums the price of every dish whose name matches the shipping-fee label, ignoring case;
        /// quantity is not multiplied in, and the result is 0 when none match.
        /// </summary>
        private static decimal CalculateShippingFeeTotalAmount(RestoOrder restoOrder)
        {
            decimal total = 0;
            foreach (var dish in restoOrder.restoOrderDishes)
            {
                if (string.Equals(dish.name, "Phí ship", System.StringComparison.OrdinalIgnoreCase))
                    total += dish.price;
            }
            return total;
        }

        /// <summary>
        /// Blank input counts as valid here; callers decide whether the field is required.
        /// </summary>
        private static bool IsValidPhoneNumber(string phone)
        {
            if (string.IsNullOrWhiteSpace(phone))
                return true;
            // A leading +84 loses its plus sign so it can match the 84 prefix branch.
            var normalized = phone.StartsWith("+84") ? phone.Substring(1) : phone;
            // The number must start with 0 or 84, continue with one of the listed prefix groups
            // and end with exactly seven digits; spaces or dashes make it fail.
            return Regex.IsMatch(normalized, @"^(0|84)(2(0[3-9]|1[0-689]|2[0-25-9]|3[2-9]|4[0-9]|5[0-9]|6[0-39]|7[0-7]|8[0-9]|9[0-4679])|3[2-9]|5[0-9]|7[06-9]|8[0-9]|9[0-46-9])([0-9]{7})$");
        }

        private static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return true;
            // Needs a local part, an @, a domain containing a dot and a letters-only ending of at
            // least two characters.
            return Regex.IsMatch(email, @"^[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}$");
        }

        private void ShowSnackbarMessage(string message)
        {
            SnackbarMessage = message;
            ShowSnackbar = true;
            // Hides the snackbar three seconds later on the UI dispatcher; each call starts its
            // own timer.
            Task.Delay(3000).ContinueWith(_ => System.Windows.Application.Current?.Dispatcher.Invoke(() => ShowSnackbar = false));
        }
    }
}
