/*
 * Cart logic of the dine-in POS view model: dishes come in through the option dialog, identical
 * lines are merged, and quantities change through commands that respect the reduce-dish permission
 * against the quantities of an order being edited. Most changes end in RecalculateCart, which
 * rebuilds CartTotal and CartItemCount, rebuilds surcharges from the menu surcharge list, points
 * SelectedTable at a table linked to a cart dish, and starts a promo eligibility check.
 * CheckPromoProgramsAsync lets only one run happen at a time through _isCheckingPromo and
 * _promoRecheckPending. It calls RecalculateCartTotalsOnly so that it does not start itself again.
 * ClearCartCore resets all cart, edit, discount and promo state in one place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.ViewModels.DialogViewModels;
using Ralvelia.Views.Dialogs;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.ViewModels.PageViewModels
{
    /// <summary>
    /// ViewModel cho trang Tại Quán (POS tại bàn).
    /// </summary>
    public partial class TaiQuanPageVM : ObservableObject
    {
        #region Dialog helpers — cart

        /// <summary>
        /// Passing a null editingOrderDish adds a new dish; a non-null one replaces that cart line.
        /// Nothing changes unless the dialog returns true and dialogVM.Result is set. When editing,
        /// the old line is removed first. If it belonged to a program that is not a free-dish
        /// program, the promo price is applied to the new line and the line goes back in the old
        /// position. In every other edit case the new line is appended at the end. New dishes are
        /// merged into an identical line when FindMatchingCartItem finds one.
        /// </summary>
        private async Task ShowDishOptionDialog(RestoDish dish, RestoOrderDish? editingOrderDish)
        {
            try
            {
                var dialogVM = new DishOptionDialogVM();
                dialogVM.Initialize(dish, editingOrderDish, _dineInService);

                var view = new DishOptionDialog
                {
                    DataContext = dialogVM
                };

                var result = await DialogHost.Show(view, "RootDialog");

                // This check comes before the result check, so the menu reloads after a price edit
                // even when the dialog is cancelled. The reload is not awaited.
                if (dialogVM.PriceWasEdited)
                {
                    _ = LoadMenuAsync();
                }

                if (result is bool confirmed && confirmed && dialogVM.Result != null)
                {
                    var orderDish = dialogVM.Result;

                    if (editingOrderDish != null)
                    {
                        // The index is captured before removal so the replacement can return to
                        // the same slot. It is -1 if the line was not in the cart.
                        var index = CartItems.IndexOf(editingOrderDish);
                        CartItems.Remove(editingOrderDish);

                        // Món đang sửa thuộc đợt KM giảm giá/cố định → giữ KM,
                        // áp lại giá KM theo đơn giá menu của món mới.
                        var editProgramId = editingOrderDish.salesProgramId;
                        if (editProgramId.HasValue && editProgramId.Value != 0)
                        {
                            var program = SalesProgramsEligible.FirstOrDefault(p => p.id == editProgramId.Value);
                            if (program != null && !Utils.SalesProgramApplyHelper.IsFreeDishProgram(program))
                            {
                                // Đợt KM giảm giá/cố định — giữ KM, re-apply promo theo unit price mới
                                var menuPrice = Utils.SalesProgramApplyHelper.GetMenuUnitPriceByDishId(orderDish.dishId, program.specificDishes);
                                Utils.SalesProgramApplyHelper.ApplyPromoPriceToDish(orderDish, program, menuPrice);

                                // Count has dropped by one after the removal, so the old index is
                                // at most Count. For example, editing the third of three lines
                                // gives index 2 and Count 2, and the insert lands at the end.
                                if (index >= 0 && index <= CartItems.Count)
                                    CartItems.Insert(index, orderDish);
                                else
                                    CartItems.Add(orderDish);

                                // Cap số lượng theo quota còn lại của đợt KM.
                                EnforcePromoQuotaForDish(orderDish);
                                RecalculateCart();
                                return;
                            }
                        }
                        // Fall through: không có KM hoặc KM tặng món — thêm món mới vào cuối giỏ
                    }
                    else
                    {
                        var existing = FindMatchingCartItem(orderDish);
                        if (existing != null)
                        {
                            // Price is rebuilt from the existing line's unit price at the combined
                            // quantity, then non-size option amounts are added per unit. For
                            // example, with unitPrice 30000, 2 + 1 = 3 gives 90000, and a 5000
                            // option adds 15000, so the total is 105000.
                            existing.quantity += orderDish.quantity;
                            existing.price = existing.unitPrice * (decimal)existing.quantity;
                            if (existing.discountPrice.HasValue && existing.unitDiscountPrice.HasValue)
                                existing.discountPrice = existing.unitDiscountPrice.Value * (decimal)existing.quantity;

                            foreach (var opt in existing.restoOrderOptionItems ?? new List<RestoOrderOptionItem>())
                            {
                                if (!opt.isSize && opt.amount > 0)
                                {
                                    existing.price += opt.amount * (decimal)existing.quantity;
                                    if (existing.discountPrice.HasValue)
                                        existing.discountPrice += opt.amount * (decimal)existing.quantity;
                                }
                            }
                            // Moving the line out and back in at the same index makes the
                            // ObservableCollection raise change events, so bound views redraw the
                            // edited line.
                            ForceRefreshCartItem(existing);
                            RecalculateCart();
                            return;
                        }
                    }

                    CartItems.Add(orderDish);
                    RecalculateCart();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the first cart line with the same dishId and the same comment, with null treated
        /// as empty. Its option set must also match on groupId, name, quantity and unitPrice. A
        /// null option list counts as empty. The dish's own unit price is not compared. Returns
        /// null when no line matches.
        /// </summary>
        private RestoOrderDish? FindMatchingCartItem(RestoOrderDish newDish)
        {
            foreach (var existing in CartItems)
            {
                if (existing.dishId != newDish.dishId) continue;
                if ((existing.comment ?? "") != (newDish.comment ?? "")) continue;

                var existingOpts = existing.restoOrderOptionItems ?? new List<RestoOrderOptionItem>();
                var newOpts = newDish.restoOrderOptionItems ?? new List<RestoOrderOptionItem>();

                if (existingOpts.Count != newOpts.Count) continue;

                // Both lists are sorted by groupId and then name, so options picked in a different
                // order still compare equal.
                var sortedExisting = existingOpts.OrderBy(o => o.groupId).ThenBy(o => o.name).ToList();
                var sortedNew = newOpts.OrderBy(o => o.groupId).ThenBy(o => o.name).ToList();

                bool allMatch = true;
                for (int i = 0; i < sortedExisting.Count; i++)
                {
                    if (sortedExisting[i].groupId != sortedNew[i].groupId ||
                        sortedExisting[i].name != sortedNew[i].name ||
                        sortedExisting[i].quantity != sortedNew[i].quantity ||
                        sortedExisting[i].unitPrice != sortedNew[i].unitPrice)
                    {
                        allMatch = false;
                        break;
                    }
                }

                if (allMatch) return existing;
            }
            return null;
        }

        #endregion

        #region Cart command methods

        /// <summary>
        /// The order discounts must be confirmed and cleared first; if the user declines, nothing
        /// changes. When EnforcePromoQuotaForDish returns true, the forced refresh is skipped and
        /// only the totals are recalculated.
        /// </summary>
        [RelayCommand]
        private async Task IncreaseQuantity(RestoOrderDish? dish)
        {
            if (dish == null) return;
            if (!await TryConfirmAndClearOrderDiscountsAsync(MsgDiscountQtyIncrease)) return;

            dish.quantity += 1;
            // Price is reset from unitPrice before RecalculateOptionPrices adds option amounts,
            // because that method only adds. For example, with unitPrice 40000, qty 2 going to 3
            // and a 5000 option: 120000, then +15000, gives 135000.
            dish.price = dish.unitPrice * (decimal)dish.quantity;
            if (dish.discountPrice.HasValue && dish.unitDiscountPrice.HasValue)
                dish.discountPrice = dish.unitDiscountPrice.Value * (decimal)dish.quantity;

            RecalculateOptionPrices(dish);

            // Nếu tăng số lượng vượt trần quota KM thì cap về quota.
            if (EnforcePromoQuotaForDish(dish))
            {
                RecalculateCart();
                return;
            }

            ForceRefreshCartItem(dish);
            RecalculateCart();
        }

        /// <summary>
        /// Under the block rule, a line from the edited order cannot go below its original
        /// quantity. With an original of 2, quantity 3 may drop to 2, but quantity 2 is refused. At
        /// quantity 1 the line is handed to removal, which runs its own permission and discount
        /// checks. The discount confirmation here is asked only after the permission check passes.
        /// </summary>
        [RelayCommand]
        private async Task DecreaseQuantity(RestoOrderDish? dish)
        {
            if (dish == null) return;
            if (dish.quantity <= 0) return;

            if (IsBlockReduceDish() && _originalDishQuantities.TryGetValue(dish, out var origQty)
                && dish.quantity <= origQty)
            {
                await MaterialDialogHelper.ShowPermissionDeniedAsync(
                    "Không có quyền giảm hoặc xóa món",
                    "Vui lòng liên hệ quản lý để thực hiện thao tác này");
                return;
            }

            if (dish.quantity <= 1)
            {
                await RemoveCartItemCoreAsync(dish);
                return;
            }

            if (!await TryConfirmAndClearOrderDiscountsAsync(MsgDiscountQtyDecrease)) return;

            dish.quantity -= 1;
            dish.price = dish.unitPrice * (decimal)dish.quantity;
            if (dish.discountPrice.HasValue && dish.unitDiscountPrice.HasValue)
                dish.discountPrice = dish.unitDiscountPrice.Value * (decimal)dish.quantity;

            RecalculateOptionPrices(dish);
            ForceRefreshCartItem(dish);
            RecalculateCart();
        }

        /// <summary>
        /// Works on the quantity already stored on the dish. If that quantity is below the original
        /// quantity under the block rule, it is put back to the original before the notice is
        /// shown. Unlike the +/- commands, no discount confirmation is asked.
        /// </summary>
        [RelayCommand]
        private async Task ChangeCartItemQuantity(RestoOrderDish? dish)
        {
            if (dish == null) return;

            // Chỉ chặn khi số lượng bị giảm dưới mức yêu cầu, cho phép tăng bình thường
            if (IsBlockReduceDish() && _originalDishQuantities.TryGetValue(dish, out var origQty)
                && dish.quantity < origQty)
            {
                dish.quantity = origQty;
                await MaterialDialogHelper.ShowPermissionDeniedAsync(
                    "Không có quyền giảm hoặc xóa món",
                    "Vui lòng liên hệ quản lý để thực hiện thao tác này");
            }

            dish.price = dish.unitPrice * (decimal)dish.quantity;
            if (dish.discountPrice.HasValue && dish.unitDiscountPrice.HasValue)
                dish.discountPrice = dish.unitDiscountPrice.Value * (decimal)dish.quantity;

            RecalculateOptionPrices(dish);

            // Chặn nhập qty vượt quota KM — cap về quota còn lại.
            if (EnforcePromoQuotaForDish(dish))
            {
                RecalculateCart();
                return;
            }

            ForceRefreshCartItem(dish);

            RecalculateCart();
        }

        /// <summary>
        /// Does nothing when the dish is not in the cart.
        /// </summary>
        private void ForceRefreshCartItem(RestoOrderDish dish)
        {
            var index = CartItems.IndexOf(dish);
            if (index >= 0)
            {
                CartItems.RemoveAt(index);
                CartItems.Insert(index, dish);
            }
        }

        [RelayCommand]
        private async Task RemoveCartItem(RestoOrderDish? dish)
        {
            await RemoveCartItemCoreAsync(dish);
        }

        /// <summary>
        /// Under the block rule, any line that has an original quantity cannot be removed at all,
        /// whatever its current quantity. Lines added during the edit can still be removed.
        /// </summary>
        private async Task RemoveCartItemCoreAsync(RestoOrderDish? dish)
        {
            if (dish == null) return;
            if (IsBlockReduceDish() && _originalDishQuantities.ContainsKey(dish))
            {
                await MaterialDialogHelper.ShowPermissionDeniedAsync(
                    "Không có quyền giảm hoặc xóa món",
                    "Vui lòng liên hệ quản lý để thực hiện thao tác này");
                return;
            }

            if (!await TryConfirmAndClearOrderDiscountsAsync(MsgDiscountRemoveDish)) return;

            CartItems.Remove(dish);
            RecalculateCart();
        }

        /// <summary>
        /// Removes one order discount without asking for confirmation, then recalculates.
        /// </summary>
        [RelayCommand]
        private void RemoveDiscount(RestoOrderDiscount? discount)
        {
            if (discount == null) return;
            CartDiscounts.Remove(discount);
            RecalculateCart();
        }

        [RelayCommand]
        private void ClearCart()
        {
            ClearCartCore(resetSelectedTableToFirst: true);
        }

        /// <summary>
        /// Xóa giỏ; tùy chọn không đặt lại bàn chọn đầu tiên (để F5 tải DB không bị ghi đè SelectedTable).
        /// </summary>
        private void ClearCartCore(bool resetSelectedTableToFirst)
        {
            // Totals are set directly rather than through RecalculateCart, so no promo check or
            // auto-pick starts on the emptied cart.
            CartItems.Clear();
            CartDiscounts.Clear();
            CartSurcharges.Clear();
            OrderComment = string.Empty;
            CartItemCount = 0;
            CartTotal = 0;
            // Leaving edit mode clears the original quantities, so the block-reduce checks no
            // longer apply to anything added later.
            _editingOrder = null;
            _isEditingTempOrder = false;
            _editedOrderMainDishSnapshotKey = null;
            _snapshotOrderId = null;
            _originalDishQuantities.Clear();
            // Reset tracking auto-pick.
            _autoPickTrackedDishId = null;
            // These properties are derived from the fields reset above, so bindings must be told
            // to re-read them.
            OnPropertyChanged(nameof(IsEditingOrder));
            NotifyTaiQuanOrderButtonsChanged();
            OnPropertyChanged(nameof(AreTaiQuanActionButtonsEnabled));
            OnPropertyChanged(nameof(CartTotalWithSurcharges));

            ClearDeliveryInfo();

            ManualDiscountAmount = string.Empty;
            ManualDiscountMode = "fixed";
            OnPropertyChanged(nameof(IsPercentageMode));

            ActiveRightTab = "order";

            // Reset promo programs
            SelectedPromo = null;
            SalesProgramsEligible.Clear();
            PromoDishCount = 0;
            OnPropertyChanged(nameof(HasPromoPrograms));

            // SelectedTable changes only when the caller asks for it and at least one table
            // exists.
            if (resetSelectedTableToFirst && Tables.Count > 0)
            {
                SelectedTable = Tables[0];
            }
        }

        /// <summary>
        /// Cộng giá các option không phải size (amount &gt; 0) theo số lượng vào
        /// <c>price</c> và <c>discountPrice</c> (nếu có) của món.
        /// </summary>
        private void RecalculateOptionPrices(RestoOrderDish dish)
        {
            // Only adds, so callers must reset price and discountPrice first; calling it twice
            // would count the options twice. Example: qty 2 with a 5000 option adds 10000.
            if (dish.restoOrderOptionItems == null) return;

            foreach (var opt in dish.restoOrderOptionItems)
            {
                if (!opt.isSize && opt.amount > 0)
                {
                    dish.price += opt.amount * (decimal)dish.quantity;
                    if (dish.discountPrice.HasValue)
                        dish.discountPrice += opt.amount * (decimal)dish.quantity;
                }
            }
        }

        /// <summary>
        /// Walks Tables in order and returns the id of the first table whose dish links include
        /// dishId. Tables without links are skipped. Returns null when no table links the dish.
        /// </summary>
        private long? FindTableIdForDishId(long dishId)
        {
            foreach (var table in Tables)
            {
                var links = table.restoTableDishLinks;
                if (links is not { Count: > 0 })
                    continue;
                if (links.Any(link => link.dishId == dishId))
                    return table.id;
            }
            return null;
        }

        /// <summary>
        /// Keeps SelectedTable on a table linked to a cart dish. Leaves the tracking untouched when
        /// there are no tables.
        /// </summary>
        private void SyncAutoPickServiceFromCart()
        {
            if (Tables.Count == 0)
                return;

            // Cache tất cả dishId hiện có trong giỏ.
            var cartDishIds = new HashSet<long>();
            foreach (var orderDish in CartItems)
            {
                // Non-positive ids and the line named "Phí ship" are left out of the set. A null
                // dishId passes this check but is not added below.
                if (orderDish.dishId is <= 0)
                    continue;
                if (string.Equals(orderDish.name, "Phí ship", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (orderDish.dishId is long cachedDishId) cartDishIds.Add(cachedDishId);
            }

            if (cartDishIds.Count == 0)
            {
                _autoPickTrackedDishId = null;
                return;
            }

            // Tracked dish còn trong giỏ → không switch, giữ focus.
            // Tránh toggle Dịch vụ/Cheat ↔ Tráng miệng khi đổi option: món cũ xóa + món mới add.
            if (_autoPickTrackedDishId.HasValue && cartDishIds.Contains(_autoPickTrackedDishId.Value))
                return;

            // Tracked dish không còn → pick lại theo thứ tự CartItems.
            _autoPickTrackedDishId = null;
            // Picks the first cart line, in cart order, whose dish is linked to some table, and
            // tracks it. SelectedTable switches only when the current table does not already link
            // that dish. If no line has a linked table, nothing is tracked.
            foreach (var orderDish in CartItems)
            {
                if (orderDish.dishId is not long dishIdValue || dishIdValue <= 0)
                    continue;

                if (FindTableIdForDishId(dishIdValue) is not { } tableId)
                    continue;

                _autoPickTrackedDishId = orderDish.dishId;
                if (!(SelectedTable?.restoTableDishLinks?.Any(link => link.dishId == orderDish.dishId) == true))
                {
                    var table = Tables.FirstOrDefault(t => t.id == tableId);
                    if (table != null)
                    {
                        SelectedTable = table;
                    }
                }
                return;
            }
        }

        /// <summary>
        /// Tính phụ thu từ danh sách phụ thu của menu (theo số tiền hoặc phần trăm),
        /// chỉ lấy phụ thu đang hiệu lực và áp dụng cho bàn đang chọn.
        /// Base tính % = CartTotal + SelectedPromoTotal.
        /// </summary>
        private void RefreshCartSurchargesFromMenu()
        {
            // CartSurcharges is replaced with a new collection rather than mutated. In the two
            // early exits it is replaced only when it is not already empty, which avoids needless
            // change notifications.
            if (_menuSurcharges.Count == 0)
            {
                if (CartSurcharges.Count > 0)
                    CartSurcharges = new ObservableCollection<RestoOrderSurcharge>();
                return;
            }

            if (CartItems.Count == 0)
            {
                if (CartSurcharges.Count > 0)
                    CartSurcharges = new ObservableCollection<RestoOrderSurcharge>();
                return;
            }

            var now = DateTime.Now;
            var tableId = SelectedTable?.id;
            var baseAmount = CartTotal + SelectedPromoTotal;
            // A non-positive base always yields an empty surcharge list, including fixed-amount
            // surcharges.
            if (baseAmount <= 0)
            {
                CartSurcharges = new ObservableCollection<RestoOrderSurcharge>();
                return;
            }

            var newList = new List<RestoOrderSurcharge>();
            int sortIndex = 0;
            foreach (var surch in _menuSurcharges)
            {
                if (!IsMenuSurchargeActive(surch, now)) continue;
                if (!surch.IsApplicableForTable(tableId)) continue;
                decimal amount;
                // Any type other than BY_AMOUNT is treated as a percentage of the base. For
                // example, 10% of 200000 gives 20000. Math.Round on decimals rounds midpoints to
                // even. sortIndex counts only the surcharges that are included, in menu order.
                if (string.Equals(surch.surchargeType, "BY_AMOUNT", StringComparison.OrdinalIgnoreCase))
                {
                    amount = Math.Round(surch.amount);
                }
                else
                {
                    // BY_PERCENT
                    amount = Math.Round(baseAmount * (surch.amount / 100m));
                }

                newList.Add(new RestoOrderSurcharge
                {
                    name = surch.name ?? string.Empty,
                    amount = amount,
                    surchargeType = surch.surchargeType ?? string.Empty,
                    relatedSurchargeId = surch.id ?? 0,
                    sortIndex = sortIndex++
                });
            }

            CartSurcharges = new ObservableCollection<RestoOrderSurcharge>(newList);
        }

        /// <summary>
        /// A bound equal to its default value counts as unset. Both ends are inclusive: now equal
        /// to from or to is still active.
        /// </summary>
        private static bool IsMenuSurchargeActive(RestoSurcharge s, DateTime now)
        {
            var from = s.fromDate;
            var to = s.toDate;
            if (from == default && to == default) return true;
            if (from != default && now < from) return false;
            if (to != default && now > to) return false;
            return true;
        }

        /// <summary>
        /// Tính lại tổng, số món và phụ thu mà không chạy SyncAutoPick hay kiểm tra KM.
        /// </summary>
        private void RecalculateCartTotalsOnly()
        {
            // Same sum as RecalculateCart. It is used from the promo check so that the check does
            // not start another check.
            decimal total = 0;
            int count = 0;
            foreach (var dish in CartItems)
            {
                total += dish.discountPrice.HasValue ? dish.discountPrice.Value : dish.price;
                count += (int)dish.quantity;
            }
            foreach (var disc in CartDiscounts)
                total -= disc.amount;
            CartTotal = Math.Max(0, total);
            CartItemCount = count;
            OnPropertyChanged(nameof(PercentagePreviewText));
            RefreshCartSurchargesFromMenu();
            OnPropertyChanged(nameof(CartTotalWithSurcharges));
        }

        /// <summary>
        /// Each line contributes discountPrice when set and price otherwise. Order discounts are
        /// then subtracted and the result is clamped at 0. Example: lines of 100000 and 80000 less
        /// a 200000 discount give 0. The count adds each quantity truncated to int.
        /// </summary>
        private void RecalculateCart()
        {
            decimal total = 0;
            int count = 0;
            foreach (var dish in CartItems)
            {
                if (dish.discountPrice.HasValue)
                    total += dish.discountPrice.Value;
                else
                    total += dish.price;
                count += (int)dish.quantity;
            }
            foreach (var disc in CartDiscounts)
                total -= disc.amount;
            CartTotal = Math.Max(0, total);
            CartItemCount = count;
            OnPropertyChanged(nameof(PercentagePreviewText));
            // Surcharges are refreshed after CartTotal is set because the percentage base reads
            // CartTotal.
            RefreshCartSurchargesFromMenu();
            OnPropertyChanged(nameof(CartTotalWithSurcharges));

            // Auto-pick khi giỏ thay đổi — chọn bàn có món vừa thêm.
            if (!IsEditingOrder)
            {
                // Auto-pick is skipped while an order is being edited, so the edited order's table
                // stays selected.
                SyncAutoPickServiceFromCart();
            }

            if (CartItems.Count > 0)
            {
                // The promo check is not awaited. An empty cart clears the eligible programs
                // directly instead.
                _ = CheckPromoProgramsAsync();
            }
            else
            {
                SalesProgramsEligible.Clear();
                PromoDishCount = 0;
                OnPropertyChanged(nameof(HasPromoPrograms));
            }

            OnPropertyChanged(nameof(AreTaiQuanActionButtonsEnabled));
        }

        /// <summary>
        /// Kiểm tra lại KM khi SĐT khách trên phiếu (trang Tại Quán) đổi so với lần kiểm tra trước.
        /// Giỏ rỗng thì chỉ ghi nhận SĐT mới.
        /// </summary>
        private void CheckPromoIfCustomerPhoneChanged()
        {
            // Compares the trimmed phone ordinally with the phone recorded by the last check. The
            // check itself is started without awaiting it.
            var norm = (DeliveryCustomerPhone ?? string.Empty).Trim();
            if (string.Equals(norm, _lastPromoCheckCustomerPhone, StringComparison.Ordinal))
                return;
            if (CartItems.Count == 0)
            {
                _lastPromoCheckCustomerPhone = norm;
                return;
            }

            CheckPromoProgramsAsync();
        }

        private async Task CheckPromoProgramsAsync()
        {
            // Only one check runs at a time. Requests made during a run only set the pending flag,
            // so any number of them collapse into a single rerun afterwards.
            if (_isCheckingPromo)
            {
                _promoRecheckPending = true;
                return;
            }
            _isCheckingPromo = true;
            try
            {
                var order = BuildRestoOrder(false);
                // The phone is recorded before the await, so CheckPromoIfCustomerPhoneChanged
                // compares against the phone this check actually used.
                _lastPromoCheckCustomerPhone = (order.customerPhone ?? string.Empty).Trim();

                var programs = await _dineInService.GetSalesProgramsForOrderAsync(order);
                SalesProgramsEligible = new ObservableCollection<RestoSalesProgram>(programs);

                // Counts distinct positive dish ids across every program's specific dishes, so a
                // dish offered by two programs counts once.
                var distinctEligibleDishIds = new HashSet<long>();
                foreach (var p in programs)
                {
                    var specific = p.specificDishes ?? new List<RestoDish>();
                    foreach (var d in specific)
                    {
                        if (d.id > 0)
                            distinctEligibleDishIds.Add(d.id);
                    }
                }
                PromoDishCount = distinctEligibleDishIds.Count;
                OnPropertyChanged(nameof(HasPromoPrograms));

                // Only a free-dish selection is dropped here. It stays when some returned program
                // with the same id still lists the selected dish.
                if (SelectedPromo != null && SelectedPromo.IsFree && !programs.Any(p =>
                    p.id == SelectedPromo.Program.id && p.specificDishes?.Any(d => d.id == SelectedPromo.Dish.id) == true))
                {
                    SetSelectedPromos(new List<PromoDishItem>());
                }

                // Món thuộc đợt KM không còn hợp lệ → trả về giá gốc
                var eligibleProgramIds = programs
                    .Where(p => p.id.HasValue)
                    .Select(p => p.id!.Value)
                    .ToHashSet();

                // A salesProgramId of null or 0 means the line has no program.
                var staleDishes = CartItems.Where(d =>
                    d.salesProgramId.HasValue && d.salesProgramId.Value != 0 &&
                    !eligibleProgramIds.Contains(d.salesProgramId.Value)).ToList();

                if (staleDishes.Count > 0)
                {
                    // Prices are restored, and then only the totals are recalculated so this check
                    // does not start another one.
                    foreach (var d in staleDishes)
                        SalesProgramApplyHelper.RestoreDishOriginalPrice(d);
                    RefreshAllCartItems();
                    // Chỉ tính lại tổng + phụ thu, không chạy lại kiểm tra KM.
                    RecalculateCartTotalsOnly();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The flag is cleared in finally so a failed request does not block later checks.
                _isCheckingPromo = false;
            }

            // The rerun happens after the flag is cleared, so the recursive call runs immediately
            // rather than being deferred again.
            if (_promoRecheckPending)
            {
                _promoRecheckPending = false;
                if (CartItems.Count > 0)
                    await CheckPromoProgramsAsync();
            }
        }

        [RelayCommand]
        private async Task ShowPromoDialog()
        {
            // Does nothing when no program is eligible. Order discounts must be confirmed and
            // cleared before the dialog opens.
            if (SalesProgramsEligible.Count == 0) return;
            if (!await TryConfirmAndClearOrderDiscountsAsync(MsgDiscountChangePromo)) return;

            try
            {
                var vm = new SelectPromoDialogVM();
                var combinedPreselect = new List<PromoDishItem>(SelectedPromos);
                // Preselection combines the current SelectedPromos with the selections that
                // BuildSpecialSelectionFromCart derives from the cart lines.
                combinedPreselect.AddRange(BuildSpecialSelectionFromCart());
                vm.Initialize(
                    SalesProgramsEligible.ToList(),
                    combinedPreselect);
                var dialog = new SelectPromoDialog { DataContext = vm };
                var result = await DialogHost.Show(dialog, "RootDialog");

                if (result is true)
                {
                    await ApplyPromoSelectionAsync(vm.Results);
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
