/*
 * Shows the current ZNS message credit balance and a paged, date-filtered history of credit
 * transactions. OnNavigatedTo starts both loads once. After that, Refresh, Retry, LoadMore and
 * changes to FromDate or ToDate go through FetchTransactionsAsync. That method tracks the last
 * page index, whether more pages exist, and a request counter, so that only the newest reset
 * request writes results. Each returned item becomes a CrmCreditTransactionRowVM appended to
 * Transactions. The computed display properties have no backing fields, so the partial change
 * hooks call RaiseCreditState or RaiseListState to notify the view.
 */
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.Views.Components.Crm;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using System.Collections.ObjectModel;

namespace Ralvelia.ViewModels.PageViewModels.Crm;

/// <summary>
/// Một giao dịch trong lịch sử biến động số dư ZNS.
/// </summary>
public sealed class CrmCreditTransactionRowVM
{
    public CrmCreditTransactionRowVM(UserAccountCreditTransaction item)
    {
        // Zero counts as positive, so a zero amount gets the "+" prefix and the incoming-arrow
        // icon.
        IsPositive = item.TransactionAmount >= 0;

        var typeLabel = CrmFormat.TransactionTypeLabel(item.TransactionType);
        // A null or whitespace-only description falls back to the type label.
        Title = string.IsNullOrWhiteSpace(item.Description) ? typeLabel : item.Description!;

        // When the date is missing or unparseable, Meta is only the type label, DateText is a dash
        // and TimeText is empty.
        DateTime? date = CrmFormat.ParseDate(item.CreatedDate);
        Meta = date == null ? typeLabel : $"{typeLabel}  {date:HH:mm dd/MM/yyyy}";
        TypeLabel = typeLabel;
        DateText = date == null ? "—" : ((DateTime)date).ToString("dd/MM/yyyy");
        TimeText = date == null ? string.Empty : ((DateTime)date).ToString("HH:mm");
        AmountText = (IsPositive ? "+" : "") + CrmFormat.FormatVnd(item.TransactionAmount);
    }

    public bool IsPositive { get; }
    public string Title { get; }
    public string Meta { get; }
    public string TypeLabel { get; }
    public string DateText { get; }
    public string TimeText { get; }
    public string AmountText { get; }

    /// <summary>
    /// Icon theo chiều giao dịch: thu về hay khoản chi.
    /// </summary>
    public PackIconKind Icon => IsPositive
        ? PackIconKind.ArrowDownCircleOutline
        : PackIconKind.MinusCircleOutline;
}

/// <summary>
/// Trang Số dư ZNS.
/// </summary>
public partial class CrmSoDuZnsPageVM : ObservableObject
{
    //— Khoảng ngày lịch sử giao dịch —

    [ObservableProperty]
    private DateTime fromDate = DateTime.Today.AddDays(-7);

    /// <summary>
    /// The default window is the last seven days through today. Changing either end reloads the
    /// list from page 0 through the change hooks, but only after the first navigation.
    /// </summary>
    [ObservableProperty]
    private DateTime toDate = DateTime.Today;

    //— Số dư hiện tại —

    [ObservableProperty]
    private bool creditLoading = true;

    /// <summary>
    /// Tài khoản có gói tin nhắn khả dụng.
    /// </summary>
    [ObservableProperty]
    private bool hasCredit;

    [ObservableProperty]
    private decimal balance;

    public string BalanceText => CrmFormat.FormatVnd(Balance);

    /// <summary>
    /// ShowNoCredit and ShowBalance are both false while the credit call is pending, so neither
    /// panel appears until FetchCreditAsync finishes.
    /// </summary>
    public bool ShowNoCredit => !CreditLoading && !HasCredit;

    public bool ShowBalance => !CreditLoading && HasCredit;

    /// <summary>
    /// Đã có gói nhưng số dư bằng/dưới 0 — cảnh báo nạp thêm.
    /// </summary>
    public bool ShowEmptyBalanceWarning => !CreditLoading && HasCredit && Balance <= 0;

