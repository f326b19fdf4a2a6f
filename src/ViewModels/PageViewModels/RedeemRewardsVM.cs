/*
 * Drives a page where a customer, identified by phone, views their loyalty wallet and point
 * history and trades points for a voucher or a free-dish reward. Initialize stores the customer
 * details and the optional host view model, and it must run before LoadInitialAsync, since every
 * service call uses the stored phone. LoadInitialAsync fetches the wallet, the redeemable items
 * and the first history page in parallel. The redeem flow then moves through the panel, the
 * confirm modal and the success modal, driven by the observable flags. After a successful
 * exchange, the apply commands hand the voucher code or the free dish to the host view model and
 * navigate back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.ViewModels.PageViewModels;

public partial class RedeemRewardsVM : ObservableObject
{
    /// <summary>
    /// Number of transactions requested per history page; page indexes start at 0.
    /// </summary>
    private const int PageSize = 10;
    
    /// <summary>
    /// Path prefix shared by all membership badge image URIs.
    /// </summary>
    private const string BadgeBase = "/Assets/Images/loyalty-point/";

    private readonly ICrmLoyaltyService _crmLoyaltyService;
    private readonly IPageNavigationService _navPageService;
    /// <summary>
    /// Optional; when null, free-dish rewards never get their gift dish names and images filled in.
    /// </summary>
    private readonly IDineInService? _dineInService;

    /// <summary>
    /// Menu dish id to display info, filled once from the dine-in menu; success modals and dish
    /// lists only show gift dishes whose ids are found here.
    /// </summary>
    private readonly Dictionary<long, GiftDishDisplay> _dishInfoMap = new();

    /// <summary>
    /// Set by Initialize and forwarded unchanged into exchange requests and free-dish application.
    /// </summary>
    private string _customerName = null!;
    private string _customerEmail = null!;
    private string _customerAddress = null!;
    private double? _addressLat;
    private double? _addressLng;
    private long? _contactBookId;

    /// <summary>
    /// Set only after a menu load succeeds, so a failed load is retried on the next
    /// LoadGiftDishInfoAsync call.
    /// </summary>
    private bool _isMenuLoadedForGiftDishes;

    [ObservableProperty]
    private string _displayPhone = string.Empty;

    [ObservableProperty]
    private Ralvelia.Models.CrmLoyaltyPointWallet? _loyaltyWallet;

    [ObservableProperty]
    private bool _isLoadingWallet = true;

    [ObservableProperty]
    private bool _isLoadingPrograms;

    [ObservableProperty]
    private bool _isLoadingHistory = true;

    [ObservableProperty]
    private bool _isLoadingMoreHistory;

    [ObservableProperty]
    private bool _isExchanging;

    [ObservableProperty]
    private string _membershipTitle = "—";

    [ObservableProperty]
    private string _membershipAccentHex = "#8E9AAF";

    /// <summary>
    /// Starts with the same grey as the null-wallet state in ApplyWallet, so the page looks
    /// consistent before and after a missing wallet is applied.
    /// </summary>
    [ObservableProperty]
    private System.Windows.Media.Brush _membershipAccentBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(142, 154, 175));

    [ObservableProperty]
    private string _membershipBadgeImageUri = BadgeBase + "NewbieBadge.png";

    [ObservableProperty]
    private System.Windows.Media.Brush _badgeRingBackground = CreateBadgeRingBrush("#c0d7ff", "#537dfc");

    [ObservableProperty]
    private string _totalPointFormatted = "0";

    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<CrmLoyaltyPointTransaction> _transactions = [];

    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<CrmLoyaltyPointExchangeDishDto> _availableDishes = [];

    [ObservableProperty]
    private bool _hasMoreHistory = true;

    [ObservableProperty]
    private int _historyPage;

    [ObservableProperty]
    private bool _isRedeemPanelOpen;

    [ObservableProperty]
    private bool _isConfirmOpen;

    [ObservableProperty]
    private bool _isSuccessOpen;

    [ObservableProperty]
    private Ralvelia.Models.CrmLoyaltyPointExchangeDishDto? _pendingExchangeDish;

    [ObservableProperty]
    private Ralvelia.Models.CrmExchangePointResult? _lastExchangeResult;

    [ObservableProperty]
    private Ralvelia.Models.CrmLoyaltyPointExchangeDishDto? _lastRedeemedDish;

    [ObservableProperty]
    private bool _isSuccessFreeDish;

    [ObservableProperty]
    private string _successTitle = "Đổi voucher thành công!";

    [ObservableProperty]
    private string _successMessage = "Áp dụng voucher vào đơn hàng hiện tại?";

    [ObservableProperty]
    private string _successApplyButtonText = "Áp dụng";

    [ObservableProperty]
    private bool _showSuccessSkipButton = true;

    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<GiftDishDisplay> _successGiftDishes = [];

    [ObservableProperty]
    private bool _isRefreshingHistory;

    [ObservableProperty]
    private bool _showEmptyWalletMessage;

    [ObservableProperty]
    private bool _showEmptyTransactionsMessage;

    [ObservableProperty]
    private string _transactionCountCaption = string.Empty;

    [ObservableProperty]
    private bool _showTransactionCount;

    [ObservableProperty]
    private bool _hasWalletData;

    [ObservableProperty]
    private bool _isApplyingVoucher;

    private string _phone = string.Empty;
    /// <summary>
    /// Host page model that the apply commands push results into; when it is null, both apply
    /// commands only show a warning.
    /// </summary>
    private TaiQuanPageVM? _hostTaiQuanVm;

    public RedeemRewardsVM(
        ICrmLoyaltyService crmLoyaltyService,
        IPageNavigationService navPageService,
        IDineInService? dineInService = null)
    {
        _crmLoyaltyService = crmLoyaltyService;
        _navPageService = navPageService;
        _dineInService = dineInService;
    }

    public void Initialize(RedeemRewardsNavigationParameter p)
    {
        // The phone is trimmed once here, and that trimmed value is what every later wallet,
        // history and exchange call uses.
        _phone = p.PhoneNumber.Trim();
        DisplayPhone = _phone;
        _customerName = p.CustomerName;
        _customerEmail = p.CustomerEmail;
        _customerAddress = p.CustomerAddress;
        _addressLat = p.AddressLat;
        _addressLng = p.AddressLng;
        _contactBookId = p.ContactBookId;
        _hostTaiQuanVm = p.HostTaiQuanVm;
    }

    /// <summary>
    /// Starts all three requests before awaiting any, so the page waits for the slowest one rather
    /// than the sum of all three; ConfigureAwait(true) keeps the property updates on the UI thread.
    /// </summary>
    public async Task LoadInitialAsync()
    {
        IsLoadingWallet = true;
        IsLoadingPrograms = true;
        IsLoadingHistory = true;

        var walletTask = _crmLoyaltyService.FindLoyaltyWalletAsync(_phone);
        var dishesTask = _crmLoyaltyService.GetLoyaltyPointExchangeDishesAvailableAsync();
        HistoryPage = 0;
        var historyTask = _crmLoyaltyService.GetLoyaltyPointTransactionsAsync(_phone, 0, PageSize);

        // After WhenAll, the individual awaits below return already-completed results without
        // waiting again.
        await Task.WhenAll(walletTask, dishesTask, historyTask).ConfigureAwait(true);

        var wallet = await walletTask.ConfigureAwait(true);
        ApplyWallet(wallet);

        var dishes = await dishesTask.ConfigureAwait(true);
        if (dishes is not null)
        {
            // Gift dish info is filled in before the collection is assigned, so the bound list
            // shows complete items on its first render.
            await LoadGiftDishInfoAsync(dishes).ConfigureAwait(true);
            AvailableDishes = new System.Collections.ObjectModel.ObservableCollection<CrmLoyaltyPointExchangeDishDto>(
                dishes.OrderByDescending(d => d.PointPrice));
        }
        else
            AvailableDishes = [];
        IsLoadingPrograms = false;

        var historyPage = await historyTask.ConfigureAwait(true);
        Transactions = new System.Collections.ObjectModel.ObservableCollection<CrmLoyaltyPointTransaction>(historyPage?.Content ?? []);
        // HasMoreHistory is false both when the request returned null and when the server marks
        // the page as the last one.
        HasMoreHistory = historyPage is not null && !historyPage.Last;
        // The loading flags are cleared before RefreshTransactionUiHints runs, because that method
        // hides the empty-list message while history is still loading.
        IsLoadingWallet = false;
        IsLoadingHistory = false;
        RefreshTransactionUiHints();
    }

    /// <summary>
    /// Maps a wallet, or its absence, onto every membership display property; a null wallet resets
    /// them to the default grey look and shows the empty-wallet message.
    /// </summary>
    private void ApplyWallet(Ralvelia.Models.CrmLoyaltyPointWallet? wallet)
    {
        LoyaltyWallet = wallet;
        if (wallet is null)
        {
            HasWalletData = false;
            MembershipTitle = "—";
            MembershipAccentHex = "#8E9AAF";
            MembershipAccentBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(142, 154, 175));
            MembershipBadgeImageUri = BadgeBase + "NewbieBadge.png";
            BadgeRingBackground = CreateBadgeRingBrush("#c0d7ff", "#537dfc");
            TotalPointFormatted = "0";
            ShowEmptyWalletMessage = true;
            return;
        }

        HasWalletData = true;
        ShowEmptyWalletMessage = false;
        var visual = GetLevelVisual(wallet.CrmLoyaltyLevelType);
        MembershipTitle = visual.Name;
        MembershipAccentHex = visual.AccentHex;
        // The accent hex comes from GetLevelVisual, so it is always one of its fixed colour
        // strings.
        MembershipAccentBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(visual.AccentHex)!;
        MembershipBadgeImageUri = visual.BadgeRelativePath;
        BadgeRingBackground = CreateBadgeRingBrush(visual.BadgeGradientStartHex, visual.BadgeGradientEndHex);
        // Formats the points with two decimals in Vietnamese culture; for example 1234.5 becomes
        // "1.234,50".
        TotalPointFormatted = wallet.TotalPoint.ToString("N2", new CultureInfo("vi-VN"));
    }

    /// <summary>
    /// Builds a diagonal two-stop gradient from the top-left to the bottom-right corner; Freeze
    /// makes the brush immutable, which lets WPF share it and skip change tracking.
    /// </summary>
    private static System.Windows.Media.LinearGradientBrush CreateBadgeRingBrush(string startHex, string endHex)
    {
        var brush = new System.Windows.Media.LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(1, 1),
        };
        var startColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(startHex);
        var endColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(endHex);
        brush.GradientStops.Add(new System.Windows.Media.GradientStop(startColor, 0.0));
        brush.GradientStops.Add(new System.Windows.Media.GradientStop(endColor, 1.0));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Recomputes the derived list hints from the current Transactions count; for example, 3 items
    /// give the caption "3 giao dịch" and hide the empty message.
    /// </summary>
    private void RefreshTransactionUiHints()
    {
        ShowEmptyTransactionsMessage = !IsLoadingHistory && Transactions.Count == 0;
        ShowTransactionCount = Transactions.Count > 0;
        TransactionCountCaption = Transactions.Count > 0 ? $"{Transactions.Count} giao dịch" : string.Empty;
    }

    private sealed record LevelVisual(
        string Name,
        string AccentHex,
        string BadgeRelativePath,
        string BadgeGradientStartHex,
        string BadgeGradientEndHex);

    /// <summary>
    /// Known level codes map to their own badge and colours. Null, empty and "THANH_VIEN_MOI" share
    /// the blue newbie look. Any other code still gets the newbie badge, but with grey colours.
    /// </summary>
    private static LevelVisual GetLevelVisual(string levelType) =>
        levelType switch
        {
            "HANG_DONG" => new LevelVisual("Hạng Đồng", "#CD7F32", $"{BadgeBase}BronzeBadge.png", "#f4e1d2", "#d9a679"),
            "HANG_BAC" => new LevelVisual("Hạng Bạc", "#a9a9a9", $"{BadgeBase}SilverBadge.png", "#ebe8e8", "#c4c4c4"),
            "HANG_VANG" => new LevelVisual("Hạng Vàng", "#e3c105", $"{BadgeBase}GoldBadge.png", "#fff9e6", "#e8c70e"),
            "HANG_KIM_CUONG" => new LevelVisual("Hạng Kim Cương", "#d12600", $"{BadgeBase}DiamondBadge.png", "#fae0e0", "#e1574d"),
            "THANH_VIEN_MOI" or "" or null => new LevelVisual("Thành viên mới", "#567ac3", $"{BadgeBase}NewbieBadge.png", "#c0d7ff", "#537dfc"),
            _ => new LevelVisual("Thành viên mới", "#8E9AAF", $"{BadgeBase}NewbieBadge.png", "#8E9AAF", "#5D6D7E"),
        };

    [RelayCommand]
    private async Task OpenRedeemPanelAsync()
    {
        // The check returns early while the initial or a lazy load is in flight, so the panel does
        // not open over a loading list and a second fetch does not start.
        if (IsLoadingPrograms) return;

        IsRedeemPanelOpen = true;

        // Lazy-load danh sách quà nếu chưa có data
        if (AvailableDishes.Count == 0 && !IsLoadingPrograms)
        {
            // Marked as loading before the await, so a second tap during the fetch is stopped by
            // the guard above.
            IsLoadingPrograms = true;
            var dishes = await _crmLoyaltyService.GetLoyaltyPointExchangeDishesAvailableAsync().ConfigureAwait(true);
            if (dishes is not null)
            {
                await LoadGiftDishInfoAsync(dishes).ConfigureAwait(true);
                AvailableDishes = new System.Collections.ObjectModel.ObservableCollection<CrmLoyaltyPointExchangeDishDto>(
                    dishes.OrderByDescending(d => d.PointPrice));
            }
            IsLoadingPrograms = false;
        }
    }

    [RelayCommand]
    private void CloseRedeemPanel()
    {
        IsRedeemPanelOpen = false;
        IsConfirmOpen = false;
        PendingExchangeDish = null;
    }

    [RelayCommand]
    private async Task StartExchangeAsync(CrmLoyaltyPointExchangeDishDto dish)
    {
        // Items without an Id cannot be exchanged, because the request needs Id.Value.
        if (dish is null || dish.Id is null) return;
        if (!CanRedeem(dish))
        {
            await MaterialDialogHelper.ShowWarningAsync("Bạn không đủ điểm để đổi phần quà này.", "Thông báo");
            return;
        }
        // The chosen dish is kept until the user confirms or cancels; ConfirmExchangeAsync reads
        // it from here.
        PendingExchangeDish = dish;
        IsConfirmOpen = true;
    }

    [RelayCommand]
    private void CancelConfirm()
    {
        IsConfirmOpen = false;
        PendingExchangeDish = null;
    }

    [RelayCommand]
    private async Task ConfirmExchangeAsync()
    {
        var dish = PendingExchangeDish;
        // Exits silently when there is no pending dish or no phone, because the exchange request
        // needs both.
        if (dish is null || dish.Id is null) return;
        if (string.IsNullOrWhiteSpace(_phone)) return;

        IsExchanging = true;
        try
        {
            var request = new CrmExchangePointRequest
            {
                DishId = dish.Id.Value,
                CustomerPhone = _phone,
                CustomerName = _customerName,
                CustomerEmail = _customerEmail,
                CustomerAddress = _customerAddress,
                AddressLat = _addressLat is not 0 ? _addressLat : null,
                AddressLng = _addressLng is not 0 ? _addressLng : null,
            };

            var result = await _crmLoyaltyService.ExchangeLoyaltyPointDishAsync(request).ConfigureAwait(true);
            // A null result and an unsuccessful result both fall through to the same generic
            // warning, and the modals stay open.
            if (result is not null && result.Success)
            {
                // Close confirm modal first
                IsConfirmOpen = false;
                IsRedeemPanelOpen = false;

                // Refresh wallet & history
                var wallet = await _crmLoyaltyService.FindLoyaltyWalletAsync(_phone).ConfigureAwait(true);
                ApplyWallet(wallet);
                HistoryPage = 0;
                await ReloadHistoryFirstPageAsync().ConfigureAwait(true);

                LastExchangeResult = result;
                // The modal content is configured before PendingExchangeDish is cleared, using the
                // local copy of the dish.
                ConfigureSuccessModalFor(dish);
                PendingExchangeDish = null;
                IsSuccessOpen = true;
            }
            else
            {
                await MaterialDialogHelper.ShowWarningAsync("Vui lòng thử lại sau hoặc liên hệ hỗ trợ.", "Có lỗi xảy ra");
            }
        }
        finally
        {
            // Runs even if a service call throws, so the exchanging indicator is never left on.
            IsExchanging = false;
        }
    }

    [RelayCommand]
    private void CloseSuccess()
    {
        IsSuccessOpen = false;
        LastExchangeResult = null;
        LastRedeemedDish = null;
    }

    /// <summary>
    /// Switches the success modal between two modes. A free-dish reward gets the activation text, a
    /// single button and its gift dishes. A voucher gets an apply prompt with a skip button and no
    /// gift list.
    /// </summary>
    private void ConfigureSuccessModalFor(CrmLoyaltyPointExchangeDishDto dish)
    {
        LastRedeemedDish = dish;
        IsSuccessFreeDish = dish.IsFreeDishReward;

        if (IsSuccessFreeDish)
        {
            SuccessTitle = "Đổi món tặng thành công!";
            SuccessMessage = "Món tặng đã được kích hoạt cho khách. Quay lại giỏ hàng và chọn món ưu đãi để thêm vào đơn (nếu chưa có khách, hãy chọn khách ở mục Thông tin đặt hàng).";
            SuccessApplyButtonText = "Đồng ý";
            ShowSuccessSkipButton = false;
            // Uses GetGiftDishes, which builds a separate list and leaves the dish's own
            // GiftDishes untouched.
            SuccessGiftDishes = new System.Collections.ObjectModel.ObservableCollection<GiftDishDisplay>(GetGiftDishes(dish));
        }
        else
        {
            SuccessTitle = "Đổi voucher thành công!";
            SuccessMessage = "Áp dụng voucher vào đơn hàng hiện tại?";
            SuccessApplyButtonText = "Áp dụng";
            ShowSuccessSkipButton = true;
            SuccessGiftDishes = [];
        }
    }

    [RelayCommand]
    private async Task ApplyFreeDishToOrderAsync()
    {
        if (_hostTaiQuanVm is null)
        {
            await MaterialDialogHelper.ShowWarningAsync(
                "Không thể kích hoạt món tặng: hãy mở Đổi điểm từ tab Giao hàng (Tại quán).",
                "Thông báo");
            return;
        }

        IsApplyingVoucher = true;
        try
        {
            // Passes the stored customer details to the host, which performs the actual
            // activation; the modal is only closed and navigation only happens if this call
            // completes.
            await _hostTaiQuanVm.ApplyCrmRedeemFreeDishAsync(
                    _customerName,
                    _customerEmail,
                    _customerAddress,
                    _addressLat,
                    _addressLng,
                    _contactBookId)
                .ConfigureAwait(true);

            IsSuccessOpen = false;
            LastExchangeResult = null;
            LastRedeemedDish = null;
            _navPageService.GoBack(null);
        }
        finally
        {
            IsApplyingVoucher = false;
        }
    }

    [RelayCommand]
    private async Task ApplyVoucherToOrderAsync()
    {
        // Works on the discount code from the last exchange result; a missing or blank code makes
        // the command do nothing.
        var code = LastExchangeResult?.DiscountCode?.Trim();
        if (string.IsNullOrEmpty(code)) return;
        if (_hostTaiQuanVm is null)
        {
            await MaterialDialogHelper.ShowWarningAsync(
                "Không thể áp dụng mã vào giỏ: hãy mở Đổi điểm từ tab Giao hàng (Tại quán).",
                "Thông báo");
            return;
        }

        IsApplyingVoucher = true;
        try
        {
            var (ok, msg) = await _hostTaiQuanVm.ApplyCrmRedeemDiscountAsync(code).ConfigureAwait(true);
            if (!ok)
            {
                // On failure the success modal stays open, so the user can retry or close it.
                await MaterialDialogHelper.ShowWarningAsync(msg ?? "Không thể áp dụng mã.", "Thông báo");
                return;
            }

            // After the code is applied, the host reloads the customer's discounts before this
            // page navigates back to it.
            await _hostTaiQuanVm.RefreshDiscountsForCustomerPhoneAsync(true).ConfigureAwait(true);
            IsSuccessOpen = false;
            LastExchangeResult = null;
            _navPageService.GoBack(null);
        }
        finally
        {
            IsApplyingVoucher = false;
        }
    }

    [RelayCommand]
    private async Task LoadMoreHistoryAsync()
    {
        // Skips the request while there are no more pages or any history load is already running,
        // so pages are never appended twice.
        if (!HasMoreHistory || IsLoadingMoreHistory || IsLoadingHistory) return;

        IsLoadingMoreHistory = true;
        try
        {
            var nextPage = HistoryPage + 1;
            var page = await _crmLoyaltyService.GetLoyaltyPointTransactionsAsync(_phone, nextPage, PageSize).ConfigureAwait(true);
            // The page counter only advances after content arrives, so a null response causes the
            // same page to be requested again next time.
            if (page?.Content is null) return;

            foreach (var item in page.Content)
                Transactions.Add(item);

            // For example, with pages 0 and 1 loaded, HistoryPage is 1 and the next call requests
            // page 2 with 10 items.
            HistoryPage = nextPage;
            HasMoreHistory = !page.Last;
            RefreshTransactionUiHints();
        }
        finally
        {
            IsLoadingMoreHistory = false;
        }
    }

    [RelayCommand]
    private async Task RefreshHistoryAsync()
    {
        IsRefreshingHistory = true;
        try
        {
            HistoryPage = 0;
            var page = await _crmLoyaltyService.GetLoyaltyPointTransactionsAsync(_phone, 0, PageSize).ConfigureAwait(true);
            Transactions = new System.Collections.ObjectModel.ObservableCollection<CrmLoyaltyPointTransaction>(page?.Content ?? []);
            HasMoreHistory = page is not null && !page.Last;
            // Also refresh wallet balance
            var wallet = await _crmLoyaltyService.FindLoyaltyWalletAsync(_phone).ConfigureAwait(true);
            ApplyWallet(wallet);
            RefreshTransactionUiHints();
        }
        finally
        {
            IsRefreshingHistory = false;
        }
    }

    /// <summary>
    /// Same first-page reset as RefreshHistoryAsync, but without the wallet reload or the
    /// refreshing indicator; ConfirmExchangeAsync uses it after reloading the wallet itself.
    /// </summary>
    private async Task ReloadHistoryFirstPageAsync()
    {
        var page = await _crmLoyaltyService.GetLoyaltyPointTransactionsAsync(_phone, 0, PageSize).ConfigureAwait(true);
        Transactions = new System.Collections.ObjectModel.ObservableCollection<CrmLoyaltyPointTransaction>(page?.Content ?? []);
        HistoryPage = 0;
        HasMoreHistory = page is not null && !page.Last;
        RefreshTransactionUiHints();
    }

    /// <summary>
    /// Treats a missing wallet as 0 points; for example, 150 points against a 200-point item gives
    /// false, and an item with no Id is never redeemable.
    /// </summary>
    public bool CanRedeem(CrmLoyaltyPointExchangeDishDto d) =>
        (LoyaltyWallet?.TotalPoint ?? 0m) >= d.PointPrice && d.Id is not null;

    /// <summary>
    /// Fills GiftDishes only on free-dish rewards. It returns early when there is no dine-in
    /// service or no such reward, and it loads the menu at most once per instance.
    /// </summary>
    private async Task LoadGiftDishInfoAsync(IReadOnlyCollection<CrmLoyaltyPointExchangeDishDto> dishes)
    {
        if (_dineInService == null) return;

        var freeDishItems = dishes.Where(d => d.IsFreeDishReward).ToList();
        if (freeDishItems.Count == 0) return;

        // Load menu once to build dish info map
        if (!_isMenuLoadedForGiftDishes)
        {
            try
            {
                var menu = await _dineInService.GetMenuAsync().ConfigureAwait(true);
                // Missing menus, categories or dish lists are treated as empty rather than as
                // errors.
                var allDishes = menu?.categoryDishes?.SelectMany(c => c.restoDishes ?? []) ?? [];
                foreach (var d in allDishes)
                {
                    // Dishes with non-positive ids are skipped; a repeated id keeps the last entry
                    // seen.
                    if (d.id > 0)
                        _dishInfoMap[d.id] = new GiftDishDisplay(d.id, d.name, d.imageUrl);
                }
                _isMenuLoadedForGiftDishes = true;
            }
            catch
            {
                // Silently fail — dish info not available
                return;
            }
        }

        // Populate GiftDishes for each free-dish item
        foreach (var item in freeDishItems)
        {
            PopulateGiftDishes(item);
        }
    }

    /// <summary>
    /// Clears the dish's GiftDishes and rebuilds them in the order of SpecificDishIds, dropping ids
    /// that are not in the menu map.
    /// </summary>
    private void PopulateGiftDishes(CrmLoyaltyPointExchangeDishDto dish)
    {
        dish.GiftDishes.Clear();
        var ids = dish.SpecificDishIds ?? [];
        foreach (var dishId in ids)
        {
            if (_dishInfoMap.TryGetValue(dishId, out var info))
                dish.GiftDishes.Add(info);
        }
    }

    /// <summary>
    /// Builds a new list in SpecificDishIds order from the menu map; unknown ids are dropped, and a
    /// null id list gives an empty result.
    /// </summary>
    private List<GiftDishDisplay> GetGiftDishes(CrmLoyaltyPointExchangeDishDto dish)
    {
        var result = new List<GiftDishDisplay>();
        var ids = dish.SpecificDishIds ?? [];
        foreach (var dishId in ids)
        {
            if (_dishInfoMap.TryGetValue(dishId, out var info))
                result.Add(info);
        }
        return result;
    }
}
