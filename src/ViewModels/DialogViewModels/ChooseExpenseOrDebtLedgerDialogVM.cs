/*
 * Lets the user pick between an expense and a debt ledger entry, then closes the dialog with the
 * chosen option, or with null when cancelled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.ViewModels.DialogViewModels;

public partial class ChooseExpenseOrDebtLedgerDialogVM : ObservableObject
{
    [ObservableProperty]
    private ExpenseOrDebtLedgerOption? selectedOption;

    /// <summary>
    /// Derived rather than stored, so OnSelectedOptionChanged raises its change notification by
    /// hand.
    /// </summary>
    public bool CanConfirm => SelectedOption.HasValue;

    partial void OnSelectedOptionChanged(ExpenseOrDebtLedgerOption? value)
    {
        OnPropertyChanged(nameof(CanConfirm));
    }

    [RelayCommand]
    private void SelectExpense()
    {
        SelectedOption = ExpenseOrDebtLedgerOption.Expense;
    }

    [RelayCommand]
    private void SelectDebtLedger()
    {
        SelectedOption = ExpenseOrDebtLedgerOption.DebtLedger;
    }

    [RelayCommand]
    private void Cancel()
    {
        DialogHost.CloseDialogCommand.Execute(null, null);
    }

    [RelayCommand]
    private void Confirm()
    {
        // Guards against confirming before any option is chosen.
        if (!SelectedOption.HasValue)
            return;

        DialogHost.CloseDialogCommand.Execute(SelectedOption.Value, null);
    }
}
