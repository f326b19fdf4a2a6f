using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.ViewModels.DialogViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.ViewModels.PageViewModels;

/// <summary>
/// ViewModel cho trang Tại Quầy (POS) - Đa đơn hàng
/// </summary>
public partial class TaiQuanPageVM : ObservableObject
{
    // Nudge khi danh sách ở tab giảm giá tăng thêm do khách hàng has voucher riêng
    private HashSet<string> _prevPhoneOfferKeys = new();

    [ObservableProperty]
    private ObservableCollection<RestoCategoryDishes> _categories = new();
    [ObservableProperty]
    private ObservableCollection<RestoDish> _filteredDishes = new();

    /// <summary>Một phần FilteredDishes để UI không phải thêm từng ~200 nút một lúc.</summary>
    [ObservableProperty]
    private ObservableCollection<RestoDish> _visibleFilteredDishes = new();
    [ObservableProperty]
    private string _searchQuery = string.Empty;
    [ObservableProperty]
    private string _activeLeftTab = "menuTab";
    [ObservableProperty]
    private ObservableCollection<MerchantOrder> _dineInOrders = new();
    [ObservableProperty]
    private ObservableCollection<MerchantOrder> _filteredDineInOrders = new();
    [ObservableProperty]
    private string _searchingDineInOrderCode = string.Empty;

    public ObservableCollection<string> ReadyOrderIds { get; } = new();

    [ObservableProperty]
    private string _kitchenSortType = KitchenOrderSortStorage.Get("kitchen_order_sort_type_don_bep");

    // Panel phải – Trạng thái bàn
    [ObservableProperty]
    private ObservableCollection<TableMapItem> _tableMapItems = new();

    // Panel phải – Giỏ hàng
    [ObservableProperty]
    private ObservableCollection<RestoOrderDish> _cartItems = new();

    [ObservableProperty]
    private ObservableCollection<RestoOrderDiscount> _cartDiscounts = new();

    /// <summary>
    /// Dialog sửa biến thể / bếp — Load trạng thái đã chỉnh sửa trên dòng in LABEL bếp (ưu tiên phía trên, giống modal chi tiết đơn).
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DetailPrintEditedOptionRow> _taiQuanPrintEditedModalOptions = new();

    private readonly List<(DetailPrintEditedOptionRow Row, PropertyChangedEventHandler Handler)> _taiQuanPrintEditedHandlers = new();

    [ObservableProperty]
    private string _orderComment = string.Empty;

    /// <summary>In khi có đơn mới (kitchen / bếp): một lần / orderId.</summary>
    private readonly HashSet<string> _previousTaiQuanDisplayOrderIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _autoPrintedOrderIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _autoPrintedAdditionOrderIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _autoPrintedLabelOrderIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _autoPrintedAdditionLabelOrderIds = new(StringComparer.Ordinal);

    private Dictionary<RestoOrderDish, double> _originalDishQuantities = new();

    // Panel phải – Tài xế
    [ObservableProperty]
    private string _activeRightTab = "order";
    [ObservableProperty]
    private string _deliveryCustomerName = string.Empty;
    [ObservableProperty]
    private string _deliveryCustomerPhone = string.Empty;
    [ObservableProperty]
    private string _deliveryCustomerEmail = string.Empty;
    [ObservableProperty]
    private string _deliveryAddress = string.Empty;
    [ObservableProperty]
    private string _shippingCostInput = string.Empty;
    [ObservableProperty]
    private string _manualDiscountAmount = string.Empty;
    [ObservableProperty]
    private string _manualDiscountMode = "fixed"; // "percentage" or "fixed"

    public bool IsBlockAddDiscountManual
    {
        get
        {
            var state = GlobalCurrentUserState.Instance;
            return state.IsTurnOnMerchantRole == true
                && Helper.CheckPermission(state.Permissions, MerchantRolePermission.BLOCK_ADD_DISCOUNT_MANUAL_ORDER_TAI_QUAN, state.IsTurnOnMerchantRole);
        }
    }

