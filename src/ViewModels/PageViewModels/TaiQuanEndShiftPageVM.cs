/*
 * Runs the end-of-shift cash-closing form: LoadAsync fetches the shift details, then three linked
 * text amounts (closing cash, take-home and remaining) are kept consistent by property-changed
 * handlers that share the _syncingSubAmounts flag. Each amount also has a list of suggested values
 * and quick-digit commands, and the closing amount can be replaced by a cash-denomination count
 * through ApplyCashDenomination. CloseShiftAsync validates the inputs, sends the close request,
 * refreshes the host page and then navigates back or to a review page. When revenue fields are
 * hidden by permission, the typed amounts are ignored and the theoretical cash with zero take-home
 * is sent instead.
 */
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace Ralvelia.ViewModels.PageViewModels;

public partial class TaiQuanEndShiftPageVM : ObservableObject
{
    private readonly IDineInService _dineInService;
    private readonly IPageNavigationService _navPageService;
    /// <summary>
    /// Parent page model; it supplies the snackbar queue, is refreshed after a successful close and
    /// is passed on to the review page.
    /// </summary>
    private readonly TaiQuanPageVM _host;
    /// <summary>
    /// Set while one amount handler writes another amount, so the handler that receives the write
    /// only refreshes its suggestions and does not write back, which would otherwise loop between
    /// the fields.
    /// </summary>
    private bool _syncingSubAmounts;

    public SnackbarMessageQueue SnackbarMessageQueue => _host.SnackbarMessageQueue;

    public IReadOnlyList<string> QuickSuffixes => Helper.QuickNumberSuffixes;

    [ObservableProperty]
    private RestoShiftDetailsDto? shiftDetails;

    [ObservableProperty]
    private bool isLoading;

    /// <summary>
    /// Counted cash minus theoretical cash, e.g. "520000" against 500000 gives 20000; unparseable
    /// text gives 0. It is computed, so it raises no change event itself and depends on
    /// NotifyCloseShiftDiffChanged.
    /// </summary>
    public double CloseShiftDiffAmount =>
        TryParseMoney(CloseShiftAmount, out var total)
            ? (double)total - (ShiftDetails?.totalCashInTheory ?? 0)
            : 0d;

    public bool IsCloseShiftDiffNegative => CloseShiftDiffAmount < 0d;

    private void NotifyCloseShiftDiffChanged()
    {
        OnPropertyChanged(nameof(CloseShiftDiffAmount));
        OnPropertyChanged(nameof(IsCloseShiftDiffNegative));
    }

    [ObservableProperty]
    private string closeShiftStaff = "Thu ngân";

    [ObservableProperty]
    private string closeShiftAmount = string.Empty;

    [ObservableProperty]
    private string takeHomeAmount = "0";

    [ObservableProperty]
    private string closeShiftRemainingAmount = string.Empty;

    [ObservableProperty]
    private bool isCloseShiftStaffValid = true;

    [ObservableProperty]
    private bool isCloseShiftAmountValid = true;

    [ObservableProperty]
    private bool isTakeHomeAmountValid = true;

    [ObservableProperty]
    private bool isCloseShiftRemainingAmountValid = true;

    [ObservableProperty]
    private bool shouldHideRevenueFields;

    /// <summary>
    /// Denomination text mapped to a note count; it is replaced whole, never edited in place, and
    /// is emptied on every load.
    /// </summary>
    public Dictionary<string, int> CloseShiftMoneySummary { get; private set; } = new();
    public ObservableCollection<decimal> SuggestedCloseAmounts { get; } = new();
    public ObservableCollection<decimal> SuggestedTakeHome { get; } = new();
    public ObservableCollection<decimal> SuggestedRemaining { get; } = new();

    public TaiQuanEndShiftPageVM(
        IDineInService dineInService,
        IPageNavigationService navPageService,
        TaiQuanPageVM host)
    {
        _dineInService = dineInService;
        _navPageService = navPageService;
        _host = host;
        // Evaluated once from the global user state, so a permission change after construction is
        // not picked up.
        ShouldHideRevenueFields = Helper.CheckPermissionForHideRevenueTaiQuanLichSuAndShift(
            GlobalCurrentUserState.Instance.Permissions,
            GlobalCurrentUserState.Instance.IsTurnOnMerchantRole);
    }

    partial void OnShiftDetailsChanged(RestoShiftDetailsDto? value)
    {
        NotifyCloseShiftDiffChanged();
    }

