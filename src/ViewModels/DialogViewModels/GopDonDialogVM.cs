/*
 * View model for a dialog that lists orders, lets the user narrow them by service type, tick two
 * or more and send their ids to one combine request. LoadOrdersAsync must run first: it picks a
 * loader by the source string, fills _allOrders, rebuilds the service filters and projects the
 * orders into FilteredOrders. Ticks in the filter panel stay pending until ApplyServiceFilter
 * copies them into _appliedServiceTypes and reprojects the list. MergeOrders sends the ticked ids
 * and, on a non-null result, fires OnMergeSuccess and closes the root dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.ViewModels.DialogViewModels
{
    public partial class GopDonDialogVM : ObservableObject
    {
        private readonly IOrderService _orderService;
        private readonly IDineInService? _dineInService;
        /// <summary>
        /// Decides which loader LoadOrdersAsync runs and whether merge ids are reordered; a value
        /// other than "DonHangMoi", "DonHangTuongLai" or "TaiQuan" loads no orders.
        /// </summary>
        private readonly string _fromSource;
        /// <summary>
        /// When true, dine-in lists come from GetKitchenAcceptedOrdersV3Async instead of
        /// GetDonHangTaiQuanAsync.
        /// </summary>
        private readonly bool _taiQuanUseKitchenApi;

        [ObservableProperty] private bool _isLoading;

        [ObservableProperty] private bool _isMerging;

        [ObservableProperty] private int _selectedCount;

        [ObservableProperty] private bool _canMerge;

        [ObservableProperty] private bool _isFilterOpen;

        
        /// <summary>
        /// Invoked only after CombineOrdersV2Async returns non-null, and before the root dialog
        /// closes.
        /// </summary>
        public Action OnMergeSuccess { get; set; }

        /// <summary>
        /// Unfiltered result of the last load; BuildServiceFilters and ApplyFilter both read from
        /// it.
        /// </summary>
        private List<MerchantOrder> _allOrders = new();


        [ObservableProperty]
        private ObservableCollection<GopDonOrderItem> _filteredOrders = new();

        [ObservableProperty]
        private string _selectedOrdersText = "Chưa chọn đơn hàng nào";

        /// <summary>
        /// Holds the panel's pending ticks, which take effect only through ApplyServiceFilter.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ServiceFilterItem> _serviceFilters = new();

        /// <summary>
        /// Filter đã apply - danh sách serviceType được chọn
        /// </summary>
        private List<string>? _appliedServiceTypes = new();

        /// <summary>
        /// Without a dineInService, every dine-in list loads as empty.
        /// </summary>
        public GopDonDialogVM(IOrderService orderService, string fromSource, IDineInService? dineInService = null, bool taiQuanUseKitchenApi = false)
        {
            _orderService = orderService;
            _fromSource = fromSource;
            _dineInService = dineInService;
            _taiQuanUseKitchenApi = taiQuanUseKitchenApi;
        }

        /// <summary>
        /// Load orders theo fromSource - gọi API tương ứng và cập nhật FilteredOrders.
        /// Từ DonHangMoi: gọi thêm GetDonHangTaiQuanAsync, gộp danh sách.
        /// </summary>
        public async Task LoadOrdersAsync()
        {
            IsLoading = true;
            try
            {
                if (_fromSource == "DonHangMoi")
                {
                    await LoadDonHangMoiAsync();
                }
                else if (_fromSource == "DonHangTuongLai")
                {
                    await LoadDonHangTuongLaiAsync();
                }
                else if (_fromSource == "TaiQuan")
                {
                    await LoadTaiQuanAcceptedOrdersAsync();
                }
                // Filters are rebuilt from the fresh data with every tick cleared, while the
                // applied list is kept.
                BuildServiceFilters();
                ApplyFilter();
            }
            catch (Exception)
            {
                // On any failure the list is emptied and reprojected, so no stale orders stay
                // selectable; the old service filters are not rebuilt.
                _allOrders = new List<MerchantOrder>();
                ApplyFilter();
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task LoadDonHangMoiAsync()
        {
            // Both requests start before either is awaited, so they run at the same time.
            var onlineTask = _orderService.GetAcceptedOrdersAsync(false);
            // Dine-in orders are fetched only with the feature flag on and a service present;
            // otherwise an already-finished empty task keeps the WhenAll below unchanged.
            var taiQuanTask = FeatureState.Instance.AllowDonHangTaiQuan && _dineInService != null
                ? (_taiQuanUseKitchenApi ? _dineInService.GetKitchenAcceptedOrdersV3Async(false, null) : _dineInService.GetDonHangTaiQuanAsync())
                : Task.FromResult(new List<MerchantOrder>());

            await Task.WhenAll(onlineTask, taiQuanTask);

            // Only WEBSITE orders are kept, in reverse order: A, B, C from the service become C,
            // B, A.
            var onlineOrders = onlineTask.Result
                .Where(o => o.orderSource == Models.Enum.MerchantOrderSource.WEBSITE)
                .Reverse()
                .ToList();
            var taiQuanOrders = taiQuanTask.Result.AsEnumerable().Reverse().ToList();
            // Online orders are listed before dine-in ones.
            _allOrders = onlineOrders.Concat(taiQuanOrders).ToList();
        }

        private async Task LoadDonHangTuongLaiAsync()
        {
            var futureTask = _orderService.GetFutureOrdersAsync(false);
            var taiQuanTask = FeatureState.Instance.AllowDonHangTaiQuan && _dineInService != null
                ? (_taiQuanUseKitchenApi ? _dineInService.GetKitchenAcceptedOrdersV3Async(false, null) : _dineInService.GetDonHangTaiQuanAsync())
                : Task.FromResult(new List<MerchantOrder>());

            await Task.WhenAll(futureTask, taiQuanTask);

            // A null result or null orders list gives an empty list; only resto or website
            // sources, as judged by the helper, are kept.
            var futureOrders = futureTask.Result?.orders is { } o
                ? o.Where(x => Helper.IsOrderAtRestoOrWebsite(x.orderSource)).ToList()
                : new List<MerchantOrder>();
            var taiQuanOrders = taiQuanTask.Result.AsEnumerable().Reverse().ToList();
            _allOrders = futureOrders.Concat(taiQuanOrders).ToList();
        }

        private async Task LoadTaiQuanAcceptedOrdersAsync()
        {
            if (_dineInService == null)
            {
                _allOrders = new List<MerchantOrder>();
                return;
            }
            var taiQuanOrders = _taiQuanUseKitchenApi
                ? await _dineInService.GetKitchenAcceptedOrdersV3Async(false, null)
                : await _dineInService.GetDonHangTaiQuanAsync();
            _allOrders = taiQuanOrders.AsEnumerable().Reverse().ToList();
        }

        private void BuildServiceFilters()
        {
            // Blank service types get no filter entry; once any filter is applied, those orders
            // match as "" and are hidden.
            var distinctTypes = _allOrders
                .Select(o => o.serviceType)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct()
                .ToList();

            // OrderCount counts across all loaded orders: types A, A, B give A with 2 and B with
            // 1.
            ServiceFilters = new ObservableCollection<ServiceFilterItem>(
                distinctTypes.Select(s => new ServiceFilterItem
                {
                    ServiceType = s ?? "",
                    IsSelected = false,
                    OrderCount = _allOrders.Count(o => o.serviceType == s)
                }));
        }

        private void ApplyFilter()
        {
            var query = _allOrders.AsEnumerable();

            // An empty applied list means no filter, so every loaded order is shown.
            if (_appliedServiceTypes.Count > 0)
            {
                query = query.Where(o => _appliedServiceTypes.Contains(o.serviceType ?? ""));
            }

            // Every item starts unticked, so each reprojection clears the current selection.
            // DisplayId falls back to orderId when displayOrderId is null, and the total uses the
            // current culture's N0 format plus "đ".
            var filtered = query
                .Select(o => new GopDonOrderItem
                {
                    Order = o,
                    IsSelected = false,
                    DisplayId = o.displayOrderId ?? o.orderId,
                    DisplayTime = o.orderTime?.ToString("HH:mm") ?? "",
                    DisplayTotal = o.totalDisplay.ToString("N0") + "đ",
                    DisplaySource = Helper.DisplayOrderSource(o),
                    ShowSourcePrefix = !Helper.IsOrderAtRestoOrWebsite(o.orderSource)
                })
                .ToList();

            FilteredOrders = new ObservableCollection<GopDonOrderItem>(filtered);
            UpdateSelection();
        }

        [RelayCommand]
        private void ToggleOrderSelection(GopDonOrderItem? item)
        {
            if (item == null) return;
            item.IsSelected = !item.IsSelected;
            UpdateSelection();
        }

        [RelayCommand]
        private void SelectAll()
        {
            // With every visible item ticked this clears all, otherwise it ticks all; on an empty
            // list All is true and nothing changes.
            var allSelected = FilteredOrders.All(o => o.IsSelected);
            foreach (var order in FilteredOrders)
            {
                order.IsSelected = !allSelected;
            }
            UpdateSelection();
        }

        private void UpdateSelection()
        {
            var selected = FilteredOrders.Where(o => o.IsSelected).ToList();
            SelectedCount = selected.Count;
            // Merging needs at least two ticked orders and is blocked while a merge is running.
            CanMerge = SelectedCount >= 2 && !IsMerging;
            // Ticked ids "12" and "15" give "12, 15".
            SelectedOrdersText = selected.Count == 0
                ? "Chưa chọn đơn hàng nào"
                : string.Join(", ", selected.Select(o => o.DisplayId));
        }

        [RelayCommand]
        private void OpenFilter()
        {
            // Sync filter state with applied filters
            foreach (var filter in ServiceFilters)
            {
                // Resets the panel to the applied filter, dropping ticks left unapplied from the
                // last time it was open.
                filter.IsSelected = _appliedServiceTypes.Contains(filter.ServiceType);
            }
            IsFilterOpen = true;
        }

        [RelayCommand]
        private void ApplyServiceFilter()
        {
            // Capture selected service types into applied list
            _appliedServiceTypes = ServiceFilters
                .Where(f => f.IsSelected)
                .Select(f => f.ServiceType)
                .ToList();

            IsFilterOpen = false;
            // Reprojecting also clears the current order selection.
            ApplyFilter();
        }

        [RelayCommand]
        private void ResetFilter()
        {
            // Clears only the pending ticks; the shown list changes only after ApplyServiceFilter.
            foreach (var filter in ServiceFilters)
            {
                filter.IsSelected = false;
            }
        }

        [RelayCommand]
        private void ToggleServiceFilter(ServiceFilterItem? item)
        {
            if (item == null) return;
            item.IsSelected = !item.IsSelected;
        }

        [RelayCommand]
        private async Task MergeOrders()
        {
            var selectedItems = FilteredOrders.Where(o => o.IsSelected).ToList();
            // Checked again here because the command itself does not read CanMerge.
            if (selectedItems.Count < 2) return;

            List<string> orderIds;
            // For order-list sources, RESTO ids go first, each group keeping list order: W1, R1,
            // W2 become R1, W1, W2.
            if (_fromSource == "DonHangMoi" || _fromSource == "DonHangTuongLai")
            {
                var restoOrderIds = selectedItems
                    .Where(o => o.Order.orderSource == Models.Enum.MerchantOrderSource.RESTO)
                    .Select(o => o.Order.orderId)
                    .ToList();
                var otherOrderIds = selectedItems
                    .Where(o => o.Order.orderSource != Models.Enum.MerchantOrderSource.RESTO)
                    .Select(o => o.Order.orderId)
                    .ToList();
                orderIds = restoOrderIds.Concat(otherOrderIds).ToList();
            }
            else
            {
                orderIds = selectedItems.Select(o => o.Order.orderId).ToList();
            }

            // Disables the merge button for the whole await.
            IsMerging = true;
            CanMerge = false;

            try
            {
                var dto = new CombineRestoOrderV2Dto
                {
                    orderIds = orderIds,
                    merchantStaffId = GlobalCurrentUserState.Instance.MerchantStaffId
                };
                var result = await _orderService.CombineOrdersV2Async(dto);

                // A null result leaves the dialog open with the selection unchanged.
                if (result != null)
                {
                    OnMergeSuccess?.Invoke();
                    CloseRootDialog();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on success and failure, so CanMerge is recomputed once IsMerging is
                // cleared.
                IsMerging = false;
                UpdateSelection();
            }
        }

        /// <summary>
        /// Kept apart from MergeOrders so the merge itself touches no WPF type.
        /// </summary>
        private static void CloseRootDialog()
        {
            // Closes only if a dialog is open under that identifier.
            if (DialogHost.IsDialogOpen("RootDialog"))
            {
                DialogHost.Close("RootDialog");
            }
        }
    }
}
