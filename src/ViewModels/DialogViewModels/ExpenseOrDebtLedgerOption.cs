/*
 * Chooses between Expense and DebtLedger. Expense is zero, so it is the default.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.DialogViewModels;

public enum ExpenseOrDebtLedgerOption
{
    Expense,
    DebtLedger,
}