    /// <summary>
    /// Recomputes remaining as closing minus take-home while take-home stays fixed, e.g. "500000"
    /// and "100000" give "400000". The remaining handler then sees the flag and only refreshes its
    /// own suggestions.
    /// </summary>
    partial void OnCloseShiftAmountChanged(string value)
    {
        if (!_syncingSubAmounts)
        {
            _syncingSubAmounts = true;
            try
            {
                if (TryParseMoney(value, out var close)
                    && TryParseMoney(TakeHomeAmount, out var take))
                {
                    CloseShiftRemainingAmount = (close - take).ToString("0", CultureInfo.InvariantCulture);
                }
            }
            finally
            {
                _syncingSubAmounts = false;
            }
        }

        NotifyCloseShiftDiffChanged();
        RefreshSuggestCloseAmounts();
    }

    partial void OnTakeHomeAmountChanged(string value)
    {
        // Reached when the remaining handler writes take-home; only the suggestions are refreshed.
        if (_syncingSubAmounts)
        {
            RefreshSuggestTakeHome();
            return;
        }

        _syncingSubAmounts = true;
        try
        {
            if (TryParseMoney(CloseShiftAmount, out var close)
                && TryParseMoney(value, out var take))
            {
                CloseShiftRemainingAmount = (close - take).ToString("0", CultureInfo.InvariantCulture);
            }
            else if (string.IsNullOrWhiteSpace(value)
                     && TryParseMoney(CloseShiftAmount, out var closeOnly))
            {
                CloseShiftRemainingAmount = closeOnly.ToString("0", CultureInfo.InvariantCulture);
            }
        }
        finally
        {
            _syncingSubAmounts = false;
        }

        RefreshSuggestTakeHome();
        NotifyCloseShiftDiffChanged();
    }

    /// <summary>
    /// Editing remaining drives take-home instead: closing "500000" with remaining "350000" sets
    /// take-home to "150000".
    /// </summary>
    partial void OnCloseShiftRemainingAmountChanged(string value)
    {
        if (_syncingSubAmounts)
        {
            RefreshSuggestRemaining();
            return;
        }

        _syncingSubAmounts = true;
        try
        {
            if (TryParseMoney(value, out var remaining)
                && TryParseMoney(CloseShiftAmount, out var close))
            {
                TakeHomeAmount = (close - remaining).ToString("0", CultureInfo.InvariantCulture);
            }
        }
        finally
        {
            _syncingSubAmounts = false;
        }

        RefreshSuggestRemaining();
        NotifyCloseShiftDiffChanged();
    }

    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var details = await _dineInService.GetShiftDetailsAsync();
            if (details is null)
            {
                MessageBox.Show(
                    "Không tải được chi tiết ca. Vui lòng thử lại.",
                    "Đóng ca",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // With calculated amounts turned off, the theoretical cash is zeroed before it is
            // stored, which also makes the difference equal to the counted amount.
            if (GlobalCurrentUserState.Instance.IsTurnOffShiftCalculatedAmount == true)
                details.totalCashInTheory = 0;

            ShiftDetails = details;
            var staffFromSession = GlobalCurrentUserState.Instance.StaffName;
            // The session's staff name wins; otherwise the shift's starting staff is used, then a
            // fixed default name.
            CloseShiftStaff = !string.IsNullOrWhiteSpace(staffFromSession)
                ? staffFromSession.Trim()
                : details.restoShift?.startShiftStaff ?? "Thu ngân";

            // Null, zero or negative theoretical cash prefills "0".
            CloseShiftAmount = details.totalCashInTheory is > 0
                ? ((double)details.totalCashInTheory).ToString("0", CultureInfo.InvariantCulture)
                : "0";
            TakeHomeAmount = "0";
            CloseShiftMoneySummary = new Dictionary<string, int>();
            // Generated change handlers run only when a value actually changes, so remaining and
            // the suggestions are synced explicitly here in case the prefilled values match the
            // previous ones.
            SyncRemainingFromCloseAndTake();
            RefreshAllSuggestions();
            NotifyCloseShiftDiffChanged();
        }
        finally
        {
            IsLoading = false;
        }
    }

    public void ApplyCashDenomination(CashDenominationResult result)
    {
        // The counted total replaces the closing amount, and the per-denomination counts are
        // copied so they can go out with the close request.
        CloseShiftAmount = result.TotalAmount.ToString("0", CultureInfo.InvariantCulture);
        CloseShiftMoneySummary = result.ByDenomination.ToDictionary(kv => kv.Key, kv => kv.Value);
        SyncRemainingFromCloseAndTake();
        RefreshAllSuggestions();
        NotifyCloseShiftDiffChanged();
    }

