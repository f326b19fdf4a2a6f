/*
 * Filters the debt ledger by date or by phone. Date is the zero-valued default.
 */
using Ralvelia.Models;

namespace Ralvelia.ViewModels.PageViewModels;

public enum DebtLedgerFilterMode
{
    Date,
    Phone,
}
