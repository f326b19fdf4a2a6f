/*
 * Separates the main and additional bill option kinds from the main and additional label option
 * kinds.
 */
using Ralvelia.Models;

namespace Ralvelia.ViewModels.PageViewModels;

public enum DetailPrintEditedOptionKind
{
    MainBill,
    AdditionBill,
    Label,
    AdditionLabel,
}
