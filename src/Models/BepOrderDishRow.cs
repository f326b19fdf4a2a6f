/*
 * Describes one display row pairing an order with its primary line and any grouped lines, plus a
 * title and an indent flag; all values are init-only, so a row is fixed once built.
 */
using System;
using System.Collections.Generic;

namespace Ralvelia.Models
{
    public sealed class BepOrderDishRow
    {
        public bool IsIndented { get; init; }
        public MerchantOrder Order { get; init; } = new MerchantOrder();
        public MerchantOrderItem PrimaryLine { get; init; } = new MerchantOrderItem();
        public IReadOnlyList<MerchantOrderItem> GroupLines { get; init; } = Array.Empty<MerchantOrderItem>();
        public string TitleText { get; init; } = string.Empty;
    }
}
