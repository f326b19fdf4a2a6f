using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels.DrawerViewModels;

/// <summary>
/// One display row of a revenue card: a platform or payment-method source, or a group heading when
/// IsGroupLabel is set; every figure is preformatted text.
/// </summary>
public class RevenueSourceRow
{
    public string Name { get; init; } = string.Empty;
    public string NetRevenueText { get; init; } = "0";
    public string RevenueBeforeCostText { get; init; } = "0";
    public string CostText { get; init; } = "0";
    public string? MerchantName { get; init; }
    public bool HasMerchantName => !string.IsNullOrWhiteSpace(MerchantName);
    public string OrderCountText { get; init; } = "0";
    public string? MultiPaymentAmountsText { get; init; }
    public bool HasMultiPaymentAmounts => !string.IsNullOrEmpty(MultiPaymentAmountsText);
    public bool IsDetailed { get; init; }
    /// <summary>
    /// Group labels and the per-day NQ204 row are neither detailed nor compact, so exactly one of
    /// the row templates applies.
    /// </summary>
    public bool IsCompact => !IsDetailed && !IsGroupLabel && !IsVatReductionNq204Day;
    public bool IsGroupLabel { get; init; }
    public string GroupLabelText => Name.ToUpperInvariant();

    public static RevenueSourceRow GroupLabel(string title) =>
        new RevenueSourceRow { Name = title, IsGroupLabel = true };
    /// <summary>
    /// Set when the cost share is 40% or more.
    /// </summary>
    public bool IsHighCost { get; init; }
    public bool HasExpenses { get; init; }
    public string ExpensesText { get; init; } = "0";
    /// <summary>
    /// VAT reduced under NQ204 (in-store sources only): on a detailed row, or on the one summed
    /// row a multi-day card adds per day (IsVatReductionNq204Day).
    /// </summary>
    public bool HasVatReductionNq204 { get; init; }
    public bool IsVatReductionNq204Day { get; init; }
    public string VatReductionNq204Text { get; init; } = "0";
    public string VatReductionNq204RevenueBeforeText { get; init; } = "0";
}

/// <summary>
/// One card per report day; the merchant button only appears when the report spans several days.
/// </summary>
public class RevenueDayCard
{
    public string Title { get; init; } = string.Empty;
    public bool ShowMerchantInfoButton { get; init; }
    public List<RevenueSourceRow> Rows { get; init; } = new();
}

public class MerchantNameInfoRow
{
    public string Name { get; init; } = string.Empty;
    public string MerchantName { get; init; } = string.Empty;
}