    /// <summary>Preview tiền giảm theo % trong ô nhập giảm giá thủ công.</summary>
    public string PercentagePreviewText
    {
        get
        {
            // Returns "0 đ" unless in percentage mode with a value in (0, 100]; e.g. 15 on a
            // 200,000 total shows "30,000 đ".
            if (ManualDiscountMode != "percentage" || string.IsNullOrEmpty(ManualDiscountAmount)) return "0 đ";
            if (decimal.TryParse(ManualDiscountAmount, out decimal p) && p > 0 && p <= 100)
            {
                var total = GetTotalExcludeDiscount(true);
                // Math.Round on decimal uses banker's rounding, so 12,500.5 becomes 12,500.
                return $"{Math.Round(total * p / 100):N0} đ";
            }
            return "0 đ";
        }
    }

    // Kho dữ liệu (Chưa phân loại)
    private List<RestoDiscount> _availableDiscounts = new();
    private List<RestoDiscount> _shippingDiscounts = new();

    /// <summary>Danh sách phụ thu trả về từ API thực đơn (GET /api/restaurants/menu). Dùng để áp phụ thu vào đơn khi tạo (theo món nào bật phụ thu).</summary>
    private List<RestoSurcharge> _menuSurcharges = new();

    private List<RestoDish> _allDishes = new();

    [ObservableProperty]
    private ObservableCollection<RestoDiscount> _discountsDishToShow = new();

    [ObservableProperty]
    private ObservableCollection<RestoDiscount> _discountsShippingToShow = new();

    private static string DiscountOfferKey(RestoDiscount d)
        => d.id != 0 ? d.id.ToString() : (d.code ?? d.name ?? string.Empty);

    private void UpdateDiscountNudge(IReadOnlyCollection<RestoDiscount> offers)
    {
        var incomingKeys = offers.Select(DiscountOfferKey).ToHashSet();
        var newCount = incomingKeys.Count(k => !_prevPhoneOfferKeys.Contains(k));
        // The baseline is replaced before the empty check, so an empty result also clears it and
        // the next non-empty result counts every offer as new.
        _prevPhoneOfferKeys = incomingKeys;
        // An empty offer list hides the nudge but keeps the just-set (empty) baseline instead of
        // resetting it again.
        if (incomingKeys.Count == 0) { ResetDiscountNudge(false); return; }
        if (newCount > 0)
        {
            DiscountNudgeCount   = newCount;
            // Incremented on every batch of new offers so a binding can restart its animation even
            // when the count equals the previous one.
            DiscountNudgeKey++;
            // Suppress the red dot if the discount tab is already the active tab
            HasUnseenDiscountNudge = ActiveRightTab != "discount";
        }
    }

    private void ResetDiscountNudge(bool resetBaseline = true)
    {
        if (resetBaseline) _prevPhoneOfferKeys = new HashSet<string>();
        HasUnseenDiscountNudge = false;
        DiscountNudgeCount     = 0;
    }

