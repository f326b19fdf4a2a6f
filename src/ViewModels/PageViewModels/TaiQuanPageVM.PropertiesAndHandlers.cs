using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Printing;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using Ralvelia.Converters;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.ViewModels.DialogViewModels;
using Ralvelia.Views;
using Ralvelia.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class TaiQuanPageVM : ObservableObject
    {
        #region Delivery Customer Properties
        [ObservableProperty] private double _deliveryAddressLat = 0;
        [ObservableProperty] private double _deliveryAddressLng = 0;
        [ObservableProperty] private DateTime? _expectedDeliveryTime = null;
        [ObservableProperty] private bool _hasShippingCost = false;
        [ObservableProperty] private bool _isShipperInternal = false;
        [ObservableProperty] private bool _shouldFocusShippingFee;
        [ObservableProperty] private long? _deliveryContactBookId = null;

        /// <summary>
        /// A blank phone clears the discount nudge together with its stored phone key; a non-blank
        /// phone leaves the nudge untouched here.
        /// </summary>
        partial void OnDeliveryCustomerPhoneChanged(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                ResetDiscountNudge(resetBaseline: true);
            }
        }

        /// <summary>
        /// Re-runs eligibility when the contact book entry changes, but only after initialization
        /// and only with items in the cart; the check runs without being awaited.
        /// </summary>
        partial void OnDeliveryContactBookIdChanged(long? value)
        {
            if (!_isInitialized) return;
            // Khi thông tin giao hàng thay đổi → kiểm tra lại các chương trình KM
            if (CartItems.Count == 0) return; // Cart rỗng → không cần check
            _ = CheckPromoProgramsAsync();
        }
        #endregion

        #region Manual Percentage Discount Properties

        partial void OnManualDiscountAmountChanged(string value)
        {
            OnPropertyChanged(nameof(PercentagePreviewText));
        }

        /// <summary>Backing field for IsAddingDiscount</summary>
        [ObservableProperty] private bool _isAddingDiscount;

        #endregion

        #region Cart Surcharges — Phụ thu mềm per-món

        /// <summary>
        /// Replacing the surcharge list changes the total shown; edits inside the same collection
        /// do not reach this handler.
        /// </summary>
        partial void OnCartSurchargesChanged(ObservableCollection<RestoOrderSurcharge> oldValue, ObservableCollection<RestoOrderSurcharge> newValue)
        {
            OnPropertyChanged(nameof(CartTotalWithSurcharges));
        }

        #endregion

        #region KM OR Filtering

        [ObservableProperty] private int _promoDishCount = 0;

        /// <summary>
        /// Program KM hiện đang chọn (radio) — nullable = chưa chọn KM nào.
        /// DB lưu 1 KM/order (applied_program_ids chỉ 1 id), nên dùng radio → dạng single-select.
        /// </summary>
        [ObservableProperty] private PromoDishItem? _selectedPromo = null;

        /// <summary>
        /// Keeps SelectedPromos in step with the single radio choice: null empties the list, a new
        /// item makes a one-item list. The list is only replaced when its first item is a different
        /// instance, so reselecting the same promo does not raise another change for
        /// SelectedPromos.
        /// </summary>
        partial void OnSelectedPromoChanged(PromoDishItem? value)
        {
            // Sync radio selection → SelectedPromos (1-item list hoặc empty).
            if (value == null)
            {
                // Only replaced when non-empty, so clearing an already empty selection raises no
                // extra notification.
                if (SelectedPromos.Count > 0)
                    SelectedPromos = new List<PromoDishItem>();
            }
            else if (SelectedPromos.Count == 0 || !ReferenceEquals(SelectedPromos[0], value))
            {
                SelectedPromos = new List<PromoDishItem> { value };
            }

            // Notify dependent computed properties — banner + panel body + cart surcharge callback.
            OnPropertyChanged(nameof(HasSelectedPromo));
            OnPropertyChanged(nameof(HasMultipleSelectedPromos));
            OnPropertyChanged(nameof(SelectedPromoExtraText));
            OnPropertyChanged(nameof(SelectedPromoTotal));
            OnPropertyChanged(nameof(PercentagePreviewText));

            // Re-sync cart surcharges từ menu
            RefreshCartSurchargesFromMenu();
            OnPropertyChanged(nameof(CartTotalWithSurcharges));
        }

        /// <summary>
        /// Paired with DiscountNudgeCount; bumped on every batch of new phone offers so the nudge
        /// animation replays.
        /// </summary>
        [ObservableProperty] private int _discountNudgeKey;           // Số điện thoại đã có gợi ý
        [ObservableProperty] private int _discountNudgeCount;          // Số lần đã gợi ý
        [ObservableProperty] private bool _hasUnseenDiscountNudge;      // Có gợi ý mới chưa xem (chấm "!")

        /// <summary>Tổng số món trong toàn bộ menu</summary>
        [ObservableProperty] private int _totalDishCount;
        #endregion

        #region Property Change Handlers

        /// <summary>
        /// Stops any pending search debounce first so a delayed search cannot run a second filter
        /// after this immediate one.
        /// </summary>
        partial void OnSelectedCategoryChanged(RestoCategoryDishes? value)
        {
            _searchDebounceTimer.Stop();
            ApplyFilter();
        }

        /// <summary>
        /// An empty query filters at once; typing restarts the debounce timer, so filtering waits
        /// until input pauses.
        /// </summary>
        partial void OnSearchQueryChanged(string value)
        {
            _searchDebounceTimer.Stop();
            if (string.IsNullOrEmpty(value))
            {
                ApplyFilter();
                return;
            }
            _searchDebounceTimer.Start();
        }

        partial void OnIsLoadingMenuChanged(bool value)
        {
            OnPropertyChanged(nameof(AreTaiQuanActionButtonsEnabled));
        }

        /// <summary>
        /// Kitchen role leaving the orders tab discards transient selections back to their
        /// originals. Leaving the orders tab also ends order-source filtering, which in turn clears
        /// the order code search.
        /// </summary>
        partial void OnActiveLeftTabChanged(string value)
        {
            if (IsBepKitchenRole && !string.Equals(value, "ordersTab", StringComparison.OrdinalIgnoreCase))
            {
                ResetBepTransientSelectionsToOriginal();
            }
            if (value != "ordersTab" && IsDineInOrderSourceFiltering)
            {
                IsDineInOrderSourceFiltering = false;
            }
            NotifyBepUiBindings();
        }

        partial void OnIsDineInOrderSourceFilteringChanged(bool value)
        {
            if (!value)
            {
                SearchingDineInOrderCode = string.Empty;
            }
        }

        partial void OnSearchingDineInOrderCodeChanged(string value)
        {
            FilterDineInOrders();
        }

        /// <summary>
        /// A replaced CartDiscounts collection gets its collection-changed handler attached, so
        /// edits inside the new collection are still tracked.
        /// </summary>
        partial void OnCartDiscountsChanged(ObservableCollection<RestoOrderDiscount> oldValue, ObservableCollection<RestoOrderDiscount> newValue)
        {
            AttachCartDiscountsCollectionChanged(newValue);
        }

        partial void OnIsCreatingOrderChanged(bool value)
        {
            OnPropertyChanged(nameof(AreTaiQuanActionButtonsEnabled));
        }

        /// <summary>
        /// Surcharges are re-read from the menu when the table changes, then the total is
        /// refreshed.
        /// </summary>
        partial void OnSelectedTableChanged(RestoTable? value)
        {
            RefreshCartSurchargesFromMenu();
            OnPropertyChanged(nameof(CartTotalWithSurcharges));
        }

        /// <summary>
        /// Shift on/off, current shift and not-starting state all feed the close-shift header, so
        /// each change re-evaluates it.
        /// </summary>
        partial void OnIsTurnOnShiftChanged(bool value)
        {
            NotifyShowCloseShiftHeader();
        }

        partial void OnCurrentShiftChanged(RestoShift? value)
        {
            NotifyShowCloseShiftHeader();
        }

        partial void OnIsNotStartingShiftChanged(bool value)
        {
            NotifyShowCloseShiftHeader();
        }

        /// <summary>
        /// The table map tab is moved to the menu tab when the kitchen role is switched on.
        /// </summary>
        partial void OnIsBepKitchenRoleChanged(bool oldValue, bool newValue)
        {
            if (newValue && ActiveLeftTab == "tableMapTab")
            {
                ActiveLeftTab = "menuTab";
            }
            NotifyBepUiBindings();
        }

        /// <summary>
        /// Opening the discount tab counts as having seen the nudge and clears the "!" marker.
        /// </summary>
        partial void OnActiveRightTabChanged(string? value)
        {
            if (value == "discount")
            {
                HasUnseenDiscountNudge = false;
            }
        }

        #endregion

        #region Kitchen Commands

        /// <summary>
        /// Created lazily on first access and reused afterwards.
        /// </summary>
        private AsyncRelayCommand<string>? _changeKitchenSortTypeCommand;

        public IAsyncRelayCommand<string> ChangeKitchenSortTypeCommand =>
            _changeKitchenSortTypeCommand ??= new AsyncRelayCommand<string>(ChangeKitchenSortTypeAsync);

        /// <summary>
        /// Đổi luật sắp xếp Đơn bếp: lưu lựa chọn trên máy này rồi tải lại danh sách. Giá trị không
        /// hợp lệ (kể cả null = sắp xếp mặc định) được lưu và gửi là null.
        /// </summary>
        private async Task ChangeKitchenSortTypeAsync(string? value)
        {
            var validated = MerchantOrderSortType.IsValid(value) ? value : null;
            if (validated == KitchenSortType) return;
            KitchenSortType = validated;
            Ralvelia.Utils.KitchenOrderSortStorage.Set(Ralvelia.Utils.KitchenOrderSortStorage.KEY_DON_BEP, validated);
            // LoadDineInOrdersAsync returns at once while a load runs, so wait for it to finish.
            while (IsLoadingOrders)
                await Task.Delay(50);
            await LoadDineInOrdersAsync();
        }

        #endregion
    }
}
