using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.ViewModels.DialogViewModels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralvelia.ViewModels.PageViewModels;

/// <summary>
/// Trường, hằng số và thuộc tính tính toán dùng chung cho các phần của TaiQuanPageVM.
/// </summary>
public partial class TaiQuanPageVM : ObservableObject
{
    // ==================== Hằng số ====================
    /// <summary>Một lượt tải đơn tại quán bị hủy sau 20 giây.</summary>
    private const int DINE_IN_API_TIMEOUT_MS = 20000;
    /// <summary>Số món thêm mỗi lần cuộn gần cuối danh sách thực đơn.</summary>
    private const int DISHES_BATCH_LOAD_COUNT = 40;
    /// <summary>Số món thêm mỗi đợt khi hiện dần thực đơn (đợt đầu cố định 6 món).</summary>
    private const int DISHES_PROGRESSIVE_BATCH_COUNT = 24;

    private const string OrderHasDiscountTitle = "Đơn hàng đang có giảm giá";
    private const string MsgDiscountAddDish = "Thêm món sẽ xóa các giảm giá đã áp dụng cho đơn. Bạn có muốn tiếp tục không?";
    private const string MsgDiscountEditDish = "Sửa món sẽ xóa các giảm giá đã áp dụng cho đơn. Bạn có muốn tiếp tục không?";
    private const string MsgDiscountRemoveDish = "Xóa món sẽ xóa các giảm giá đã áp dụng cho đơn. Bạn có muốn tiếp tục không?";
    private const string MsgDiscountQtyIncrease = "Tăng số lượng sẽ xóa các giảm giá đã áp dụng cho đơn. Bạn có muốn tiếp tục không?";
    private const string MsgDiscountQtyDecrease = "Giảm số lượng sẽ xóa các giảm giá đã áp dụng cho đơn. Bạn có muốn tiếp tục không?";
    private const string MsgDiscountChangePromo = "Đổi chương trình khuyến mãi sẽ xóa các giảm giá đã áp dụng cho đơn. Bạn có muốn tiếp tục không?";

    // ==================== Dịch vụ ====================
    private readonly IDineInService _dineInService;
    private readonly IPageNavigationService _navPageService;
    private readonly IOrderService _orderService;
    private readonly IPrinterService _printerService;
    private readonly ILabelPrinterService _labelPrinterService;
    private readonly IAudioService _audioService;
    private readonly IFirebasePrintingRequestService _firebasePrintingRequestService;

    /// <summary>Tự tải lại danh sách đơn tại quán theo chu kỳ.</summary>
    private readonly RestoOrderAutoReloader _autoReloader;
    /// <summary>Debounce ô tìm món.</summary>
    private readonly DispatcherTimer _searchDebounceTimer;

    // ==================== Trạng thái ====================
    private bool _isInitialized;
    private TaiQuanHostMode? _lastNotifiedHostMode;
    private ObservableCollection<RestoOrderDiscount>? _cartDiscountsCollectionChangedSubscription;
    private string? _lastFetchedDiscountsPhoneNormalized;

    // Đơn đang sửa và dấu vân tay món chính lúc mở sửa
    private RestoOrder? _editingOrder;
    private bool _isEditingTempOrder;
    private long? _snapshotOrderId;
    private string? _editedOrderMainDishSnapshotKey;

    /// <summary>Món trong giỏ đang quyết định bàn/dịch vụ được tự chọn.</summary>
    private long? _autoPickTrackedDishId;

    // Hàng đợi tự in
    private bool _isAutoPrintingOrder;
    private bool _isAutoPrintingAddition;
    private bool _isAutoPrintingLabel;
    private bool _reloadDineInOrdersAfterCurrentLoad;

    // Kiểm tra chương trình KM
    private bool _isCheckingPromo;
    private bool _promoRecheckPending;

    // Modal in món đã sửa / yêu cầu in sau khi lưu
    private MerchantOrder? _merchantOrderAfterSaveForPrint;
    private bool _navigateAfterTaiQuanPrintIsFromWeb;
    private MerchantOrder? _pendingOrderAfterRequestPrint;
    private bool _pendingIsFromWebAfterRequestPrint;

    /// <summary>Trạng thái tab Giao hàng lúc mở tab, để hỏi áp dụng/hủy khi rời tab.</summary>
    private DeliveryTabSnapshot? _deliveryTabSnapshot;

