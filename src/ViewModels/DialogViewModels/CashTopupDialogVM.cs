/*
 * Records cash received as a top-up for a named staff member. The form starts with the signed-in
 * staff name, and every change to the amount text rebuilds the suggested amount chips. Edits to a
 * field clear its validity flag. On confirm both fields are validated and the top-up is saved
 * through the dine-in service; on success the caller's callback is awaited before the dialog
 * closes with true, and cancelling closes it with false.
 */
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels.DialogViewModels;

/// <summary>
/// Dialog for staff name, total amount (direct cash received) and an optional description.
/// Saves the entry as a cash top-up.
/// </summary>
public partial class CashTopupDialogVM : ObservableObject
{
    private readonly IDineInService _dineInService;
    /// <summary>
    /// Awaited after a successful save and before the dialog closes, so the caller can refresh its
    /// data while the dialog is still open.
    /// </summary>
    private readonly Func<Task> _onSuccess;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    public IReadOnlyList<string> QuickSuffixes => Helper.QuickNumberSuffixes;

    [ObservableProperty]
    private string _staffName = string.Empty;

    [ObservableProperty]
    private string _totalAmount = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private ObservableCollection<string> _suggestedAmountChips = new();

    [ObservableProperty]
    private bool _isStaffNameValid = true;

    [ObservableProperty]
    private bool _isTotalAmountValid = true;

    public CashTopupDialogVM(IDineInService dineInService, Func<Task> onSuccess)
    {
        _dineInService = dineInService;
        _onSuccess = onSuccess;
    }

    /// <summary>
    /// Synchronous despite the Task return. Suggestions are refreshed explicitly because when
    /// TotalAmount is already empty, assigning empty raises no change and OnTotalAmountChanged
    /// would not run.
    /// </summary>
    public Task LoadDefaultsAsync()
    {
        ErrorMessage = null;
        IsStaffNameValid = true;
        IsTotalAmountValid = true;
        var signedInStaffName = GlobalCurrentUserState.Instance.StaffName;
        StaffName = string.IsNullOrWhiteSpace(signedInStaffName) ? string.Empty : signedInStaffName.Trim();
        TotalAmount = string.Empty;
        Description = string.Empty;
        RefreshSuggestedAmounts();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Empty or unparsable text falls back to suggestions based on 10000; each suggestion is cast
    /// to long, so a fractional part is truncated toward zero, e.g. 1500.75 becomes "1500".
    /// </summary>
    private void RefreshSuggestedAmounts()
    {
        if (string.IsNullOrWhiteSpace(TotalAmount))
        {
            SuggestedAmountChips = new ObservableCollection<string>(
                Helper.SuggestAmounts(10000)
                    .Select(a => ((long)a).ToString(CultureInfo.InvariantCulture)));
            return;
        }

        // NumberStyles.Any with the invariant culture takes a comma as the thousands separator and
        // a dot as the decimal point, so "1,500" parses to 1500.
        if (decimal.TryParse(
                TotalAmount.Trim(),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var current))
        {
            SuggestedAmountChips = new ObservableCollection<string>(
                Helper.SuggestAmounts(current)
                    .Select(a => ((long)a).ToString(CultureInfo.InvariantCulture)));
        }
        else
        {
            SuggestedAmountChips = new ObservableCollection<string>(
                Helper.SuggestAmounts(10000)
                    .Select(a => ((long)a).ToString(CultureInfo.InvariantCulture)));
        }
    }

    [RelayCommand]
    private void SetTotalAmountFromSuggested(string amount)
    {
        if (string.IsNullOrEmpty(amount))
            return;
        TotalAmount = amount;
        // Assigning an unchanged value raises no change notification, so the flag is reset here as
        // well as in OnTotalAmountChanged.
        IsTotalAmountValid = true;
    }

    [RelayCommand]
    private void AppendTotalAmountDigits(string? digits)
    {
        // Appends rather than replaces, e.g. "5" with "000" gives "5000"; null appends nothing.
        TotalAmount = TotalAmount + (digits ?? string.Empty);
        IsTotalAmountValid = true;
    }

    partial void OnStaffNameChanged(string value)
    {
        IsStaffNameValid = true;
    }

    partial void OnTotalAmountChanged(string value)
    {
        // Runs on every amount edit, including chip taps and appended digits, keeping the chips in
        // step with the typed value.
        RefreshSuggestedAmounts();
        IsTotalAmountValid = true;
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        ErrorMessage = null;
        var ok = true;
        if (string.IsNullOrWhiteSpace(StaffName))
        {
            IsStaffNameValid = false;
            ok = false;
        }
        else
        {
            IsStaffNameValid = true;
        }

        // Rejects text that does not parse as well as zero and negatives, since NumberStyles.Any
        // allows a leading minus sign.
        if (!decimal.TryParse(
                TotalAmount.Trim(),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var amount) || amount <= 0)
        {
            IsTotalAmountValid = false;
            ok = false;
        }
        else
        {
            IsTotalAmountValid = true;
        }

        if (!ok)
        {
            ErrorMessage = "Vui lòng nhập tên nhân viên và số tiền lớn hơn 0.";
            return;
        }

        IsLoading = true;
        try
        {
            // The decimal amount is converted to double for the model, and description and staff
            // name are trimmed before saving.
            var topup = new RestoCashTopup
            {
                totalAmount = (double)amount,
                description = Description.Trim(),
                merchantStaffName = StaffName.Trim()
            };

            var result = await _dineInService.SaveRestoCashTopupAsync(topup);
            if (result)
            {
                // If the callback throws, the dialog stays open and the finally block still clears
                // IsLoading.
                await _onSuccess();
                DialogHost.CloseDialogCommand.Execute(true, null);
            }
            else
            {
                ErrorMessage = "Không thể nạp tiền, vui lòng thử lại.";
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        DialogHost.CloseDialogCommand.Execute(false, null);
    }
}
