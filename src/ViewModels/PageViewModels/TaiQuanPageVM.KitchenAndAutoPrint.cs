/*
 * Runs the kitchen ready-marking flow and the dine-in order load with its auto-printing. Kitchen
 * staff pick dishes per order: full selections are kept in _bepSelectedItemIds and partial counts
 * in _bepPartialReadyQuantities, both keyed by GetBepOrderKey. BepSaveDishReadyAsync turns these
 * into a resto or food-app request, clears both for the order on success and reloads.
 * LoadDineInOrdersAsync fetches orders, replaces DineInOrders and picks orders for four auto-print
 * channels, each with its own set of tracking keys so an order is queued once. Each queue method
 * runs behind a semaphore and, per order, prints, then either marks the order printed on the
 * server or drops the key so a later load retries it.
 */
using System.Collections.ObjectModel;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class TaiQuanPageVM : ObservableObject
    {
        /// <summary>
        /// Moves a dish row's ready count by delta, clamped to 0..ordered quantity. Reaching the
        /// full quantity turns into a plain row selection; anything below is stored as a partial
        /// count and clears the selection.
        /// </summary>
        public void BepChangeDishReadyQuantity(BepOrderDishRow row, int delta)
        {
            var line = row.PrimaryLine;
            // The ordered quantity is rounded to an int, so 2.6 becomes 3. A null quantity becomes
            // 0, and rows with no itemId cannot be stored per item, so both cases return early.
            var requested = (int)Math.Round(line.quantity ?? 0);
            if (requested <= 0 || string.IsNullOrEmpty(line.itemId))
            {
                return;
            }

            // The selection state is read before anything changes, so a full row can be deselected
            // when the count drops below full.
            var wasSelected = BepIsRowSelected(row);
            var current = BepGetDisplayReadyQuantity(row);
            // Example: requested 3, current 1. A delta of +1 gives 2, a partial count. A delta of
            // +5 gives min(3, 6) = 3, which is full. A delta of -4 gives max(0, -3) = 0.
            var next = Math.Max(0, Math.Min(requested, current + delta));
            // If the clamp leaves the value unchanged, the method returns without bumping the UI
            // version.
            if (next == current)
            {
                return;
            }

            // At full quantity the row goes through the selection set and returns here without
            // incrementing BepKitchenUiVersion itself. Any partial entry stored earlier for this
            // item stays in the dictionary.
            if (next == requested)
            {
                BepSetRowSelected(row, true);
                return;
            }
            else
            {
                // A selected row counts as fully ready. Dropping below full therefore removes the
                // selection, and the partial count is recorded instead.
                if (wasSelected)
                {
                    BepSetRowSelected(row, false);
                }

                // The per-order dictionary is created on first use. It maps itemId to the partial
                // ready count and uses ordinal string comparison.
                var key = GetBepOrderKey(row.Order);
                if (!_bepPartialReadyQuantities.TryGetValue(key, out var qty))
                {
                    qty = new Dictionary<string, int>(StringComparer.Ordinal);
                    _bepPartialReadyQuantities[key] = qty;
                }

                qty[line.itemId] = next;
            }

            // Bumping this version is how the kitchen UI is told that selections or partial counts
            // changed.
            BepKitchenUiVersion++;
        }


        [RelayCommand]
        private void BepSelectAllDishes(MerchantOrder order)
        {
            // A null order, null items or an empty item list leaves all state untouched.
            if (order?.items == null || order.items.Count == 0)
            {
                return;
            }

            var key = GetBepOrderKey(order);
            // Time-charged dishes are not included, so "select all" never marks them ready.
            var allItemIds = CollectAllSelectableItemIds(order.items);
            // The whole selection set for the order is replaced, and the partial counts are
            // dropped because every dish is now fully selected.
            _bepSelectedItemIds[key] = new HashSet<string>(allItemIds, StringComparer.Ordinal);
            _bepPartialReadyQuantities.Remove(key);
            BepKitchenUiVersion++;
        }

        /// <summary>
        /// Returns the itemIds of every line in each dish except dishes whose head line charges by
        /// time usage. Modifier lines with an itemId are included along with their head.
        /// </summary>
        private static List<string> CollectAllSelectableItemIds(List<MerchantOrderItem> items)
        {
            var itemIds = new List<string>();
            foreach (var dish in GroupItemsIntoCompleteDishes(items))
            {
                // Each group starts with an item that has a quantity, so this is the group's first
                // item.
                var head = dish.FirstOrDefault(item => item.quantity.HasValue);
                if (head?.chargingByTimeUsage == true)
                {
                    continue;
                }

                foreach (var item in dish)
                {
                    if (!string.IsNullOrEmpty(item.itemId))
                    {
                        itemIds.Add(item.itemId);
                    }
                }
            }

            return itemIds;
        }

        /// <summary>
        /// Splits the flat item list into dishes: an item with a quantity starts a new group, and
        /// items without one are attached to the current group. Example: [A(q=1), m1, m2, B(q=2)]
        /// becomes [[A, m1, m2], [B]]. Items without a quantity that come before the first quantity
        /// item are dropped.
        /// </summary>
        private static List<List<MerchantOrderItem>> GroupItemsIntoCompleteDishes(List<MerchantOrderItem> items)
        {
            var groups = new List<List<MerchantOrderItem>>();
            List<MerchantOrderItem> current = null;

            foreach (var item in items)
            {
                if (item.quantity.HasValue)
                {
                    if (current != null)
                    {
                        groups.Add(current);
                    }

                    current = [item];
                }
                else if (current != null)
                {
                    current.Add(item);
                }
            }

            // The last open group is only added after the loop ends.
            if (current != null)
            {
                groups.Add(current);
            }

            return groups;
        }

        /// <summary>
        /// Sends the ready state of every dish of one order. It is guarded by
        /// IsBepKitchenActionBusy, which it shares with BepMarkOrderDoneAsync, so only one kitchen
        /// action runs at a time.
        /// </summary>
        [RelayCommand]
        private async Task BepSaveDishReadyAsync(MerchantOrder order)
        {
            // A second call while an action is in flight returns without doing anything.
            if (order == null || string.IsNullOrEmpty(order.orderId) || IsBepKitchenActionBusy)
            {
                return;
            }

            IsBepKitchenActionBusy = true;
            try
            {
                // Resto and website orders are keyed by restoOrderDishId and carry ready
                // quantities. Other sources send only a per-item ready flag.
                if (Helper.IsOrderAtRestoOrWebsite(order.orderSource))
                {
                    var request = new RestoOrderDishReadyRequest
                    {
                        orderId = order.orderId,
                    };

                    var key = GetBepOrderKey(order);
                    // An order with no selection entry is sent with every dish marked not ready.
                    if (!_bepSelectedItemIds.TryGetValue(key, out var selectedIds))
                    {
                        selectedIds = new HashSet<string>(StringComparer.Ordinal);
                    }

                    _bepPartialReadyQuantities.TryGetValue(key, out var readyQuantities);

                    foreach (var item in order.items ?? [])
                    {
                        // Lines without a restoOrderDishId or an itemId are left out of both maps.
                        if (item.restoOrderDishId.HasValue && !string.IsNullOrEmpty(item.itemId))
                        {
                            var idOrderDish = item.restoOrderDishId.Value;
                            var itemSelected = selectedIds.Contains(item.itemId);
                            request.restoOrderDishIdToReadyMap[idOrderDish] = itemSelected;

                            // Only lines with a quantity get a ready quantity, so modifier lines
                            // send just the ready flag.
                            if (item.quantity.HasValue)
                            {
                                // A selected line sends its full rounded quantity. An unselected
                                // line sends its stored partial count, or the helper's value when
                                // no partial count exists. Example: quantity 4, unselected,
                                // partial 1 → sends 1.
                                var readyQty = itemSelected
                                    ? (int)Math.Round(item.quantity.Value)
                                    : readyQuantities != null && readyQuantities.TryGetValue(item.itemId, out var qty)
                                        ? qty
                                        : Helper.GetUnselectedItemReadyQuantity(item);

                                request.restoOrderDishIdToReadyQuantityMap[idOrderDish] = readyQty;
                            }
                        }
                    }

                    var result = await _orderService.RestoMarkDishesReadyAsync(request);
                    if (result?.success ?? false)
                    {
                        // On success the local selection and partial state for the order is
                        // cleared before the reload. On failure both are kept so the user can
                        // retry.
                        _bepSelectedItemIds.Remove(key);
                        _bepPartialReadyQuantities.Remove(key);
                        await LoadDineInOrdersAsync();
                    }
                }
                else
                {
                    var key = GetBepOrderKey(order);
                    if (!_bepSelectedItemIds.TryGetValue(key, out var selectedIds))
                    {
                        selectedIds = new HashSet<string>(StringComparer.Ordinal);
                    }

                    var foodRequest = new FoodAppOrderDishReadyRequest { merchantOrder = order };
                    foreach (var item in order.items ?? [])
                    {
                        // Items with an empty itemId or the literal text "null" are skipped.
                        if (string.IsNullOrEmpty(item.itemId) || item.itemId == "null")
                        {
                            continue;
                        }

                        foodRequest.readyRequestItems.Add(new FoodAppOrderDishReadyRequestItem
                        {
                            itemId = item.itemId,
                            isModifier = item.isModifier,
                            readyForUse = selectedIds.Contains(item.itemId),
                        });
                    }

                    var result = await _orderService.FoodAppMarkDishesReadyAsync(foodRequest);
                    if (result?.success ?? false)
                    {
                        _bepSelectedItemIds.Remove(key);
                        _bepPartialReadyQuantities.Remove(key);
                        await LoadDineInOrdersAsync();
                    }
                }
            }
            finally
            {
                IsBepKitchenActionBusy = false;
            }
        }

        /// <summary>
        /// Marks a whole order ready, using the same busy flag as dish saving.
        /// </summary>
        [RelayCommand]
        private async Task BepMarkOrderDoneAsync(MerchantOrder order)
        {
            if (order == null || string.IsNullOrEmpty(order.orderId) || IsBepKitchenActionBusy)
            {
                return;
            }

            IsBepKitchenActionBusy = true;
            try
            {
                if (Helper.IsOrderAtRestoOrWebsite(order.orderSource))
                {
                    var req = new RestoOrderReadyRequest
                    {
                        orderId = order.orderId,
                        ready = true,
                    };
                    var result = await _orderService.KitchenRestoMarkOrderReadyAsync(req);
                    // The resto path reloads only on an explicit success; the food-app path below
                    // reloads on any non-null result.
                    if (result?.success == true)
                    {
                        await LoadDineInOrdersAsync();
                    }
                }
                else
                {
                    var request = new FoodAppExternalOrderReadyRequest
                    {
                        merchantOrder = order,
                        ready = true,
                    };
                    var result = await _orderService.FoodAppMarkOrderReadyAsync(request);
                    if (result != null)
                    {
                        await LoadDineInOrdersAsync();
                    }
                }
            }
            finally
            {
                IsBepKitchenActionBusy = false;
            }
        }

        /// <summary>
        /// Accepting an order has its own busy flag, so it can run while a ready action is in
        /// progress.
        /// </summary>
        [RelayCommand]
        private async Task BepKitchenAcceptOrderAsync(MerchantOrder order)
        {
            if (IsBepKitchenAcceptBusy)
            {
                return;
            }

            if (order == null)
            {
                // A null order shows the same warning as a failed accept.
                await MaterialDialogHelper.ShowWarningAsync("Không thể nhận đơn hàng này.", "Thông báo");
                return;
            }

            IsBepKitchenAcceptBusy = true;
            try
            {
                try
                {
                    var request = new FoodAppExternalOrderKitchenAcceptRequest
                    {
                        merchantOrder = order,
                        accepted = true,
                    };
                    var result = await _orderService.FoodAppMarkKitchenAcceptAsync(request);
                    // Any non-null result counts as accepted; the result's content is not
                    // inspected.
                    if (result != null)
                    {
                        await LoadDineInOrdersAsync();
                    }
                    else
                    {
                        await MaterialDialogHelper.ShowWarningAsync("Không thể nhận đơn hàng này.", "Thông báo");
                    }
                }
                catch (Exception)
                {
                    // Any failure shows the same warning as a null result.
                    await MaterialDialogHelper.ShowWarningAsync("Không thể nhận đơn hàng này.", "Thông báo");
                }
            }
            finally
            {
                IsBepKitchenAcceptBusy = false;
            }
        }

        /// <summary>
        /// Loads the dine-in list, refreshes the derived UI and queues auto-printing. Concurrent
        /// calls are dropped through IsLoadingOrders. A reload requested through
        /// _reloadDineInOrdersAfterCurrentLoad is run once the current load finishes.
        /// </summary>
        [RelayCommand]
        private async Task LoadDineInOrdersAsync()
        {
            // When accepted-order calls are blocked, the list is emptied only if it has content,
            // which avoids needless UI refreshes.
            if (ShouldBlockAcceptedOrdersCall())
            {
                if (DineInOrders.Count > 0)
                {
                    DineInOrders = new ObservableCollection<MerchantOrder>();
                    FilterDineInOrders();
                    CountOrderState.Instance.DonHangTaiQuanCount = 0;
                    OnPropertyChanged(nameof(HasDineInOrders));
                    if (ActiveLeftTab == "tableMapTab")
                    {
                        BuildTableMap();
                    }
                }
                // All tracking is reset in the blocked state, so orders seen again after
                // unblocking can sound and auto-print again.
                _previousTaiQuanDisplayOrderIds.Clear();
                _autoPrintedOrderIds.Clear();
            _autoPrintedAdditionOrderIds.Clear();
            _autoPrintedLabelOrderIds.Clear();
            _autoPrintedAdditionLabelOrderIds.Clear();
                return;
            }

            // This check comes after the blocked branch, so the blocked branch still runs while a
            // load is in flight.
            if (IsLoadingOrders)
            {
                return;
            }

            IsLoadingOrders = true;

            try
            {
                // The timeout stops waiting for a hung request; a cancelled cycle keeps the last
                // list shown and waits for the next tick.
                using var cts = new CancellationTokenSource(DINE_IN_API_TIMEOUT_MS);
                List<MerchantOrder> response;
                try
                {
                    // The kitchen role uses the kitchen endpoint without ready orders and with the
                    // chosen sort. Other roles use the dine-in endpoint.
                    response = IsBepKitchenRole
                        ? await _dineInService.GetKitchenAcceptedOrdersV3Async(
                            showReadyOrder: false,
                            sortType: KitchenSortType).WaitAsync(cts.Token)
                        : await _dineInService.GetDonHangTaiQuanAsync().WaitAsync(cts.Token);
                }
                catch (OperationCanceledException)
                {
                    // API timeout (20s) - skip this cycle
                    return;
                }

                // The server list is reversed, and everything downstream, including the displayed
                // order, uses the reversed list.
                var reversed = response.AsEnumerable().Reverse().ToList();
                // Tracking keys of orders missing from this response are dropped, so the sets only
                // hold current orders.
                CleanupAutoPrintTracking(reversed);

                await TryPlayTaiQuanNewOrderSoundAsync(reversed);

                var ordersToAutoPrint = new List<MerchantOrder>();
                var ordersToAutoPrintAddition = new List<MerchantOrder>();
                var ordersToAutoPrintLabel = new List<MerchantOrder>();
                var ordersToAutoPrintAdditionLabel = new List<MerchantOrder>();

                foreach (var order in reversed)
                {
                    // Temporary and merged orders are still shown and counted, but they are never
                    // auto-printed.
                    if (order.temporaryOrder == true || order.isMergedOrder == true)
                    {
                        continue;
                    }

                    if (string.IsNullOrEmpty(order.orderId) || IsPendingPayment(order.restoPaymentStatus))
                    {
                        continue;
                    }

                    var orderTrackingId = GetOrderTrackingKey(order);
                    if (string.IsNullOrEmpty(orderTrackingId))
                    {
                        continue;
                    }

                    // Each of the four channels is decided on its own. The bill and addition
                    // channels check printStatus, and the two label channels check
                    // printLabelStatus. A tracking key that is already present means the order is
                    // queued or was printed this session.
                    if (ShouldAutoPrintRestoBill() && !TaiQuanIsAlreadyPrinted(order.printStatus)
                        && !_autoPrintedOrderIds.Contains(orderTrackingId))
                    {
                        ordersToAutoPrint.Add(order);
                    }

                    if (ShouldAutoPrintRestoAddition() && !TaiQuanIsAlreadyPrinted(order.printStatus)
                        && !_autoPrintedAdditionOrderIds.Contains(orderTrackingId))
                    {
                        ordersToAutoPrintAddition.Add(order);
                    }

                    if (ShouldAutoPrintRestoLabel() && !TaiQuanIsAlreadyPrinted(order.printLabelStatus)
                        && !_autoPrintedLabelOrderIds.Contains(orderTrackingId))
                    {
                        ordersToAutoPrintLabel.Add(order);
                    }

                    if (ShouldAutoPrintRestoAdditionLabel() && !TaiQuanIsAlreadyPrinted(order.printLabelStatus)
                        && !_autoPrintedAdditionLabelOrderIds.Contains(orderTrackingId))
                    {
                        ordersToAutoPrintAdditionLabel.Add(order);
                    }
                }

                // The collection is replaced, not mutated, so bindings see a single property
                // change.
                DineInOrders = new ObservableCollection<MerchantOrder>(reversed);

                FilterDineInOrders();

                if (IsBepKitchenRole)
                {
                    SyncBepKitchenSelectionsFromOrders(reversed);
                }
                CountOrderState.Instance.DonHangTaiQuanCount = reversed.Count;
                OnPropertyChanged(nameof(HasDineInOrders));
                if (ActiveLeftTab == "tableMapTab")
                {
                    BuildTableMap();
                }

                // If a queue is already running, its orders are not started now. Their keys are
                // not tracked yet, so a later load picks them up again. The task is discarded, and
                // each queue method catches its own per-order errors.
                if (ordersToAutoPrint.Count > 0 && !_isAutoPrintingOrder)
                {
                    _ = HandleTaiQuanOrderPrintQueueAsync(ordersToAutoPrint);
                }

                if (ordersToAutoPrintAddition.Count > 0 && !_isAutoPrintingAddition)
                {
                    _ = HandleTaiQuanAdditionPrintQueueAsync(ordersToAutoPrintAddition);
                }

                if (ordersToAutoPrintLabel.Count > 0 && !_isAutoPrintingLabel)
                {
                    _ = HandleTaiQuanLabelPrintQueueAsync(ordersToAutoPrintLabel);
                }

                if (ordersToAutoPrintAdditionLabel.Count > 0 && !_isAutoPrintingAdditionLabel)
                {
                    _ = HandleTaiQuanAdditionLabelPrintQueueAsync(ordersToAutoPrintAdditionLabel);
                }
            }
            catch (Exception)
            {
                // Bỏ qua
            }
            finally
            {
                IsLoadingOrders = false;
            }

            // The flag is cleared before the recursive call, so each request causes one extra
            // load.
            if (_reloadDineInOrdersAfterCurrentLoad)
            {
                _reloadDineInOrdersAfterCurrentLoad = false;
                await LoadDineInOrdersAsync();
            }
        }

        /// <summary>
        /// Only DA_IN counts as printed; every other status is treated as not printed.
        /// </summary>
        private static bool TaiQuanIsAlreadyPrinted(PrintStatus status)
        {
            return status == PrintStatus.DA_IN;
        }

        /// <summary>
        /// Orders with either of these payment statuses are skipped for auto-printing but still
        /// listed.
        /// </summary>
        private static bool IsPendingPayment(string paymentStatus)
        {
            return paymentStatus == "PENDING" || paymentStatus == "CHO_THANH_TOAN";
        }

        /// <summary>
        /// Example: orderId "123" and displayOrderId "A7" give "123_A7". With only one of them set,
        /// that value is used. The ?? fallback skips only null, so an empty orderId is returned as
        /// the empty key.
        /// </summary>
        private static string GetOrderTrackingKey(MerchantOrder order)
        {
            if (!string.IsNullOrEmpty(order.orderId) && !string.IsNullOrEmpty(order.displayOrderId))
            {
                return $"{order.orderId}_{order.displayOrderId}";
            }

            return order.orderId ?? order.displayOrderId ?? string.Empty;
        }

        /// <summary>
        /// Rebuilds the set of live keys and prunes all four tracking sets to that set.
        /// </summary>
        private void CleanupAutoPrintTracking(IReadOnlyCollection<MerchantOrder> orders)
        {
            var activeOrderIds = orders
                .Select(GetOrderTrackingKey)
                .Where(id => !string.IsNullOrEmpty(id))
                .ToHashSet(StringComparer.Ordinal);

            _autoPrintedOrderIds.RemoveWhere(id => !activeOrderIds.Contains(id));
            _autoPrintedAdditionOrderIds.RemoveWhere(id => !activeOrderIds.Contains(id));
            _autoPrintedLabelOrderIds.RemoveWhere(id => !activeOrderIds.Contains(id));
            _autoPrintedAdditionLabelOrderIds.RemoveWhere(id => !activeOrderIds.Contains(id));
        }

        /// <summary>
        /// The bill prints only when the global auto-print switch is on, the main printer has
        /// autoPrintResto set to true and an IP is set.
        /// </summary>
        private bool ShouldAutoPrintRestoBill()
        {
            if (Helper.IsAutoPrintOff())
            {
                return false;
            }

            var printerSetting = GlobalCurrentUserState.Instance.PrinterSetting;
            if (!TaiQuanIsAutoPrintResto(printerSetting?.autoPrintResto))
            {
                return false;
            }

            return !string.IsNullOrEmpty(printerSetting?.ip);
        }

        private bool ShouldAutoPrintRestoLabel()
        {
            if (Helper.IsAutoPrintOff())
            {
                return false;
            }

            var labelSetting = GlobalCurrentUserState.Instance.PrinterLabelSetting;
            if (!TaiQuanIsAutoPrintResto(labelSetting?.autoPrintResto))
            {
                return false;
            }

            return !string.IsNullOrEmpty(labelSetting?.ip);
        }

        /// <summary>
        /// At least one addition label printer needs auto-print enabled and a non-blank IP.
        /// </summary>
        private bool ShouldAutoPrintRestoAdditionLabel()
        {
            if (Helper.IsAutoPrintOff())
            {
                return false;
            }

            var additionLabelSettings = GlobalCurrentUserState.Instance.AdditionPrinterLabelSettings;
            if (additionLabelSettings == null)
            {
                return false;
            }

            return additionLabelSettings.Any(s => TaiQuanIsAutoPrintResto(s.autoPrintResto)
                && !string.IsNullOrWhiteSpace(s.ip));
        }

        /// <summary>
        /// Same rule as the addition label check, applied to the addition bill printers.
        /// </summary>
        private bool ShouldAutoPrintRestoAddition()
        {
            if (Helper.IsAutoPrintOff())
            {
                return false;
            }

            var additionSettings = GlobalCurrentUserState.Instance.AdditionPrinterSettings;
            if (additionSettings == null)
            {
                return false;
            }

            return additionSettings.Any(s => TaiQuanIsAutoPrintResto(s.autoPrintResto)
                && !string.IsNullOrWhiteSpace(s.ip));
        }

        /// <summary>
        /// A null setting counts as off.
        /// </summary>
        private static bool TaiQuanIsAutoPrintResto(bool? value)
        {
            return value == true;
        }

        /// <summary>
        /// Prints the main bill for each queued order in turn. The semaphore keeps one run at a
        /// time, and the flag lets loads skip starting another queue while this one runs.
        /// </summary>
        private async Task HandleTaiQuanOrderPrintQueueAsync(List<MerchantOrder> ordersQueue)
        {
            await _taiQuanPrintSemaphore.WaitAsync();
            _isAutoPrintingOrder = true;

            try
            {
                while (ordersQueue.Count > 0)
                {
                    var key = string.Empty;
                    var printedSuccessfully = false;
                    try
                    {
                        var order = ordersQueue[0];
                        // Orders are taken from the front, so printing follows the order of the
                        // reversed load list.
                        ordersQueue.RemoveAt(0);

                        // Đánh dấu ID để sự kiện load mới nhất không in lại nếu server cập nhật chậm
                        key = GetOrderTrackingKey(order);
                        if (string.IsNullOrEmpty(key) || _autoPrintedOrderIds.Contains(key))
                        {
                            continue;
                        }
                        // The key is recorded before printing, so a load that runs during the
                        // print does not queue the same order again.
                        _autoPrintedOrderIds.Add(key);

                        var globalState = GlobalCurrentUserState.Instance;
                        var printerSetting = globalState.PrinterSetting;

                        // With no main printer the order is skipped, but its key stays recorded.
                        // It is not retried until the key is pruned or cleared.
                        if (printerSetting == null || string.IsNullOrEmpty(printerSetting.ip))
                        {
                            continue;
                        }

                        var printerOption = new PrinterOption
                        {
                            restoDishConfigurations = globalState.RestoDishConfigurations?.ToList(),
                            restoElectronicInvoiceConfigurationDto = globalState.RestoElectronicInvoiceConfigurationDto,
                        };

                        // A missing or non-positive copy count becomes 1. A missing or
                        // non-positive delay becomes 800 ms. Example: 3 copies with no delay set
                        // gives three prints with two 800 ms waits.
                        var numberOfBills = printerSetting.numberPrintedBills.GetValueOrDefault(1);
                        if (numberOfBills <= 0)
                        {
                            numberOfBills = 1;
                        }

                        var delayBetweenBills = printerSetting.waitTimeBetweenBills.GetValueOrDefault(0);
                        if (delayBetweenBills <= 0)
                        {
                            delayBetweenBills = 800;
                        }

                        for (var i = 0; i < numberOfBills; i++)
                        {
                            if (i > 0)
                            {
                                await Task.Delay(delayBetweenBills);
                            }

                            var printData = await _printerService.PrintOrder(
                                printerSetting,
                                order,
                                printerOption,
                                globalState.AppSetings,
                                globalState.User);
                            // One copy that returns data is enough to count the order as printed.
                            if (printData != null)
                            {
                                printedSuccessfully = true;
                            }
                        }

                        // The server is only told the order is printed when at least one copy went
                        // out. Otherwise the key is removed so the next load can queue the order
                        // again.
                        if (printedSuccessfully)
                        {
                            await _printerService.MarkOrderPrintedAsync(order);
                        }
                        else
                        {
                            // Nếu lỗi in, cho phép in lại ở lần tick sau
                            _autoPrintedOrderIds.Remove(key);
                        }
                    }
                    catch (Exception)
                    {
                        // Bỏ qua khi thất bại; a print that threw with no copy out is retried on a
                        // later tick
                        if (!printedSuccessfully) _autoPrintedOrderIds.Remove(key);
                    }
                }
            }
            finally
            {
                _isAutoPrintingOrder = false;
                _taiQuanPrintSemaphore.Release();
            }
        }

        /// <summary>
        /// Prints each queued order on every addition printer that has auto-print enabled and an
        /// IP.
        /// </summary>
        private async Task HandleTaiQuanAdditionPrintQueueAsync(List<MerchantOrder> ordersQueue)
        {
            await _taiQuanAdditionPrintSemaphore.WaitAsync();
            _isAutoPrintingAddition = true;

            try
            {
                while (ordersQueue.Count > 0)
                {
                    var key = string.Empty;
                    var printedSuccessfully = false;
                    try
                    {
                        var order = ordersQueue[0];
                        ordersQueue.RemoveAt(0);

                        // Đánh dấu ID để sự kiện load mới nhất không in lại nếu server cập nhật chậm
                        key = GetOrderTrackingKey(order);
                        if (string.IsNullOrEmpty(key) || _autoPrintedAdditionOrderIds.Contains(key))
                        {
                            continue;
                        }
                        _autoPrintedAdditionOrderIds.Add(key);

                        var globalState = GlobalCurrentUserState.Instance;
                        // The printer list is read again for each order, so setting changes apply
                        // to the next order in the queue.
                        var additionSettings = globalState.AdditionPrinterSettings
                            ?.Where(x => TaiQuanIsAutoPrintResto(x.autoPrintResto)
                                && !string.IsNullOrWhiteSpace(x.ip))
                            .ToList();

                        additionSettings ??= [];

                        if (additionSettings.Count == 0)
                        {
                            continue;
                        }

                        // Each printer uses its own copy count and delay, with the same defaults
                        // of 1 copy and 800 ms as the main bill.
                        foreach (var sett in additionSettings)
                        {
                            var numberOfBills = sett.numberPrintedBills.GetValueOrDefault(1);
                            if (numberOfBills <= 0)
                            {
                                numberOfBills = 1;
                            }

                            var ps = sett.AsPrinterSetting();
                            var printerOption = new PrinterOption
                            {
                                restoDishConfigurations = globalState.RestoDishConfigurations?.ToList(),
                                restoElectronicInvoiceConfigurationDto = globalState.RestoElectronicInvoiceConfigurationDto,
                            };

                            var printerPrinted = false;
                            var delayBetweenBills = sett.waitTimeBetweenBills.GetValueOrDefault(0);
                            if (delayBetweenBills <= 0)
                            {
                                delayBetweenBills = 800;
                            }

                            for (var i = 0; i < numberOfBills; i++)
                            {
                                if (i > 0)
                                {
                                    await Task.Delay(delayBetweenBills);
                                }

                                var printData = await _printerService.PrintOrder(
                                    ps,
                                    order,
                                    printerOption,
                                    globalState.AppSetings,
                                    globalState.User);
                                if (printData != null)
                                {
                                    printerPrinted = true;
                                }
                            }

                            // Success on any one printer counts as success for the order.
                            if (printerPrinted)
                            {
                                printedSuccessfully = true;
                            }
                        }

                        // The order is marked printed here only when main bill auto-print is off.
                        // When it is on, the key stays recorded and marking is left to the bill
                        // queue.
                        if (printedSuccessfully && !ShouldAutoPrintRestoBill())
                        {
                            await _printerService.MarkOrderPrintedAsync(order);
                        }
                        else if (!printedSuccessfully)
                        {
                            // Nếu lỗi in, cho phép in lại ở lần tick sau
                            _autoPrintedAdditionOrderIds.Remove(key);
                        }
                    }
                    catch (Exception)
                    {
                        // Bỏ qua khi thất bại; a print that threw before any printer printed is
                        // retried on a later tick
                        if (!printedSuccessfully) _autoPrintedAdditionOrderIds.Remove(key);
                    }
                }
            }
            finally
            {
                _isAutoPrintingAddition = false;
                _taiQuanAdditionPrintSemaphore.Release();
            }
        }

        /// <summary>
        /// Prints one label per queued order on the main label printer, using the same queue,
        /// tracking and retry pattern as the bill queue.
        /// </summary>
        private async Task HandleTaiQuanLabelPrintQueueAsync(List<MerchantOrder> ordersQueue)
        {
            await _taiQuanLabelPrintSemaphore.WaitAsync();
            _isAutoPrintingLabel = true;

            try
            {
                while (ordersQueue.Count > 0)
                {
                    var key = string.Empty;
                    try
                    {
                        var order = ordersQueue[0];
                        ordersQueue.RemoveAt(0);

                        key = GetOrderTrackingKey(order);
                        if (string.IsNullOrEmpty(key) || _autoPrintedLabelOrderIds.Contains(key))
                        {
                            continue;
                        }
                        _autoPrintedLabelOrderIds.Add(key);

                        var globalState = GlobalCurrentUserState.Instance;
                        var labelSetting = globalState.PrinterLabelSetting;

                        // A missing label printer skips the order and leaves its key recorded.
                        if (labelSetting == null || string.IsNullOrEmpty(labelSetting.ip))
                        {
                            continue;
                        }

                        var printData = await _labelPrinterService.PrintLabel(
                            labelSetting,
                            order,
                            globalState.AppSetings,
                            globalState.User,
                            null,
                            globalState.RestoDishConfigurations?.ToList(),
                            false);

                        // Non-null data marks the label as printed on the server. A null result
                        // removes the key so a later load retries.
                        if (printData != null)
                        {
                            await _labelPrinterService.MarkOrderLabelPrintedAsync(order, true);
                        }
                        else
                        {
                            _autoPrintedLabelOrderIds.Remove(key);
                        }
                    }
                    catch (Exception)
                    {
                        // Bỏ qua khi thất bại; a label print that threw is retried on a later tick
                        _autoPrintedLabelOrderIds.Remove(key);
                    }
                }
            }
            finally
            {
                _isAutoPrintingLabel = false;
                _taiQuanLabelPrintSemaphore.Release();
            }
        }
    }
}
