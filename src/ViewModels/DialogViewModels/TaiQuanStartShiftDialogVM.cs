/*
 * Backs a dialog that opens a Resto shift from a staff name and an opening cash amount.
 * LoadDefaultsAsync fills the staff name from the current user and prefills the amount from the
 * previous shift's end cash, which it fetches through the dine-in service. Each change to the
 * amount rebuilds the suggestion chips and clears the amount's invalid flag. ConfirmAsync
 * validates the input, marks a local guard and sends a start-shift request. On success it awaits
 * the callback and closes the dialog with true; on failure it clears the guard and shows an error.
 */
using System;
using System.Globalization;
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

namespace Ralvelia.ViewModels.DialogViewModels;

/// <summary>
/// DialogHost: mở ca Resto (số dư đầu ca rõ ràng). Hiển thị &quot;Tiền cuối ca ca trước&quot; và số phát sinh đầu ca.
/// </summary>
public partial class TaiQuanStartShiftDialogVM : ObservableObject
{
    private readonly IDineInService _dineInService;
    private readonly Func<Task> _onSuccess;

    [ObservableProperty]
    private string _startShiftStaff = "Thu ngân";

    [ObservableProperty]
    private string _startShiftAmount = "0";

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string _previousShiftCashFormatted = "0";

    [ObservableProperty]
    private ObservableCollection<string> _suggestedAmountChips = new();

    [ObservableProperty]
    private bool _isStartShiftStaffValid = true;

    [ObservableProperty]
    private bool _isStartShiftAmountValid = true;

    [ObservableProperty]
    private bool _shouldHideRevenueFields;

    public TaiQuanStartShiftDialogVM(IDineInService dineInService, Func<Task> onSuccess)
    {
        _dineInService = dineInService;
        _onSuccess = onSuccess;
        // This is computed once, at construction. When true, ConfirmAsync never flags the amount
        // as invalid and uses 0 when the amount cannot be parsed.
        ShouldHideRevenueFields = Helper.CheckPermissionForHideRevenueTaiQuanLichSuAndShift(
            GlobalCurrentUserState.Instance.Permissions,
            GlobalCurrentUserState.Instance.IsTurnOnMerchantRole);
    }

    public async Task LoadDefaultsAsync()
    {
        var staff = GlobalCurrentUserState.Instance.StaffName;
        // A blank or whitespace name falls back to the default cashier label; any other name is
        // trimmed.
        StartShiftStaff = string.IsNullOrWhiteSpace(staff) ? "Thu ngân" : staff.Trim();
        ErrorMessage = null;
        IsStartShiftStaffValid = true;
        IsStartShiftAmountValid = true;

        var details = await _dineInService.GetShiftDetailsAsync();
        var fromPreviousEod = Helper.GetLastShiftCashAmount(details?.restoShift);
        PreviousShiftCashFormatted = FormatVnd(fromPreviousEod);
        // The field is prefilled only when a shift came back and its amount is positive. The value
        // is written as plain invariant digits, so ConfirmAsync's invariant parse reads it back;
        // for example, 500000.00 becomes "500000".
        if (details?.restoShift is not null && fromPreviousEod > 0m)
            StartShiftAmount = fromPreviousEod.ToString("0", CultureInfo.InvariantCulture);
        else
            StartShiftAmount = "0";

        // Needed even after setting StartShiftAmount, because assigning an unchanged value such as
        // "0" does not raise OnStartShiftAmountChanged and so would leave the chips stale.
        RefreshSuggestedAmounts();
    }

    /// <summary>
    /// Used for display only, with current-culture grouping and no decimals; the editable amount
    /// uses invariant digits instead.
    /// </summary>
    private static string FormatVnd(decimal amount) =>
        amount.ToString("N0", CultureInfo.CurrentCulture).Trim();