    public string TopupText => HasCredit ? "Nạp tiền" : "Mua gói tin nhắn";

    //— Lịch sử giao dịch —

    public ObservableCollection<CrmCreditTransactionRowVM> Transactions { get; } = new();

    [ObservableProperty]
    private bool isLoading = true;

    [ObservableProperty]
    private bool isLoadingMore;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private int totalElements;

    public string CountText => CrmFormat.FormatNumber(TotalElements) + " giao dịch";

    public bool ShowCount => !IsLoading && ErrorMessage == null;

    /// <summary>
    /// ShowList needs loading finished, no error and at least one row. ShowState is its complement,
    /// and StateKind checks Loading first, then Error, then falls back to Empty.
    /// </summary>
    public bool ShowList => !IsLoading && ErrorMessage == null && Transactions.Count > 0;

    public bool ShowState => !ShowList;

    public CrmStateKind StateKind =>
        IsLoading ? CrmStateKind.Loading
        : ErrorMessage != null ? CrmStateKind.Error
        : CrmStateKind.Empty;

    public string StateTitle =>
        ErrorMessage != null ? "Chưa tải được dữ liệu" : "Không có giao dịch trong khoảng này";

    /// <summary>
    /// StateMessage depends on HasCredit as well as ErrorMessage, which is why both
    /// RaiseCreditState and RaiseListState notify it.
    /// </summary>
    public string StateMessage =>
        ErrorMessage
        ?? (HasCredit
            ? "Chọn khoảng ngày khác để xem các lần trừ tiền gửi tin."
            : "Lịch sử giao dịch sẽ hiển thị sau khi mua gói tin nhắn ZNS.");

    public string? StateActionText => ErrorMessage != null ? "Thử lại" : null;

    private readonly ICrmManagementService _crmService;

    // Lần tải gần nhất — bỏ kết quả cũ khi người dùng đổi bộ lọc liên tục.
    private int _requestId;
    /// <summary>
    /// _page is the last page index loaded successfully. _hasMore gates LoadMore, and _fetching
    /// stops a LoadMore from overlapping another fetch. _started keeps OnNavigatedTo and
    /// ReloadTransactions inert until the first navigation.
    /// </summary>
    private int _page;
    private bool _hasMore;
    private bool _fetching;
    private bool _started;

    public CrmSoDuZnsPageVM(ICrmManagementService crmService)
    {
        _crmService = crmService;
    }

    /// <summary>
    /// Chỉ tải lần đầu để mỗi lần mở không gọi lại tất cả API.
    /// </summary>
    public void OnNavigatedTo()
    {
        // Later visits keep the existing data; the Refresh command is what reloads it.
        if (_started)
            return;

        _started = true;
        _ = FetchCreditAsync();
        ReloadTransactions();
    }

    [RelayCommand]
    private static void OpenTopup()
    {
        CrmHubPageVM.OpenUrl("https://account.vendor.example/?anl_search=Zalo");
    }

    [RelayCommand]
    private void Refresh()
    {
        _ = FetchCreditAsync();
        ReloadTransactions();
    }

    [RelayCommand]
    private void Retry()
    {
        // Retry calls FetchTransactionsAsync directly, bypassing ReloadTransactions, so it sets
        // IsLoading itself.
        IsLoading = true;
        _ = FetchTransactionsAsync(reset: true);
    }

    [RelayCommand]
    private Task LoadMore() => FetchTransactionsAsync(reset: false);

    partial void OnFromDateChanged(DateTime value) => ReloadTransactions();

    partial void OnToDateChanged(DateTime value) => ReloadTransactions();

    partial void OnCreditLoadingChanged(bool value) => RaiseCreditState();

    partial void OnHasCreditChanged(bool value) => RaiseCreditState();

    partial void OnBalanceChanged(decimal value) => RaiseCreditState();

    partial void OnIsLoadingChanged(bool value) => RaiseListState();

    partial void OnErrorMessageChanged(string? value) => RaiseListState();

