/*
 * Backs the order-history page: for one day in the last 30 it loads the merchant's orders through
 * IOrderService, totals revenue by order source and exposes lists and chart items for binding. A
 * load starts from the constructor, a date change or a refresh command. It either fetches history
 * directly or first gathers per-connector SPF data, then gzips and Base64-encodes that data and
 * sends it with the request. ProcessOrderHistory fills Orders, totals and ThongKeData on the UI
 * thread, then calls FilterOrders to rebuild FilteredOrders. Revenue visibility follows the shared
 * GlobalCurrentUserState singleton.
 */
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.Views.Dialogs;
using Ralvelia.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class LichSuPageVM : ObservableObject
    {
        /// <summary>
        /// Used only by GoToDetail to open the detail page.
        /// </summary>
        private readonly IPageNavigationService _navigationService;
        /// <summary>
        /// Every history, detail and KDelivery status request in this view model goes through this
        /// service.
        /// </summary>
        private readonly IOrderService _orderService;
        /// <summary>
        /// Set only while RefreshSpfOrders runs. While it is set, LoadOrderHistoryAsync returns at
        /// once, so a date change or plain refresh requested during a manual SPF refresh starts no
        /// second fetch.
        /// </summary>
        private bool _isManualSpfRefreshing = false;
        /// <summary>
        /// The day actually sent to the service calls. The SelectedHistoryDate setter copies its
        /// clamped value here, and the constructor seeds it from the initial value.
        /// </summary>
        private DateTime? _selectedDate;

        /// <summary>
        /// Recomputed on every read, so the allowed window moves forward as the calendar day
        /// changes. For example, on the 31st of a 31-day month the minimum is the 1st.
        /// </summary>
        public DateTime MinSelectableHistoryDate
        {
            get
            {
                // 30 ngày
                return DateTime.Today.AddDays(-30);
            }
        }

        /// <summary>
        /// Upper bound of the selectable window; later days cannot be chosen.
        /// </summary>
        public DateTime MaxSelectableHistoryDate => DateTime.Today;
        public DateTime? SelectedHistoryDate
        {
            // Returns the stored value, which the setter always keeps clamped to the allowed
            // range.
            get => _selectedHistoryDate;
            set
            {
                // Validate restrictions
                DateTime minDate = MinSelectableHistoryDate;
                // Read once per set, so the min and max used for clamping come from the same
                // moment.
                DateTime maxDate = MaxSelectableHistoryDate;

                // A null value (a cleared picker) becomes today, and any time of day is dropped,
                // so the stored value is always midnight of a day.
                DateTime validDate = (value ?? maxDate).Date;

                // Clamp to range
                if (validDate < minDate) validDate = minDate;
                // Example: with today as the 20th, a value 45 days back becomes 30 days back and a
                // future value becomes today. Values inside the window pass unchanged.
                if (validDate > maxDate) validDate = maxDate;

                // Cập nhật value đã clamp
                if (SetProperty(ref _selectedHistoryDate, validDate, nameof(SelectedHistoryDate)))
                {
                    // SetProperty returns false when the clamped day equals the stored one, so
                    // choosing the same day again triggers no reload. The result is not awaited;
                    // LoadOrderHistoryAsync catches its own errors into the snackbar.
                    _selectedDate = validDate;
                    // Fetch mới theo ngày đã chọn
                    _ = LoadOrderHistoryAsync();
                }
            }
        }

        /// <summary>
        /// Fixed to false; nothing in this class reads it.
        /// </summary>
        public bool IsTurnOnSpfClientEnabled => false;

        // Kiểm tra xem account này có phải là account hỗ trợ kỹ thuật hay không
        public bool IsHoTroAccount => Helper.IsHoTroAccount(GlobalCurrentUserState.Instance.User);

        /// <summary>
        /// True only when the user has the SHOW_DOANH_THU_IN_LICH_SU permission; merchant roles are
        /// on, no admin PIN is set, or the PIN is verified; no source filter is active; and chart
        /// data exists. The handlers for HasThongKeData, IsOrderSourceFiltering and the user-state
        /// properties re-raise this computed property.
        /// </summary>
        public bool CanShowDoanhThu => ((Helper.CheckPermission(GlobalCurrentUserState.Instance.Permissions, MerchantRolePermission.SHOW_DOANH_THU_IN_LICH_SU, GlobalCurrentUserState.Instance.IsTurnOnMerchantRole)
                    && (GlobalCurrentUserState.Instance.IsTurnOnMerchantRole == true || GlobalCurrentUserState.Instance.HaveAdminPinCode != true
                    || GlobalCurrentUserState.Instance.VerifiedAdminPinCode == true))) && !IsOrderSourceFiltering && HasThongKeData;


        /// <summary>
        /// Holds every order kept by ProcessOrderHistory for the selected day. It is rebuilt in
        /// place on the UI thread, never replaced.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<MerchantOrder> _orders = new();

        /// <summary>
        /// Subset of Orders that FilterOrders rebuilds in place on each filter or search change.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<MerchantOrder> _filteredOrders = new();

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private bool _isLoadingSpFOrderBtn;

        /// <summary>
        /// Set from the full list in ProcessOrderHistory, but FilterOrders runs right after in the
        /// same dispatcher call and sets it from the filtered count.
        /// </summary>
        [ObservableProperty]
        private bool _hasOrders;

        [ObservableProperty]
        private decimal _doanhThu;

        /// <summary>
        /// Number of non-canceled orders: the kept total minus cancelCount. It still includes
        /// negative RESTO entries.
        /// </summary>
        [ObservableProperty]
        private int _tongSoLuongDonhang;

        [ObservableProperty]
        private int _soDonHangHuy;

        [ObservableProperty]
        private ObservableCollection<ThongKeItem> _thongKeData = new();

        /// <summary>
        /// Every load or dialog failure in this class is reported here. Each message stays visible
        /// for three seconds.
        /// </summary>
        public SnackbarMessageQueue SnackbarMessageQueue { get; } = new SnackbarMessageQueue(TimeSpan.FromSeconds(3));

        [ObservableProperty]
        private bool _hasThongKeData;

        /// <summary>
        /// Set to the result of the revenue-hiding permission check. When true, the RESTO slice is
        /// left out of ThongKeData.
        /// </summary>
        [ObservableProperty]
        private bool _hideTongDoanhThu;

        [ObservableProperty]
        private string _searchingOrderCode = string.Empty;

        /// <summary>
        /// Turning this off clears the search text and resets the source filter to "All", via
        /// OnIsOrderSourceFilteringChanged.
        /// </summary>
        [ObservableProperty]
        private bool _isOrderSourceFiltering;

        /// <summary>
        /// True only when a non-blank search matched nothing while Orders is non-empty. A source
        /// filter that empties the list without search text leaves it false.
        /// </summary>
        [ObservableProperty]
        private bool _isSearchEmpty;

        /// <summary>
        /// Backing field for SelectedHistoryDate. It starts at today and is written only through
        /// the clamping setter.
        /// </summary>
        private DateTime? _selectedHistoryDate = DateTime.Today;

        /// <summary>
        /// Must hold one of the Value strings from PrepareDanhSachOrderSourceFilter. FilterOrders
        /// treats null as "All" and any unknown string as match-all.
        /// </summary>
        [ObservableProperty]
        private string _orderSourceFilter = "All";

        [ObservableProperty]
        private ObservableCollection<OrderSourceFilterItem> _danhSachOrderSourceFilter = new();

        /* BEGIN merged order tooltip */
        [ObservableProperty]
        private bool _showMergedTooltip;

        /// <summary>
        /// Order whose merge details the merged-order tooltip would show.
        /// </summary>
        [ObservableProperty]
        private MerchantOrder? _selectedMergedOrder;
        /* END merged order tooltip */

        public LichSuPageVM(IPageNavigationService navigationService, IOrderService orderService)
        {
            // Filter items are built first so the source picker has its list before any load
            // finishes.
            _navigationService = navigationService;
            _orderService = orderService;
            // Fills the picker list before the first load, so FilterOrders can match the default
            // "All".
            PrepareDanhSachOrderSourceFilter();

            // Copies the initial today value into _selectedDate, because the property setter,
            // which normally keeps them in step, has not run yet.
            _selectedDate = SelectedHistoryDate?.Date;

            // Lắng nghe sự kiện thay đổi của GlobalCurrentUserState
            PropertyChangedEventManager.AddHandler(
                GlobalCurrentUserState.Instance,
                OnGlobalUserStateChanged,
                String.Empty);

            // Tải dữ liệu khi khởi tạo trang
            LoadOrderHistoryAsync();
        }

        /// <summary>
        /// The singleton raises this for all its properties, because the handler was registered
        /// with an empty property name. Only the four inputs of CanShowDoanhThu cause a re-raise
        /// here.
        /// </summary>
        private void OnGlobalUserStateChanged(object? sender, PropertyChangedEventArgs e)
        {
            var propertyName = e.PropertyName;

            if (propertyName == nameof(GlobalCurrentUserState.HaveAdminPinCode)
                || propertyName == nameof(GlobalCurrentUserState.VerifiedAdminPinCode)
                || propertyName == nameof(GlobalCurrentUserState.Permissions)
                || propertyName == nameof(GlobalCurrentUserState.IsTurnOnMerchantRole))
            {
                // CanShowDoanhThu has no backing field, so bindings only see a new value when this
                // notification is raised.
                OnPropertyChanged(nameof(CanShowDoanhThu));
            }
        }

        /// <summary>
        /// Clears first, so calling it again does not add duplicates. Each Value must match a case
        /// in the FilterOrders switch, and list order is the order the picker shows.
        /// </summary>
        private void PrepareDanhSachOrderSourceFilter()
        {
            DanhSachOrderSourceFilter.Clear();
            DanhSachOrderSourceFilter.Add(new OrderSourceFilterItem { Label = "Tất cả đơn", Value = "All" });
            DanhSachOrderSourceFilter.Add(new OrderSourceFilterItem { Label = "Đơn Grab", Value = "GRAB" });
            DanhSachOrderSourceFilter.Add(new OrderSourceFilterItem { Label = "Đơn SPF", Value = "SPF" });
            DanhSachOrderSourceFilter.Add(new OrderSourceFilterItem { Label = "Đơn Befood", Value = "BEFOOD" });
            DanhSachOrderSourceFilter.Add(new OrderSourceFilterItem { Label = "Đơn KDelivery", Value = "KDLRY" });
            DanhSachOrderSourceFilter.Add(new OrderSourceFilterItem { Label = "Xanh Ngon", Value = "XANH" });
            DanhSachOrderSourceFilter.Add(new OrderSourceFilterItem { Label = "Đơn Shopee", Value = "SHOPEE" });
            DanhSachOrderSourceFilter.Add(new OrderSourceFilterItem { Label = "Đơn TikTok Shop", Value = "TIKTOK" });
            DanhSachOrderSourceFilter.Add(new OrderSourceFilterItem { Label = "Tại quán", Value = "RESTO" });
            DanhSachOrderSourceFilter.Add(new OrderSourceFilterItem { Label = "Website", Value = "WEBSITE" });
            DanhSachOrderSourceFilter.Add(new OrderSourceFilterItem { Label = "Đơn hoàn thành", Value = "Completed_Order" });
            DanhSachOrderSourceFilter.Add(new OrderSourceFilterItem { Label = "Đơn hủy", Value = "Cancel_Order" });
            DanhSachOrderSourceFilter.Add(new OrderSourceFilterItem { Label = "Khoản chi", Value = "Expense" });
        }

        /// <summary>
        /// Entry point for automatic loads. It stops early when a manual SPF refresh is running or
        /// the MANAGE_LICH_SU_DON permission is missing, and in those cases IsLoading is never
        /// touched.
        /// </summary>
        private async Task LoadOrderHistoryAsync()
        {
            if (_isManualSpfRefreshing)
            {
                return;
            }

            if (!Helper.CheckPermission(GlobalCurrentUserState.Instance.Permissions, MerchantRolePermission.MANAGE_LICH_SU_DON, GlobalCurrentUserState.Instance.IsTurnOnMerchantRole))
            {
                return;
            }

            // Set before the fetch-time stamp and the try block, so the finally always clears it
            // once loading has started.
            IsLoading = true;

            // Stores the fetch start as Unix milliseconds in the shared state, before the
            // request's outcome is known.
            GlobalCurrentUserState.Instance.LichSuDonHangLastFetch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            try
            {
                // 1️⃣ KIỂM TRA ĐIỀU KIỆN SPF: IsTurnOnSpfClient == true
                bool spfClientEnabled = GlobalCurrentUserState.Instance.IsTurnOnSpfClient == true;
                // Prefetch is used only when the SPF client is on and this flag is not true. A
                // null flag counts as false.
                bool isFootSpfClientPart = GlobalCurrentUserState.Instance.IsFoSpfCliPart == true;

                if (spfClientEnabled && !isFootSpfClientPart)
                {
                    // ✓ CÓ SPF CONNECTORS - chuẩn bị prefetch SPF orders
                    await LoadOrderHistoryWithPrefetchSpfAsync(false);
                    // Automatic path: passes false, so no live SPF calls are made and only
                    // placeholder entries are sent.
                    return;
                }
                else
                {
                    // ✗ SPF CLIENT bị TURN OFF - tải bình thường
                    await LoadOrderHistoryV2Async();
                    // Either branch returns, and the finally below still resets both loading
                    // flags.
                    return;
                }
            }
            catch (Exception ex)
            {
                // Reached only by exceptions thrown outside the inner methods' own try blocks,
                // since both inner paths report their own errors.
                SnackbarMessageQueue.Enqueue($"Lỗi khi tải lịch sử đơn hàng: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
                // Also cleared here because the prefetch method may set it; both flags end false
                // after each automatic load.
                IsLoadingSpFOrderBtn = false;
            }
        }

        /// <summary>
        /// Tải lịch sử đơn hàng V2 (KHÔNG prefetch SPF)
        /// </summary>
        private async Task LoadOrderHistoryV2Async()
        {
            try
            {
                // A null _selectedDate is passed through as is; the service decides which day that
                // means.
                var historyDto = await _orderService.GetOrderHistoryAsync(_selectedDate);

                // A null result is reported to the user, and the current lists and totals stay as
                // they were.
                if (historyDto == null)
                {
                    SnackbarMessageQueue.Enqueue("Lỗi khi tải lịch sử đơn hàng, vui lòng thử lại");
                    return;
                }

                ProcessOrderHistory(historyDto);
            }
            catch (Exception ex)
            {
                SnackbarMessageQueue.Enqueue($"Lỗi khi tải lịch sử đơn hàng: {ex.Message}");
            }
        }

        /// <summary>
        /// Tải lịch sử đơn hàng với prefetch SPF
        /// </summary>
        private async Task LoadOrderHistoryWithPrefetchSpfAsync(bool isManualSpfCalled)
        {
            // Only the manual path lights the SPF button spinner; RefreshSpfOrders also sets it
            // and later clears it.
            if (isManualSpfCalled)
                IsLoadingSpFOrderBtn = true;

            // Read from the shared state on each call, so connector changes apply to the next
            // load.
            var spfConnectors = GlobalCurrentUserState.Instance.ConnectorsSpf;
            var spfClientEnabled = GlobalCurrentUserState.Instance.IsTurnOnSpfClient;

            // Kiểm tra connectors
            if (spfConnectors == null || spfConnectors.Count == 0 || spfClientEnabled != true)
            {
                // With no connectors, or with the SPF client not explicitly enabled, the request
                // degrades to a plain history fetch.
                await LoadOrderHistoryV2Async();
                return;
            }

            try
            {
                /* BEGIN helper lọc duplicated spf entityMerchantIds */

                var calledEntityIds = new HashSet<string>();
                // Removes connectors whose merchantId was already seen, keeping the first.
                // Example: connectors with ids A, A, B, empty give A, B, empty. An empty or null
                // id always passes and later yields a null result.
                var uniqueConnectors = spfConnectors
                    .Where(connector =>
                    {
                        if (string.IsNullOrEmpty(connector.merchantId)) return true;
                        string entityId = connector.merchantId;

                        if (calledEntityIds.Contains(entityId))
                        {
                            return false;
                        }
                        calledEntityIds.Add(entityId);
                        return true;
                    })
                    .ToList();

                /* END helper lọc duplicated spf entityMerchantIds */

                object?[] spfResults;

                // With no selected day, the current local time is used to build the date range.
                var selectedDateToUse = _selectedDate ?? DateTime.Now;

                // Nếu là manual SPF call thì sẽ gọi lấy spf prefetch order từ nguồn kia
                // Ngược lại, tận dụng nguồn thuần được set trong ở background job tự động
                if (isManualSpfCalled)
                {
                    // Starts one request per unique connector at once. Task.WhenAll returns
                    // results in task order, so spfResults[i] stays aligned with
                    // uniqueConnectors[i] for the loop below.
                    var prefetchTasks = uniqueConnectors
                    .Select(async connector =>
                    {
                        if (string.IsNullOrEmpty(connector.merchantId))
                        {
                            return null;
                        }

                        // Computed inside each task from the same day; its fromDate and toDay
                        // bound the SPF history request.
                        var dateRange = Helper.GetBangkokRange(selectedDateToUse);

                        return await HelperForSPF.GetSpfOrdersHistoryAsync(
                            connector.HeadersMap,
                            connector.merchantId,
                            connector.merchantTokenKey,
                            dateRange.fromDate,
                            dateRange.toDay,
                            connector.restaurantId,
                            connector.merchantRealId,
                            connector.historyUrl,

                            GlobalCurrentUserState.Instance.RetrySpfDonLichSu,
                            GlobalCurrentUserState.Instance.SpfClientSign,
                            GlobalCurrentUserState.Instance.SpfClientSignReuseTimes,
                            GlobalCurrentUserState.Instance.UsingSpfAlternativeProvider,

                            GlobalCurrentUserState.Instance.UsingSpfGateway,
                            GlobalCurrentUserState.Instance.UsingSpfThirdV,
                            GlobalCurrentUserState.Instance.UsingSpfSecondV,
                            GlobalCurrentUserState.Instance.NumberOfSecondV);
                    })
                    .ToList();

                    // If any connector's request throws, this await throws and the outer catch
                    // reports it. No history request is sent in that case.
                    spfResults = await Task.WhenAll(prefetchTasks);
                }
                else
                {
                    // Automatic path: builds, without any network call, one placeholder per
                    // connector in the same order. Each carries the connector's merchantId and an
                    // empty order array, and is encoded like a real response.
                    spfResults = uniqueConnectors
                    .Select(connector => {
                        if (string.IsNullOrEmpty(connector.merchantId))
                        {
                            return null;
                        }
                        return new
                        {
                            e = 0,
                            c = "fail",
                            entityId = connector.merchantId,
                            d = "fail",
                            h = new
                            {
                                success = false,
                                message = "",
                                page = 0,
                                totalPages = 0,
                                orders = Array.Empty<object>()
                            }
                        };
                    })
                    .ToArray();
                }

                // Gzip + Base64 + Construct final request body
                var spfPart = new MerchantPrefetchOrder();

                // Keys entries by connectorIdx, not by list position. Connectors dropped as
                // duplicates get no entry at all, while empty-id connectors get an explicit null.
                for (int i = 0; i < uniqueConnectors.Count; i++)
                {
                    var connector = uniqueConnectors[i];
                    // Index alignment with uniqueConnectors relies on Select keeping order in both
                    // branches above.
                    var spfResponse = spfResults[i];

                    if (spfResponse == null)
                    {
                        // The key is kept with a null value, so that connector still appears in
                        // the payload without data.
                        spfPart.SpfConnectorToPrefetchOrderJson[connector.connectorIdx] = null;
                        continue;
                    }

                    // Each response becomes UTF-8 JSON text, then gzip bytes, then a Base64
                    // string, so the value fits in the request model as a string.
                    string jsonData = JsonSerializer.Serialize(spfResponse);
                    byte[] rawBytes = Encoding.UTF8.GetBytes(jsonData);

                    // Disposed at the end of the loop body, after its bytes have been read.
                    using var compressedStream = new System.IO.MemoryStream();
                    using (var gzipStream = new System.IO.Compression.GZipStream(
                        compressedStream, 
                        System.IO.Compression.CompressionMode.Compress))
                    {
                        // The inner using block disposes the GZipStream before ToArray below;
                        // disposal writes the gzip trailer, and without it the copied bytes would
                        // be incomplete.
                        gzipStream.Write(rawBytes, 0, rawBytes.Length);
                    }
                    
                    // Base64 of the finished gzip stream. A repeated connectorIdx overwrites the
                    // earlier entry.
                    spfPart.SpfConnectorToPrefetchOrderJson[connector.connectorIdx] = Convert.ToBase64String(compressedStream.ToArray());
                }

                // Final API call
                var historyDto = await _orderService.GetOrderHistoryWithPrefetchAsync(spfPart, _selectedDate);

                // On success the result goes through the same ProcessOrderHistory path as the
                // plain fetch.
                if (historyDto != null)
                {
                    ProcessOrderHistory(historyDto);
                }
                else
                {
                    // On a null result the lists and totals stay as they were.
                    SnackbarMessageQueue.Enqueue("Lỗi khi tải lịch sử đơn hàng, vui lòng thử lại");
                }
            }
            catch (Exception ex)
            {
                SnackbarMessageQueue.Enqueue($"Lỗi khi tải lịch sử đơn hàng: {ex.Message}");
            }
        }

        /// <summary>
        /// Walks the history once. It keeps orders, counts cancels and adds non-canceled revenue
        /// per source, then pushes everything to bound properties in one dispatcher call.
        /// </summary>
        private void ProcessOrderHistory(MerchantOrderHistoryDto historyDto)
        {
            // Read once; the temporary-order hiding setting is checked against it for each order.
            var appSettings = GlobalCurrentUserState.Instance.AppSetings;

            var allOrders = new List<MerchantOrder>();
            decimal grabFoodTotal = 0;
            decimal spfTotal = 0;
            decimal kDeliveryTotal = 0;
            decimal befoodTotal = 0;
            decimal xanhTotal = 0;
            decimal shopeeTotal = 0;
            decimal tiktokTotal = 0;
            decimal restoTotal = 0;
            int cancelCount = 0;
            int totalCount = 0;

            // A null order list is treated as empty, so the UI is cleared and every total becomes
            // zero.
            var historyOrders = (historyDto.orders ?? new List<MerchantOrder>());
            foreach (var order in historyOrders)
            {
                // Effect when the setting is on: a temporary order is dropped only if it is
                // canceled (DA_HUY), and a non-canceled temporary order is still kept and counted.
                if (Helper.IsHideTemporaryOrderHistory(appSettings))
                {
                    // Nếu hàm isHideTemporaryOrderHistory return true -> thiết lập setting hide những đơn already merged (merged)
                    if (order.temporaryOrder == true)
                    {
                        // Đơn tạm đã hủy thì bỏ qua
                        if (!(order.temporaryOrder == true && order.orderStatus != MerchantOrderStatus.DA_HUY))
                        {
                            continue;
                        }
                    }
                }

                // From here on the order is listed and counted, even if the revenue branches below
                // skip it.
                allOrders.Add(order);
                totalCount++;

                // Canceled orders add no revenue; they only raise cancelCount.
                if (order.orderStatus != MerchantOrderStatus.DA_HUY)
                {
                    // Tính giá trị cho thanh toán Ship cho cửa hàng ăn trực tiếp //////////////////////////////////////////////////////////////////// Cod1

                    decimal shippingFee = CalculateShippingFee(order);

                    // Hàm cho tính tổng doanh thu
                    if (Helper.IsGrabOrder(order.orderSource))
                    {
                        // Grab totals use totalDisplay as is; the shipping fee is taken out only
                        // for KDelivery and RESTO.
                        grabFoodTotal += order.totalDisplay;
                    }
                    else if (Helper.IsSpfOrder(order.orderSource))
                    {
                        spfTotal += order.totalDisplay;
                    }
                    else if (Helper.IsKDeliveryOrder(order.orderSource))
                    {
                        // Example: totalDisplay 120000 with a cash shipping item priced 15000 adds
                        // 105000.
                        kDeliveryTotal += order.totalDisplay - shippingFee;
                    }
                    else if (Helper.IsBefoodOrder(order.orderSource))
                    {
                        befoodTotal += order.totalDisplay;
                    }
                    else if (Helper.IsXanhOrder(order.orderSource))
                    {
                        xanhTotal += order.totalDisplay;
                    }
                    else if (Helper.IsShopeeOrder(order.orderSource))
                    {
                        shopeeTotal += order.totalDisplay;
                    }
                    else if (Helper.IsTiktokOrder(order.orderSource))
                    {
                        // The source checks run in order and the first match wins, so each order
                        // lands in at most one total.
                        tiktokTotal += order.totalDisplay;
                    }
                    else if (Helper.IsRestoOrder(order.orderSource)
                        && order.totalDisplay < 0)
                    {
                        // nagative totalDisplay từ restaurant order tức là nó là khoản chi. tức là không phải doanh thu khoản thu
                        continue;
                    }
                    else if (Helper.IsRestoOrder(order.orderSource))
                    {
                        // Reached only for RESTO orders with totalDisplay of zero or more;
                        // negative ones were skipped above.
                        restoTotal += (order.totalDisplay - shippingFee);
                    }

                    ////////////////////////////////////////////////////////////////////// End Cod1
                }
                else
                {
                    // Canceled orders stay in Orders and in totalCount; the count of active orders
                    // is totalCount minus this.
                    cancelCount++;
                }
            }

            // Subtract Grab Ads fee from total revenue if applicable
            if (historyDto.grabAdsFee > 0)
            {
                // Only a positive fee is subtracted, and only from Grab. Example: Grab 500000 with
                // fee 20000 leaves 480000, and the chart's Grab slice shows the same net value.
                grabFoodTotal -= historyDto.grabAdsFee;
            }

            // Orders that match none of the source checks add nothing to this sum.
            var netRevenue = grabFoodTotal + spfTotal + kDeliveryTotal + befoodTotal + xanhTotal + shopeeTotal + tiktokTotal + restoTotal;

            // Update UI
            var allOrdersCountSnapshot = allOrders.Count;
            // Invoke runs synchronously on the UI thread, because the bound ObservableCollections
            // must be changed on the dispatcher thread. It also keeps all totals and lists
            // updating together.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Cleared and refilled instead of replaced, so bindings keep their collection
                // instance.
                Orders.Clear();
                foreach (var order in allOrders)
                {
                    Orders.Add(order);
                }

                DoanhThu = netRevenue;
                // Example: 12 kept orders with 2 canceled gives 10 orders and 2 cancels.
                TongSoLuongDonhang = totalCount - cancelCount;
                SoDonHangHuy = cancelCount;
                HasOrders = allOrdersCountSnapshot > 0;

                // Update thống kê
                ThongKeData.Clear();
                ThongKeData.Add(new ThongKeItem { Label = "GrabFood", Value = grabFoodTotal, Color = "#009FFF" });
                ThongKeData.Add(new ThongKeItem { Label = "SPFood", Value = spfTotal, Color = "#3BE9DE" });
                ThongKeData.Add(new ThongKeItem { Label = "KDelivery", Value = kDeliveryTotal, Color = "#FF7F97" });
                ThongKeData.Add(new ThongKeItem { Label = "Befood", Value = befoodTotal, Color = "#FFA500" });
                ThongKeData.Add(new ThongKeItem { Label = "Xanh", Value = xanhTotal, Color = "#32CD32" });
                if (FeatureState.Instance.AllowShopeeFeature)
                    ThongKeData.Add(new ThongKeItem { Label = "Shopee", Value = shopeeTotal, Color = "#EE4D2D" });
                if (FeatureState.Instance.AllowTiktokShopFeature)
                    ThongKeData.Add(new ThongKeItem { Label = "TikTok", Value = tiktokTotal, Color = "#161823" });

                // Check quyền
                var hasPms = Helper.CheckPermissionForHideRevenueTaiQuanLichSuAndShift(GlobalCurrentUserState.Instance.Permissions, GlobalCurrentUserState.Instance.IsTurnOnMerchantRole);

                // The RESTO slice is omitted when the hiding permission holds.
                if (!hasPms)
                    ThongKeData.Add(new ThongKeItem { Label = "Trực tiếp", Value = restoTotal, Color = "#C71585" });

                HideTongDoanhThu = hasPms;

                // Always true after this rebuild, since at least five slices are always added. Its
                // change handler re-raises CanShowDoanhThu.
                HasThongKeData = ThongKeData.Count > 0;

                // Reapplies the current source filter and search to the new Orders, so an active
                // filter survives a reload.
                FilterOrders();
            });
        }

        /// <summary>
        /// Tính phí Ship time
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private decimal CalculateShippingFee(MerchantOrder order)
        {
            // Sums matching item prices for one order; the result is subtracted only for KDelivery
            // and RESTO.
            var fee = 0m;
            // An order without an item list has no fee.
            if (order.items == null) return 0;

            foreach (var item in order.items)
            {
                // An item counts only when its name equals the literal shown, the order is cash,
                // and the shipper is not internal. A non-cash order therefore always gives 0.
                if (item.name == "Phí ship" && order.cash == true && !order.shipperInternal)
                {
                    // The discount price wins when positive. Example: discount 0 and original
                    // 15000 gives 15000; discount 10000 gives 10000.
                    fee += (item.fare.discount_price > 0) ? item.fare.discount_price : item.fare.original_price;
                }
            }
            return fee;
        }

        /// <summary>
        /// Lọc đơn hàng theo loại nguồn
        /// </summary>
        private void FilterOrders()
        {
            // Clears first and refills in place, keeping the collection instance bound by the
            // view.
            FilteredOrders.Clear();

            // Trimmed, so a query of only spaces counts as no search.
            var searchQuery = SearchingOrderCode?.Trim() ?? string.Empty;
            var filterValue = OrderSourceFilter ?? "All";

            // The source filter runs first and the search runs only on orders that pass it. Both
            // must match for an order to show.
            var filtered = Orders.Where(order =>
            {
                // Kiểm tra filter trước
                bool passesFilter = filterValue switch
                {
                    "All" => true,
                    "Completed_Order" => Helper.IsHoanThanhStatus(order.orderStatus),
                    "Cancel_Order" => Helper.IsCancelOrder(order.orderStatus),
                    "Expense" => Helper.IsExpenseOrder(order.orderSource, order.totalDisplay),
                    "GRAB" => Helper.IsGrabOrder(order.orderSource),
                    "SPF" => Helper.IsSpfOrder(order.orderSource),
                    "KDLRY" => Helper.IsKDeliveryOrder(order.orderSource),
                    "BEFOOD" => Helper.IsBefoodOrder(order.orderSource),
                    "XANH" => Helper.IsXanhOrder(order.orderSource),
                    "SHOPEE" => Helper.IsShopeeOrder(order.orderSource),
                    "TIKTOK" => Helper.IsTiktokOrder(order.orderSource),
                    "RESTO" => order.orderSource == MerchantOrderSource.RESTO,
                    "WEBSITE" => order.orderSource == MerchantOrderSource.WEBSITE,
                    _ => true
                };

                // Orders rejected by the source filter are never checked against the search text.
                if (!passesFilter) return false;

                // Kiểm tra search query
                if (!string.IsNullOrWhiteSpace(searchQuery))
                {
                    // Lower-casing both sides makes the match case-insensitive. A partial
                    // substring is enough, as in "12" matching an order id that contains it.
                    var query = searchQuery.ToLower();
                    // Null fields count as no match rather than throwing. An order matches if any
                    // of the three fields contains the query.
                    return (order.displayOrderId?.ToLower().Contains(query) ?? false)
                        || (order.customer?.name?.ToLower().Contains(query) ?? false)
                        || (order.fromOriginalOrderIds?.ToLower().Contains(query) ?? false);
                }

                return true;
            });

            foreach (var order in filtered)
            {
                FilteredOrders.Add(order);
            }

            // Overrides the value ProcessOrderHistory set, so HasOrders tracks what is shown, not
            // what was loaded.
            HasOrders = FilteredOrders.Count > 0;
            IsSearchEmpty = !string.IsNullOrWhiteSpace(searchQuery) && FilteredOrders.Count == 0 && Orders.Count > 0;
        }

        /// <summary>
        /// Update UI when SearchingOrderCode changes
        /// </summary>
        /// <param name="value"></param>
        partial void OnSearchingOrderCodeChanged(string value)
        {
            // Runs on every text change, so the list narrows as the user types.
            FilterOrders();
        }

        /// <summary>
        /// Update UI when OrderSourceFilter changes
        /// </summary>
        /// <param name="value"></param>
        partial void OnOrderSourceFilterChanged(string value)
        {
            // Runs after each picker change, including the reset to "All" done by refresh and
            // filter toggling.
            FilterOrders();
        }

        partial void OnHasThongKeDataChanged(bool value)
        {
            // Keeps CanShowDoanhThu in step, since it depends on HasThongKeData.
            OnPropertyChanged(nameof(CanShowDoanhThu));
        }

        partial void OnIsOrderSourceFilteringChanged(bool value)
        {
            // Each reset below fires its own change handler, so FilterOrders can run twice here.
            if (!value)
            {
                // Tắt filter: 
                // 1. Clear search
                SearchingOrderCode = string.Empty;
                // 2. Reset về All
                OrderSourceFilter = "All";
            }
            // Raised whether filtering turns on or off, since CanShowDoanhThu hides revenue while
            // filtering.
            OnPropertyChanged(nameof(CanShowDoanhThu));
        }

        /// <summary>
        /// Clears search and filter first, so the reloaded list shows every order.
        /// </summary>
        [RelayCommand]
        private async Task RefreshOrders()
        {
            // Reset search khi refresh
            SearchingOrderCode = string.Empty;
            // Setting these triggers FilterOrders on the old Orders before the reload replaces
            // them.
            OrderSourceFilter = "All";
            // Subject to the same early exits as automatic loads: no permission, or a manual SPF
            // refresh in progress.
            await LoadOrderHistoryAsync();
        }

        /// <summary>
        /// Gọi API lấy prefetch order from requested SPF entityId để response lại cập nhật. Mục đích tăng rate limit call request
        /// </summary>
        /// <returns></returns>
        [RelayCommand]
        private async Task RefreshSpfOrders()
        {
            // Ignores the command while any load or manual refresh is in progress, so presses
            // during a fetch are dropped.
            if (IsLoading || IsLoadingSpFOrderBtn || _isManualSpfRefreshing)
                return;

            // Same SPF eligibility test as LoadOrderHistoryAsync. When it fails the command does
            // nothing and shows no message.
            if (GlobalCurrentUserState.Instance.IsTurnOnSpfClient == true
                && GlobalCurrentUserState.Instance.IsFoSpfCliPart != true)
            {
                try
                {
                    // Set before the await, so loads started meanwhile by a date change or refresh
                    // return at once.
                    _isManualSpfRefreshing = true;
                    IsLoadingSpFOrderBtn = true;
                    IsLoading = true;

                    // Passes true, so live SPF requests run for each unique connector before the
                    // history call.
                    await LoadOrderHistoryWithPrefetchSpfAsync(true);
                }
                finally
                {
                    // The finally clears the guard and both flags, even when the prefetch throws.
                    _isManualSpfRefreshing = false;
                    IsLoadingSpFOrderBtn = false;
                    IsLoading = false;
                }
            }
        }

        [RelayCommand]
        private void ClearSearch()
        {
            // Triggers OnSearchingOrderCodeChanged, which reapplies the filter with no search
            // text.
            SearchingOrderCode = string.Empty;
        }

        [RelayCommand]
        private async Task NavigateToDetail(MerchantOrder order)
        {
            // A null parameter from the binding opens nothing.
            if (order == null) return;

            bool isGrab = Helper.CheckGrabOrder(order.orderSource);
            bool isBefood = Helper.IsBefoodOrder(order.orderSource);
            bool isKDelivery = Helper.CheckKDeliveryOrder(order.orderSource);

            // Goes straight to detail for sources other than Grab, Befood and KDelivery, and for
            // Grab or Befood orders already marked full. KDelivery always goes on to the
            // status-code check below.
            if ((!isGrab && !isBefood && !isKDelivery) || (order.isFullEntity && !isKDelivery))
            {
                GoToDetail(order);
                return;
            }

            // Handle detail fetching for Grab/KDelivery/Befood if needed
            if (isGrab || isBefood)
            {
                try
                {
                    IsLoading = true;

                    // A connectorIdx that is not a number falls back to 0.
                    int connectorIdx = int.TryParse(order.connectorIdx, out var res) ? res : 0;
                    var detailDto = await _orderService.GetOrderDetailsAsync(order.orderId, order.orderSource.ToString(), connectorIdx);

                    // A null detail result leaves the user on the list with no message.
                    if (detailDto != null)
                    {
                        // Keeps the list order's invoice when the fetched detail lacks one, so the
                        // detail page still shows it.
                        if (detailDto.electronicInvoice == null && order.electronicInvoice != null)
                        {
                            detailDto.electronicInvoice = order.electronicInvoice;
                        }
                        GoToDetail(detailDto);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    IsLoading = false;
                }
            }
            else if (isKDelivery)
            {
                // statusCode 1 calls the status-change service first and opens the detail page
                // with the returned order. Any other code, including null, opens the list order as
                // is.
                if (order.statusCode == 1) // Chỉ thực hiện change status khi đó là non-completed delivery. 
                {
                    try
                    {
                        IsLoading = true;

                        // The Value read is safe here because the check above guarantees
                        // statusCode is 1.
                        var response = await _orderService.KDeliveryChangeStatusAsync(
                            order.orderId,
                            order.statusCode.Value,
                            order.connectorIdx);

                        if (response != null)
                        {
                            if (response.electronicInvoice == null && order.electronicInvoice != null)
                            {
                                // Same invoice carry-over as the Grab and Befood path.
                                response.electronicInvoice = order.electronicInvoice;
                            }
                            GoToDetail(response);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        IsLoading = false;
                    }
                }
                else if (order.statusCode != 1)
                {
                    // The else-if test is always true when reached, so this covers every
                    // statusCode other than 1, including null.
                    GoToDetail(order);
                }
            }
        }

        /// <summary>
        /// Wraps the order with a fixed source-page tag, so the detail page receives the list page
        /// as its origin.
        /// </summary>
        private void GoToDetail(MerchantOrder order)
        {
            var detailParams = new DetailNavigationParameter
            {
                SourcePage = "LichSu",
                MerchantOrder = order
            };
            _navigationService.NavigateTo<Detail, DetailNavigationParameter>(detailParams);
        }

        /// <summary>
        /// Hiển thị thông tin merged
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        [RelayCommand]
        private async Task ShowMergedInfo(MerchantOrder order)
        {
            // Non-merged orders and null are ignored, so the command is safe to bind on every row.
            if (order == null || order.isMergedOrder != true) return;

            try
            {
                // Khởi tạo popup (UserControl trực tiếp)
                var dialog = new MergedOrderInfoDialog
                {
                    DataContext = order // Truyền trực tiếp DataContext
                };

                // Generate danh sách mã hiển thị trước khi hiển thị dialog
                var dynamicOrderIdsDisplay = MergedOrderInfoDialog.GetMergedOrderIds(order);
                // The id list is computed from the order and set directly on the dialog's list,
                // not through the DataContext binding.
                dialog.MergedOrderIdsList.ItemsSource = dynamicOrderIdsDisplay;

                // Show DialogHost with identified identifier "RootDialog"
                await MaterialDesignThemes.Wpf.DialogHost.Show(dialog, "RootDialog");
            }
            catch (Exception ex)
            {
                // Any error building or showing the dialog is shown in the snackbar instead of
                // propagating out of the command.
                SnackbarMessageQueue.Enqueue($"Lỗi hiển thị thông tin: {ex.Message}");
            }
        }
    }
}
