/*
 * Takes the dine-in cart through applying a redeem discount code, editing lines, paying, and
 * saving it as a temporary or regular order. Saving builds an order from the cart and sends it to
 * the dine-in service. It then either waits on a request-print confirmation, opens a
 * print-after-save modal listing printers with auto-print enabled, or navigates straight away. The
 * modal's rows get PropertyChanged handlers kept in a list, so they can be detached before the
 * next modal opens or when it closes. IsCreatingOrder is set for the whole save and reset in
 * finally, so a second save cannot start meanwhile.
 */
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Services;
using Ralvelia.ViewModels.DialogViewModels;
using Ralvelia.Views.Dialogs;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class TaiQuanPageVM : ObservableObject
    {
        /// <summary>
        /// Returns a (success, error) pair instead of throwing; error is a Vietnamese message for
        /// the UI. Blank codes, an empty cart and a code whose name already matches a cart discount
        /// (case-insensitive) are rejected before any service call.
        /// </summary>
        public async Task<(bool success, string? error)> ApplyCrmRedeemDiscountAsync(string discountCode)
        {
            if (string.IsNullOrWhiteSpace(discountCode))
                return (false, "Mã không hợp lệ.");

            if (CartItems.Count == 0)
                return (false, "Không có sản phẩm trong giỏ hàng");

            if (CartDiscounts.Any(d => string.Equals(d.name, discountCode, StringComparison.OrdinalIgnoreCase)))
                return (false, "Mã giảm giá đã tồn tại");

            // The shipping fee is an ordinary cart line named "Phí ship", so it is found by name;
            // two such lines priced 15,000 and 10,000 give 25,000.
            decimal totalShipping = CartItems
                .Where(d => string.Equals(d.name, "Phí ship", StringComparison.OrdinalIgnoreCase))
                .Sum(d => d.price);
            decimal totalExcludeDiscount = GetTotalExcludeDiscount(false);
            // Built once and reused for every check below, so all checks see the same cart.
            var restoOrderForCheck = BuildRestoOrder(false);

            // The first check treats the code as an item discount: the amount is the item subtotal
            // and the third argument is null.
            var (discountResponse, apiError) = await _dineInService.CheckDiscountAsync(
                discountCode, totalExcludeDiscount, null, restoOrderForCheck);

            // When the service marks the code as a shipping discount and the cart has a shipping
            // fee, it is checked again with the shipping total as amount and the item subtotal as
            // the extra argument. Failure ends here, preferring the transport error, then the
            // response error, then a fallback text.
            if (discountResponse != null && discountResponse.status && discountResponse.isShippingDiscount == true && totalShipping > 0)
            {
                var (shippingResponse, shippingError) = await _dineInService.CheckDiscountAsync(
                    discountCode, totalShipping, totalExcludeDiscount, restoOrderForCheck);
                if (shippingResponse != null && shippingResponse.status)
                    discountResponse = shippingResponse;
                else
                    return (false, shippingError ?? shippingResponse?.error ?? "Không thể áp dụng mã giảm phí ship.");
            }

            // A code the item check rejected is retried as a shipping discount. Its response
            // replaces the first one, and its error wins over the first error. This is skipped
            // after a successful shipping re-check above, because status is then true.
            if ((discountResponse == null || !discountResponse.status) && totalShipping > 0)
            {
                var (shippingResponse, shippingErr) = await _dineInService.CheckDiscountAsync(
                    discountCode, totalShipping, totalExcludeDiscount, restoOrderForCheck);
                discountResponse = shippingResponse;
                apiError = shippingErr ?? apiError;
            }

            if (discountResponse == null || !discountResponse.status)
            {
                // A non-blank error from the service response is shown first; otherwise the
                // transport error, then a generic message.
                var error = string.IsNullOrWhiteSpace(discountResponse?.error)
                    ? (apiError ?? "Không thể áp dụng mã giảm giá.")
                    : discountResponse.error!;
                return (false, error);
            }

            // A missing applied amount counts as 0, which then always passes the cap checks below.
            decimal appliedAmount = discountResponse.appliedAmount ?? 0;
            bool isShipping = discountResponse.isShippingDiscount == true;
            if (isShipping)
            {
                // A shipping discount needs a shipping line in the cart even though the service
                // already accepted it.
                if (!CartItems.Any(d => string.Equals(d.name, "Phí ship", StringComparison.OrdinalIgnoreCase)))
                    return (false, "Vui lòng chọn phí ship trước khi áp dụng mã giảm phí ship");
                // An amount above the cap is rejected; the message formats the cap with N0, that
                // is, group separators and no decimals.
                decimal capAmountShipping = GetCapAmountForDiscountCheck(discountResponse, totalShipping, totalExcludeDiscount);
                if (appliedAmount > capAmountShipping)
                    return (false, $"Giá trị giảm giá cao hơn giá trị trong đơn {capAmountShipping:N0}");
            }
            else
            {
                decimal capAmount = GetCapAmountForDiscountCheck(discountResponse, totalShipping, totalExcludeDiscount);
                if (appliedAmount > capAmount)
                    return (false, $"Giá trị giảm giá cao hơn giá trị trong đơn {capAmount:N0}");
            }

            // The code name returned by the service is preferred over the typed code, so the
            // duplicate check above compares against whichever name was stored.
            var newDiscount = new RestoOrderDiscount
            {
                name = discountResponse.selectedDiscountCode ?? discountCode,
                isShippingDiscount = isShipping,
                amount = appliedAmount,
                restoDiscountType = discountResponse.restoDiscountType ?? string.Empty
            };

            if (newDiscount.isShippingDiscount)
            {
                // At most one shipping discount stays in the cart: older ones are removed first.
                // ToList copies the matches so the collection is not changed while it is
                // enumerated.
                foreach (var existing in CartDiscounts.Where(d => d.isShippingDiscount).ToList())
                    CartDiscounts.Remove(existing);
            }
            CartDiscounts.Add(newDiscount);

            // Totals are recalculated before switching the right panel to the order tab, so the
            // tab opens with the new discount applied.
            RecalculateCart();
            ActiveRightTab = "order";
            return (true, null);
        }
        /// <summary>
        /// Sums the non-shipping lines at their per-line discountPrice (or price when there is
        /// none), plus SelectedPromoTotal; order-level CartDiscounts are not subtracted. Example: a
        /// 50,000 line with discountPrice 45,000, a 20,000 shipping line and a promo total of 0
        /// give 45,000 for false and 65,000 for true.
        /// </summary>
        private decimal GetTotalExcludeDiscount(bool includeShipping)
        {
            decimal totalItems = 0;
            decimal totalShipping = 0;

            foreach (var item in CartItems)
            {
                if (string.Equals(item.name, "Phí ship", StringComparison.OrdinalIgnoreCase))
                    totalShipping += item.price;
                else
                    totalItems += item.discountPrice ?? item.price;
            }

            totalItems += SelectedPromoTotal;

            return includeShipping ? totalItems + totalShipping : totalItems;
        }
        [RelayCommand]
        private async Task EditCartItem(RestoOrderDish dish)
        {
            if (dish == null) return;

            if (dish.dishId == null || dish.dishId == 0)
            {
                if (string.Equals(dish.name, "Phí ship", StringComparison.OrdinalIgnoreCase)) OpenShippingFeeInDeliveryTab();
                return;
            }
            // When reducing is blocked, lines already on the saved order (tracked in
            // _originalDishQuantities) cannot be edited, since editing could lower their quantity.
            if (IsBlockReduceDish() && _originalDishQuantities.ContainsKey(dish))
            {
                await MaterialDialogHelper.ShowPermissionDeniedAsync("Không có quyền giảm hoặc xóa món", "Vui lòng liên hệ quản lý để thực hiện thao tác này");
                return;
            }
            // Editing only proceeds once the user has agreed to drop the order discounts; a cancel
            // leaves the cart unchanged.
            if (!await TryConfirmAndClearOrderDiscountsAsync(MsgDiscountEditDish))
                return;
            // The full dish is looked up by id to rebuild its options dialog; if it is no longer
            // in _allDishes, nothing happens.
            var dishOriginal = _allDishes.FirstOrDefault(d => d.id == dish.dishId);
            if (dishOriginal != null)
            {
                await ShowDishOptionDialog(dishOriginal, dish);
            }
        }

        [RelayCommand]
        private async Task CreateTempOrderAsync()
        {
            // Skipped while another save is running, and on an empty cart.
            if (CartItems.Count == 0 || IsCreatingOrder)
                return;

            await CreateOrUpdateOrderInternalAsync(tempOrder: true);
        }

        [RelayCommand]
        private async Task PayOrder()
        {
            if (!AreTaiQuanActionButtonsEnabled)
                return;

            if (!await ValidateTaiQuanPrepareOrderBeforeSaveAsync())
                return;

            if (IsTableBlockedForTimeUsageOrder())
            {
                var tableName = SelectedTable?.name ?? string.Empty;
                await MaterialDialogHelper.ShowWarningAsync(
                    $"Dịch vụ {tableName} đang được sử dụng, không thể đặt thêm đơn cho dịch vụ này",
                    "Thông báo");
                return;
            }
            // Carts with hourly-billed services cannot be paid here; such orders must be saved and
            // paid after the final service price is set.
            if (IsCartHasTimeUsageDish())
            {
                await MaterialDialogHelper.ShowWarningAsync(
                    "Đơn hàng có dịch vụ tính theo giờ.\nVui lòng đặt đơn và thanh toán sau khi đã chốt giá dịch vụ cuối cùng.",
                    "Không thể thanh toán");
                return;
            }

            try
            {
                var restoOrder = BuildRestoOrder(false);
                var vm = new TaiQuanPaymentDialogVM(_dineInService, _orderService, _printerService, _labelPrinterService);
                // The dialog receives a non-temporary order built from the cart and the total
                // including surcharges.
                vm.Initialize(restoOrder, CartTotalWithSurcharges);
                var w = new TaiQuanPaymentDialog { DataContext = vm };
                var resultPayment = await DialogHost.Show(w, "RootDialog");

                // The cart is cleared when the dialog returns true or its view model reports the
                // payment done, so a completed payment still clears the cart if the dialog closes
                // another way.
                if (resultPayment is true || vm.IsPaymentCompleted)
                {
                    ClearCart();
                    await LoadDineInOrdersAsync();
                }
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowWarningAsync(
                    "Không mở được màn hình thanh toán. Vui lòng thử lại.",
                    "Thanh toán");
            }
        }
        [RelayCommand]
        private async Task CreateOrUpdateOrderAsync()
        {
            await CreateOrUpdateOrderInternalAsync(tempOrder: false);
        }

        /// <summary>
        /// Also blocked while the request-print confirmation is showing, so a second save cannot
        /// replace the order it is holding.
        /// </summary>
        private async Task CreateOrUpdateOrderInternalAsync(bool tempOrder)
        {
            if (CartItems.Count == 0 || IsCreatingOrder || IsRequestPrintConfirmModalVisible)
                return;

            if (!await ValidateTaiQuanPrepareOrderBeforeSaveAsync())
                return;

            if (IsTableBlockedForTimeUsageOrder())
            {
                var tableName = SelectedTable?.name ?? string.Empty;
                await MaterialDialogHelper.ShowWarningAsync(
                    $"Dịch vụ {tableName} đang được sử dụng, không thể đặt thêm đơn cho dịch vụ này",
                    "Thông báo");
                return;
            }

            // Set only after validation passes; the finally block resets it on every exit,
            // including the early return for a null result.
            IsCreatingOrder = true;
            try
            {
                var restoOrder = BuildRestoOrder(tempOrder);
                var merchantOrder = await _dineInService.SaveRestoOrderV3Async(restoOrder);
                if (merchantOrder == null)
                {
                    await MaterialDialogHelper.ShowWarningAsync("Không thể tạo đơn hàng tại quán, vui lòng kiểm tra lại thông tin", "Thông báo");
                    return;
                }

                // An order counts as from the web if the built order or the saved result says so;
                // this later picks the navigation target.
                var isFromWeb = string.Equals(restoOrder.restoOrderSource, "FROM_WEB", StringComparison.OrdinalIgnoreCase)
                    || merchantOrder.orderSource == MerchantOrderSource.WEBSITE;

                bool isRequestPrint = Helper.ResolveIsDeviceRequestPrint();
                // The main-dish snapshot is used only when it belongs to the order being edited;
                // otherwise null is passed and the helper falls back to the edited state.
                var snapForFinalize =
                    _snapshotOrderId.HasValue && _editingOrder?.id == _snapshotOrderId
                        ? _editedOrderMainDishSnapshotKey
                        : null;
                var hasMainChanges = Ralvelia.Utils.EditedOrderDishChangeHelper.HasMainDishChanges(
                    snapForFinalize, merchantOrder.items, fallbackToEditedState: true);

                // Editing a saved, non-temporary order with changed main dishes on a request-print
                // device stores the result and shows the confirmation modal. The cart is not
                // cleared and no navigation happens here.
                if (isRequestPrint && IsEditingOrder && !tempOrder && !_isEditingTempOrder && hasMainChanges &&
                    !string.IsNullOrEmpty(merchantOrder.orderId))
                {
                    _pendingOrderAfterRequestPrint = merchantOrder;
                    _pendingIsFromWebAfterRequestPrint = isFromWeb;
                    IsRequestPrintConfirmModalVisible = true;
                    return;
                }

                // The cart is cleared and the order list reloaded before deciding on the print
                // modal, so navigation lands on fresh data.
                ClearCart();
                await LoadDineInOrdersAsync();

                bool showNormalSaveModal = ShouldOfferTaiQuanPrintEditedModalAfterSave(merchantOrder);
                if (showNormalSaveModal)
                {
                    _navigateAfterTaiQuanPrintIsFromWeb = isFromWeb;
                    OpenTaiQuanPrintEditedAfterSaveModal(merchantOrder);
                }
                else if (isFromWeb)
                {
                    Ralvelia.State.OrderEditFromDetailBridge.NavigateToDonHangMoiTab?.Invoke();
                }
                else
                {
                    ActiveLeftTab = "ordersTab";
                }
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowWarningAsync("Không thể tạo đơn hàng tại quán, vui lòng kiểm tra lại thông tin", "Thông báo");
            }
            finally
            {
                IsCreatingOrder = false;
            }
        }

        /// <summary>
        /// False for temporary-order edits, when auto-print is off, or when no main dish changed.
        /// Otherwise true if the main bill printer, the main label printer, or any additional bill
        /// or label printer has restaurant auto-print on. Missing addition lists count as none.
        /// </summary>
        private bool ShouldOfferTaiQuanPrintEditedModalAfterSave(MerchantOrder result)
        {
            if (_isEditingTempOrder)
                return false;
            if (Ralvelia.Utils.Helper.IsAutoPrintOff())
                return false;
            var mainSnap =
                _snapshotOrderId.HasValue && _editingOrder?.id == _snapshotOrderId
                    ? _editedOrderMainDishSnapshotKey
                    : null;
            if (!Ralvelia.Utils.EditedOrderDishChangeHelper.HasMainDishChanges(
                    mainSnap, result.items, fallbackToEditedState: true))
                return false;

            var s = GlobalCurrentUserState.Instance;
            var mainAuto = TaiQuanIsAutoPrintResto(s.PrinterSetting?.autoPrintResto);
            var mainLabel = TaiQuanIsAutoPrintResto(s.PrinterLabelSetting?.autoPrintResto);
            var additionBill = s.AdditionPrinterSettings?.Any(x => TaiQuanIsAutoPrintResto(x.autoPrintResto)) == true;
            var additionLabel = s.AdditionPrinterLabelSettings?.Any(x => TaiQuanIsAutoPrintResto(x.autoPrintResto)) == true;
            return mainAuto || mainLabel || additionBill || additionLabel;
        }

        /// <summary>
        /// Modal sau lưu (tạo/sửa Tại quán): Máy chính / Máy thêm / Máy tem theo <see cref="PrinterSetting.autoPrintResto"/> và <see cref="AdditionPrinterSetting.autoPrintResto"/>.
        /// </summary>
        private void OpenTaiQuanPrintEditedAfterSaveModal(MerchantOrder merchantOrder)
        {
            // Handlers from a previous modal are detached before its rows are dropped, so old rows
            // stop raising notifications on this view model.
            ClearTaiQuanPrintEditedHandlers();
            TaiQuanPrintEditedModalOptions.Clear();

            var gs = GlobalCurrentUserState.Instance;
            var main = gs.PrinterSetting;
            if (main != null && TaiQuanIsAutoPrintResto(main.autoPrintResto))
            {
                TaiQuanPrintEditedModalOptions.Add(new DetailPrintEditedOptionRow
                {
                    Kind = DetailPrintEditedOptionKind.MainBill,
                    Title = "In đơn: Máy chính",
                    IsChecked = true
                });
            }

            var additions = gs.AdditionPrinterSettings;
            if (additions is { Count: > 0 })
            {
                for (var i = 0; i < additions.Count; i++)
                {
                    var ap = additions[i];
                    if (ap == null || !TaiQuanIsAutoPrintResto(ap.autoPrintResto)) continue;
                    // The fallback title uses a 1-based number, while AdditionSettingsIndex keeps
                    // the 0-based list index. A null or disabled entry leaves a gap: if index 1 is
                    // skipped, rows keep 0 and 2.
                    var title = !string.IsNullOrWhiteSpace(ap.name) ? ap.name : $"Máy in thêm {i + 1}";
                    TaiQuanPrintEditedModalOptions.Add(new DetailPrintEditedOptionRow
                    {
                        Kind = DetailPrintEditedOptionKind.AdditionBill,
                        AdditionSettingsIndex = i,
                        Title = $"In đơn: {title}",
                        IsChecked = true
                    });
                }
            }

            var mainLabelSetting = gs.PrinterLabelSetting;
            if (mainLabelSetting != null && TaiQuanIsAutoPrintResto(mainLabelSetting.autoPrintResto))
            {
                TaiQuanPrintEditedModalOptions.Add(new DetailPrintEditedOptionRow
                {
                    Kind = DetailPrintEditedOptionKind.Label,
                    Title = "In tem",
                    IsChecked = true
                });
            }

            var labels = gs.AdditionPrinterLabelSettings;
            if (labels is { Count: > 0 })
            {
                for (var i = 0; i < labels.Count; i++)
                {
                    var al = labels[i];
                    if (al == null || !TaiQuanIsAutoPrintResto(al.autoPrintResto)) continue;
                    var title = !string.IsNullOrWhiteSpace(al.name) ? al.name : $"Máy in tem thêm {i + 1}";
                    TaiQuanPrintEditedModalOptions.Add(new DetailPrintEditedOptionRow
                    {
                        Kind = DetailPrintEditedOptionKind.AdditionLabel,
                        AdditionSettingsIndex = i,
                        Title = $"In tem: {title}",
                        IsChecked = true
                    });
                }
            }

            // Kept until FinishTaiQuanPrintAfterSaveFlow clears it.
            _merchantOrderAfterSaveForPrint = merchantOrder;

            // With no eligible printer the modal is skipped and the save navigation runs at once.
            if (TaiQuanPrintEditedModalOptions.Count == 0)
            {
                FinishTaiQuanPrintAfterSaveFlow();
                return;
            }

            foreach (var row in TaiQuanPrintEditedModalOptions)
            {
                // The confirm button's enabled state depends on the checked rows, so each
                // IsChecked change re-raises it. The delegate is stored with its row so the same
                // instance can be unsubscribed later.
                void HandlePropertyChanged(object? _, PropertyChangedEventArgs e)
                {
                    if (e.PropertyName == nameof(DetailPrintEditedOptionRow.IsChecked))
                    {
                        OnPropertyChanged(nameof(TaiQuanPrintEditedConfirmEnabled));
                    }
                }

                row.PropertyChanged += HandlePropertyChanged;
                _taiQuanPrintEditedHandlers.Add((row, HandlePropertyChanged));
            }

            // Raised once after wiring so the confirm state reflects the initial all-checked rows.
            OnPropertyChanged(nameof(TaiQuanPrintEditedConfirmEnabled));

            IsTaiQuanPrintEditedAfterSaveModalVisible = true;
        }

        /// <summary>
        /// Must run before TaiQuanPrintEditedModalOptions is cleared, while the handler list still
        /// pairs each row with its delegate.
        /// </summary>
        private void ClearTaiQuanPrintEditedHandlers()
        {
            foreach (var (row, h) in _taiQuanPrintEditedHandlers)
            {
                row.PropertyChanged -= h;
            }

            _taiQuanPrintEditedHandlers.Clear();
        }

        private void CompleteTaiQuanSaveNavigationAfterPrintFlow()
        {
            // Web orders go to the new-orders tab through the bridge callback, if one is set;
            // others switch the left panel to the orders tab.
            if (_navigateAfterTaiQuanPrintIsFromWeb)
            {
                Ralvelia.State.OrderEditFromDetailBridge.NavigateToDonHangMoiTab?.Invoke();
            }
            else
            {
                ActiveLeftTab = "ordersTab";
            }
        }
        /// <summary>
        /// Shared end of the print flow, used both when no printer qualifies and when the modal
        /// closes.
        /// </summary>
        private void FinishTaiQuanPrintAfterSaveFlow()
        {
            _merchantOrderAfterSaveForPrint = null;
            TaiQuanPrintEditedModalOptions.Clear();
            CompleteTaiQuanSaveNavigationAfterPrintFlow();
        }

        [RelayCommand]
        private void CloseTaiQuanPrintEditedAfterSaveModal()
        {
            // Closing without printing still detaches handlers, hides the modal and runs the same
            // navigation as the no-printer path.
            ClearTaiQuanPrintEditedHandlers();
            IsTaiQuanPrintEditedAfterSaveModalVisible = false;
            FinishTaiQuanPrintAfterSaveFlow();
        }
    }
}