    private void SyncRemainingFromCloseAndTake()
    {
        _syncingSubAmounts = true;
        try
        {
            if (TryParseMoney(CloseShiftAmount, out var close)
                && TryParseMoney(TakeHomeAmount, out var take))
            {
                CloseShiftRemainingAmount = (close - take).ToString("0", CultureInfo.InvariantCulture);
            }
        }
        finally
        {
            _syncingSubAmounts = false;
        }
    }

    private void RefreshAllSuggestions()
    {
        RefreshSuggestCloseAmounts();
        RefreshSuggestTakeHome();
        RefreshSuggestRemaining();
    }

    private void RefreshSuggestCloseAmounts()
    {
        SuggestedCloseAmounts.Clear();
        // Every suggestion list falls back to a baseline of 10000 when its field is blank or
        // unparseable.
        decimal baseline = 10000;
        if (TryParseMoney(CloseShiftAmount, out var current))
            baseline = current;
        foreach (var value in Helper.SuggestAmounts(baseline))
            SuggestedCloseAmounts.Add(value);
    }

    private void RefreshSuggestTakeHome()
    {
        SuggestedTakeHome.Clear();
        decimal baseline = 10000;
        if (TryParseMoney(TakeHomeAmount, out var current))
            baseline = current;
        foreach (var value in Helper.SuggestAmounts(baseline))
            SuggestedTakeHome.Add(value);
    }

    private void RefreshSuggestRemaining()
    {
        SuggestedRemaining.Clear();
        decimal baseline = 10000;
        if (TryParseMoney(CloseShiftRemainingAmount, out var current))
            baseline = current;
        foreach (var value in Helper.SuggestAmounts(baseline))
            SuggestedRemaining.Add(value);
    }

    [RelayCommand]
    private void SelectSuggestedClose(decimal amount) =>
        CloseShiftAmount = amount.ToString("0", CultureInfo.InvariantCulture);

    [RelayCommand]
    private void SelectSuggestedTakeHome(decimal amount) =>
        TakeHomeAmount = amount.ToString("0", CultureInfo.InvariantCulture);

    [RelayCommand]
    private void SelectSuggestedRemaining(decimal amount) =>
        CloseShiftRemainingAmount = amount.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Appends the quick suffix text to the end of the field, and the field's change handler then
    /// resyncs the other amounts; a null suffix does nothing.
    /// </summary>
    [RelayCommand]
    private void AppendCloseDigit(string? suffix)
    {
        if (suffix == null) return;
        CloseShiftAmount += suffix;
    }

    [RelayCommand]
    private void AppendTakeHomeDigit(string? suffix)
    {
        if (suffix == null) return;
        TakeHomeAmount += suffix;
    }

    [RelayCommand]
    private void AppendRemainingDigit(string? suffix)
    {
        if (suffix == null) return;
        CloseShiftRemainingAmount += suffix;
    }

    [RelayCommand]
    private void OpenCashDenomination()
    {
        // The page is resolved from the service container and given the navigation service before
        // navigating to it.
        var page = App.ServiceProvider.GetRequiredService<CashDenominationPage>();
        page.SetNavigationService(_navPageService);
        _navPageService.NavigateTo(page);
    }