    partial void OnTotalElementsChanged(int value) => OnPropertyChanged(nameof(CountText));

    //— Tải dữ liệu —

    private void ReloadTransactions()
    {
        // Date changes made before the first navigation do not start a fetch.
        if (!_started)
            return;

        IsLoading = true;
        // Clearing _hasMore blocks LoadMore from requesting a page of the old filter while the
        // reset is pending.
        _hasMore = false;
        _ = FetchTransactionsAsync(reset: true);
    }

    private async Task FetchCreditAsync()
    {
        var result = await _crmService.GetCurrentCreditAsync();

        // Có gói tin nhắn ⇒ phản hồi thành công và có Id.
        HasCredit = result.Success && result.Data?.Id != null;
        Balance = result.Success ? result.Data?.BalanceAmount ?? 0 : 0;
        CreditLoading = false;
    }

    private async Task FetchTransactionsAsync(bool reset)
    {
        // Resets always proceed, even while another fetch runs. Load-more proceeds only when idle
        // and more pages are known.
        if (!reset && (_fetching || !_hasMore))
            return;

        // For example, a reset bumps _requestId from 3 to 4 and loads page 0. A following LoadMore
        // keeps id 4 and asks for page _page + 1 = 1. A newer reset makes it 5, and both older
        // results are then dropped.
        int requestId = reset ? ++_requestId : _requestId;
        int page = reset ? 0 : _page + 1;

        _fetching = true;

        if (reset)
            ErrorMessage = null;
        else
            IsLoadingMore = true;

        try
        {
            var result = await _crmService.GetCreditTransactionsAsync(FromDate, ToDate, page);

            // Người dùng đã đổi bộ lọc khi request này chưa về — bỏ kết quả cũ.
            if (requestId != _requestId)
                return;

            if (!result.Success)
            {
                // A failed reset clears the rows and sets ErrorMessage, so StateKind becomes
                // Error. A failed load-more leaves the rows, _page and _hasMore unchanged, so the
                // next LoadMore asks for the same page again.
                if (reset)
                {
                    Transactions.Clear();
                    ErrorMessage = result.Error;
                }

                // Tải thêm trang lỗi âm thầm; người dùng vẫn xem được phần đã có.
                return;
            }

            // A null Data or Content is treated as an empty page.
            var items = result.Data?.Content ?? new List<UserAccountCreditTransaction>();

            if (reset)
                Transactions.Clear();

            foreach (var item in items)
                Transactions.Add(new CrmCreditTransactionRowVM(item));

            TotalElements = result.Data?.TotalElements ?? 0;
            _page = page;
            // Paging continues only when the response says Last is explicitly false and the page
            // had rows. A null Last or an empty page stops it.
            _hasMore = result.Data?.Last == false && items.Count > 0;
        }
        finally
        {
            // A superseded request leaves the flags to the newer one. Otherwise an old request
            // finishing late would clear IsLoading and _fetching while the current fetch still
            // runs.
            if (requestId == _requestId)
            {
                _fetching = false;
                IsLoading = false;
                IsLoadingMore = false;
                // This is called even when IsLoading did not change, because ShowList depends on
                // Transactions.Count, which has no change hook.
                RaiseListState();
            }
        }
    }

    private void RaiseCreditState()
    {
        OnPropertyChanged(nameof(BalanceText));
        OnPropertyChanged(nameof(ShowNoCredit));
        OnPropertyChanged(nameof(ShowBalance));
        OnPropertyChanged(nameof(ShowEmptyBalanceWarning));
        OnPropertyChanged(nameof(TopupText));
        OnPropertyChanged(nameof(StateMessage));
    }

    private void RaiseListState()
    {
        OnPropertyChanged(nameof(ShowCount));
        OnPropertyChanged(nameof(ShowList));
        OnPropertyChanged(nameof(ShowState));
        OnPropertyChanged(nameof(StateKind));
        OnPropertyChanged(nameof(StateTitle));
        OnPropertyChanged(nameof(StateMessage));
        OnPropertyChanged(nameof(StateActionText));
    }
}