    private sealed class DeliveryTabSnapshot
    {
        public string DeliveryCustomerName { get; init; } = string.Empty;
        public string DeliveryCustomerPhone { get; init; } = string.Empty;
        public string DeliveryCustomerEmail { get; init; } = string.Empty;
        public string DeliveryAddress { get; init; } = string.Empty;
        public double DeliveryAddressLat { get; init; }
        public double DeliveryAddressLng { get; init; }
        public DateTime? ExpectedDeliveryTime { get; init; }
        public string ShippingCostInput { get; init; } = string.Empty;
        public bool IsShipperInternal { get; init; }
        public bool HasShippingCost { get; init; }
        public long? DeliveryContactBookId { get; init; }
        /// <summary>Phí ship dòng hàng hóa (menu option); dùng khi <see cref="HasShippingCost"/> false nhưng có trên đơn.</summary>
        public decimal? ShippingFeeFromCartDish { get; init; }
    }

    // ==================== Thuộc tính quan sát ====================
    [ObservableProperty]
    private RestoCategoryDishes? _selectedCategory;

    [ObservableProperty]
    private bool _isLoadingMenu;

    // ==================== Thuộc tính tính toán ====================
    public TaiQuanHostMode HostMode => ResolveTaiQuanHostMode();

    /// <summary>Nút Đóng ca: bật ca và đang có ca mở; tài khoản bếp không đóng ca.</summary>
    public bool ShowCloseShiftInHeader => !IsBepKitchenRole && IsTurnOnShift && !IsNotStartingShift;

    /// <summary>Nút Khoản chi / Sổ công nợ: ẩn với tài khoản bếp và khi bật ca mà chưa mở ca.</summary>
    public bool ShowAddExpenseInHeader => !IsBepKitchenRole && !(IsTurnOnShift && IsNotStartingShift);

    /// <summary>Bếp đang ở tab đơn hàng: hiện danh sách đơn bếp, ẩn panel phải.</summary>
    public bool ShowBepOrderList => IsBepKitchenRole && ActiveLeftTab == "ordersTab";

    public bool ShowRestoDonTaiQuanOrderList => !IsBepKitchenRole && ActiveLeftTab == "ordersTab";

    public bool IsTableMapTabVisible => !IsBepKitchenRole;

    /// <summary>Bộ lọc/tìm mã đơn trên header: khi xem danh sách đơn.</summary>
    public bool ShowDineInFilterControls => HostMode == TaiQuanHostMode.SubAccountOrderList || ActiveLeftTab == "ordersTab";

    public string DineInOrderCountLabel => IsBepKitchenRole
        ? $"Đơn bếp ({DineInOrders.Count})"
        : $"Đơn hàng ({DineInOrders.Count})";

    public bool IsTurnOnKitchenManualAcceptOrderSorting =>
        GlobalCurrentUserState.Instance.IsTurnOnKitchenManualAcceptOrderSorting == true;

    public bool HasDiscountsDish => DiscountsDishToShow.Count > 0;
    public bool HasDiscountsShipping => DiscountsShippingToShow.Count > 0;
    public bool HasFilteredDineInOrders => FilteredDineInOrders.Count > 0;

    public bool HasPromoPrograms => SalesProgramsEligible.Count > 0;
    public bool HasSelectedPromo => SelectedPromos.Count > 0;
    public bool HasMultipleSelectedPromos => SelectedPromos.Count > 1;

    /// <summary>Tổng giá các món KM được chọn (thêm vào đơn khi lưu), ví dụ món tặng 0 đ.</summary>
    public decimal SelectedPromoTotal => SelectedPromos.Sum(p => p.FinalPrice);

    public string SelectedPromoExtraText => HasMultipleSelectedPromos
        ? $"+{SelectedPromos.Count - 1} ưu đãi khác"
        : string.Empty;

    /// <summary>Số tiền cần thu: giỏ hàng (đã trừ giảm giá) + món KM + phụ thu.</summary>
    public decimal CartTotalWithSurcharges => CartTotal + SelectedPromoTotal + CartSurcharges.Sum(s => s.amount ?? 0);

    public bool IsPercentageMode => ManualDiscountMode == "percentage";

    public bool TaiQuanPrintEditedConfirmEnabled => TaiQuanPrintEditedModalOptions.Any(o => o.IsChecked);

    public DateTime MinSelectableDeliveryDate => DateTime.Today;
    public DateTime MaxSelectableDeliveryDate => DateTime.Today.AddDays(30);

    /// <summary>Đặt danh sách KM đang chọn; mục đầu tiên thành <see cref="SelectedPromo"/>.</summary>
    private void SetSelectedPromos(List<PromoDishItem> promoItems)
    {
        SelectedPromos = promoItems ?? new List<PromoDishItem>();
        var first = SelectedPromos.FirstOrDefault();
        // Same item: the change hook would not run, so it is called directly to refresh the totals.
        if (ReferenceEquals(SelectedPromo, first))
            OnSelectedPromoChanged(first);
        else
            SelectedPromo = first;
    }

    partial void OnDineInOrdersChanged(ObservableCollection<MerchantOrder> value)
    {
        OnPropertyChanged(nameof(DineInOrderCountLabel));
    }
}
