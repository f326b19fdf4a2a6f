/*
 * Backs a CRM panel that shows one customer's loyalty wallet card and paged point-transaction
 * history, both looked up by phone number. Reload starts two fetches at once and does not await
 * them. The wallet fetch loads the wallet and the loyalty configuration in parallel, then fills in
 * the tier, points, progress and legend. The transaction fetch loads page 0, and LoadMore appends
 * the following pages. A request counter discards results from a superseded reset. The Show* and
 * text properties are computed, so the partial change hooks raise their notifications.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.Utils;

namespace Ralvelia.ViewModels.PageViewModels.Crm;

public partial class LoyaltyWalletPanelVM : ObservableObject
{
    private readonly ICrmManagementService _crmService;
    private readonly string _phone;
    private readonly string? _customerName;
    /// <summary>
    /// Incremented on each reset fetch. A fetch whose captured id no longer matches drops its
    /// result and leaves the loading flags to the newer fetch.
    /// </summary>
    private int _requestId;
    /// <summary>
    /// Index of the last transaction page that loaded successfully.
    /// </summary>
    private int _page;
    private bool _hasMore;
    private bool _fetching;

    /// <summary>
    /// At most one of these three states is true, and all three are false while loading.
    /// </summary>
    public bool ShowWalletCard => !WalletLoading && WalletError == null && HasWallet;
    public bool ShowNoWallet => !WalletLoading && WalletError == null && !HasWallet;
    public bool ShowWalletError => !WalletLoading && WalletError != null;

    [ObservableProperty] private bool walletLoading = true;
    [ObservableProperty] private string? walletError;
    [ObservableProperty] private bool hasWallet;
    [ObservableProperty] private string tierName = string.Empty;
    [ObservableProperty] private string cardBackground = "#3F5FA8";
    [ObservableProperty] private string badgeImage = CrmFormat.MemberTiers[0].BadgeImage;
    [ObservableProperty] private string whoText = string.Empty;
    [ObservableProperty] private string pointsText = "0";
    [ObservableProperty] private bool showProgressBar;
    [ObservableProperty] private double progressRatio;
    [ObservableProperty] private string? progressText;
    [ObservableProperty] private IReadOnlyList<CrmTierStep> steps = Array.Empty<CrmTierStep>();
    [ObservableProperty] private IReadOnlyList<CrmTierLegendItem> tierLegend = Array.Empty<CrmTierLegendItem>();

    [ObservableProperty] private bool txLoading = true;
    [ObservableProperty] private bool isLoadingMore;
    [ObservableProperty] private int totalElements;
    public ObservableCollection<CrmLoyaltyTxRowVM> Transactions { get; } = new();

    public string HistoryCountText => CrmFormat.FormatNumber(TotalElements) + " giao dịch";
    public bool ShowTxEmpty => !TxLoading && Transactions.Count == 0;

    public LoyaltyWalletPanelVM(ICrmManagementService crmService, string phone, string? customerName = null)
    {
        _crmService = crmService;
        _phone = phone;
        // A blank name is stored as null, so WhoText shows only the phone.
        _customerName = string.IsNullOrWhiteSpace(customerName) ? null : customerName.Trim();
    }

    [RelayCommand]
    public void Reload()
    {
        WalletLoading = true;
        TxLoading = true;
        // Clearing this makes LoadMore return early until the reset fetch decides again whether
        // more pages exist.
        _hasMore = false;
        // Both fetches run concurrently and are not awaited, so Reload returns at once.
        _ = FetchWalletAsync();
        _ = FetchTransactionsAsync(true);
    }

    [RelayCommand]
    private Task LoadMore() => FetchTransactionsAsync(false);

    private async Task FetchWalletAsync()
    {
        WalletError = null;
        var walletTask = _crmService.FindLoyaltyWalletAsync(_phone);
        var configTask = _crmService.GetLoyaltyConfigurationAsync();
        // Both tasks are complete after this, so the .Result reads below do not block.
        await Task.WhenAll(walletTask, configTask);

        var w = walletTask.Result;
        if (!w.Success)
        {
            HasWallet = false;
            WalletError = w.Error;
            WalletLoading = false;
            return;
        }

        var wallet = w.Data;
        // If the configuration fails, the card still shows, but with no progress bar and an empty
        // legend.
        var config = configTask.Result.Success ? configTask.Result.Data : null;

        // A successful call with no wallet or no phone is shown as "no wallet", not as an error.
        if (wallet?.CustomerPhone == null)
        {
            HasWallet = false;
            WalletLoading = false;
            return;
        }

        var tierIndex = CrmFormat.TierIndexOf(wallet.CrmLoyaltyLevelType);
        var tier = CrmFormat.MemberTiers[tierIndex];
        TierName = tier.Name;
        CardBackground = tier.CardBackground;
        BadgeImage = tier.BadgeImage;

        // CustomerPhone is non-null here but may be empty, so the phone passed to the constructor
        // is used instead.
        var phone = string.IsNullOrEmpty(wallet.CustomerPhone) ? _phone : wallet.CustomerPhone;
        var phoneText = CrmFormat.FormatPhone(phone);
        WhoText = _customerName != null ? _customerName + "  " + phoneText : phoneText;
        PointsText = CrmFormat.FormatNumber(wallet.TotalPoint);

        var progress = config != null ? CrmFormat.NextTierProgress(wallet.TotalPoint, tierIndex, config) : null;
        // If there is no progress or nothing remains, the bar is hidden. Text is kept only when
        // the customer is at the last tier.
        if (progress != null && progress.Remaining > 0)
        {
            ShowProgressBar = true;
            ProgressRatio = progress.Ratio;
            ProgressText = "Còn " + CrmFormat.FormatNumber(progress.Remaining)
                         + " điểm để lên " + progress.NextTier.Name;
        }
        else
        {
            ShowProgressBar = false;
            ProgressText = tierIndex == CrmFormat.MemberTiers.Count - 1 ? "Đã đạt hạng cao nhất" : null;
        }

        // One step per tier. For example, with tierIndex 1, step 0 is reached, step 1 is reached
        // and current, and later steps are neither.
        Steps = CrmFormat.MemberTiers.Select((_, i) => new CrmTierStep(i <= tierIndex, i == tierIndex)).ToList();
        TierLegend = config != null ? BuildLegend(config, tierIndex) : new List<CrmTierLegendItem>();

        HasWallet = true;
        WalletLoading = false;
    }

    private static List<CrmTierLegendItem> BuildLegend(CrmLoyaltyPointConfiguration config, int currentIndex)
    {
        var items = new List<CrmTierLegendItem>();
        // Starting at -1 makes the first tier's range begin at 0.
        long prevMax = -1;
        for (var i = 0; i < CrmFormat.MemberTiers.Count; i++)
        {
            var tier = CrmFormat.MemberTiers[i];
            // Each range starts one above the previous capped tier's maximum. For example, if that
            // maximum is 999, this tier starts at 1000.
            var from = prevMax + 1;
            string range;
            if (tier.Field != null)
            {
                var max = CrmFormat.TierMax(config, tier.Field);
                range = CrmFormat.FormatNumber(from) + " – " + CrmFormat.FormatNumber(max) + " điểm";
                prevMax = max;
            }
            else
            {
                // A tier with no Field is open-ended. prevMax is not updated, so any later tier
                // would start from the same value.
                range = "Từ " + CrmFormat.FormatNumber(from) + " điểm";
            }
            items.Add(new CrmTierLegendItem(tier.Name, tier.Color, range, i == currentIndex));
        }
        return items;
    }

    private async Task FetchTransactionsAsync(bool reset)
    {
        // LoadMore is ignored while a fetch is running or when no pages remain. A reset always
        // proceeds.
        if (!reset && (_fetching || !_hasMore)) return;
        // A load-more keeps the current id, so a reset started meanwhile invalidates it.
        var requestId = reset ? ++_requestId : _requestId;
        var page = reset ? 0 : _page + 1;

        _fetching = true;
        if (!reset) IsLoadingMore = true;
        try
        {
            var result = await _crmService.GetLoyaltyTransactionsAsync(_phone, page);
            // A stale response is dropped here, and the finally block then skips the flag updates
            // too.
            if (requestId != _requestId) return;

            if (!result.Success)
            {
                // A failed reset empties the list. A failed load-more keeps its rows and leaves
                // _page unchanged, so a retry requests the same page.
                if (reset) Transactions.Clear();
                return;
            }

            var content = result.Data?.Content ?? new List<CrmLoyaltyPointTransaction>();
            if (reset) Transactions.Clear();
            foreach (var t in content)
                Transactions.Add(new CrmLoyaltyTxRowVM(t));

            TotalElements = result.Data?.TotalElements ?? 0;
            _page = page;
            // More pages exist only if the server says this page is not the last and it returned
            // rows. This stops endless requests for empty pages.
            _hasMore = result.Data?.Last == false && content.Count > 0;
        }
        finally
        {
            // Only the current request clears the flags, so a stale request cannot end the newer
            // one's loading state.
            if (requestId == _requestId)
            {
                _fetching = false;
                TxLoading = false;
                IsLoadingMore = false;
                // ShowTxEmpty depends on Transactions.Count, and collection changes do not raise
                // it.
                OnPropertyChanged(nameof(ShowTxEmpty));
            }
        }
    }

    private void RaiseWalletState()
    {
        OnPropertyChanged(nameof(ShowWalletCard));
        OnPropertyChanged(nameof(ShowNoWallet));
        OnPropertyChanged(nameof(ShowWalletError));
    }

    /// <summary>
    /// These hooks are needed because the computed properties have no backing fields of their own.
    /// </summary>
    partial void OnWalletLoadingChanged(bool value) => RaiseWalletState();
    partial void OnWalletErrorChanged(string? value) => RaiseWalletState();
    partial void OnHasWalletChanged(bool value) => RaiseWalletState();
    partial void OnTxLoadingChanged(bool value) => OnPropertyChanged(nameof(ShowTxEmpty));
    partial void OnTotalElementsChanged(int value) => OnPropertyChanged(nameof(HistoryCountText));
}
