/*
 * Result of a cash count: the total amount, plus a count per denomination key that starts empty.
 */
using System.Collections.Generic;

namespace Ralvelia.Navigation.ParameterModels;

public sealed class CashDenominationResult
{
    public decimal TotalAmount { get; init; }
    public IReadOnlyDictionary<string, int> ByDenomination { get; init; } = new Dictionary<string, int>();
}
