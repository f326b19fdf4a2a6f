/*
 * Handles the order actions of the dine-in page view model. It drains a queue of orders to
 * auto-print addition labels one drain at a time, and decides whether to play the new-order sound
 * by comparing each order list with the previous one. It loads an existing order back into the
 * cart for editing and reacts to table-map clicks and toolbar commands by navigating to detail or
 * delivery pages. It also marks orders ready, approves web orders and adds dishes to the cart. The
 * members share state such as CartItems, CartDiscounts, SelectedTable, the tracking key sets and
 * the active left tab, and most cart changes end with RecalculateCart.
 */
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.ViewModels.DialogViewModels;
using Ralvelia.Utils;
using Ralvelia.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using System.Diagnostics;
using Ralvelia.Views.Pages;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class TaiQuanPageVM : ObservableObject
    {
        /// <summary>
        /// True only while a label-print drain is running; it is set after the semaphore is
        /// acquired and cleared in the finally block, so it never stays true after a drain ends or
        /// throws.
        /// </summary>
        private bool _isAutoPrintingAdditionLabel;

        /// <summary>
        /// Consumes ordersQueue in place, removing each order from the front. The semaphore makes
        /// overlapping calls wait, so their queues are drained one after another rather than
        /// interleaved.
        /// </summary>
        private async Task HandleTaiQuanAdditionLabelPrintQueueAsync(List<MerchantOrder> ordersQueue)
        {
            // The wait comes before the flag is set, so a second caller blocks here without
            // touching the flag of the drain that is running.
            await _taiQuanAdditionLabelPrintSemaphore.WaitAsync();
            _isAutoPrintingAdditionLabel = true;
            try
            {
                while (ordersQueue.Count > 0)
                {
                    // Declared outside the inner try so the catch can still remove the key; it
                    // starts empty in case the exception comes before the key is computed.
                    string key = string.Empty;
                    bool printedSuccessfully = false;
                    // The order is taken off the queue before anything can throw, so this drain
                    // never picks a failing order up again and the loop cannot spin on it.
                    try
                    {
                        MerchantOrder order = ordersQueue[0];
                        ordersQueue.RemoveAt(0);
                        key = GetOrderTrackingKey(order);
                        // Orders without a tracking key, or whose key was already claimed by an
                        // earlier drain, are skipped; the continue still runs the loop condition,
                        // so the queue keeps shrinking.
                        if (string.IsNullOrEmpty(key) || _autoPrintedAdditionLabelOrderIds.Contains(key))
                        {
                            continue;
                        }

                        // The key is claimed before any printing, so a later drain sees the order
                        // as handled while this one is still printing it.
                        _autoPrintedAdditionLabelOrderIds.Add(key);
                        GlobalCurrentUserState gs = GlobalCurrentUserState.Instance;
                        // Keeps only label settings that TaiQuanIsAutoPrintResto accepts and that
                        // have a non-blank ip. A null settings list becomes an empty list, and
                        // then the key stays claimed, so later drains skip this order.
                        List<AdditionPrinterLabelSetting> autoPrintLabel = gs.AdditionPrinterLabelSettings?.Where(x =>
                                TaiQuanIsAutoPrintResto(x.autoPrintResto)
                                && !string.IsNullOrWhiteSpace(x.ip)).ToList()
                            ?? new List<AdditionPrinterLabelSetting>();
                        if (autoPrintLabel.Count == 0)
                        {
                            continue;
                        }

                        // Every matching printer is tried. A non-null result from PrintLabel
                        // counts as a success, and one success among several printers is enough to
                        // mark the order.
                        foreach (AdditionPrinterLabelSetting label in autoPrintLabel)
                        {
                            PrinterLabelSetting printerLabelSetting = label.AsPrinterLabelSetting();
                            if (await _labelPrinterService.PrintLabel(printerLabelSetting, order, gs.AppSetings, gs.User, null,
                                    gs.RestoDishConfigurations?.ToList()) != null)
                            {
                                printedSuccessfully = true;
                            }
                        }

                        // The order is marked printed once, however many printers succeeded.
                        if (printedSuccessfully)
                        {
                            await _labelPrinterService.MarkOrderLabelPrintedAsync(order);
                        }
                        else
                        {
                            // When no printer succeeded the claim is released, so the order can be
                            // picked up again when it comes back in a later queue.
                            _autoPrintedAdditionLabelOrderIds.Remove(key);
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.ToString());
                        // A print that threw before any printer printed is retried by a later refresh.
                        if (!printedSuccessfully) _autoPrintedAdditionLabelOrderIds.Remove(key);
                    }
                }
            }
            finally
            {
                // Resetting the flag and releasing the semaphore in finally lets the next waiting
                // drain start even after a failure.
                _isAutoPrintingAdditionLabel = false;
                _taiQuanAdditionLabelPrintSemaphore.Release();
            }
        }

        /// <summary>
        /// Plays the new-order sound only when the list holds at least one order whose display id
        /// was not seen last time and at least one order that still needs printing. The two flags
        /// can come from different orders: a new order that is already printed plus an old
        /// unprinted order still triggers the sound.
        /// </summary>
        private async Task TryPlayTaiQuanNewOrderSoundAsync(List<MerchantOrder> reversed)
        {
            var hasAnyNew = false;
            var hasNeedPrint = false;
            foreach (var o in reversed)
            {
                // Temporary and merged orders count toward neither flag, but they are still
                // recorded in the snapshot below.
                if (o.temporaryOrder == true || o.isMergedOrder == true)
                    continue;
                var id = o.displayOrderId ?? string.Empty;
                if (id.Length > 0 && !_previousTaiQuanDisplayOrderIds.Contains(id))
                    hasAnyNew = true;
                // An order needs printing only if neither its printStatus nor its printLabelStatus
                // counts as already printed.
                if (!TaiQuanIsAlreadyPrinted(o.printStatus) && !TaiQuanIsAlreadyPrinted(o.printLabelStatus))
                    hasNeedPrint = true;
            }

            // The snapshot is rebuilt before any early return, so it always matches the latest
            // list and an order counts as new only on the first refresh that contains it.
            _previousTaiQuanDisplayOrderIds.Clear();
            foreach (var o in reversed)
            {
                if (!string.IsNullOrEmpty(o.displayOrderId))
                    _previousTaiQuanDisplayOrderIds.Add(o.displayOrderId);
            }

            if (reversed.Count == 0 || !hasAnyNew || !hasNeedPrint) return;

            // The sound also requires auto-loading of dine-in orders to be enabled and the
            // in-store sound setting to be on; either check failing leaves the sound silent.
            if (!Helper.IsAutoLoadDonTaiQuan(GlobalCurrentUserState.Instance.AppSetings)) return;

            if (!await _audioService.GetInStoreSoundEnabledAsync()) return;

            await _audioService.PlayNewOrderSoundAsync();
        }

        [RelayCommand]
        private async Task OpenGopDonTaiQuanDialogAsync()
        {
            // The dialog is built for the "TaiQuan" source. After a successful merge the page
            // returns to the orders tab and reloads the list without awaiting it.
            var dialogVM = new Ralvelia.ViewModels.DialogViewModels.GopDonDialogVM(_orderService, "TaiQuan", _dineInService);
            dialogVM.OnMergeSuccess = () =>
            {
                SwitchLeftTab("ordersTab");
                _ = LoadDineInOrdersAsync();
            };

            var dialog = new Ralvelia.Views.Dialogs.GopDonDialog
            {
                DataContext = dialogVM
            };

            // The load is started but not awaited here, so the dialog is shown at once while its
            // orders load.
            dialogVM.LoadOrdersAsync();

            await DialogHost.Show(dialog, "RootDialog");
        }

        /// <summary>
        /// Returns true when the accepted-orders call should be blocked. With the shift feature off
        /// it never blocks; with it on, a missing shift or shift id blocks, and otherwise only a
        /// status equal to "OPEN" in any case passes: "open" passes, "CLOSED" blocks.
        /// </summary>
        private bool ShouldBlockAcceptedOrdersCall()
        {
            if (IsTurnOnShift == false)
                return false;

            if (CurrentShift == null || CurrentShift.id == null)
                return true;
            return string.Equals(CurrentShift.restoShiftStatus, "OPEN", StringComparison.OrdinalIgnoreCase) == false;
        }

        /// <summary>
        /// Public entry point so other view models can start editing through the same path as the
        /// command.
        /// </summary>
        public Task RequestEditOrderAsync(MerchantOrder order) => EditOrder(order);

        [RelayCommand]
        private async Task EditOrder(MerchantOrder order)
        {
            // Orders without an orderId cannot be fetched, and neither can a fetched order without
            // one, so both leave the cart untouched.
            if (string.IsNullOrEmpty(order.orderId))
                return;

            try
            {
                RestoOrder restoOrder = await _dineInService.GetRestoOrderAsync(order.orderId);
                if (restoOrder == null || string.IsNullOrEmpty(restoOrder.orderId))
                    return;

                // Editing state is set before the cart is replaced; the fingerprint of the main
                // dishes is saved so later edits can be compared with the order as it was loaded.
                _editingOrder = restoOrder;
                _isEditingTempOrder = order.temporaryOrder == true;
                _snapshotOrderId = restoOrder.id;
                _editedOrderMainDishSnapshotKey =
                    EditedOrderDishChangeHelper.BuildMainDishesFingerprintKeyFromRestoOrderDishes(
                        restoOrder.restoOrderDishes);
                OnPropertyChanged(nameof(IsEditingOrder));
                NotifyTaiQuanOrderButtonsChanged();

                List<RestoOrderDish> allDishes = restoOrder.restoOrderDishes ?? new List<RestoOrderDish>();

                // Attached dishes are sales-program items whose effective price is zero and whose
                // quantity is exactly 1, treated as free promo gifts. For example, salesProgramId
                // 5 with discountPrice 0 and quantity 1 is attached, while the same dish with
                // quantity 2 stays in the cart.
                List<RestoOrderDish> attachedDishes = allDishes
                    .Where(d =>
                        d.salesProgramId != null &&
                        d.salesProgramId != 0 &&
                        (d.discountPrice ?? d.price) == 0 &&
                        d.quantity == 1.0)
                    .ToList();
                // Everything that is not an attached gift becomes the editable cart.
                List<RestoOrderDish> mainDishes = allDishes.Except(attachedDishes).ToList();

                CartItems = new ObservableCollection<RestoOrderDish>(mainDishes);
                CartDiscounts = new ObservableCollection<RestoOrderDiscount>(restoOrder.restoOrderDiscounts ?? new List<RestoOrderDiscount>());
                CartSurcharges = new ObservableCollection<RestoOrderSurcharge>(restoOrder.restoOrderSurcharges ?? new List<RestoOrderSurcharge>());
                OrderComment = restoOrder.comment;

                foreach (RestoOrderDish item in CartItems.Where(d =>
                             d.salesProgramId != null && d.salesProgramId != 0))
                {
                    // The pre-promotion unit price is filled in only when it is missing, so a
                    // value already stored on the dish is kept.
                    if (item.salesProgramOriginalUnitDiscountPrice == null)
                        item.salesProgramOriginalUnitDiscountPrice = SalesProgramApplyHelper.InferPrePromoUnitPrice(item);
                }

                // Only the first attached dish is rebuilt as the selected promo, and only if the
                // order lists applied sales programs. DiscountValue is unitPrice minus
                // discountPrice, or zero when there is no discount; unitPrice 30000 with
                // discountPrice 0 gives 30000.
                if (attachedDishes.Count > 0 && restoOrder.appliedSalesPrograms?.Count > 0)
                {
                    RestoOrderDish freeDish = attachedDishes[0];
                    var promoItems = new List<PromoDishItem>(1)
                    {
                        new PromoDishItem
                        {
                            Dish = new RestoDish
                            {
                                id = freeDish.dishId ?? 0,
                                name = freeDish.name,
                                description = freeDish.description,
                                price = freeDish.unitPrice,
                                discountPrice = freeDish.unitDiscountPrice,
                                category = freeDish.category,
                                unit = freeDish.unit,
                                vatRate = freeDish.vatRate
                            },
                            Program = new RestoSalesProgram { id = freeDish.salesProgramId.Value },
                            IsFree = true,
                            DiscountValue = freeDish.unitPrice
                                            - (freeDish.discountPrice ?? freeDish.unitPrice)
                        }
                    };
                    SetSelectedPromos(promoItems);
                }
                else
                {
                    // Without a gift the promo selection is cleared, so no promo from a previous
                    // cart carries over.
                    SetSelectedPromos(new List<PromoDishItem>());
                }

                // The quantity of each cart item at load time is recorded, keyed by the item
                // object itself.
                _originalDishQuantities.Clear();
                foreach (var item in CartItems)
                    _originalDishQuantities[item] = item.quantity;

                LoadDeliveryInfoFromCart();

                // The discount refresh runs without being awaited, so the cart is shown before it
                // finishes.
                _ = RefreshDiscountsForCustomerPhoneAsync(forceRefresh: false);

                // The shipping fee is found by the dish name "Phí ship", and its price fills the
                // input with no decimals: 15000.00 becomes "15000".
                HasShippingCost = CartItems.Any(d => d.name == "Phí ship");
                if (HasShippingCost)
                {
                    var shippingDish = CartItems.First(d => d.name == "Phí ship");
                    ShippingCostInput = shippingDish.price.ToString("0");
                }

                // The table is restored only for a positive id; if no table in Tables matches,
                // SelectedTable becomes null.
                if (restoOrder.restoTableId > 0)
                {
                    SelectedTable = Tables.FirstOrDefault(t => t.id == restoOrder.restoTableId);
                }

                // Totals are recalculated after the items, discounts, surcharges and promos are
                // all in place, and only then does the page switch to the menu.
                RecalculateCart();

                ActiveLeftTab = "menuTab";
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// On a free table, or on a booked table the user confirms, the table is selected and the
        /// cart is cleared while that selection is kept. A table whose only order is completed is
        /// ignored.
        /// </summary>
        [RelayCommand]
        private async Task TableMapClick(TableMapItem table)
        {
            if (table is null)
                return;
            if (!table.IsOccupied)
            {
                SelectedTable = Tables.FirstOrDefault(t => t.id == table.IdTable);
                ClearCartCore(resetSelectedTableToFirst: false);
                ActiveLeftTab = "menuTab";
                return;
            }

            if (table.Orders.Count == 1
                && Helper.IsHoanThanhStatus(table.Orders[0].orderStatus))
                return;

            // Any answer other than yes, including closing the dialog, leaves the selection
            // unchanged.
            var continueOnBookedTable = await MaterialDialogHelper.ShowConfirmYesNoAsync($"{table.NameTable} đã được đặt. Bạn có muốn tiếp tục không?", "Xác nhận");
            if (continueOnBookedTable != true)
                return;

            SelectedTable = Tables.FirstOrDefault(t => t.id == table.IdTable);
            ClearCartCore(resetSelectedTableToFirst: false);
            ActiveLeftTab = "menuTab";
        }

        /// <summary>
        /// Opens the detail page for the dine-in source; openPayment asks it to open payment
        /// straight away.
        /// </summary>
        public void TableMapOpenDetail(MerchantOrder order, bool openPayment)
        {
            var parameter = new DetailNavigationParameter
            {
                SourcePage = "TaiQuan",
                MerchantOrder = order,
                OpenPayment = openPayment
            };
            _navPageService.NavigateTo<Ralvelia.Views.Pages.Detail, DetailNavigationParameter>(parameter);
        }

        public Task TableMapEditOrderAsync(MerchantOrder order) => RequestEditOrderAsync(order);

        /// <summary>
        /// Opens the delivery page for orders whose source supports delivery. An at-K source also
        /// needs the dine-in feature. A null result and any exception both show the same warning,
        /// and a store that is not set up stops before navigation.
        /// </summary>
        public async Task TableMapHandleDeliveryAsync(MerchantOrder order)
        {
            if (!Helper.IsSupportedOrderDelivery(order.orderSource))
                return;

            if (Helper.IsOrderAtKDelivery(order.orderSource) && !FeatureState.Instance.AllowDonHangTaiQuan)
            {
                await MaterialDialogHelper.ShowWarningAsync("Bạn cần bật tính năng Tại Quán để sử dụng giao hàng", "Thông báo");
                return;
            }

            try
            {
                RestoOrderDeliveryInfo? infoDelivery = await _orderService.GetRestoOrderDeliveryInfoAsync(order);
                if (infoDelivery == null)
                {
                    await MaterialDialogHelper.ShowWarningAsync("Không thể tải thông tin giao hàng", "Thông báo");
                    return;
                }

                if (infoDelivery.restoStore is null)
                {
                    await MaterialDialogHelper.ShowWarningAsync("Bạn phải thiết lập thông tin quán trước để giao hàng", "Thông báo");
                    return;
                }

                // The delivery page is opened with "DonHangMoi" as its source page, even though
                // this page is the dine-in page.
                var parameter = new OrderDeliveryNavigationParameter
                {
                    SourcePage = "DonHangMoi",
                    MerchantOrder = order,
                    IsFoodAppOrder = Helper.IsFoodAppOrder(order.orderSource),
                    RestoOrderDeliveryInfo = infoDelivery,
                };

                _navPageService.NavigateTo<OrderDeliveryPage, OrderDeliveryNavigationParameter>(parameter);
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowWarningAsync("Không thể tải thông tin giao hàng", "Thông báo");
            }
        }

        [RelayCommand]
        private void TableMapViewOrder(MerchantOrder order)
        {
            if (order == null) return;
            TableMapOpenDetail(order, false);
        }

        [RelayCommand]
        private void TableMapToolbarPay(MerchantOrder order)
        {
            if (order == null) return;
            TableMapOpenDetail(order, true);
        }

        [RelayCommand]
        private async Task TableMapToolbarDeliveryAsync(MerchantOrder order)
        {
            if (order == null) return;
            await TableMapHandleDeliveryAsync(order);
        }

        [RelayCommand]
        private async Task TableMapShowOrdersDialogAsync(TableMapItem table)
        {
            // The orders dialog opens only for tables with more than one order; a table with zero
            // or one order opens nothing.
            if (table == null || table.Orders.Count <= 1)
                return;

            var dialogVM = new TableMapOrdersDialogVM(table, this);
            var dialog = new TableMapOrdersDialog { DataContext = dialogVM };

            await DialogHost.Show(dialog, "RootDialog");
        }

        [RelayCommand]
        private void NavigateToDetail(MerchantOrder order)
        {
            if (order == null) return;

            var parameter = new DetailNavigationParameter
            {
                SourcePage = "TaiQuan",
                MerchantOrder = order
            };
            _navPageService.NavigateTo<Views.Pages.Detail, DetailNavigationParameter>(parameter);
        }

        [RelayCommand]
        private async Task MarkOrderReady(MerchantOrder order)
        {
            if (order == null)
                return;
            try
            {
                ReadyOrderIds.Add(order.orderId);
                ReadyOrderIdsChangeToken++;
                IsLoadingOrders = true;
                bool res = await _orderService.MarkOrderReadyAsync(order);
                if (res)
                {
                    await LoadDineInOrdersAsync();
                }
                else
                {
                    ReadyOrderIds.Remove(order.orderId);
                    ReadyOrderIdsChangeToken++;
                    await MaterialDialogHelper.ShowWarningAsync("Không thể đánh dấu đơn này đã sẵn sàng", "Thông báo");
                }
            }
            catch (Exception ex)
            {
                ReadyOrderIds.Remove(order.orderId);
                ReadyOrderIdsChangeToken++;
                await MaterialDialogHelper.ShowWarningAsync($"Lỗi: {ex.Message}", "Thông báo");
            }
            finally
            {
                IsLoadingOrders = false;
            }
        }

        [RelayCommand]
        private Task DonTaiQuanOpenPrintSheetAsync(MerchantOrder order) =>
            OrderPrintSheetVM.ShowAsync(order, "RootDialog", RefreshDineInOrderCard);

        /// <summary>Làm mới thẻ bàn sau khi cập nhật trạng thái in (WrapPanel / virtualization không tự refresh).</summary>
        private void RefreshDineInOrderCard(MerchantOrder order)
        {
            // Runs synchronously on the UI dispatcher. Removing and re-inserting the same order at
            // the same index rebuilds its card; an order that is not in the filtered list is
            // ignored.
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                int index = FilteredDineInOrders.IndexOf(order);
                if (index < 0)
                    return;
                FilteredDineInOrders.RemoveAt(index);
                FilteredDineInOrders.Insert(index, order);
            });
        }

        [RelayCommand]
        private async Task DonTaiQuanHandleDeliveryAsync(MerchantOrder order)
        {
            if (order == null) return;
            await TableMapHandleDeliveryAsync(order);
        }

        [RelayCommand]
        private async Task ApproveWebOrderAsync(MerchantOrder order)
        {
            // ApprovingOrderId lets only one approval run at a time: while it is set, further
            // approvals are ignored, and finally clears it whether the call succeeds, fails or
            // throws.
            if (order == null || string.IsNullOrEmpty(order.orderId) || !string.IsNullOrEmpty(ApprovingOrderId))
                return;

            ApprovingOrderId = order.orderId;
            try
            {
                bool approved = await _orderService.ApproveWebOrderAsync(order.orderId);
                if (!approved)
                {
                    await MaterialDialogHelper.ShowWarningAsync("Không thể phê duyệt đơn hàng", "Thông báo");
                    return;
                }

                // The order list is reloaded only after a successful approval; a rejected one
                // shows a warning and leaves the list as it is.
                SnackbarMessageQueue.Enqueue("Đã phê duyệt đơn hàng");
                await LoadDineInOrdersAsync();
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowWarningAsync("Không thể phê duyệt đơn hàng", "Thông báo");
            }
            finally
            {
                ApprovingOrderId = null;
            }
        }

        /// <summary>
        /// Returns true when the cart has no order discounts, or when the user agrees and they are
        /// cleared and totals are recalculated. It returns false when the user answers no or
        /// dismisses the dialog, and then the caller stops.
        /// </summary>
        private async Task<bool> TryConfirmAndClearOrderDiscountsAsync(string message)
        {
            if (CartDiscounts == null || CartDiscounts.Count == 0)
                return true;

            var confirm = await MaterialDialogHelper.ShowConfirmYesNoAsync(
                message,
                OrderHasDiscountTitle,
                "Xác nhận",
                "Không");
            if (confirm != true)
                return false;

            CartDiscounts.Clear();
            RecalculateCart();
            return true;
        }

        [RelayCommand]
        private async Task AddDishToCart(RestoDish dish)
        {
            if (dish == null) return;
            if (!dish.IsAvailableNow)
            {
                await MaterialDialogHelper.ShowWarningAsync(
                    $"Món \"{dish.name}\" đang tạm ngưng bán.", "Thông báo");
                return;
            }

            if (!await TryConfirmAndClearOrderDiscountsAsync(MsgDiscountAddDish))
                return;

            bool hasOptionGroups = dish.optionGroups != null && dish.optionGroups.Count > 0;
            bool isFlexiblePrice = dish.flexiblePrice == true;

            if (hasOptionGroups || isFlexiblePrice)
            {
                await ShowDishOptionDialog(dish, null);
            }
            else
            {
                AddSimpleDishToCart(dish);
            }
        }

        /// <summary>
        /// A dish merges into an existing line only when that line has the same dish id, no options
        /// and no comment; otherwise a new line is added.
        /// </summary>
        private void AddSimpleDishToCart(RestoDish dish)
        {
            RestoOrderDish? existingItem = CartItems.FirstOrDefault(d =>
                d.dishId == dish.id &&
                (d.restoOrderOptionItems == null || d.restoOrderOptionItems.Count == 0) &&
                string.IsNullOrEmpty(d.comment));

            if (existingItem != null)
            {
                // The totals are recomputed from the unit prices: unitPrice 20000 going from
                // quantity 2 to 3 gives price 60000, and a unitDiscountPrice of 15000 gives
                // discountPrice 45000. The discount total is updated only when both discount
                // fields are set.
                existingItem.quantity += 1;
                existingItem.price = existingItem.unitPrice * (decimal)existingItem.quantity;
                if (existingItem.discountPrice != null && existingItem.unitDiscountPrice != null)
                    existingItem.discountPrice = existingItem.unitDiscountPrice * (decimal)existingItem.quantity;

                RecalculateOptionPrices(existingItem);

                ForceRefreshCartItem(existingItem);
            }
            else
            {
                // A new line starts at quantity 1, so the unit and total prices are equal.
                var newItem = new RestoOrderDish
                {
                    dishId = dish.id,
                    name = dish.name,
                    quantity = 1,
                    unitPrice = dish.price,
                    price = dish.price,
                    unit = dish.unit ?? string.Empty,
                    vatRate = dish.vatRate,
                    category = dish.category,
                    flexiblePrice = dish.flexiblePrice,
                    description = dish.description ?? string.Empty,
                    chargingByTimeUsage = dish.chargingByTimeUsage
                };

                // The discounted price is copied into both the unit and total discount fields only
                // when the dish has one.
                if (dish.discountPrice != null)
                {
                    newItem.unitDiscountPrice = dish.discountPrice;
                    newItem.discountPrice = dish.discountPrice;
                }

                CartItems.Add(newItem);
            }

            // Runs for both the merged and the new line, so cart totals stay in step with the
            // items.
            RecalculateCart();
        }
    }
}
