/*
 * Drives the promotion and delivery parts of the right-hand panel for the cart held in CartItems.
 * A promo selection either makes one free-dish item the selected promo or applies one special
 * program's prices to chosen cart rows. For a special program it first offers to add missing
 * dishes, then uses SalesProgramApplyHelper to enforce any per-order count limit. Cart changes
 * reach the UI by replacing the CartItems collection, followed by RecalculateCart. The delivery
 * form is snapshotted on entering its tab, compared field by field on leaving, and then either
 * saved or restored from the snapshot, including the "Phí ship" row; contact-book and location
 * dialogs fill the form.
 */
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.ViewModels.DialogViewModels;
using Ralvelia.Utils;
using Ralvelia.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class TaiQuanPageVM : ObservableObject
    {
        /// <summary>Nếu chọn món miễn phí → ưu đãi là Mua 1 Tặng 1 (xóa ưu đãi món đặc biệt). Nếu chọn món đặc biệt → chỉ giữ ưu đãi đặc biệt đó.</summary>
        private async Task ApplyPromoSelectionAsync(List<PromoDishItem> selection)
        {
            // Only the first free item counts, and specials picked alongside it are dropped
            // because the free branch returns before they are used.
            var free = selection.FirstOrDefault(s => s.IsFree);
            var specials = selection.Where(s => !s.IsFree).ToList();

            if (free != null)
            {
                // Every special-priced row goes back to its original price before the free item
                // becomes the sole selected promo, so free and special promos never coexist in the
                // cart.
                RestoreAllSpecialInCart();
                SetSelectedPromos(new List<PromoDishItem> { free });
                return;
            }

            // An empty selection clears both the special prices and the selected promo list.
            if (specials.Count == 0)
            {
                RestoreAllSpecialInCart();
                SetSelectedPromos(new List<PromoDishItem>());
                return;
            }

            // Every special is treated as belonging to the first item's program; the other items'
            // Program values are never read. The eligible-list object with the same id is
            // preferred, falling back to the item's own program.
            var program = specials[0].Program;
            var eligibleProgram = SalesProgramsEligible.FirstOrDefault(p => p.id == program.id) ?? program;
            // A dish counts as present when any cart row has the same dishId, not counting the
            // "Phí ship" row.
            var missing = specials.Where(s => !CartItems.Any(d => d.dishId == s.Dish.id && !string.Equals(d.name, "Phí ship", StringComparison.OrdinalIgnoreCase))).ToList();
            if (missing.Count > 0)
            {
                var msg = string.Join("\n", missing.Select(m => "• " + m.Dish.name));
                var confirm = await MaterialDialogHelper.ShowConfirmYesNoAsync(
                    "Bạn chưa có các món này trong giỏ hàng. Bạn có muốn thêm mới không?\n\n" + msg,
                    "Thêm món ưu đãi",
                    "Thêm",
                    "Không");
                // A dismissed dialog (null) and "Không" (false) both abort, leaving the cart and
                // the selection untouched.
                if (confirm != true)
                    return;
            }

            // Special promos live only in cart row prices, so the selected list is emptied;
            // BuildSpecialSelectionFromCart reconstructs that view from the cart.
            var selectedIds = specials.Select(s => s.Dish.id).ToHashSet();
            ApplySpecialSelectionToCart(eligibleProgram!, selectedIds, missing.Select(m => m.Dish).ToList());
            SetSelectedPromos(new List<PromoDishItem>());
        }

        /// <summary>
        /// Rebuilds the special-promo list from cart rows with a non-zero salesProgramId whose
        /// program is still eligible and is not a free-dish program. Rows whose program dropped out
        /// of SalesProgramsEligible are skipped silently.
        /// </summary>
        private List<PromoDishItem> BuildSpecialSelectionFromCart()
        {
            var list = new List<PromoDishItem>();
            foreach (var dish in CartItems.Where(d => d.salesProgramId is { } pid && pid != 0L))
            {
                var program = SalesProgramsEligible.FirstOrDefault(p => p.id == dish.salesProgramId);
                if (program == null || SalesProgramApplyHelper.IsFreeDishProgram(program))
                    continue;
                var menuDish = program.specificDishes?.FirstOrDefault(d => d.id == dish.dishId);
                // Base price order: the menu price from the program's dish list, else the stored
                // original unit discount price, else unitPrice. For example, a row missing from
                // specificDishes with no stored original and unitPrice 50000 gets base 50000.
                var basePrice = menuDish != null
                    ? SalesProgramApplyHelper.GetMenuUnitPrice(menuDish)
                    : dish.salesProgramOriginalUnitDiscountPrice ?? dish.unitPrice;
                var discountValue = SalesProgramApplyHelper.CalculateUnitDiscountValue(basePrice, program);
                list.Add(new PromoDishItem
                {
                    Dish = menuDish ?? new RestoDish { id = dish.dishId ?? 0L, name = dish.name },
                    Program = program,
                    IsFree = false,
                    DiscountValue = discountValue
                });
            }
            return list;
        }

        /// <summary>
        /// Adds missing dishes as single-unit rows at menu price and reverts rows from other
        /// programs or unselected dishes. It then applies the program price to selected rows in
        /// cart order while counting them against the per-order limit, and finally splits the one
        /// row that crossed it.
        /// </summary>
        private void ApplySpecialSelectionToCart(RestoSalesProgram program, HashSet<long> selectedDishIds, List<RestoDish> dishesToAdd)
        {
            // A copy is used so that added dishes can be priced below without changing
            // program.specificDishes.
            var specificDishes = new List<RestoDish>(program.specificDishes ?? new List<RestoDish>());
            specificDishes.AddRange(dishesToAdd);
            foreach (var menuDish in dishesToAdd)
            {
                var dishId = menuDish.id;
                // Ids of 0 or less and dishes already in the cart are skipped, so repeating a
                // selection does not create duplicate rows.
                if (dishId > 0 && !CartItems.Any(d => d.dishId == dishId && !string.Equals(d.name, "Phí ship", StringComparison.OrdinalIgnoreCase)))
                {
                    CartItems.Add(new RestoOrderDish
                    {
                        category = menuDish.category,
                        comment = string.Empty,
                        description = menuDish.description ?? string.Empty,
                        dishId = menuDish.id,
                        name = menuDish.name,
                        price = menuDish.price,
                        discountPrice = menuDish.discountPrice,
                        unitPrice = menuDish.price,
                        unitDiscountPrice = menuDish.discountPrice,
                        quantity = 1,
                        restoOrderOptionItems = new List<RestoOrderOptionItem>(),
                        unit = menuDish.unit ?? string.Empty,
                        vatRate = menuDish.vatRate,
                        flexiblePrice = menuDish.flexiblePrice
                    });
                }
            }
            // Reverts rows priced by a different program, and rows of this program whose dish is
            // no longer selected. The set is materialised before any restore runs.
            foreach (var dish in CartItems.Where(d =>
                         d.salesProgramId is { } pid && pid != 0L
                         && (pid != program.id || !selectedDishIds.Contains(d.dishId ?? 0))).ToList())
            {
                SalesProgramApplyHelper.RestoreDishOriginalPrice(dish);
            }

            // A null maxCount means no limit. With a limit of 2 and selected rows of quantity 1
            // then 3, the first row gets the promo and leaves 1. The second exceeds 1, is
            // remembered, and leaves -2. Any later selected row hits the <= 0 branch and keeps its
            // original price.
            var maxCount = SalesProgramApplyHelper.GetMaxDishCountPerOrder(program);
            RestoOrderDish? overLimitDish = null;
            // Several rows with the same dishId are each priced and each counted against the
            // limit.
            foreach (var dish in CartItems.Where(d => selectedDishIds.Contains(d.dishId ?? 0) && !string.Equals(d.name, "Phí ship", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                if (maxCount.HasValue && maxCount <= 0)
                {
                    SalesProgramApplyHelper.RestoreDishOriginalPrice(dish);
                    continue;
                }
                var currentUnitPrice = SalesProgramApplyHelper.GetMenuUnitPriceByDishId(dish.dishId, specificDishes);
                SalesProgramApplyHelper.ApplyPromoPriceToDish(dish, program, currentUnitPrice);
                // A line larger than the remaining limit is split after the loop, so only the
                // allowed units keep the promo price and the rest go back to the original price.
                if (maxCount.HasValue)
                {
                    // After an overflow the remaining count is negative, so at most one row can
                    // ever be recorded here.
                    if (dish.quantity > maxCount)
                        overLimitDish = dish;
                    maxCount -= (int)dish.quantity;
                }
            }
            if (overLimitDish != null)
                CartItems = new ObservableCollection<RestoOrderDish>(
                    SalesProgramApplyHelper.EnforceSpecialQuotaAfterQtyChange(CartItems.ToList(), overLimitDish, program));
            // Runs even after the replacement above, so rows whose prices changed in place are
            // re-read by bindings before totals are recomputed.
            RefreshAllCartItems();
            RecalculateCart();
        }

        private void RestoreAllSpecialInCart()
        {
            // Refresh and recalculation run only when at least one row had a program, avoiding
            // needless collection replacement.
            var changed = false;
            foreach (var dish in CartItems.Where(d => d.salesProgramId is { } pid && pid != 0L).ToList())
            {
                SalesProgramApplyHelper.RestoreDishOriginalPrice(dish);
                changed = true;
            }
            if (changed)
            {
                RefreshAllCartItems();
                RecalculateCart();
            }
        }

        /// <summary>Tạo lại collection để UI binding (itemsSource) nhận giá mới sau khi cập nhật món trong giỏ.</summary>
        private void RefreshAllCartItems()
        {
            // The rows stay the same objects; only the collection instance is new, which forces
            // the ItemsSource binding to re-read them.
            var items = CartItems.ToList();
            CartItems = new ObservableCollection<RestoOrderDish>(items);
        }

        /// <summary>Sau khi thay đổi số lượng một món có CTKM có giới hạn (vd: 2), khôi phục giá gốc rồi tự động áp Ưu đãi đặc biệt cho đúng số phần đầu tiên được phép giảm. Trả về true nếu cart thay đổi.</summary>
        private bool EnforcePromoQuotaForDish(RestoOrderDish dish)
        {
            // Returns false without touching the cart when the row has no program, the program is
            // not eligible, or the program sets no per-order limit.
            if (dish.salesProgramId is not { } programId || programId == 0L)
                return false;
            var program = SalesProgramsEligible.FirstOrDefault(p => p.id == programId);
            if (program == null || SalesProgramApplyHelper.GetMaxDishCountPerOrder(program) == null)
                return false;
            var currentCart = CartItems.ToList();
            var updatedCart = SalesProgramApplyHelper.EnforceSpecialQuotaAfterQtyChange(currentCart, dish, program);
            // The cart counts as unchanged when the helper returns the same list or the same rows
            // in the same order; only a different sequence replaces CartItems.
            if (ReferenceEquals(updatedCart, currentCart) || updatedCart.SequenceEqual(currentCart))
                return false;
            CartItems = new ObservableCollection<RestoOrderDish>(updatedCart);
            return true;
        }

        [RelayCommand]
        private void RemoveSelectedPromo()
        {
            // The selection is cleared before prices are restored, so the UI never shows a
            // selected special without its price.
            SetSelectedPromos(new List<PromoDishItem>());
            RestoreAllSpecialInCart();
        }

        [RelayCommand]
        private async Task SwitchRightTab(string tab)
        {
            // The discount tab is blocked only when the merchant role is on and the permission
            // check reports the block permission; the dialog is shown and the active tab stays as
            // it was.
            if (string.Equals(tab, "discount", StringComparison.OrdinalIgnoreCase))
            {
                var currentUserState = GlobalCurrentUserState.Instance;
                if (currentUserState.IsTurnOnMerchantRole == true
                    && Helper.CheckPermission(currentUserState.Permissions, MerchantRolePermission.BLOCK_ADD_DISCOUNT_ORDER_TAI_QUAN, currentUserState.IsTurnOnMerchantRole))
                {
                    await MaterialDialogHelper.ShowPermissionDeniedAsync(
                        "Không có quyền thêm mã giảm giá",
                        "Vui lòng liên hệ quản lý để thực hiện thao tác này");
                    return;
                }
            }

            // Re-selecting the current tab changes nothing except re-capturing the delivery
            // snapshot.
            if (string.Equals(ActiveRightTab, tab, StringComparison.OrdinalIgnoreCase))
            {
                // Cùng tab: vẫn refresh snapshot ở tab 2 (mở lại tab sau khi ấn OK chẳng hạn)
                if (string.Equals(tab, "delivery", StringComparison.OrdinalIgnoreCase))
                    CaptureDeliveryTabSnapshot();
                return;
            }

            // Rời tab "Giao hàng" mà có thay đổi so với lúc mở — hỏi áp dụng hay hủy
            if (string.Equals(ActiveRightTab, "delivery", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(tab, "delivery", StringComparison.OrdinalIgnoreCase) &&
                HasDeliveryTabUnsavedChanges())
            {
                var apply = await MaterialDialogHelper.ShowConfirmYesNoAsync(
                    "Bạn có muốn áp dụng thay đổi này không?",
                    "Xác nhận",
                    "Đồng ý",
                    "Không");
                // A dismissed dialog cancels the switch, keeping the user on the delivery tab with
                // their edits intact.
                if (apply == null)
                    return;
                if (apply == true)
                    SaveDeliveryInfoToCart();
                else
                    RestoreDeliveryTabFromSnapshot();
            }

            // The tab changes only after unsaved delivery edits have been saved or reverted.
            ActiveRightTab = tab;

            if (string.Equals(tab, "delivery", StringComparison.OrdinalIgnoreCase))
                CaptureDeliveryTabSnapshot();
        }

        /// <summary>Lưu trạng thái form + phí ship từ giỏ vào snapshot (vào tab Giao hàng, hoặc sau khi Save/ OK).</summary>
        private void CaptureDeliveryTabSnapshot()
        {
            // The first cart row named "Phí ship" (case-insensitive) supplies the fee; without one
            // the snapshot stores null.
            var ship = CartItems.FirstOrDefault(d => string.Equals(d.name, "Phí ship", StringComparison.OrdinalIgnoreCase));
            _deliveryTabSnapshot = new DeliveryTabSnapshot
            {
                DeliveryCustomerName = DeliveryCustomerName,
                DeliveryCustomerPhone = DeliveryCustomerPhone,
                DeliveryCustomerEmail = DeliveryCustomerEmail,
                DeliveryAddress = DeliveryAddress,
                DeliveryAddressLat = DeliveryAddressLat,
                DeliveryAddressLng = DeliveryAddressLng,
                ExpectedDeliveryTime = ExpectedDeliveryTime,
                IsShipperInternal = IsShipperInternal,
                ShippingCostInput = ShippingCostInput,
                HasShippingCost = HasShippingCost,
                DeliveryContactBookId = DeliveryContactBookId,
                ShippingFeeFromCartDish = ship?.price
            };
        }

        /// <summary>
        /// Returns false when no snapshot was ever taken. Strings are compared ordinally, so a
        /// case-only edit counts as a change; coordinates tolerate 1e-6 and times one second.
        /// </summary>
        private bool HasDeliveryTabUnsavedChanges()
        {
            if (_deliveryTabSnapshot == null)
                return false;
            var s = _deliveryTabSnapshot;
            if (!string.Equals(s.DeliveryCustomerName, DeliveryCustomerName, StringComparison.Ordinal))
                return true;
            if (!string.Equals(s.DeliveryCustomerPhone, DeliveryCustomerPhone, StringComparison.Ordinal))
                return true;
            if (!string.Equals(s.DeliveryCustomerEmail, DeliveryCustomerEmail, StringComparison.Ordinal))
                return true;
            if (!string.Equals(s.DeliveryAddress, DeliveryAddress, StringComparison.Ordinal))
                return true;
            if (!Near(s.DeliveryAddressLat, DeliveryAddressLat) || !Near(s.DeliveryAddressLng, DeliveryAddressLng))
                return true;
            if (NullableDateTimeNotEqual(s.ExpectedDeliveryTime, ExpectedDeliveryTime))
                return true;
            if (s.IsShipperInternal != IsShipperInternal)
                return true;
            if (!string.Equals(s.ShippingCostInput, ShippingCostInput, StringComparison.Ordinal))
                return true;
            if (s.HasShippingCost != HasShippingCost)
                return true;
            if (s.DeliveryContactBookId != DeliveryContactBookId)
                return true;

            var shipRow = CartItems.FirstOrDefault(d => string.Equals(d.name, "Phí ship", StringComparison.OrdinalIgnoreCase));
            decimal? shipNow = shipRow?.price;
            // A fee row added, removed or repriced outside the form also counts as an unsaved
            // change.
            if (shipNow != s.ShippingFeeFromCartDish)
                return true;

            return false;
        }

        /// <summary>
        /// For example, 10.1234567 and 10.1234569 differ by 2e-7 and count as equal.
        /// </summary>
        private static bool Near(double a, double b) => Math.Abs(a - b) < 1e-6;

        /// <summary>
        /// For example, 10:00:00.4 against 10:00:01.2 differs by 0.8 s and counts as equal; null
        /// against a value always differs.
        /// </summary>
        private static bool NullableDateTimeNotEqual(DateTime? a, DateTime? b)
        {
            if (a == null && b == null)
                return false;
            if (a == null || b == null)
                return true;
            // Cho phép sai số < 1s do định dạng / binding
            return Math.Abs((a.Value - b.Value).TotalSeconds) > 1.0;
        }

        /// <summary>
        /// Does nothing without a snapshot. Otherwise it reverts every form field, then rebuilds
        /// the fee row from the stored price and recomputes the cart.
        /// </summary>
        private void RestoreDeliveryTabFromSnapshot()
        {
            if (_deliveryTabSnapshot == null)
                return;
            var s = _deliveryTabSnapshot;
            DeliveryCustomerName = s.DeliveryCustomerName;
            DeliveryCustomerPhone = s.DeliveryCustomerPhone;
            DeliveryCustomerEmail = s.DeliveryCustomerEmail;
            DeliveryAddress = s.DeliveryAddress;
            DeliveryAddressLat = s.DeliveryAddressLat;
            DeliveryAddressLng = s.DeliveryAddressLng;
            ExpectedDeliveryTime = s.ExpectedDeliveryTime;
            IsShipperInternal = s.IsShipperInternal;
            ShippingCostInput = s.ShippingCostInput;
            HasShippingCost = s.HasShippingCost;
            DeliveryContactBookId = s.DeliveryContactBookId;

            var ship = CartItems.FirstOrDefault(d => string.Equals(d.name, "Phí ship", StringComparison.OrdinalIgnoreCase));
            if (ship != null)
            {
                // Removing the current fee row also drops all shipping discounts, since they have
                // no row to apply to.
                CartItems.Remove(ship);
                foreach (var d in CartDiscounts.Where(d => d.isShippingDiscount).ToList())
                    CartDiscounts.Remove(d);
            }

            // The pattern matches only a non-null fee above zero; a null or zero stored fee leaves
            // the cart without a fee row.
            if (s.ShippingFeeFromCartDish is > 0m)
            {
                var amount = s.ShippingFeeFromCartDish.Value;
                CartItems.Add(new RestoOrderDish
                {
                    name = "Phí ship",
                    quantity = 1,
                    price = amount,
                    unitPrice = amount,
                    discountPrice = null,
                    unitDiscountPrice = null,
                    comment = string.Empty
                });
                HasShippingCost = true;
                // Formatted with the invariant culture, so 15000 becomes "15000" and 12.5 becomes
                // "12.5", matching the fee row just added.
                ShippingCostInput = amount.ToString("0.##", CultureInfo.InvariantCulture);
            }
            else
            {
                HasShippingCost = s.HasShippingCost;
                ShippingCostInput = s.ShippingCostInput;
            }

            // Needed because rows and discounts changed directly rather than through the form.
            RecalculateCart();
        }

        [RelayCommand]
        private void SaveDeliveryInfo()
        {
            SaveDeliveryInfoToCart();
            // Goes straight back to the order tab, bypassing the unsaved-changes prompt in
            // SwitchRightTab.
            ActiveRightTab = "order";
        }

        [RelayCommand]
        private async Task OpenContactBook()
        {
            try
            {
                var vm = new SelectContactDialogVM();
                vm.Initialize(_dineInService);
                var result = await DialogHost.Show(new SelectContactDialog { DataContext = vm }, "RootDialog");
                // Fields change only when the dialog closes with true and a contact was picked.
                // Address and coordinates are replaced only when the contact has an address, and
                // missing coordinates become 0.
                if (result is bool res && res && vm.Result != null)
                {
                    var c = vm.Result;
                    DeliveryContactBookId = c.id;
                    DeliveryCustomerName = c.name ?? string.Empty;
                    DeliveryCustomerPhone = c.phone ?? string.Empty;
                    DeliveryCustomerEmail = c.email ?? string.Empty;
                    if (!string.IsNullOrEmpty(c.address))
                    {
                        DeliveryAddress = c.address;
                        DeliveryAddressLat = c.latitude ?? 0;
                        DeliveryAddressLng = c.longitude ?? 0;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        [RelayCommand]
        private async Task OpenSelectLocation()
        {
            try
            {
                var vm = new SelectLocationDialogVM();
                vm.Initialize(_orderService, DeliveryAddress);
                var result = await DialogHost.Show(new SelectLocationDialog { DataContext = vm }, "RootDialog");
                // Fields change only on a true result with a selection; a null address becomes
                // empty and a null location becomes 0, 0.
                if (result is bool res && res && vm.Result != null)
                {
                    DeliveryAddress = vm.Result.address ?? string.Empty;
                    DeliveryAddressLat = vm.Result.location?.latitude ?? 0;
                    DeliveryAddressLng = vm.Result.location?.longitude ?? 0;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
