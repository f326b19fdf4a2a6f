/*
 * Drives a dialog that configures a dish before it goes onto an order: the quantity, a comment,
 * and the choices in each option group. Initialize must run first. It stores the dish and clones
 * its option groups, so that selection flags can change without touching the dish's own groups. It
 * then either restores choices from an existing order line or pre-checks groups that need all of
 * their items. For flexible-price dishes, a popup renames and reprices the dish or a topping
 * through IDineInService and rolls back on failure. Confirm checks the group rules, builds Result
 * and closes the DialogHost; Cancel closes it with Result set to null.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Ralvelia.Models;
using Ralvelia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.ViewModels.DialogViewModels
{
    public partial class DishOptionDialogVM : ObservableObject
    {
        /// <summary>
        /// Optional service used only by SaveEditPrice. When it is null, saving a price does
        /// nothing and the popup stays open.
        /// </summary>
        private IDineInService? _dineInService;

        // ?? state ??
        [ObservableProperty] private RestoDish _dish = new();
        /// <summary>
        /// Cloned groups whose items carry the selection state (checkedItem, checkedQuantity) that
        /// BuildOrderDish reads.
        /// </summary>
        [ObservableProperty] private ObservableCollection<RestoOptionGroup> _optionGroups = new();
        [ObservableProperty] private string _comment = string.Empty;
        /// <summary>
        /// QuantityText is the editable text and Quantity is the parsed value.
        /// OnQuantityTextChanged syncs text to number, and the step commands write both.
        /// </summary>
        [ObservableProperty] private string _quantityText = "1";
        [ObservableProperty] private double _quantity = 1;
        [ObservableProperty] private bool _isProcessing;

        // ?? Edit Price Popup ??
        [ObservableProperty] private bool _isEditPriceVisible;
        /// <summary>
        /// Popup fields. CanSavePrice depends on these, so their change handlers raise its
        /// notification by hand.
        /// </summary>
        [ObservableProperty] private string _editPriceName = string.Empty;
        [ObservableProperty] private string _editPriceValue = string.Empty;
        [ObservableProperty] private string _editPriceTitle = string.Empty;
        [ObservableProperty] private bool _isSavingPrice;
        /// <summary>
        /// These two fields choose which target SaveEditPrice writes to. They are set by the two
        /// Open commands and cleared by Cancel or by a save that completes.
        /// </summary>
        private RestoOptionGroupItem? _editingOptionItem;
        private bool _isEditingDishPrice;

        /// <summary>Món đang edit sau khi initialize</summary>
        public RestoOrderDish? EditingOrderDish { get; set; }

        /// <summary>Kết quả trả về sau khi confirm</summary>
        public RestoOrderDish? Result { get; private set; }

        /// <summary>True nếu có chỉnh sửa giá</summary>
        public bool PriceWasEdited { get; private set; }
        /// <summary>
        /// These computed properties read Dish, so they do not update on their own. Initialize and
        /// SaveEditPrice raise PropertyChanged for them after Dish changes.
        /// </summary>
        public bool HasDiscountPrice => Dish.discountPrice.HasValue;
        public string PriceDisplay => $"{Dish.price:N0} đ";
        public string DiscountPriceDisplay => Dish.discountPrice.HasValue ? $"{Dish.discountPrice:N0} đ" : string.Empty;
        public bool HasImage => !string.IsNullOrEmpty(Dish.imageUrl);
        public bool IsFlexiblePrice => Dish.flexiblePrice ?? false;
        /// <summary>
        /// True only when both popup fields have non-whitespace text and no save is running, which
        /// blocks double submission.
        /// </summary>
        public bool CanSavePrice => !string.IsNullOrWhiteSpace(EditPriceName)
                                 && !string.IsNullOrWhiteSpace(EditPriceValue)
                                 && !IsSavingPrice;
        /// <summary>
        /// Must be called once before the dialog is shown. Calling it with editingDish reopens an
        /// existing order line; calling it without starts a fresh selection.
        /// </summary>
        public void Initialize(RestoDish dish, RestoOrderDish? editingDish = null, IDineInService? dineInService = null)
        {
            _dineInService = dineInService;
            Dish = dish;
            // clone option groups để không thay đổi dữ liệu gốc
            OptionGroups = new ObservableCollection<RestoOptionGroup>(
                dish.optionGroups?.Select(g => CloneGroup(g)) ?? []);
            // The computed display properties are notified here because the generated Dish setter
            // only notifies Dish itself.
            EditingOrderDish = editingDish;
            // notify computed properties after Dish set
            OnPropertyChanged(nameof(HasDiscountPrice));
            OnPropertyChanged(nameof(PriceDisplay));
            OnPropertyChanged(nameof(DiscountPriceDisplay));
            OnPropertyChanged(nameof(HasImage));
            OnPropertyChanged(nameof(IsFlexiblePrice));
            if (editingDish != null)
            {
                Comment = editingDish.comment ?? string.Empty;
                // Quantity and QuantityText are both set directly. The text change then parses
                // back to the same value.
                Quantity = editingDish.quantity;
                QuantityText = editingDish.quantity.ToString();
                PrefillFromEditingDish(editingDish);
            }
            else
            {
                // Pre-check mandatory groups where number of items = numberDifferentItemsMandatory
                foreach (var group in OptionGroups)
                {
                    // A mandatory group whose required count equals its item count leaves no
                    // choice. For example, with 2 items and a required count of 2, both items are
                    // checked up front.
                    if (group.mandatory && group.numberDifferentItemsMandatory != null
                        && group.restoOptionGroupItems.Count > 0
                        && group.numberDifferentItemsMandatory == group.restoOptionGroupItems.Count)
                    {
                        foreach (var item in group.restoOptionGroupItems)
                        {
                            item.checkedItem = true;
                            if (item.checkedQuantity <= 0) item.checkedQuantity = 1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches saved option items by group id plus item name, not item id. The saved quantity
        /// is cast to int, so 2.7 becomes 2. Items with no match keep the fresh unchecked state
        /// from CloneGroup.
        /// </summary>
        private void PrefillFromEditingDish(RestoOrderDish editingDish)
        {
            if (editingDish.restoOrderOptionItems == null || editingDish.restoOrderOptionItems.Count == 0)
                return;

            foreach (var group in OptionGroups)
            {
                foreach (var groupItem in group.restoOptionGroupItems)
                {
                    var match = editingDish.restoOrderOptionItems
                        .FirstOrDefault(oi => oi.groupId == group.id && oi.name == groupItem.name);
                    if (match != null)
                    {
                        groupItem.checkedItem = true;
                        groupItem.checkedQuantity = (int)match.quantity;
                    }
                }
            }
        }

        /// <summary>
        /// Builds new group and item objects with every item unchecked and its quantity set to 1.
        /// Each item's groupId is set to the source group's id.
        /// </summary>
        private static RestoOptionGroup CloneGroup(RestoOptionGroup src) => new()
        {
            id = src.id,
            name = src.name,
            description = src.description,
            mandatory = src.mandatory,
            multipleSelection = src.multipleSelection,
            isSize = src.isSize,
            isAvailable = src.isAvailable,
            sortIndex = src.sortIndex,
            unit = src.unit,
            vatRate = src.vatRate,
            numberDifferentItemsMandatory = src.numberDifferentItemsMandatory,
            restoOptionGroupItems = src.restoOptionGroupItems.Select(i => new RestoOptionGroupItem
            {
                id = i.id,
                name = i.name,
                amount = i.amount,
                sortIndex = i.sortIndex,
                preventMoreThanOne = i.preventMoreThanOne,
                isAvailable = i.isAvailable,
                unavailableUntil = i.unavailableUntil,
                availableNow = i.availableNow,
                unit = i.unit,
                vatRate = i.vatRate,
                linkedDishId = i.linkedDishId,
                groupId = src.id,
                checkedItem = false,  // fresh state
                checkedQuantity = 1
            }).ToList()
        };

        // ?? Commands ??

        [RelayCommand]
        private void ToggleOptionItem(RestoOptionGroupItem item)
        {
            if (item == null) return;
            // Finds the owning group by Contains on the current cloned lists. An item that is not
            // in them is ignored.
            var group = OptionGroups.FirstOrDefault(g => g.restoOptionGroupItems.Contains(item));
            if (group == null) return;
            item.checkedItem = !item.checkedItem;
            if (item.checkedItem && item.checkedQuantity <= 0)
                item.checkedQuantity = 1;
            // Nhóm không multipleSelection → bỏ chọn các item khác (radio-like behavior)
            if (!group.multipleSelection)
            {
                // Single-selection groups behave like radio buttons: every other item (by id) is
                // unchecked and its quantity reset to 1.
                foreach (var other in group.restoOptionGroupItems)
                {
                    if (other.id != item.id)
                    {
                        other.checkedItem = false;
                        other.checkedQuantity = 1;
                    }
                }
            }
            RefreshOptionGroups();
        }

        [RelayCommand]
        private void IncreaseOptionItemQty(RestoOptionGroupItem item)
        {
            // Items flagged preventMoreThanOne never change quantity.
            if (item == null || item.preventMoreThanOne == true) return;
            item.checkedQuantity++;
            RefreshOptionGroups();
        }

        [RelayCommand]
        private void DecreaseOptionItemQty(RestoOptionGroupItem item)
        {
            // The lower bound is 1. Unchecking an item is done by toggling, not by decrementing.
            if (item == null || item.preventMoreThanOne == true || item.checkedQuantity <= 1) return;
            item.checkedQuantity--;
            RefreshOptionGroups();
        }

        /// <summary>
        /// Rebuilds the collection around the same group objects. The item objects do not raise
        /// change notifications here, so swapping the collection reference makes the bindings
        /// re-read them.
        /// </summary>
        private void RefreshOptionGroups()
        {
            // Trigger UI update by reassigning collection reference
            var currentGroups = OptionGroups.ToList();
            OptionGroups = new ObservableCollection<RestoOptionGroup>(currentGroups);
        }

        [RelayCommand]
        private void DecreaseQuantity()
        {
            // Quantity never steps below 1. Fractional values from flexible-price input are
            // rounded, so 2.3 steps down to 1 and up to 3.
            if (Quantity <= 1) return;
            Quantity = Math.Max(1, Math.Round(Quantity - 1));
            QuantityText = Quantity.ToString();
        }

        [RelayCommand]
        private void IncreaseQuantity()
        {
            // No upper bound. QuantityText is rewritten so the text box shows the new number.
            Quantity = Math.Round(Quantity + 1);
            QuantityText = Quantity.ToString();
        }

        /// <summary>
        /// Text that is empty, unparsable or not positive leaves Quantity unchanged. Flexible-price
        /// dishes accept decimals such as 0.5; other dishes accept whole numbers only.
        /// </summary>
        partial void OnQuantityTextChanged(string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            if (IsFlexiblePrice)
            {
                // decimal quantity
                if (double.TryParse(value, out var dval) && dval > 0)
                    Quantity = dval;
            }
            else
            {
                // integer quantity
                if (int.TryParse(value, out var ival) && ival > 0)
                    Quantity = ival;
            }
        }

        partial void OnEditPriceNameChanged(string value)
        {
            OnPropertyChanged(nameof(CanSavePrice));
        }

        partial void OnEditPriceValueChanged(string value)
        {
            OnPropertyChanged(nameof(CanSavePrice));
        }

        // ?? Edit Dish Price ??
        [RelayCommand]
        private void OpenEditDishPrice()
        {
            // Only flexible-price dishes open the popup. The value shown is the discount price
            // when one exists, otherwise the list price, formatted with no decimals.
            if (!IsFlexiblePrice) return;
            _isEditingDishPrice = true;
            _editingOptionItem = null;
            EditPriceTitle = "Cập nhật món thời giá";
            EditPriceName = Dish.name;
            EditPriceValue = Dish.discountPrice.HasValue ? Dish.discountPrice.Value.ToString("0") : Dish.price.ToString("0");
            IsEditPriceVisible = true;
            OnPropertyChanged(nameof(CanSavePrice));
        }

        // ?? Edit Topping Price ??
        [RelayCommand]
        private void OpenEditToppingPrice(RestoOptionGroupItem item)
        {
            // Targets one option item. Its price is pre-filled from amount, with a missing amount
            // shown as 0.
            if (!IsFlexiblePrice || item == null) return;
            _isEditingDishPrice = false;
            _editingOptionItem = item;
            EditPriceTitle = "Cập nhật món thời giá";
            EditPriceName = item.name;
            EditPriceValue = item.amount.GetValueOrDefault().ToString("0");
            IsEditPriceVisible = true;
            OnPropertyChanged(nameof(CanSavePrice));
        }

        [RelayCommand]
        private void CancelEditPrice()
        {
            // Nothing was written to the dish or the items before saving, so closing the popup and
            // clearing the target is enough.
            IsEditPriceVisible = false;
            _editingOptionItem = null;
            _isEditingDishPrice = false;
        }

        [RelayCommand]
        private async Task SaveEditPrice()
        {
            // CanSavePrice is checked again because the command can run without its binding; a
            // name made only of spaces was already rejected there. The price check allows zero and
            // rejects negative or non-numeric text.
            if (!CanSavePrice || _dineInService == null) return;
            var name = EditPriceName.Trim();
            if (string.IsNullOrEmpty(name))
            {
                System.Windows.MessageBox.Show("Tên món không được để trống",
                    "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!decimal.TryParse(EditPriceValue, out var newPrice) || newPrice < 0)
            {
                System.Windows.MessageBox.Show("Giá món phải là số dương",
                    "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The flag disables saving until the finally block clears it, even if the save throws.
            IsSavingPrice = true;
            OnPropertyChanged(nameof(CanSavePrice));
            try
            {
                if (_isEditingDishPrice)
                {
                    var savedName = Dish.name;
                    var savedPrice = Dish.price;
                    var savedDiscountPrice = Dish.discountPrice;
                    // Giá flexible luôn nằm trên discountPrice. Nếu API đang trả null, lưu an toàn theo ô price.
                    Dish.name = name;
                    // The new value goes into discountPrice when the dish has one, and into price
                    // otherwise. For example, price 100000 and discount 80000 with input 90000
                    // gives price 100000 and discount 90000.
                    Dish.price = savedDiscountPrice.HasValue ? savedPrice : newPrice;
                    Dish.discountPrice = savedDiscountPrice.HasValue ? newPrice : null;
                    bool ok;
                    try
                    {
                        // Dish is changed before the call because the service saves the whole
                        // object. An exception restores the three saved fields and is rethrown to
                        // the outer catch, which shows a generic error.
                        ok = await _dineInService.SaveRestoDishAsync(Dish);
                    }
                    catch
                    {
                        Dish.name = savedName;
                        Dish.price = savedPrice;
                        Dish.discountPrice = savedDiscountPrice;
                        throw;
                    }
                    if (!ok)
                    {
                        Dish.name = savedName;
                        Dish.price = savedPrice;
                        Dish.discountPrice = savedDiscountPrice;
                        System.Windows.MessageBox.Show("Không thể lưu món này, vui lòng kiểm tra lại",
                            "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    PriceWasEdited = true;
                    OnPropertyChanged(nameof(PriceDisplay));
                    OnPropertyChanged(nameof(DiscountPriceDisplay));
                    OnPropertyChanged(nameof(HasDiscountPrice));
                    // Recreate Dish object to trigger XAML converter bindings without creating an observable recursion loop.
                    var refreshedDish = Dish;
                    // Setting Dish to a blank object and then back makes the generated setter see
                    // two real changes, so bindings through converters on Dish re-evaluate.
                    Dish = new RestoDish();
                    Dish = refreshedDish;
                }
                else if (_editingOptionItem != null)
                {
                    // Tìm group chứa item này trong dialog
                    var dialogGroup = OptionGroups.FirstOrDefault(g =>
                        g.restoOptionGroupItems.Any(i => i.id == _editingOptionItem.id));
                    if (dialogGroup != null)
                    {
                        // Cập nhật tên + giá trong dialog với giá trị mới
                        var dialogItem = dialogGroup.restoOptionGroupItems.First(i => i.id == _editingOptionItem.id);
                        var savedItemName = dialogItem.name;
                        var savedItemAmount = dialogItem.amount;
                        dialogItem.name = name;
                        dialogItem.amount = newPrice;
                        // Cập nhật cả trong Dish.optionGroups gốc rồi lưu nhóm đó
                        var dishGroup = Dish.optionGroups?.FirstOrDefault(g => g.id == dialogGroup.id);
                        if (dishGroup != null)
                        {
                            var dishItem = dishGroup.restoOptionGroupItems.FirstOrDefault(i => i.id == _editingOptionItem.id);
                            var savedDishItemName = dishItem?.name;
                            var savedDishItemAmount = dishItem?.amount;
                            if (dishItem != null) { dishItem.name = name; dishItem.amount = newPrice; }
                            var ok = false;
                            try
                            {
                                // The finally block rolls back both items whenever ok is still
                                // false, whether the service returned false or threw. A thrown
                                // exception still reaches the outer catch after the rollback.
                                ok = await _dineInService.SaveRestoOptionGroupAsync(dishGroup);
                            }
                            finally
                            {
                                if (!ok)
                                {
                                    dialogItem.name = savedItemName;
                                    dialogItem.amount = savedItemAmount;
                                    if (dishItem != null) { dishItem.name = savedDishItemName!; dishItem.amount = savedDishItemAmount; }
                                }
                            }
                            if (ok)
                            {
                                PriceWasEdited = true;
                                // Rebuilds the collection so the renamed and repriced item shows
                                // up in the list.
                                RefreshOptionGroups();
                            }
                            else
                            {
                                System.Windows.MessageBox.Show("Không thể lưu món này, vui lòng kiểm tra lại",
                                    "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }
                        }
                    }
                }
                // Reached after a successful save. A failed save returns or throws earlier, so the
                // popup stays open for another try.
                IsEditPriceVisible = false;
                _editingOptionItem = null;
                _isEditingDishPrice = false;
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Không thể lưu, vui lòng thử lại",
                    "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                IsSavingPrice = false;
                OnPropertyChanged(nameof(CanSavePrice));
            }
        }



        [RelayCommand]
        private void Confirm()
        {
            // Kiểm tra mandatory groups
            foreach (var group in OptionGroups)
            {
                // Each group is checked in order and the first failure stops the loop. A mandatory
                // group with nothing checked fails before its count rule is looked at.
                if (group.mandatory && !group.restoOptionGroupItems.Any(i => i.checkedItem))
                {
                    System.Windows.MessageBox.Show(
                        $"Bạn phải chọn ít nhất một món trong nhóm {group.name}",
                        "Thiếu lựa chọn", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Kiểm tra numberDifferentItemsMandatory
                if (group.numberDifferentItemsMandatory != null &&
                    group.numberDifferentItemsMandatory > 0)
                {
                    // The required-count rule only applies once something is checked. With a
                    // required count of 3, checking 2 items is rejected, while checking none in an
                    // optional group passes.
                    int checkedCount = group.restoOptionGroupItems.Count(i => i.checkedItem);
                    // Chỉ validate nếu có món đã chọn (mandatory đã được check ở trên)
                    if (checkedCount > 0 && checkedCount < group.numberDifferentItemsMandatory)
                    {
                        System.Windows.MessageBox.Show(
                            $"Bạn phải chọn ít nhất {group.numberDifferentItemsMandatory} món khác nhau trong nhóm {group.name}",
                            "Thiếu lựa chọn", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
            }

            IsProcessing = true;
            // Result is set before the dialog closes so the caller can read it once the DialogHost
            // returns true.
            Result = BuildOrderDish();
            DialogHost.CloseDialogCommand.Execute(true, null);
        }

        [RelayCommand]
        private void Cancel()
        {
            Result = null;
            DialogHost.CloseDialogCommand.Execute(false, null);
        }

        // ?? Build RestoOrderDish ??

        private RestoOrderDish BuildOrderDish()
        {
            // Line totals are unit price times quantity. For example, a 50000 dish with quantity 2
            // and one 5000 topping checked twice gives a topping amount of 10000 and a price of
            // 100000 + 10000 × 2 = 120000.
            var qty = Quantity;
            var orderDish = new RestoOrderDish
            {
                name = Dish.name,
                description = Dish.description ?? string.Empty,
                category = Dish.category,
                quantity = qty,
                price = Dish.price * (decimal)qty,
                comment = Comment,
                discountPrice = Dish.discountPrice.HasValue ? Dish.discountPrice.Value * (decimal)qty : null,
                unitDiscountPrice = Dish.discountPrice,
                unitPrice = Dish.price,
                dishId = Dish.id,
                unit = Dish.unit ?? string.Empty,
                vatRate = Dish.vatRate,
                flexiblePrice = Dish.flexiblePrice,
                chargingByTimeUsage = Dish.chargingByTimeUsage
            };

            // Thêm option items đã chọn
            foreach (var group in OptionGroups)
            {
                foreach (var gItem in group.restoOptionGroupItems)
                {
                    // Only checked items are copied. An item's own unit and vatRate take priority,
                    // and the group's values fill in when they are missing.
                    if (!gItem.checkedItem) continue;
                    var oi = new RestoOrderOptionItem
                    {
                        name = gItem.name,
                        unitPrice = gItem.amount ?? 0m,
                        quantity = gItem.checkedQuantity,
                        unit = string.IsNullOrEmpty(gItem.unit) ? (group.unit ?? string.Empty) : gItem.unit,
                        vatRate = gItem.vatRate ?? group.vatRate,
                        linkedDishId = gItem.linkedDishId,
                        amount = gItem.checkedQuantity * (gItem.amount ?? 0m),
                        isSize = group.isSize,
                        groupId = group.id
                    };
                    orderDish.restoOrderOptionItems.Add(oi);
                }
            }

            // Cộng amount option items (trừ size option — size đã override giá gốc)
            foreach (var opt in orderDish.restoOrderOptionItems)
            {
                // Size options are recorded on the line but never added to its totals. Each other
                // option with a positive amount is added to price, and to discountPrice when the
                // dish has one.
                if (!opt.isSize && opt.amount > 0)
                {
                    orderDish.price += opt.amount * (decimal)qty;
                    if (orderDish.discountPrice.HasValue)
                        orderDish.discountPrice += opt.amount * (decimal)qty;
                }
            }

            return orderDish;
        }
    }
}
