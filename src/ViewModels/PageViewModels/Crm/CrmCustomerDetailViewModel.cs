/*
 * Turns one loyalty point transaction into display-ready values for a row card: a sign flag, a
 * title, an optional order-source badge with colour, a secondary meta line and a signed point
 * text. Everything is computed once in the constructor, and the properties stay read-only after
 * that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ralvelia.Models;
using Ralvelia.Utils;

#nullable disable

namespace Ralvelia.ViewModels.PageViewModels.Crm;

/// <summary>A tier step for the progress bar (Reached / Current).</summary>
public sealed record CrmTierStep(bool Reached, bool Current);

/// <summary>A tier row in the ranking legend.</summary>
public sealed record CrmTierLegendItem(string Name, string Color, string RangeText, bool IsCurrent);

/// <summary>Transaction card.</summary>
public sealed class CrmLoyaltyTxRowVM
{
    public CrmLoyaltyTxRowVM(CrmLoyaltyPointTransaction item)
    {
        // Zero counts as a plus entry, so it also gets the "+" prefix below.
        IsPlus = item.Point >= 0;
        // A non-empty additional order id wins over OrderId.
        var order = !string.IsNullOrEmpty(item.AdditionalOrderId) ? item.AdditionalOrderId : item.OrderId;
        Title = !string.IsNullOrWhiteSpace(item.Description) ? item.Description
              : (!string.IsNullOrEmpty(order) ? "Đơn " + order : "—");

        if (!string.IsNullOrEmpty(item.OrderSource))
        {
            // A source key missing from the lookup shows its raw text in the default grey.
            if (CrmFormat.OrderSources.TryGetValue(item.OrderSource, out var src))
            {
                SourceLabel = src.Label;
                SourceColor = src?.Color ?? "#676B84";
            }
            else
            {
                SourceLabel = item.OrderSource;
                SourceColor = "#676B84";
            }
        }

        var bits = new System.Collections.Generic.List<string>();
        // When the description already serves as title, "#order" is added only if that text lacks
        // the id. Without a description the title already carries the id.
        if (!string.IsNullOrWhiteSpace(item.Description) && !string.IsNullOrEmpty(order)
            && !item.Description.Contains(order, StringComparison.Ordinal))
            bits.Add("#" + order);
        if (!string.IsNullOrWhiteSpace(item.ConnectorMerchantName)) bits.Add(item.ConnectorMerchantName);
        MetaText = string.Join("  ", bits);

        // A badge alone is enough to show the meta area.
        HasMeta = SourceLabel != null || MetaText.Length > 0;
        PointText = (IsPlus ? "+" : "") + CrmFormat.FormatNumber(item.Point);
    }

    public bool IsPlus { get; }
    public string Title { get; }
    public string SourceLabel { get; }
    public string SourceColor { get; } = "#676B84";
    public string MetaText { get; }
    public bool HasMeta { get; }
    public string PointText { get; }
}
