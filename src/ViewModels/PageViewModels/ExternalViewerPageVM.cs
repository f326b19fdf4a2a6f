/*
 * Keeps a live list of kitchen-accepted orders for a viewer page. On construction it reads the
 * confirm permission, loads once and then reloads every 15 seconds on a DispatcherTimer; manual
 * refresh and sort changes also trigger a load. Each load fetches orders with the stored sort
 * type, drops DANG_GIAO orders, groups them by driver, sorts the groups by their most advanced
 * status, and publishes the list and counts through the UI dispatcher. `_isLoadingOrders` stops
 * loads from overlapping, and `_reloadAfterCurrentLoad` queues one more load after a sort change
 * made mid-load.
 */
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class ExternalViewerPageVM : ObservableObject, IDisposable
    {
        private readonly IDineInService _dineInService;
        private readonly INavigationService _navigation;

        /// <summary>
        /// Replaced with a new collection on each load rather than edited in place.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ExternalViewerListItem> listItems = new();

        [ObservableProperty]
        private int totalCount;

        [ObservableProperty]
        private int readyCount;

        [ObservableProperty]
        private int pendingCount;

        [ObservableProperty]
        private bool isRefreshing;

        [ObservableProperty]
        private bool isEmpty = true;

        /// <summary>
        /// Set once in the constructor; it decides whether unprinted orders show as "Chờ".
        /// </summary>
        [ObservableProperty]
        private bool hasConfirmPermission;

        [ObservableProperty]
        private string storeName = "Jalnoro - Tiến trình đơn hàng";

        private DispatcherTimer? _pollTimer;
        private bool _disposed;
        private bool _isLoadingOrders;
        /// <summary>
        /// Set when the sort type changes during a load, so that load reruns once with the new
        /// sort.
        /// </summary>
        private bool _reloadAfterCurrentLoad;

        private const int POLL_INTERVAL_MS = 15000; // 15 giây

        /// <summary>
        /// Read from the same storage key that ChangeKitchenSortTypeAsync writes, so the chosen
        /// sort carries over to new instances.
        /// </summary>
        [ObservableProperty]
        private string kitchenSortType = KitchenOrderSortStorage.Get(
            "kitchen_order_sort_type_external_viewer");

        public ExternalViewerPageVM(
            IDineInService dineInService,
            INavigationService navigation)
        {
            _dineInService = dineInService;
            _navigation = navigation;

            // Must run before StartPolling, because the first load reads HasConfirmPermission to
            // build status priorities.
            CheckPermissions();
            StartPolling();
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            IsRefreshing = true;
            // If a load is already running, this returns at once, so the flag clears without fresh
            // data.
            await LoadOrdersAsync();
            IsRefreshing = false;
        }

        [RelayCommand]
        private async Task ChangeKitchenSortTypeAsync(string value)
        {
            // An unrecognised value becomes null, which is stored and passed to the service as the
            // sort type.
            var validated = MerchantOrderSortType.IsValid(value) ? value : null;
            if (validated == KitchenSortType) return;
            KitchenSortType = validated;
            KitchenOrderSortStorage.Set("kitchen_order_sort_type_external_viewer", validated);
            // A load in progress is not interrupted; LoadOrdersAsync repeats itself once it
            // finishes.
            if (_isLoadingOrders)
            {
                _reloadAfterCurrentLoad = true;
                return;
            }
            await LoadOrdersAsync();
        }

        [RelayCommand]
        private async Task LogoutAsync()
        {
            // Polling stops before the logout request is sent.
            StopPolling();
            var isLogoutSuccess = await AuthService.LogoutApi(new DeviceToken()
            {
                pushToken = "",
                deviceId = Helper.GetDeviceId(),
                deviceName = Helper.GetDeviceName(),
                deviceModel = Helper.GetDeviceModel(),
                deviceType = Helper.GetDeviceType()
            });
            if (isLogoutSuccess) {
                Helper.ResetUserSession();
                _navigation.NavigateTo<OnboardingWindow>();
                _navigation.CloseWindow<DashboardWindow>();
            } else {
                MessageBox.Show("Đăng xuất thất bại. Vui lòng thử lại.");
            }
        }

        private void CheckPermissions()
        {
            var state = GlobalCurrentUserState.Instance;
            HasConfirmPermission = Helper.CheckPermission(
                state.Permissions,
                MerchantRolePermission.EXTERNAL_SEE_DON_BEP_CONFIRM_ORDER_BEFORE_COOK,
                state.IsTurnOnMerchantRole);
        }

        private async Task LoadOrdersAsync()
        {
            // Timer ticks that arrive during a running load are dropped here instead of queued.
            if (_isLoadingOrders) return;
            _isLoadingOrders = true;
            try
            {
                var orders = await _dineInService.GetKitchenAcceptedOrdersV3Async(true, KitchenSortType);
                // Reverses the fetched order, so groups are first seen in reverse order before
                // BuildListData sorts them by priority.
                orders.Reverse();

                var filteredOrders = orders
                    .Where(o => o.orderStatus != MerchantOrderStatus.DANG_GIAO)
                    .ToList();

                var items = BuildListData(filteredOrders, HasConfirmPermission);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    ListItems = new ObservableCollection<ExternalViewerListItem>(items);
                    TotalCount = filteredOrders.Count;
                    // IsReady counts orders with a kitchenReadyTime as ready, even though
                    // GetStatusInfo labels them "Bếp làm xong" rather than "Sẵn sàng".
                    ReadyCount = filteredOrders.Count(IsReady);
                    PendingCount = TotalCount - ReadyCount;
                    IsEmpty = filteredOrders.Count == 0;
                });
            }
            catch (Exception) { }
            finally
            {
                _isLoadingOrders = false;
            }

            // Runs after the flag is cleared so the recursive call is not rejected by the guard.
            // `_disposed` stops a queued reload after Dispose.
            if (_reloadAfterCurrentLoad && !_disposed)
            {
                _reloadAfterCurrentLoad = false;
                await LoadOrdersAsync();
            }
        }

        private void StartPolling()
        {
            _ = LoadOrdersAsync();
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(POLL_INTERVAL_MS) };
            // Ticks fire on the dispatcher thread and go through the same overlap guard as manual
            // refreshes.
            _pollTimer.Tick += async (_, _) => await LoadOrdersAsync();
            _pollTimer.Start();
        }

        private void StopPolling()
        {
            _pollTimer?.Stop();
            _pollTimer = null;
        }

        #region Static helpers

        /// <summary>
        /// Orders with no driver name, or with either placeholder name, get a key unique to their
        /// orderId and so always stand alone. Otherwise the source, name and phone must all match.
        /// For example, two orders from one source with the same driver name and number share a key
        /// and form one group.
        /// </summary>
        private static string DriverGroupKey(MerchantOrder o)
        {
            var source = o.orderSource.ToString();
            var name = o.driver?.name ?? "";
            var phone = o.driver?.mobileNumber ?? "";
            if (string.IsNullOrEmpty(name) || name == "Từ website" || name == "Tại quán")
                return "__solo__" + o.orderId;
            return $"{source}||{name}||{phone}";
        }

        private static List<ExternalViewerListItem> BuildListData(List<MerchantOrder> orders, bool hasConfirmPermission)
        {
            // Records the order in which keys are first seen, because the dictionary alone does
            // not keep insertion order.
            var groupOrder = new List<string>();
            var groupMap = new Dictionary<string, List<MerchantOrder>>();

            foreach (var o in orders)
            {
                var key = DriverGroupKey(o);
                if (!groupMap.ContainsKey(key))
                {
                    groupMap[key] = new List<MerchantOrder>();
                    groupOrder.Add(key);
                }
                groupMap[key].Add(o);
            }

            var result = new List<ExternalViewerListItem>();

            foreach (var key in groupOrder)
            {
                var gOrders = groupMap[key];
                // A row counts as a group only when two or more orders share a driver key.
                if (gOrders.Count >= 2)
                    result.Add(new ExternalViewerListItem { IsGroup = true, Orders = gOrders });
                else
                    result.Add(new ExternalViewerListItem { IsGroup = false, Orders = gOrders });
            }

            // Lower priority values come first. Each key's list is non-empty, so Min in
            // GetGroupPriority always has a value.
            result.Sort((a, b) => GetGroupPriority(a.Orders, hasConfirmPermission).CompareTo(GetGroupPriority(b.Orders, hasConfirmPermission)));
            return result;
        }

        private static int GetStatusPriority(MerchantOrder o, bool hasConfirmPermission)
        {
            var (statusText, _) = GetStatusInfo(o, hasConfirmPermission);
            // "Xong" sorts first and "Chờ" last; any unmatched text ranks with "Đang làm".
            return statusText switch
            {
                "Xong"        => 0,
                "Sẵn sàng"    => 1,
                "Bếp làm xong" => 2,
                "Đang làm"    => 3,
                "Chờ"         => 4,
                _             => 3
            };
        }

        /// <summary>
        /// A group ranks by its most advanced member. For example, a "Chờ" order (4) grouped with a
        /// "Sẵn sàng" order (1) gives the group 1.
        /// </summary>
        private static int GetGroupPriority(List<MerchantOrder> orders, bool hasConfirmPermission)
            => orders.Min(o => GetStatusPriority(o, hasConfirmPermission));

        public static bool IsReady(MerchantOrder o)
            => o.kitchenReadyTime.HasValue || o.orderStatus == MerchantOrderStatus.SAN_SANG;

        /// <summary>
        /// Treats null items as 0 and null quantities as 0, then truncates the sum to int.
        /// </summary>
        public static int GetTotalItems(MerchantOrder o)
            => (int)(o.items?.Sum(i => i.quantity ?? 0) ?? 0);

        /// <summary>
        /// The checks run in order and the first match wins. An order that is SAN_SANG and also has
        /// a kitchenReadyTime shows "Sẵn sàng", because the second check excludes SAN_SANG. A
        /// HOAN_THANH order with a kitchenReadyTime shows "Bếp làm xong", because that check comes
        /// before the HOAN_THANH one.
        /// </summary>
        public static (string Text, string Color) GetStatusInfo(MerchantOrder o, bool hasConfirmPermission)
        {
            if (hasConfirmPermission
                && o.printStatus == PrintStatus.CHUA_IN
                && !o.kitchenReadyTime.HasValue
                && o.orderStatus != MerchantOrderStatus.SAN_SANG)
                return ("Chờ", "#dc2626");
            if (o.orderStatus != MerchantOrderStatus.SAN_SANG && o.kitchenReadyTime.HasValue)
                return ("Bếp làm xong", "#2563eb");
            if (o.orderStatus == MerchantOrderStatus.SAN_SANG)
                return ("Sẵn sàng", "#008a5e");
            if (o.orderStatus == MerchantOrderStatus.HOAN_THANH)
                return ("Xong", "#2563eb");
            return ("Đang làm", "#d97706");
        }

        /// <summary>
        /// Zero gives an empty string. Other amounts use the current culture's group separator, so
        /// 1234567 becomes "1,234,567đ" under an English culture.
        /// </summary>
        public static string FormatMoney(decimal amount) =>
            amount == 0 ? "" : amount.ToString("#,##0") + "đ";
        #endregion

        public void Dispose()
        {
            // Repeated calls do nothing after the first.
            if (!_disposed)
            {
                StopPolling();
                _disposed = true;
            }
        }
    }

    /// <summary>
    /// One row in the list, holding either a single order or several orders that share a driver
    /// key.
    /// </summary>
    public class ExternalViewerListItem
    {
        public bool IsGroup { get; set; }
        public List<MerchantOrder> Orders { get; set; } = new();

        /// <summary>
        /// Null when Orders is empty, in which case DriverName is an empty string.
        /// </summary>
        public MerchantOrder? FirstOrder => Orders.FirstOrDefault();
        public string DriverName => FirstOrder?.driver?.name ?? "";
    }
}
