/*
 * Drives the dine-in page's menu, shift, table-map and kitchen views. LoadMenuAsync pulls one menu
 * payload, splits it into dishes, categories, discounts, surcharges, tables and shift state, then
 * runs ApplyFilter, which fills VisibleFilteredDishes in batches on the UI dispatcher. Shift
 * dialogs, remote shift events and navigation callbacks reload the menu and dine-in orders in that
 * order. Kitchen-role methods keep four per-order maps keyed by display order id: ticked lines,
 * server-ready lines, temporary slider quantities and server ready quantities.
 * SyncBepKitchenSelectionsFromOrders rebuilds these maps from fresh orders, the Bep query methods
 * read them, and every change bumps BepKitchenUiVersion.
 */
using Ralvelia.Models;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.ViewModels.DialogViewModels;
using Ralvelia.Views.Dialogs;
using Ralvelia.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class TaiQuanPageVM : ObservableObject
    {
        [RelayCommand]
        private async Task LoadMenuAsync()
        {
            // A call made while a load is running returns at once without waiting for it, so
            // callers that need fresh data must wait for IsLoadingMenu to clear first.
            if (IsLoadingMenu) return;
            IsLoadingMenu = true;
            try
            {
                var data = await _dineInService.GetMenuAsync();
                // A null payload keeps every list from the previous load, and the finally block
                // still clears the loading flag.
                if (data == null) return;

                // Every group's dishes are flattened into _allDishes, but only groups with at
                // least one dish are offered as categories.
                _allDishes.Clear();
                var categories = new ObservableCollection<RestoCategoryDishes>();
                foreach (var group in data.categoryDishes ?? new List<RestoCategoryDishes>())
                {
                    group.expanded = true;
                    if (group.restoDishes?.Count > 0)
                        categories.Add(group);
                    foreach (var dish in group.restoDishes ?? new List<RestoDish>())
                        _allDishes.Add(dish);
                }
                Categories = categories;

                // Tách DISCOUNT_DISH và DISCOUNT_SHIPPING từ menu
                _availableDiscounts = (data.discounts ?? new List<RestoDiscount>())
                    .Where(d => d.isShippingDiscount != true).ToList();
                // The two filters split the list with no overlap: isShippingDiscount true goes to
                // shipping, while false and null both go to the dish list.
                _shippingDiscounts = (data.discounts ?? new List<RestoDiscount>())
                    .Where(d => d.isShippingDiscount == true).ToList();
                DiscountsDishToShow = new ObservableCollection<RestoDiscount>(_availableDiscounts);
                DiscountsShippingToShow = new ObservableCollection<RestoDiscount>(_shippingDiscounts);
                // HasDiscountsDish and HasDiscountsShipping are computed properties, so they must
                // be raised by hand after the collections are replaced.
                OnPropertyChanged(nameof(HasDiscountsDish));
                OnPropertyChanged(nameof(HasDiscountsShipping));
                _menuSurcharges = data.surcharges?.ToList() ?? new List<RestoSurcharge>();
                RefreshCartSurchargesFromMenu();
                // Clearing the cached phone makes the fire-and-forget refresh fetch again instead
                // of treating the phone as already done; the menu load does not wait for that
                // refresh.
                _lastFetchedDiscountsPhoneNormalized = null;
                _ = RefreshDiscountsForCustomerPhoneAsync(true);

                Tables = new ObservableCollection<RestoTable>(data.tables ?? new List<RestoTable>());
                // An existing table selection is kept across reloads, and the first table is
                // picked only when nothing is selected.
                if (Tables.Count > 0 && SelectedTable == null) SelectedTable = Tables[0];
                IsTurnOnShift = data.isTurnOnShift;
                CurrentShift = data.currentShift;
                // Runs after both IsTurnOnShift and CurrentShift are set, because
                // IsNotStartingShift is derived from both.
                CheckShiftState();

                TotalDishCount = _allDishes.Count;
                // Resetting the category before ApplyFilter means a reload always shows the whole
                // menu, filtered only by the current search text.
                SelectedCategory = null;
                ApplyFilter();
            }
            catch (Exception)
            {
                // Any exception while loading or applying the menu is reduced to a snackbar
                // message, and state already assigned before the failure stays in place.
                SnackbarMessageQueue.Enqueue("Không tải được thực đơn");
            }
            finally
            {
                IsLoadingMenu = false;
            }
        }

        [RelayCommand]
        private async Task ReloadMenuAsync()
        {
            // The cart is emptied before the load, so items from the old menu are gone before the
            // new one arrives.
            ClearCart();
            await LoadMenuAsync();
        }

        private void CheckShiftState()
        {
            // True only when shifts are enabled and no shift with an id is open. For example,
            // shifts on with CurrentShift.id null gives true, and shifts off gives false whatever
            // CurrentShift holds.
            IsNotStartingShift = IsTurnOnShift && (CurrentShift == null || CurrentShift.id == null);
        }

        private void NotifyShowCloseShiftHeader()
        {
            // Both header flags are computed properties, so callers must run this whenever the
            // state they read changes.
            OnPropertyChanged(nameof(ShowCloseShiftInHeader));
            OnPropertyChanged(nameof(ShowAddExpenseInHeader));
        }

        [RelayCommand]
        private async Task OpenShiftAsync()
        {
            if (!IsTurnOnShift) return;
            // The dialog gets AfterShiftStartedAsync as a callback, so a successful start reloads
            // the menu and then the orders.
            var vm     = new TaiQuanStartShiftDialogVM(_dineInService, AfterShiftStartedAsync);
            var dialog = new TaiQuanStartShiftDialog { DataContext = vm };
            // Defaults are loaded before the dialog is shown, so it opens already filled.
            // DialogHost.Show waits until the dialog closes.
            await vm.LoadDefaultsAsync();
            await DialogHost.Show(dialog, "RootDialog");
        }

        private async Task AfterShiftStartedAsync()
        {
            // The menu is reloaded first so the shift state is current before the orders are
            // fetched.
            await LoadMenuAsync();
            await LoadDineInOrdersAsync();
        }

        public async Task RefreshAfterCloseShiftAsync()
        {
            ClearCart();
            await LoadMenuAsync();
            await LoadDineInOrdersAsync();
        }

        public async Task ApplyRemoteRestoShiftEventAsync(string action)
        {
            // The match is ordinal and case-sensitive. Any other action string is neither closed
            // nor started, but it still resets navigation below.
            var closed = string.Equals(action, "CLOSED_SHIFT", StringComparison.Ordinal);
            var started = string.Equals(action, "START_SHIFT", StringComparison.Ordinal);

            if (closed)
            {
                ClearCart();
                // The shift is replaced with a fresh RestoShift at once, before any server round
                // trip, and IsNotStartingShift is recomputed from it.
                CurrentShift = new RestoShift();
                CheckShiftState();
            }
            else if (started)
            {
                ClearCart();
            }

            // Passes true on a close and null otherwise, so every event, known or not, returns the
            // page stack to its root.
            _navPageService.ResetToRoot(closed ? true : null);

            // Only a start triggers a reload; after a close the local state set above is all that
            // changes.
            if (!started)
                return;

            // LoadMenuAsync returns at once while another load runs, so this polls every 50 ms
            // until that load ends and then runs a load of its own. IsLoadingOrders is waited on
            // the same way before the orders are loaded.
            while (IsLoadingMenu)
                await Task.Delay(50);

            await LoadMenuAsync();
            while (IsLoadingOrders)
                await Task.Delay(50);
            await LoadDineInOrdersAsync();
        }

        [RelayCommand]
        private void NavigateToCloseShift()
        {
            // Each navigation resolves the page from the service container and gives it the
            // navigation service. Only the end-shift page also gets this view model through
            // PrepareForNavigation.
            var page = App.ServiceProvider.GetRequiredService<TaiQuanEndShiftPage>();
            page.SetNavigationService(_navPageService);
            page.PrepareForNavigation(this);
            _navPageService.NavigateTo(page, this);
        }

        [RelayCommand]
        private void NavigateToAddExpense()
        {
            var page = App.ServiceProvider.GetRequiredService<AddExpensePage>();
            page.SetNavigationService(_navPageService);
            _navPageService.NavigateTo(page, this);
        }

        [RelayCommand]
        private void NavigateToDebtLedger()
        {
            var page = App.ServiceProvider.GetRequiredService<DebtLedgerPage>();
            page.SetNavigationService(_navPageService);
            _navPageService.NavigateTo(page, this);
        }

        /// <summary>
        /// An expense only changes order and cash data, so only the dine-in orders are reloaded.
        /// </summary>
        public Task RefreshAfterAddExpenseAsync() => LoadDineInOrdersAsync();

        public async Task RefreshAfterCashTopupAsync()
        {
            await LoadDineInOrdersAsync();
            SnackbarMessageQueue.Enqueue("Nạp tiền vào két thành công");
        }

        [RelayCommand]
        private void ClearSearch()
        {
            // The pending debounce tick is stopped first, so a search queued for the old text
            // cannot run after the box is cleared.
            _searchDebounceTimer.Stop();
            SearchQuery = string.Empty;
        }

        [RelayCommand]
        private void SelectCategory(RestoCategoryDishes category)
        {
            // Tapping the selected category again clears it, and a null category means all
            // categories.
            SelectedCategory = category == SelectedCategory ? null : category;
        }

        private void ApplyFilter()
        {
            bool hasSearch = !string.IsNullOrWhiteSpace(SearchQuery);
            long? selectedCategoryId = SelectedCategory?.restoCategory?.id;
            var filtered = new List<RestoDish>(_allDishes.Count);

            foreach (var dish in _allDishes)
            {
                // With no category every dish passes. Otherwise dish.category must equal the
                // selected category id, and a dish with no category matches a selected category
                // whose id is null.
                bool matchesCategory = SelectedCategory == null
                    ? true
                    : dish.category == selectedCategoryId
                    || (dish.category == null && selectedCategoryId == null);

                // The name check runs only when the search text is not blank. For example, with
                // category 3 selected, a dish in category 5 is excluded whatever its name is.
                bool matchesQuery = hasSearch
                    ? matchesCategory && Helper.ContainsIgnoreCaseAndAccents(dish.name, SearchQuery)
                    : matchesCategory;
                // The flag is written on every dish, so dishes dropped by this pass are marked
                // false rather than keeping an older true.
                dish.matchedSearchQuery = matchesQuery;
                if (matchesQuery)
                    filtered.Add(dish);
            }

            // A new collection is assigned on each pass; the progressive loader uses its reference
            // to tell when it is out of date.
            FilteredDishes = new ObservableCollection<RestoDish>(filtered);
            ResetVisibleFilteredDishes();
            OnPropertyChanged(nameof(HasFilteredDishes));
            OnPropertyChanged(nameof(IsFilteredEmpty));
        }

        private void ResetVisibleFilteredDishes()
        {
            // The visible list starts empty and is filled in the background, so the first dishes
            // appear after the initial delay.
            VisibleFilteredDishes = new ObservableCollection<RestoDish>();
            _ = ProgressiveLoadRemainingDishesAsync();
        }

        /// <summary>Thêm dần TẤT CẢ dish (nhiều batch).</summary>
        private async Task ProgressiveLoadRemainingDishesAsync()
        {
            // The captured reference acts as a cancel signal: once a later ApplyFilter assigns a
            // new FilteredDishes, this loop stops at its next check.
            var snapshot = FilteredDishes;
            if (snapshot.Count == 0) return;

            await Task.Delay(32);
            int offset = 0;
            while (offset < snapshot.Count)
            {
                if (!ReferenceEquals(FilteredDishes, snapshot))
                    return;

                // The first batch is 6 dishes and later ones use the batch constant. For example,
                // with 20 dishes and a constant of 8, batches add 6, 8 and 6, and then offset
                // reaches 20 and the loop ends.
                int take = offset == 0 ? 6 : DISHES_PROGRESSIVE_BATCH_COUNT;
                var batch = new List<RestoDish>();

                // Additions happen on the UI dispatcher at Background priority because
                // VisibleFilteredDishes is a bound collection. Skipping by the visible count means
                // dishes added meanwhile by LoadMoreFilteredDishes are not added twice.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (!ReferenceEquals(FilteredDishes, snapshot)) return;
                    batch = snapshot.Skip(VisibleFilteredDishes.Count).Take(take).ToList();
                    foreach (var dish in batch)
                        VisibleFilteredDishes.Add(dish);
                    offset = VisibleFilteredDishes.Count;
                }, System.Windows.Threading.DispatcherPriority.Background);

                // An empty batch means the snapshot went stale inside the dispatcher call or
                // nothing was left to add.
                if (batch.Count == 0) break;
                await Task.Delay(1);
            }
        }

        public void LoadMoreFilteredDishes()
        {
            // Uses the same visible count as the progressive loader, so the two can run together
            // without adding the same dish twice.
            if (VisibleFilteredDishes.Count >= FilteredDishes.Count) return;
            var batch = FilteredDishes.Skip(VisibleFilteredDishes.Count).Take(DISHES_BATCH_LOAD_COUNT).ToList();
            if (batch.Count == 0) return;
            foreach (var dish in batch)
                VisibleFilteredDishes.Add(dish);
        }

        public bool HasFilteredDishes => FilteredDishes.Count > 0;
        /// <summary>
        /// Tells an empty search or category result apart from a menu that has no dishes at all.
        /// </summary>
        public bool IsFilteredEmpty => FilteredDishes.Count == 0 && _allDishes.Count > 0;

        public bool HasDineInOrders => DineInOrders.Count > 0;

        private void FilterDineInOrders()
        {
            // The search is a trimmed, case-insensitive substring match on displayOrderId or
            // fromOriginalOrderIds, and null fields never match. For example, "ab12" matches
            // "XAB123".
            string searchQuery = SearchingDineInOrderCode?.Trim() ?? string.Empty;
            var filtered = string.IsNullOrWhiteSpace(searchQuery)
                ? DineInOrders.ToList()
                : DineInOrders.Where(o =>
                    (o.displayOrderId?.ToLower().Contains(searchQuery.ToLower()) ?? false) ||
                    (o.fromOriginalOrderIds?.ToLower().Contains(searchQuery.ToLower()) ?? false)
                ).ToList();
            FilteredDineInOrders = new ObservableCollection<MerchantOrder>(filtered);
            OnPropertyChanged(nameof(HasFilteredDineInOrders));
            // The empty-search state is set only when text was typed, nothing matched, and orders
            // exist.
            IsDineInSearchEmpty = !string.IsNullOrWhiteSpace(searchQuery)
                && FilteredDineInOrders.Count == 0 && DineInOrders.Count > 0;
        }

        [RelayCommand]
        private void ClearDineInSearch() => SearchingDineInOrderCode = string.Empty;

        [RelayCommand]
        private void SwitchLeftTab(string tab)
        {
            // The kitchen role cannot open the table map and is sent to the menu tab instead.
            if (IsBepKitchenRole && tab == "tableMapTab")
                tab = "menuTab";
            ActiveLeftTab = tab;
            // The map is rebuilt from the current tables and orders each time its tab opens; it is
            // not updated live while open.
            if (tab == "tableMapTab") BuildTableMap();
        }

        /// <summary>Bấm lại tab đang mở (Thực đơn ↔ Đơn chờ); Bếp: Đơn từ Bếp ↔ Thực đơn.</summary>
        public void ToggleTaiQuanLeftTabOnReTap()
        {
            // Any tab other than menuTab, including tableMapTab, goes back to menuTab, and menuTab
            // goes to ordersTab.
            if (IsBepKitchenRole)
            {
                if (ActiveLeftTab == "menuTab")
                    SwitchLeftTab("ordersTab");
                else
                    SwitchLeftTab("menuTab");
                return;
            }

            if (ActiveLeftTab == "menuTab")
                SwitchLeftTab("ordersTab");
            else
                SwitchLeftTab("menuTab");
        }

        private void BuildTableMap()
        {
            // Orders are grouped per table by the same static helper the table-map dialog uses.
            var items = TableMapOrdersDialogVM.GroupOrdersByTable(Tables, DineInOrders);

            var user = GlobalCurrentUserState.Instance.User;
            foreach (var item in items)
                ApplyTableMapFooter(item, user);

            TableMapItems = items;
            TotalTableCount = items.Count;
            // Available and occupied counts always add up to TotalTableCount.
            OccupiedTableCount = items.Count(t => t.IsOccupied);
            AvailableTableCount = items.Count(t => !t.IsOccupied);
        }

        /// <summary>
        /// Footer sơ đồ — ẩn/hiện nút theo workflow Jalnoro-web TableMap (4 nút, xếp dọc cho 1 đơn).
        /// </summary>
        private static void ApplyTableMapFooter(TableMapItem item, UserModel user)
        {
            // Every flag is cleared first, so an item that is reused or empty never keeps buttons
            // from an earlier state.
            item.ShowViewAllButton = false;
            item.ShowPaidBanner = false;
            item.ShowSingleOrderToolbar = false;
            item.ShowMapViewButton = false;
            item.ShowMapEditButton = false;
            item.ShowMapDeliveryButton = false;
            item.ShowMapPaymentButton = false;

            if (!item.IsOccupied)
                return;

            // A table with several orders shows only the view-all button and no per-order toolbar.
            if (item.Orders.Count > 1)
            {
                item.ShowViewAllButton = true;
                return;
            }

            // Assumes an occupied item holds at least one order; with exactly one, that order
            // decides the footer.
            MerchantOrder only = item.Orders[0];
            // A completed order shows only the paid banner.
            if (Helper.IsHoanThanhStatus(only.orderStatus))
            {
                item.ShowPaidBanner = true;
                return;
            }

            // The view and payment buttons are always shown with the toolbar, while edit and
            // delivery depend on the order and, for delivery, on the user.
            if (!Helper.TableMapShowSingleOrderToolbar(only))
                return;

            item.ShowSingleOrderToolbar = true;
            item.ShowMapViewButton = true;
            item.ShowMapEditButton = Helper.TableMapShowEditButton(only);
            item.ShowMapDeliveryButton = Helper.TableMapShowDeliveryButton(only, user);
            item.ShowMapPaymentButton = true;
        }

        /// <summary>
        /// Falls back to orderId when displayOrderId is null or empty, and every Bep map uses this
        /// key.
        /// </summary>
        private static string GetBepOrderKey(MerchantOrder order) =>
            string.IsNullOrEmpty(order.displayOrderId) ? order.orderId : order.displayOrderId;

        private void SyncBepKitchenSelectionsFromOrders(IList<MerchantOrder> orders)
        {
            // Snapshots of all four maps are taken before clearing, so each order's previous state
            // can be merged with the fresh server data. Orders missing from the new list are
            // dropped.
            var previousSelections = new Dictionary<string, HashSet<string>>(_bepSelectedItemIds, StringComparer.Ordinal);
            var previousOriginal = new Dictionary<string, HashSet<string>>(_bepOriginalItemIds, StringComparer.Ordinal);
            var previousPartialReady = new Dictionary<string, Dictionary<string, int>>(
                _bepPartialReadyQuantities,
                StringComparer.Ordinal);
            var previousOriginalReady = new Dictionary<string, Dictionary<string, int>>(
                _bepOriginalReadyQuantities,
                StringComparer.Ordinal);

            _bepSelectedItemIds.Clear();
            _bepOriginalItemIds.Clear();
            _bepPartialReadyQuantities.Clear();
            _bepOriginalReadyQuantities.Clear();

            foreach (var order in orders)
            {
                string key = GetBepOrderKey(order);
                var persistedReady = new HashSet<string>(StringComparer.Ordinal);
                var partialByItem = new Dictionary<string, int>(StringComparer.Ordinal);
                var stillChecked = new HashSet<string>(StringComparer.Ordinal);
                var restoredPartial = new Dictionary<string, int>(StringComparer.Ordinal);
                previousSelections.TryGetValue(key, out var prevSel);
                previousOriginal.TryGetValue(key, out var prevOrig);
                previousPartialReady.TryGetValue(key, out var prevPartial);
                previousOriginalReady.TryGetValue(key, out var prevOriginalReady);

                foreach (var item in order.items ?? new List<MerchantOrderItem>())
                {
                    // Lines without an itemId cannot be tracked and are left out of all maps.
                    if (string.IsNullOrEmpty(item.itemId))
                        continue;

                    bool serverReady = item.readyForUse == true;
                    if (serverReady)
                        persistedReady.Add(item.itemId);

                    int unselectedReady = Helper.GetUnselectedItemReadyQuantity(item);
                    partialByItem[item.itemId] = unselectedReady;

                    // When the user's tick differed from the saved state for this line, that
                    // unsaved choice is kept; otherwise the server's readyForUse wins. For
                    // example, a line the user ticked that the server still marks not ready stays
                    // ticked.
                    bool inCurrentSelection = prevSel != null && prevOrig != null
                        && prevSel.Contains(item.itemId) != prevOrig.Contains(item.itemId)
                            ? prevSel.Contains(item.itemId)
                            : serverReady;
                    if (inCurrentSelection)
                        stillChecked.Add(item.itemId);

                    // A slider value is carried over only for a line that is not ticked and only
                    // when it differs from the previous server value. For example, server 2 and
                    // slider 3 is kept, while slider 2 is dropped as a plain copy.
                    if (!inCurrentSelection
                        && prevPartial != null
                        && prevPartial.TryGetValue(item.itemId, out int previousPartialValue))
                    {
                        bool partialWasTemporaryOnly = prevOriginalReady == null
                            || !prevOriginalReady.TryGetValue(item.itemId, out int originalPartialValue)
                            || originalPartialValue != previousPartialValue;
                        if (partialWasTemporaryOnly)
                            restoredPartial[item.itemId] = previousPartialValue;
                    }
                }

                _bepSelectedItemIds[key] = stillChecked;
                _bepOriginalItemIds[key] = persistedReady;
                // The server ready quantity is saved per line, so the next sync can tell user
                // slider edits apart from server values.
                _bepOriginalReadyQuantities[key] = partialByItem;
                if (restoredPartial.Count > 0)
                    _bepPartialReadyQuantities[key] = restoredPartial;
            }

            // Bumped after each change to these maps so anything watching the counter re-reads
            // selection state.
            BepKitchenUiVersion++;
        }

        /// <summary>
        /// Bỏ mọi pick-up quick / slider tạm; giữ đúng đánh dấu đã lưu (original) theo đơn.
        /// </summary>
        private void ResetBepTransientSelectionsToOriginal()
        {
            // With no synced orders there are no saved marks, so the maps are left untouched.
            if (_bepOriginalItemIds.Count == 0)
                return;

            _bepSelectedItemIds.Clear();
            foreach (var kv in _bepOriginalItemIds)
                _bepSelectedItemIds[kv.Key] = new HashSet<string>(kv.Value, StringComparer.Ordinal);
            _bepPartialReadyQuantities.Clear();
            BepKitchenUiVersion++;
        }

        /// <summary>BẾP: dòng (món chưa qua bước chọn nhận pick-up đều được bấm, không chỉ sau slider 0-99).</summary>
        public bool BepIsItemLineSelected(MerchantOrder order, MerchantOrderItem line)
        {
            if (string.IsNullOrEmpty(line.itemId))
                return false;
            string key = GetBepOrderKey(order);
            // A line is selected only when its order has a set and that set holds the itemId;
            // orders not yet synced give false.
            return _bepSelectedItemIds.TryGetValue(key, out var ids) && ids.Contains(line.itemId);
        }

        /// <summary>BẾP: dòng đã được lưu (hoặc load từ server) đã sẵn / done — CheckBox chỉ hiển thị cho dòng này.</summary>
        public bool BepIsItemLinePersistedSelected(MerchantOrder order, MerchantOrderItem line)
        {
            if (string.IsNullOrEmpty(line.itemId))
                return false;
            string key = GetBepOrderKey(order);
            return _bepOriginalItemIds.TryGetValue(key, out var ids) && ids.Contains(line.itemId);
        }

        public void BepToggleItemLine(MerchantOrder order, MerchantOrderItem line)
        {
            if (string.IsNullOrEmpty(line.itemId))
                return;
            string key = GetBepOrderKey(order);
            // The set is created on first toggle, so orders that were never synced can still be
            // ticked.
            if (!_bepSelectedItemIds.TryGetValue(key, out var set))
            {
                set = new HashSet<string>(StringComparer.Ordinal);
                _bepSelectedItemIds[key] = set;
            }
            // Toggling a line drops its slider value, so a line is either ticked or partial, never
            // both.
            if (_bepPartialReadyQuantities.TryGetValue(key, out var partialMap))
                partialMap.Remove(line.itemId);
            if (set.Contains(line.itemId))
                set.Remove(line.itemId);
            else
                set.Add(line.itemId);
            BepKitchenUiVersion++;
        }

        public bool BepOrderHasPendingChanges(MerchantOrder order)
        {
            string key = GetBepOrderKey(order);
            // An order missing from either map has nothing to compare and so has no pending
            // changes.
            if (!_bepSelectedItemIds.TryGetValue(key, out var sel) || !_bepOriginalItemIds.TryGetValue(key, out var orig))
                return false;
            if (!sel.SetEquals(orig))
                return true;

            if (!_bepPartialReadyQuantities.TryGetValue(key, out var partialMap) || partialMap.Count == 0)
                return false;

            // Ticks that match can still hide a change: an unticked line whose slider value
            // differs from its server ready quantity counts as pending.
            foreach (var (itemId, readyQty) in partialMap)
            {
                var item = order.items?.FirstOrDefault(i => i.itemId == itemId);
                if (item != null && !sel.Contains(itemId)
                    && readyQty != Helper.GetUnselectedItemReadyQuantity(item))
                    return true;
            }

            return false;
        }

        /// <summary>BẾP: một dòng nhóm combo — chỉ coi “đã chọn” khi mọi thành phần trong nhóm đều được chọn, tránh slider bỏ qua khi bấm nút “xong”.</summary>
        private bool BepIsRowSelected(BepOrderDishRow row)
        {
            // A group with no lines is never selected, so an empty combo row cannot count as
            // ready.
            return row.GroupLines.Count > 0 && row.GroupLines.All(l => BepIsItemLineSelected(row.Order, l));
        }

        private void BepSetRowSelected(BepOrderDishRow row, bool selected)
        {
            foreach (var line in row.GroupLines)
            {
                // Only lines whose state differs are toggled, so lines already in the target state
                // keep their slider values.
                if (BepIsItemLineSelected(row.Order, line) != selected)
                    BepToggleItemLine(row.Order, line);
            }
        }

        /// <summary>BẾP: số ready hiển thị — dòng chưa tick dùng giá trị người dùng đã chọn trên slider, hoặc quantity nếu chưa mở/ chưa chọn riêng.</summary>
        public int BepGetDisplayReadyQuantity(BepOrderDishRow row)
        {
            var line = row.PrimaryLine;
            // The quantity is rounded to a whole number, and a null quantity counts as 0.
            int q = (int)Math.Round(line.quantity ?? 0);
            // A fully ticked row shows its whole quantity as ready.
            if (BepIsRowSelected(row))
                return q;
            string key = GetBepOrderKey(row.Order);
            if (!string.IsNullOrEmpty(line.itemId)
                && _bepPartialReadyQuantities.TryGetValue(key, out var partialMap)
                    && partialMap.TryGetValue(line.itemId, out int partial))
                return partial;
            // Without a slider value, the line's server ready quantity is shown.
            return Helper.GetUnselectedItemReadyQuantity(line);
        }

        /// <summary>BẾP: hiện badge ready khi ready &lt; quantity hoặc qty &gt; 1.</summary>
        public bool BepShowReadyQuantity(BepOrderDishRow row)
        {
            // Badges appear only for orders whose source passes Helper.IsOrderAtRestoOrWebsite.
            if (!Helper.IsOrderAtRestoOrWebsite(row.Order.orderSource))
                return false;

            int q = (int)Math.Round(row.PrimaryLine.quantity ?? 0);
            int ready = BepGetDisplayReadyQuantity(row);
            // For example, quantity 3 shows a badge at any ready value, while quantity 1 never
            // does, because ready would have to be above 0 and below 1.
            return q > 1 || (ready > 0 && ready < q);
        }
    }
}