    /// <summary>Ghép danh sách base trước, bổ sung khoản ưu đãi ĐT chưa có (dedupe code).</summary>
    private static List<RestoDiscount> MergeDiscountLists(
        IReadOnlyList<RestoDiscount> baseList,
        IEnumerable<RestoDiscount> extra)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var merged = new List<RestoDiscount>();
        foreach (var d in baseList)
        {
            // Offers with a blank code are keyed by id under an "id:" prefix so they cannot
            // collide with a real code; codes compare case-insensitively after trimming, so
            // "sale10" and " SALE10" count as one.
            string key = string.IsNullOrWhiteSpace(d.code) ? $"id:{d.id}" : d.code!.Trim();
            if (seen.Add(key))
                merged.Add(d);
        }
        // Base entries are added first, so when a phone offer shares a code with a base offer the
        // base one is kept and the phone one is dropped.
        foreach (var d in extra)
        {
            string key = string.IsNullOrWhiteSpace(d.code) ? $"id:{d.id}" : d.code!.Trim();
            if (seen.Add(key))
                merged.Add(d);
        }
        return merged;
    }

    /// <summary>
    /// Chỉ cộng giá giỏ (discountPrice, nếu không có thì price) cho các dòng có <c>dishId</c> một trong <paramref name="dishIds"/>.
    /// </summary>
    private static decimal GetTotalForSpecificBuyDishIds(
        IEnumerable<RestoOrderDish> cartItems,
        List<long> dishIds)
    {
        if (dishIds == null || dishIds.Count == 0)
            return 0;

        var idSet = new HashSet<long>(dishIds);
        decimal sum = 0;
        foreach (var d in cartItems)
        {
            // d.name is read before the null check on the next line, so a null entry in the cart
            // throws here rather than being skipped.
            if (string.Equals(d.name, "Phí ship", StringComparison.OrdinalIgnoreCase))
                continue;
            if (d == null || !d.dishId.HasValue || !idSet.Contains(d.dishId.Value))
                continue;
            // price and discountPrice are already line totals (unit x quantity), so each line adds
            // its amount once, e.g. lines of 60,000 and 45,000 give 105,000.
            sum += d.discountPrice ?? d.price;
        }
        return sum;
    }

    /// <summary>
    /// Mức tối thiểu so với giỏ cho kiểm tra diskcount:
    /// <list type="bullet">
    /// <item>Ưu đãi SHIP: theo tổng ship.</item>
    /// <item>MUA: tổng các món trong <c>appliedSpecificBuyDishIds</c> khi API trả danh sách; nếu tổng bằng 0 thì dùng toàn giỏ.</item>
    /// <item>Còn lại: giảm lên toàn giỏ <paramref name="totalExcludeDiscount"/>.</item>
    /// </list>
    /// </summary>
    private decimal GetCapAmountForDiscountCheck(
        RestoDiscountCheckResponse result,
        decimal totalShipping,
        decimal totalExcludeDiscount)
    {
        // Shipping offers are capped by the shipping total alone, before any specific-dish rule is
        // considered.
        if (result.isShippingDiscount == true)
            return totalShipping;

        var specificIds = result.appliedSpecificBuyDishIds;
        if (specificIds != null && specificIds.Count > 0)
        {
            var subtotal = GetTotalForSpecificBuyDishIds(CartItems, specificIds);
            // A zero subtotal (none of the listed dishes in the cart) falls back to the whole cart
            // total instead of capping the discount at 0.
            return subtotal > 0 ? subtotal : totalExcludeDiscount;
        }

        return totalExcludeDiscount;
    }

    /// <summary>
    /// Lấy thêm ưu đãi theo số điện thoại khách và ghép vào danh sách ưu đãi hiển thị.
    /// </summary>
    public async Task RefreshDiscountsForCustomerPhoneAsync(bool forceRefresh = false)
    {
        string phone = (DeliveryCustomerPhone ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(phone) || !Helper.IsValidVietnamPhoneNumber(phone))
        {
            // Clearing the remembered phone forces a real fetch the next time a valid number is
            // entered, even if it is the same number as before.
            _lastFetchedDiscountsPhoneNormalized = null;
            ResetDiscountNudge();
            // New collections are assigned rather than cleared in place so the generated
            // property-changed notification fires and bindings rebind.
            DiscountsDishToShow       = new ObservableCollection<RestoDiscount>(_availableDiscounts);
            DiscountsShippingToShow   = new ObservableCollection<RestoDiscount>(_shippingDiscounts);
            OnPropertyChanged(nameof(HasDiscountsDish));
            OnPropertyChanged(nameof(HasDiscountsShipping));
            return;
        }

        // Skips the network call when the trimmed phone matches the last successful fetch;
        // forceRefresh bypasses this.
        if (!forceRefresh && string.Equals(phone, _lastFetchedDiscountsPhoneNormalized, StringComparison.Ordinal))
            return;

        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the collection
            // assignments below require.
            var fromApi = await _dineInService.GetDiscountsAvailableForPhoneAsync(phone).ConfigureAwait(true)
                          ?? new List<RestoDiscount>();
            var extraDish = fromApi.Where(d => d.isShippingDiscount != true).ToList();
            var extraShip = fromApi.Where(d => d.isShippingDiscount == true).ToList();

            DiscountsDishToShow = new ObservableCollection<RestoDiscount>(
                MergeDiscountLists(_availableDiscounts, extraDish));
            DiscountsShippingToShow = new ObservableCollection<RestoDiscount>(
                MergeDiscountLists(_shippingDiscounts, extraShip));

            OnPropertyChanged(nameof(HasDiscountsDish));
            OnPropertyChanged(nameof(HasDiscountsShipping));
            // Recorded only after a successful merge, so a failed call leaves the phone eligible
            // for a retry.
            _lastFetchedDiscountsPhoneNormalized = phone;

            // The phone may have changed while awaiting; the nudge is updated only if the result
            // still belongs to the number now entered.
            if (string.Equals((DeliveryCustomerPhone ?? string.Empty).Trim(), phone, StringComparison.Ordinal))
                UpdateDiscountNudge(fromApi);
        }
        catch (Exception)
        {
        }
    }

    [ObservableProperty]
    private ObservableCollection<RestoSalesProgram> _salesProgramsEligible = new();
    public List<PromoDishItem> SelectedPromos { get; private set; } = new();
    private readonly SemaphoreSlim _taiQuanPrintSemaphore = new(1, 1);
    private readonly SemaphoreSlim _taiQuanAdditionPrintSemaphore = new(1, 1);
    private readonly SemaphoreSlim _taiQuanLabelPrintSemaphore = new(1, 1);
    private readonly SemaphoreSlim _taiQuanAdditionLabelPrintSemaphore = new(1, 1);

    /// <summary>Snackbar dùng chung cho trang POS (Tại quầy): lỗi in / thông báo ngắn.</summary>
    public SnackbarMessageQueue SnackbarMessageQueue { get; } = new(System.TimeSpan.FromSeconds(3));

    private string _lastPromoCheckCustomerPhone = string.Empty;

    /// <summary>
    /// An order counts as being edited only when it carries a server id greater than 0; a draft
    /// without an id counts as new.
    /// </summary>
    public bool IsEditingOrder => _editingOrder != null && _editingOrder.id != null && _editingOrder.id > 0;

    /// <summary>Quyền BLOCK_REDUCE_DISH_TAI_QUAN — chỉ áp dụng khi đang sửa đơn (bán tại quầy).</summary>
    private bool IsBlockReduceDish()
    {
        // The reduce-dish block never applies while creating a new order, only when an existing
        // one is edited.
        if (!IsEditingOrder)
            return false;
        var state = GlobalCurrentUserState.Instance;
        return state.IsTurnOnMerchantRole == true
               && Helper.CheckPermission(state.Permissions, MerchantRolePermission.BLOCK_REDUCE_DISH_TAI_QUAN,
                   state.IsTurnOnMerchantRole);
    }

    /// <summary>Đơn đã lưu trên server và không phải đơn tạm (temporaryOrder != true).</summary>
    public bool IsPersistedNonTemporaryOrder => _editingOrder != null && _editingOrder.id is > 0 && _editingOrder.temporaryOrder != true;

    /// <summary>Ẩn nút Lưu nháp khi đang sửa đơn đã lưu (temporaryOrder == false); hiển thị khi tạo mới hoặc tiếp tục nháp tạm thời.</summary>
    public bool ShowSaveDraftButton => !IsPersistedNonTemporaryOrder;

    /// <summary>
    /// When true, AreTaiQuanActionButtonsEnabled returns true unconditionally.
    /// Otherwise returns true when the cart has items, no order is being created and the menu is not loading.
    /// </summary>
    public bool ForceRenderRightPanel { get; set; } = false;
    /// <summary>
    /// Read-only computed property; the UI sees changes only when something raises a notification
    /// for this name.
    /// </summary>
    public bool AreTaiQuanActionButtonsEnabled => ForceRenderRightPanel || (CartItems.Count > 0 && !IsCreatingOrder && !IsLoadingMenu);
    // Panel trái – Bàn
    [ObservableProperty]
    private ObservableCollection<RestoTable> _tables = new();

    // ==================== BẾP STATE ====================
    // Lưu trạng thái gốc của các món trong đơn. Chỉ những món được tick mới được cập nhật lên server.
    private readonly Dictionary<string, HashSet<string>> _bepSelectedItemIds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<string>> _bepOriginalItemIds = new(StringComparer.Ordinal);

    /// <summary>Số lượng làm xong (Hoàn thành bếp) — key: orderId → (itemId → qty). Lưu ở máy, từ dialog bếp.</summary>
    private readonly Dictionary<string, Dictionary<string, int>> _bepPartialReadyQuantities = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, int>> _bepOriginalReadyQuantities = new(StringComparer.Ordinal);

    // Panel phải
    [ObservableProperty]
    private ObservableCollection<RestoOrderSurcharge> _cartSurcharges = new();

    public TaiQuanPageVM(
        IDineInService dineInService,
        IPageNavigationService navigationPageService,
        IOrderService orderService,
        IPrinterService printerService,
        ILabelPrinterService labelPrinterService,
        IAudioService audioService,
        IFirebasePrintingRequestService firebasePrintingRequestService)
    {
        _dineInService = dineInService;
        _navPageService = navigationPageService;
        _orderService = orderService;
        _printerService = printerService;
        _labelPrinterService = labelPrinterService;
        _audioService = audioService;
        _firebasePrintingRequestService = firebasePrintingRequestService;
        // Polls the dine-in order list every 15 seconds, running the callback on the WPF
        // dispatcher.
        _autoReloader = new RestoOrderAutoReloader(
            AutoReloadDineInOrdersAsync,
            TimeSpan.FromMilliseconds(15000),
            System.Windows.Application.Current.Dispatcher);

        _searchDebounceTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        // The timer is stopped before filtering so one burst of typing triggers a single
        // ApplyFilter 250 ms after the last restart.
        _searchDebounceTimer.Tick += (s, e) =>
        {
            _searchDebounceTimer.Stop();
            ApplyFilter();
        };
        // Subscribes to the initial cart-discount collection; later replacements must go through
        // this method to move the handler.
        AttachCartDiscountsCollectionChanged(_cartDiscounts);
        RefreshTaiQuanKitchenRoleFromGlobalState();
        // These handlers attach to singletons and are never removed in this class, so the
        // singletons keep this instance alive.
        GlobalCurrentUserState.Instance.PropertyChanged += GlobalUserState_PropertyChanged;
        GlobalCurrentUserState.Instance.PropertyChanged += GlobalUserState_PrinterPropertyChanged;
        FeatureState.Instance.PropertyChanged += FeatureState_PropertyChanged;
    }

    /// <summary>
    /// Đồng bộ vai trò bếp & chế độ máy với GlobalCurrentUserState.
    /// </summary>
    private void GlobalUserState_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(GlobalCurrentUserState.Permissions)
            or nameof(GlobalCurrentUserState.IsTurnOnMerchantRole)
            or nameof(GlobalCurrentUserState.IsSubAccount))
        {
            RefreshTaiQuanKitchenRoleFromGlobalState();
            OnPropertyChanged(nameof(IsBlockAddDiscountManual));
        }
        else if (e.PropertyName == nameof(GlobalCurrentUserState.IsTurnOnKitchenManualAcceptOrderSorting))
        {
            OnPropertyChanged(nameof(IsTurnOnKitchenManualAcceptOrderSorting));
        }
    }

    // Cập nhật listener Firebase khi thiết lập máy in hoặc người dùng thay đổi
    private void GlobalUserState_PrinterPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(GlobalCurrentUserState.PrinterSetting)
            or nameof(GlobalCurrentUserState.PrinterLabelSetting)
            or nameof(GlobalCurrentUserState.AdditionPrinterSettings)
            or nameof(GlobalCurrentUserState.CurrentUserId))
        {
            UpdateFirebaseListenerState();
        }

        // Restarts polling with the new user id only if polling is already running; a stopped
        // poller stays stopped.
        if (e.PropertyName == nameof(GlobalCurrentUserState.CurrentUserId) && _autoReloader.IsRunning)
            _autoReloader.Start(GlobalCurrentUserState.Instance.CurrentUserId);
    }

    private void FeatureState_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FeatureState.AllowDonHangTaiQuan))
        {
            UpdateFirebaseListenerState();
        }
    }

    public void RefreshTaiQuanKitchenRoleFromGlobalState()
    {
        var state = GlobalCurrentUserState.Instance;
        bool isKitchen = Helper.CheckPermissionForBepRole(state.Permissions, state.IsTurnOnMerchantRole);
        // Assigned only on change to avoid redundant notifications.
        if (IsBepKitchenRole != isKitchen)
            IsBepKitchenRole = isKitchen;

        var resolved = ResolveTaiQuanHostMode();
        // HostMode is notified only when the resolved mode differs from the last one sent, or on
        // the first call.
        if (_lastNotifiedHostMode is null || _lastNotifiedHostMode.Value != resolved)
        {
            _lastNotifiedHostMode = resolved;
            OnPropertyChanged(nameof(HostMode));
        }

        OnPropertyChanged(nameof(ShowCloseShiftInHeader));
        OnPropertyChanged(nameof(ShowAddExpenseInHeader));
    }

    /// <summary>Nhãn header / cờ bếp / ẩn Trạng thái bàn (Firebase) phụ thuộc cùng quyền tài khoản bếp.</summary>
    private void NotifyBepUiBindings()
    {
        OnPropertyChanged(nameof(DineInOrderCountLabel));
        OnPropertyChanged(nameof(ShowRestoDonTaiQuanOrderList));
        OnPropertyChanged(nameof(ShowBepOrderList));
        OnPropertyChanged(nameof(IsTableMapTabVisible));
        OnPropertyChanged(nameof(ShowDineInFilterControls));
    }

    /// <summary>
    /// Sub không phải BẾP: SubAccountOrderList. Sub + BẾP: SubAccountBep. Còn lại: FullTablet.
    /// </summary>
    private static TaiQuanHostMode ResolveTaiQuanHostMode()
    {
        var state = GlobalCurrentUserState.Instance;
        bool sub = state.IsSubAccount == true;
        bool isKitchen = Helper.CheckPermissionForBepRole(state.Permissions, state.IsTurnOnMerchantRole);

        // A sub-account's mode depends on the kitchen role; any non-sub account gets FullTablet
        // whatever its role.
        if (sub && !isKitchen)
            return TaiQuanHostMode.SubAccountOrderList;
        if (sub && isKitchen)
            return TaiQuanHostMode.SubAccountBep;
        return TaiQuanHostMode.FullTablet;
    }

    private void AttachCartDiscountsCollectionChanged(ObservableCollection<RestoOrderDiscount> value)
    {
        // Unhooks the previous collection first so a replaced collection no longer bumps the token
        // and is not kept alive by the handler.
        if (_cartDiscountsCollectionChangedSubscription != null)
            _cartDiscountsCollectionChangedSubscription.CollectionChanged -= CartDiscounts_CollectionChanged;
        _cartDiscountsCollectionChangedSubscription = value;
        value.CollectionChanged += CartDiscounts_CollectionChanged;
        // Bumped on attach as well, so swapping the whole collection counts as a change.
        BumpCartDiscountsChangeToken();
    }

    private void CartDiscounts_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => BumpCartDiscountsChangeToken();

    private void BumpCartDiscountsChangeToken() => CartDiscountsChangeToken++;

    public async Task LoadDataAsync()
    {
        // The flag is set before the awaits, so a second call during loading returns at once and a
        // failed load is never retried by this method.
        if (_isInitialized) return;
        _isInitialized = true;

        // Menu and order loads are caught separately so a menu failure still lets orders load and
        // polling start.
        try
        {
            await LoadMenuAsync();
        }
        catch (Exception)
        {
        }

        try
        {
            await LoadDineInOrdersAsync();
        }
        catch (Exception)
        {
        }

        // Polling and the Firebase listener start only when the dine-in feature is on at first
        // load.
        if (FeatureState.Instance.AllowDonHangTaiQuan)
        {
            _autoReloader.Start(GlobalCurrentUserState.Instance.CurrentUserId);
            UpdateFirebaseListenerState();
        }
    }

    public void StopPolling() => _autoReloader.Stop();

    private async Task AutoReloadDineInOrdersAsync()
    {
        // The poller stops itself once the feature is turned off; turning it back on does not
        // restart it here.
        if (!FeatureState.Instance.AllowDonHangTaiQuan)
        {
            _autoReloader.Stop();
            return;
        }
        // Waits up to 20 seconds, checking every 50 ms, for a load already in progress, then
        // reloads anyway.
        var waitUntil = DateTime.UtcNow.AddMilliseconds(20000);
        while (IsLoadingOrders && DateTime.UtcNow < waitUntil)
            await Task.Delay(50);
        await LoadDineInOrdersAsync();
    }
}