    [RelayCommand]
    private async Task CloseShiftAsync()
    {
        IsCloseShiftStaffValid = !string.IsNullOrWhiteSpace(CloseShiftStaff);

        decimal closeAmount;
        decimal takeHomeAmount;

        // With revenue hidden, the amount fields are marked valid and skipped; only the staff name
        // is checked.
        if (ShouldHideRevenueFields)
        {
            IsCloseShiftAmountValid = true;
            IsTakeHomeAmountValid = true;
            IsCloseShiftRemainingAmountValid = true;

            if (!IsCloseShiftStaffValid)
            {
                MessageBox.Show("Vui lòng nhập tên nhân viên.", "Đóng ca", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Sends the theoretical cash, or 0 when it is null or not positive, with zero
            // take-home.
            closeAmount = ShiftDetails?.totalCashInTheory is > 0
                ? (decimal)ShiftDetails.totalCashInTheory.Value
                : 0m;
            takeHomeAmount = 0m;
        }
        else
        {
            IsCloseShiftAmountValid = TryParseMoney(CloseShiftAmount, out _);
            IsTakeHomeAmountValid = TryParseMoney(TakeHomeAmount, out _);
            IsCloseShiftRemainingAmountValid = TryParseMoney(CloseShiftRemainingAmount, out _);

            if (!IsCloseShiftStaffValid || !IsCloseShiftAmountValid || !IsTakeHomeAmountValid || !IsCloseShiftRemainingAmountValid)
            {
                MessageBox.Show("Vui lòng nhập đủ thông tin hợp lệ.", "Đóng ca", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // This cannot throw, because TryParseMoney just accepted the same text with the same
            // culture and the same number styles.
            closeAmount = decimal.Parse(CloseShiftAmount.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture);
            takeHomeAmount = decimal.Parse(TakeHomeAmount.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture);
            // Take-home equal to the closing amount is allowed; only a larger one is rejected.
            if (takeHomeAmount > closeAmount)
            {
                IsTakeHomeAmountValid = false;
                MessageBox.Show(
                    "Tiền rút ra không được lớn hơn tiền quỹ cuối ca.",
                    "Đóng ca",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
        }

        IsLoading = true;
        // The guard is marked before the request, and this method clears it only on the failure
        // and exception paths.
        RestoShiftLocalActionGuard.Mark("CLOSED_SHIFT");
        try
        {
            var request = new RestoCloseShiftRequest
            {
                closeShiftAmount = (double)closeAmount,
                takeHomeAmount = (double)takeHomeAmount,
                closeShiftStaff = CloseShiftStaff.Trim(),
                deviceInfo = Helper.GetCurrentDeviceInfo()
            };

            var moneySum = TotalCashFromDenomination(CloseShiftMoneySummary);
            // The denomination breakdown is sent only when its total still matches the closing
            // amount to within 0.01; counts 1×500000 and 2×100000 give 700000, so editing the
            // closing amount to 650000 afterwards drops the breakdown. The text is built as
            // {"500000":1,"100000":2}.
            if (Math.Abs(closeAmount - moneySum) < 0.01m && CloseShiftMoneySummary.Count > 0)
            {
                request.closeShiftMoneySummary =
                    "{" + string.Join(",", CloseShiftMoneySummary.Select(kv => $"\"{kv.Key}\":{kv.Value}")) + "}";
            }

            var details = await _dineInService.CloseShiftWithDetailsAsync(request);
            // A response without a shift id counts as a failed close.
            if (details?.restoShift?.id is null)
            {
                RestoShiftLocalActionGuard.Clear();
                MessageBox.Show(
                    "Không thể đóng ca. Vui lòng kiểm tra lại.",
                    "Đóng ca",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            await _host.RefreshAfterCloseShiftAsync();

            // Without revenue rights there is no review page; it returns to the previous page if
            // one exists.
            if (ShouldHideRevenueFields)
            {
                if (_navPageService.CanGoBack)
                    _navPageService.GoBack();
                return;
            }

            var reviewPage = App.ServiceProvider.GetRequiredService<ReviewTaiQuanEndShiftPage>();
            reviewPage.SetNavigationService(_navPageService);
            // The form is replaced in navigation by the review page, which gets the host and the
            // returned details.
            _navPageService.NavigateReplace(
                reviewPage,
                new ReviewTaiQuanEndShiftNavArgs
                {
                    Host = _host,
                    Details = details
                });
        }
        catch (Exception ex)
        {
            RestoShiftLocalActionGuard.Clear();
            MessageBox.Show($"Lỗi khi đóng ca: {ex.Message}", "Đóng ca", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Sums denomination times count; keys that do not parse as numbers are skipped, and an empty
    /// map gives 0.
    /// </summary>
    private static decimal TotalCashFromDenomination(IReadOnlyDictionary<string, int> map)
    {
        decimal sum = 0;
        foreach (var kv in map)
        {
            if (!decimal.TryParse(kv.Key, NumberStyles.Any, CultureInfo.InvariantCulture, out var denom))
                continue;
            sum += denom * kv.Value;
        }

        return sum;
    }

    /// <summary>
    /// Blank text fails with result 0. NumberStyles.Any with the invariant culture accepts
    /// separators such as "1,000" (read as 1000), signs, parentheses and exponents, and parsing is
    /// the same everywhere regardless of the user's culture.
    /// </summary>
    private static bool TryParseMoney(string? s, out decimal result)
    {
        result = 0;
        if (string.IsNullOrWhiteSpace(s))
            return false;
        return decimal.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Formats with grouping and no decimals in the current UI culture, unlike the invariant
    /// culture used to parse.
    /// </summary>
    public static string FormatVnd(decimal amount) =>
        amount.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// A null amount is shown as 0.
    /// </summary>
    public static string FormatVndDouble(double? amount) =>
        ((decimal)(amount ?? 0)).ToString("N0", CultureInfo.CurrentCulture);
}
