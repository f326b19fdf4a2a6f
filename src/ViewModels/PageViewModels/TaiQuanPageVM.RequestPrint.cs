/*
 * Handles printing around saving a dine-in order: it prints edited dishes after a save, answers
 * the request-print prompt, auto-prints orders announced by a Firebase listener, and builds the
 * RestoOrder sent on save. After a save, ContinueAfterRequestPrintConfirmAsync clears the cart and
 * reloads the dine-in orders. It then either opens the print-edited modal, whose confirm command
 * prints the checked rows and then finishes navigation, or it navigates straight away. The
 * request-print confirm and cancel commands share the pending order and web flag, and clear that
 * pending field before any await. Firebase pushes reach a fire-and-forget auto-print that picks
 * printers by their autoPrintResto flag rather than by user choice.
 */
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.ViewModels.DialogViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class TaiQuanPageVM : ObservableObject
    {
        [RelayCommand]
        private async Task ConfirmTaiQuanPrintEditedAfterSaveAsync()
        {
            // Works on the order held in _merchantOrderAfterSaveForPrint; when it is null the
            // method returns at once, leaving the modal, its handlers and its options as they are.
            var order = _merchantOrderAfterSaveForPrint;
            if (order == null)
            {
                return;
            }

            // ToList copies the checked rows before the handlers are cleared and the modal is
            // hidden, so the selection survives when TaiQuanPrintEditedModalOptions is cleared in
            // the finally block.
            var selectedRows = TaiQuanPrintEditedModalOptions.Where(r => r.IsChecked).ToList();
            ClearTaiQuanPrintEditedHandlers();
            IsTaiQuanPrintEditedAfterSaveModalVisible = false;
            // With nothing checked, no printer is contacted and the flow ends through
            // FinishTaiQuanPrintAfterSaveFlow instead of
            // CompleteTaiQuanSaveNavigationAfterPrintFlow.
            if (selectedRows.Count == 0)
            {
                FinishTaiQuanPrintAfterSaveFlow();
                return;
            }

            var state = GlobalCurrentUserState.Instance;
            object user = state.User;
            // One PrinterOption is shared by every bill job here. Null dish configurations become
            // an empty list for bills, while the label calls below pass the nullable ToList result
            // as it is.
            var printerOption = new PrinterOption
            {
                isHidePhoneNumber = Helper.IsHidePhoneSettings(state.HaveAdminPinCode, state.VerifiedAdminPinCode, state.User, state.AppSetings),
                isPrintOnlyChangeDish = true,
                restoDishConfigurations = state.RestoDishConfigurations?.ToList() ?? new List<RestoDishConfigurationDto>(),
                restoElectronicInvoiceConfigurationDto = state.RestoElectronicInvoiceConfigurationDto
            };
            // Each PrintOrder call starts its job when it is added, so bill jobs already run while
            // a later label warning dialog is awaited.
            var billTasks = new List<Task>();

            // Any number of MainBill rows yields at most one main bill job. A missing printer or
            // IP shows a warning but does not stop the other printers.
            if (selectedRows.Any(r => r.Kind == DetailPrintEditedOptionKind.MainBill))
            {
                var ps = state.PrinterSetting;
                if (ps == null || string.IsNullOrEmpty(ps.ip))
                {
                    await MaterialDialogHelper.ShowWarningAsync(
                        "Vui lòng cài đặt máy in đơn trước",
                        "Cảnh báo");
                }
                else
                {
                    billTasks.Add(_printerService.PrintOrder(ps, order, printerOption, state.AppSetings, user));
                }
            }

            var additionSettings = state.AdditionPrinterSettings;
            // Each AdditionBill row indexes into AdditionPrinterSettings. A null list, an
            // out-of-range index, a null entry or an empty IP is skipped silently; for example,
            // index 2 with two settings prints nothing.
            foreach (var row in selectedRows.Where(r => r.Kind == DetailPrintEditedOptionKind.AdditionBill))
            {
                if (additionSettings == null || row.AdditionSettingsIndex < 0 || row.AdditionSettingsIndex >= additionSettings.Count)
                {
                    continue;
                }

                var s = additionSettings[row.AdditionSettingsIndex];
                if (s == null || string.IsNullOrEmpty(s.ip))
                {
                    continue;
                }

                billTasks.Add(_printerService.PrintOrder(s.AsPrinterSetting(), order, printerOption, state.AppSetings, user));
            }

            // The main label task keeps its MerchantOrder type because its result decides below
            // whether the order is marked as label-printed.
            Task<MerchantOrder>? labelTask = null;
            if (selectedRows.Any(r => r.Kind == DetailPrintEditedOptionKind.Label))
            {
                var lps = state.PrinterLabelSetting;
                if (lps == null || string.IsNullOrEmpty(lps.ip))
                {
                    await MaterialDialogHelper.ShowWarningAsync(
                        "Vui lòng cài đặt máy in tem trước",
                        "Cảnh báo");
                }
                else
                {
                    labelTask = _labelPrinterService.PrintLabel(lps, order, state.AppSetings, user, null, state.RestoDishConfigurations?.ToList(), true);
                }
            }

            // Addition labels follow the same index and IP checks as addition bills, and are
            // likewise skipped without a warning.
            var additionLabelSettings = state.AdditionPrinterLabelSettings;
            var additionLabelTasks = new List<Task<MerchantOrder>>();
            foreach (var row in selectedRows.Where(r => r.Kind == DetailPrintEditedOptionKind.AdditionLabel))
            {
                if (additionLabelSettings == null || row.AdditionSettingsIndex < 0 || row.AdditionSettingsIndex >= additionLabelSettings.Count)
                {
                    continue;
                }

                var s = additionLabelSettings[row.AdditionSettingsIndex];
                if (s == null || string.IsNullOrEmpty(s.ip))
                {
                    continue;
                }

                additionLabelTasks.Add(_labelPrinterService.PrintLabel(s.AsPrinterLabelSetting(), order, state.AppSetings, user, null, state.RestoDishConfigurations?.ToList(), true));
            }

            // The jobs are already running; this block only waits for them. If any job throws,
            // awaiting WhenAll rethrows, the catch shows one warning, and label marking is skipped
            // even if some labels printed.
            try
            {
                var all = new List<Task>(billTasks);
                if (labelTask != null)
                {
                    all.Add(labelTask);
                }
                all.AddRange(additionLabelTasks);

                if (all.Count > 0)
                {
                    await Task.WhenAll(all);
                }

                // Awaiting finished tasks again only reads their results. A label counts as
                // printed when PrintLabel returns non-null, and one success among the main and
                // addition labels is enough for a single MarkOrderLabelPrintedAsync call.
                var anyLabelPrinted = false;
                if (labelTask != null)
                {
                    var labelResult = await labelTask;
                    if (labelResult != null)
                    {
                        anyLabelPrinted = true;
                    }
                }

                foreach (var t in additionLabelTasks)
                {
                    var labelResult = await t;
                    if (labelResult != null)
                    {
                        anyLabelPrinted = true;
                    }
                }

                if (anyLabelPrinted)
                {
                    await _labelPrinterService.MarkOrderLabelPrintedAsync(order, true);
                }
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowWarningAsync(
                    "Có lỗi khi in món đã chỉnh sửa. Bạn có thể in lại từ chi tiết đơn.",
                    "In");
            }
            finally
            {
                // Runs on success and on failure, so a print error still clears the stashed order
                // and options and lets save navigation complete.
                _merchantOrderAfterSaveForPrint = null;
                TaiQuanPrintEditedModalOptions.Clear();
                CompleteTaiQuanSaveNavigationAfterPrintFlow();
            }
        }

        /// <summary>
        /// Closes the modal, takes the pending order and web flag, and nulls the pending field
        /// before awaiting, so a repeated invocation finds nothing to continue.
        /// </summary>
        [RelayCommand]
        private async Task ConfirmRequestPrintOrderAsync()
        {
            IsRequestPrintConfirmModalVisible = false;
            var orderId = _pendingOrderAfterRequestPrint?.orderId;
            var pending = _pendingOrderAfterRequestPrint;
            var isFromWeb = _pendingIsFromWebAfterRequestPrint;
            _pendingOrderAfterRequestPrint = null;

            // A null or empty order id skips the server request but still continues with the
            // pending order. Request failures are swallowed so navigation is not blocked.
            if (!string.IsNullOrEmpty(orderId))
            {
                try { await _orderService.RequestPrintOrderAsync(orderId); } catch (Exception) { }
            }

            if (pending != null)
            {
                await ContinueAfterRequestPrintConfirmAsync(pending, isFromWeb);
            }
        }

        /// <summary>
        /// Same as the confirm path but without asking the server to print.
        /// </summary>
        [RelayCommand]
        private async Task CancelRequestPrintOrderAsync()
        {
            IsRequestPrintConfirmModalVisible = false;
            var pending = _pendingOrderAfterRequestPrint;
            var isFromWeb = _pendingIsFromWebAfterRequestPrint;
            _pendingOrderAfterRequestPrint = null;

            if (pending != null)
            {
                await ContinueAfterRequestPrintConfirmAsync(pending, isFromWeb);
            }
        }

        /// <summary>
        /// The cart is cleared and the dine-in list reloaded before the branch below. When the
        /// print-edited modal is offered, isFromWeb is stored in
        /// _navigateAfterTaiQuanPrintIsFromWeb and navigation waits for that modal. Otherwise a web
        /// order invokes the bridge delegate, which does nothing if unset, and any other order
        /// switches the left tab.
        /// </summary>
        private async Task ContinueAfterRequestPrintConfirmAsync(MerchantOrder result, bool isFromWeb)
        {
            ClearCart();
            await LoadDineInOrdersAsync();

            if (ShouldOfferTaiQuanPrintEditedModalAfterSave(result))
            {
                _navigateAfterTaiQuanPrintIsFromWeb = isFromWeb;
                OpenTaiQuanPrintEditedAfterSaveModal(result);
                return;
            }

            if (isFromWeb)
            {
                OrderEditFromDetailBridge.NavigateToDonHangMoiTab?.Invoke();
            }
            else
            {
                ActiveLeftTab = "ordersTab";
            }
        }

        /// <summary>
        /// Listens only when AllowDonHangTaiQuan is on, this device is not a request-print device,
        /// and the user id is positive. For example, allowed, not request-print, but user id 0
        /// stops listening.
        /// </summary>
        public void UpdateFirebaseListenerState()
        {
            var featureState = FeatureState.Instance;
            var isPermissionAllow = featureState.AllowDonHangTaiQuan;
            var isMerchantDeviceRequestPrint = Helper.ResolveIsDeviceRequestPrint();
            var shouldListen = isPermissionAllow && !isMerchantDeviceRequestPrint;
            var userId = GlobalCurrentUserState.Instance.CurrentUserId;
            if (shouldListen && userId > 0)
            {
                _firebasePrintingRequestService.StartListening(userId, HandleFirebasePrintRequest);
            }
            else
            {
                _firebasePrintingRequestService.StopListening();
            }
        }

        /// <summary>
        /// The task is discarded, but AutoPrintEditedRestoOrderFromFirebaseAsync catches every
        /// exception, so none escape from this handler.
        /// </summary>
        private void HandleFirebasePrintRequest(string orderId)
        {
            _ = AutoPrintEditedRestoOrderFromFirebaseAsync(orderId);
        }

        /// <summary>
        /// Prints without any dialog: the order is fetched by id, and a null result prints nothing.
        /// Label results are not checked and MarkOrderLabelPrintedAsync is not called on this path.
        /// </summary>
        private async Task AutoPrintEditedRestoOrderFromFirebaseAsync(string orderId)
        {
            try
            {
                var order = await _orderService.GetOrderPaymentStatusAsync(orderId);
                if (order == null)
                {
                    return;
                }

                var state = GlobalCurrentUserState.Instance;
                var printerOption = new PrinterOption
                {
                    isHidePhoneNumber = Helper.IsHidePhoneSettings(state.HaveAdminPinCode, state.VerifiedAdminPinCode, state.User, state.AppSetings),
                    isPrintOnlyChangeDish = true,
                    restoDishConfigurations = state.RestoDishConfigurations?.ToList() ?? new List<RestoDishConfigurationDto>(),
                    restoElectronicInvoiceConfigurationDto = state.RestoElectronicInvoiceConfigurationDto
                };

                var tasks = new List<Task>();

                var printerSetting = state.PrinterSetting;
                // The null-conditional passes a possibly null flag to TaiQuanIsAutoPrintResto. A
                // printer prints only when that check passes and an IP is set.
                if (TaiQuanIsAutoPrintResto(printerSetting?.autoPrintResto))
                {
                    if (!string.IsNullOrEmpty(printerSetting?.ip))
                    {
                        tasks.Add(_printerService.PrintOrder(printerSetting, order, printerOption, state.AppSetings, state.User));
                    }
                }

                // Unlike the confirm path, every addition printer with the flag and an IP gets a
                // job, and null entries are skipped.
                if (state.AdditionPrinterSettings != null)
                {
                    foreach (var additionSetting in state.AdditionPrinterSettings)
                    {
                        if (additionSetting == null)
                        {
                            continue;
                        }

                        if (!TaiQuanIsAutoPrintResto(additionSetting.autoPrintResto))
                        {
                            continue;
                        }

                        if (string.IsNullOrEmpty(additionSetting.ip))
                        {
                            continue;
                        }

                        tasks.Add(_printerService.PrintOrder(additionSetting.AsPrinterSetting(), order, printerOption, state.AppSetings, state.User));
                    }
                }

                var printerLabelSetting = state.PrinterLabelSetting;
                if (TaiQuanIsAutoPrintResto(printerLabelSetting?.autoPrintResto))
                {
                    if (!string.IsNullOrEmpty(printerLabelSetting?.ip))
                    {
                        tasks.Add(_labelPrinterService.PrintLabel(printerLabelSetting, order, state.AppSetings, state.User, null, state.RestoDishConfigurations?.ToList(), true));
                    }
                }

                if (state.AdditionPrinterLabelSettings != null)
                {
                    foreach (var additionLabelSetting in state.AdditionPrinterLabelSettings)
                    {
                        if (additionLabelSetting == null)
                        {
                            continue;
                        }

                        if (!TaiQuanIsAutoPrintResto(additionLabelSetting.autoPrintResto))
                        {
                            continue;
                        }

                        if (string.IsNullOrEmpty(additionLabelSetting.ip))
                        {
                            continue;
                        }

                        tasks.Add(_labelPrinterService.PrintLabel(
                            additionLabelSetting.AsPrinterLabelSetting(), order, state.AppSetings, state.User, null, state.RestoDishConfigurations?.ToList(), true));
                    }
                }

                // A failure in any job is swallowed by the empty catch below.
                if (tasks.Count > 0)
                {
                    await Task.WhenAll(tasks);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reuses _editingOrder, changing it in place, so the fields of an order being edited carry
        /// over. Cart collections are copied with ToList, so the order does not share the cart's
        /// live collections.
        /// </summary>
        private RestoOrder BuildRestoOrder(bool tempOrder = false)
        {
            var order = _editingOrder ?? new RestoOrder();

            order.restoOrderDishes = CartItems.ToList();
            order.restoOrderDiscounts = CartDiscounts.ToList();
            order.restoOrderSurcharges = CartSurcharges.ToList();
            order.comment = OrderComment;
            order.totalAmount = CartTotal;
            order.restoOrderType = "DINE_IN";

            // A blank source or "RESTO" in any case becomes "FROM_RESTO"; any other source is
            // kept. For example, "resto" becomes "FROM_RESTO".
            if (string.IsNullOrWhiteSpace(order.restoOrderSource) || string.Equals(order.restoOrderSource, "RESTO", StringComparison.OrdinalIgnoreCase))
            {
                order.restoOrderSource = "FROM_RESTO";
            }

            order.restoPaymentType = "CASH";
            order.temporaryOrder = tempOrder;

            order.customerName = DeliveryCustomerName;
            order.customerPhone = DeliveryCustomerPhone;
            order.customerEmail = DeliveryCustomerEmail;
            order.deliveryAddress = DeliveryAddress;
            order.deliveryLat = DeliveryAddressLat;
            order.deliveryLong = DeliveryAddressLng;
            order.expectedDeliveryTime = ExpectedDeliveryTime;
            order.shipperInternal = IsShipperInternal;
            order.contactBookId = DeliveryContactBookId;

            // Table fields are only overwritten when a table is selected; otherwise an edited
            // order keeps its earlier table.
            if (SelectedTable != null)
            {
                order.restoTableId = SelectedTable.id;
                order.restoTableName = SelectedTable.name;
            }

            // The staff id is only written when the global state has one.
            var merchantStaffId = GlobalCurrentUserState.Instance.MerchantStaffId;
            if (merchantStaffId.HasValue)
                order.merchantStaffId = merchantStaffId.Value;

            order.deviceInfo = new DeviceInfoDto { deviceId = Helper.GetDeviceId() };

            // Collects distinct, non-zero sales program ids in first-seen order; for example, dish
            // ids 5, null, 0, 5, 7 give [5, 7].
            var appliedPrograms = new List<long>();
            foreach (var dish in order.restoOrderDishes)
            {
                if (dish.salesProgramId.HasValue && dish.salesProgramId.Value != 0 && !appliedPrograms.Contains(dish.salesProgramId.Value))
                    appliedPrograms.Add(dish.salesProgramId.Value);
            }

            // Only a free promo adds a dish: quantity 1, with discountPrice = max(0, OriginalPrice
            // - DiscountValue). For example, 50000 - 60000 clamps to 0. A non-free promo adds
            // nothing here.
            var promoToAdd = (SelectedPromo?.IsFree == true) ? SelectedPromo : null;
            if (promoToAdd != null)
            {
                var dish = new RestoOrderDish
                {
                    category = promoToAdd.Dish.category,
                    comment = string.Empty,
                    description = promoToAdd.Dish.description ?? string.Empty,
                    discountPrice = Math.Max(0, promoToAdd.OriginalPrice - promoToAdd.DiscountValue),
                    dishId = promoToAdd.Dish.id,
                    name = promoToAdd.Dish.name,
                    price = promoToAdd.Dish.price,
                    quantity = 1,
                    restoOrderOptionItems = new List<RestoOrderOptionItem>(),
                    unitDiscountPrice = promoToAdd.Dish.discountPrice,
                    unitPrice = promoToAdd.Dish.price,
                    salesProgramId = promoToAdd.Program.id,
                    unit = promoToAdd.Dish.unit ?? string.Empty,
                    vatRate = promoToAdd.Dish.vatRate
                };
                // The spread builds a new collection with the promo dish appended, leaving
                // CartItems itself unchanged.
                order.restoOrderDishes = [.. order.restoOrderDishes, dish];

                // The promo's program id is added only when present and not already listed.
                if (promoToAdd.Program.id.HasValue && !appliedPrograms.Contains(promoToAdd.Program.id.Value))
                    appliedPrograms.Add(promoToAdd.Program.id.Value);
            }

            order.appliedSalesPrograms = appliedPrograms;
            return order;
        }
    }
}