    private void RefreshSuggestedAmounts()
    {
        // A blank amount gets suggestions built around 10,000.
        if (string.IsNullOrWhiteSpace(StartShiftAmount))
        {
            var fb = Helper.SuggestAmounts(10_000m);
            SuggestedAmountChips = new ObservableCollection<string>(fb.Select(a => ((long)a).ToString(CultureInfo.InvariantCulture)));
            return;
        }

        // NumberStyles.Any accepts signs, grouping and a currency symbol. The chips are cast to
        // long, which drops any fraction, and are written as invariant text so they parse back
        // cleanly.
        if (decimal.TryParse(StartShiftAmount.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var amt))
        {
            var list = Helper.SuggestAmounts(amt);
            SuggestedAmountChips = new ObservableCollection<string>(list.Select(a => ((long)a).ToString(CultureInfo.InvariantCulture)));
        }
        else
        {
            var fb = Helper.SuggestAmounts(10_000m);
            SuggestedAmountChips = new ObservableCollection<string>(fb.Select(a => ((long)a).ToString(CultureInfo.InvariantCulture)));
        }
    }

    partial void OnStartShiftStaffChanged(string value) => IsStartShiftStaffValid = true;

    partial void OnStartShiftAmountChanged(string value)
    {
        RefreshSuggestedAmounts();
        IsStartShiftAmountValid = true;
    }

    [RelayCommand]
    private void SetStartShiftAmountFromSuggested(string amount)
    {
        // A null or empty chip value leaves the amount unchanged.
        if (string.IsNullOrEmpty(amount))
            return;
        StartShiftAmount = amount;
        IsStartShiftAmountValid = true;
    }

    [RelayCommand]
    private void AppendStartShiftDigits(string digits)
    {
        // Appends the raw text, or nothing when digits is null, without checking it. Parsing
        // happens only in ConfirmAsync, and the change also refreshes the chips.
        StartShiftAmount = StartShiftAmount + (digits ?? string.Empty);
        IsStartShiftAmountValid = true;
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        ErrorMessage = null;

        // Despite its name, this flag collects both the staff check and the amount check.
        var staffOk = true;
        if (string.IsNullOrWhiteSpace(StartShiftStaff))
        {
            IsStartShiftStaffValid = false;
            staffOk = false;
        }
        else
        {
            IsStartShiftStaffValid = true;
        }

        decimal amt;
        if (ShouldHideRevenueFields)
        {
            IsStartShiftAmountValid = true;
            if (!decimal.TryParse(StartShiftAmount.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out amt))
                amt = 0m;
        }
        else if (!decimal.TryParse(StartShiftAmount.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out amt))
        {
            IsStartShiftAmountValid = false;
            staffOk = false;
        }
        else
        {
            IsStartShiftAmountValid = true;
        }

        // One shared message covers either invalid field; the per-field flags show which one
        // failed.
        if (!staffOk)
        {
            ErrorMessage = "Vui lòng nhập đủ thông tin hợp lệ (tên nhân viên và số tiền đầu ca).";
            return;
        }

        IsLoading = true;
        // The guard is marked before the request. Both failure paths clear it, and it stays marked
        // after a successful open.
        RestoShiftLocalActionGuard.Mark("START_SHIFT");
        try
        {
            var request = new RestoStartShiftRequest
            {
                startShiftAmount = amt,
                startShiftStaff = StartShiftStaff.Trim(),
                deviceInfo = Helper.GetCurrentDeviceInfo()
            };

            var openedShift = await _dineInService.StartShiftAsync(request);
            // Success means the returned shift has a non-null id. The callback is awaited before
            // the dialog closes with true.
            if (openedShift?.id != null)
            {
                await _onSuccess();
                DialogHost.CloseDialogCommand.Execute(true, null);
            }
            else
            {
                RestoShiftLocalActionGuard.Clear();
                ErrorMessage = "Không thể mở ca, vui lòng kiểm tra lại thông tin.";
            }
        }
        catch (Exception)
        {
            RestoShiftLocalActionGuard.Clear();
            ErrorMessage = "Không thể mở ca, vui lòng kiểm tra lại thông tin.";
        }
        finally
        {
            // Resets loading on every path, including after an exception.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Cancel() => DialogHost.CloseDialogCommand.Execute(false, null);
}
