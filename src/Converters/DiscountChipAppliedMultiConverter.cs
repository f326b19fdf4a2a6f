using Ralvelia.Models;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Ralvelia.Converters
{
    /// <summary>
    /// Returns true when the chip in values[0] matches any discount line on the order in values[1];
    /// values[2] is not read.
    /// </summary>
    public class DiscountChipAppliedMultiConverter : IMultiValueConverter
    {
        // values: [0] chip RestoDiscount, [1] danh sách discount của đơn.
        // Khi có đủ 5 phần tử, [3] và [4] là danh sách chip món ăn và chip miễn phí ship để khớp theo vị trí
        // trong mảng. Nếu thiếu, chỉ khớp theo id/mã/tên.
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values == null || values.Length < 2)
            {
                return false;
            }

            var discount = values[0] as RestoDiscount;
            if (discount == null)
            {
                return false;
            }

            // The list must be exactly an ObservableCollection of RestoOrderDiscount; any other
            // collection type yields false.
            var orderDiscounts = values[1] as ObservableCollection<RestoOrderDiscount>;
            if (orderDiscounts == null || orderDiscounts.Count == 0)
            {
                return false;
            }

            int? chipDishIdx = null;
            int? chipShipIdx = null;
            // Chip positions are only known when five values are bound; with fewer, a line that
            // records a chip position never matches.
            if (values.Length >= 5)
            {
                var dishList = values[3] as ObservableCollection<RestoDiscount>;
                if (dishList != null)
                {
                    // IndexOf uses the list's equality, so the chip must be the same instance or
                    // an equal item found in that list.
                    var idx = dishList.IndexOf(discount);
                    if (idx >= 0) chipDishIdx = idx;
                }
                var shipList = values[4] as ObservableCollection<RestoDiscount>;
                if (shipList != null)
                {
                    var idx = shipList.IndexOf(discount);
                    if (idx >= 0) chipShipIdx = idx;
                }
            }

            foreach (var c in orderDiscounts)
            {
                if (MatchesCartLineForChip(c, discount, chipDishIdx, chipShipIdx))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Chip này tương ứng một dòng giỏ nếu cùng id (sourceRestoDiscountId) hoặc cùng mã/tên.
        /// Khi dòng giỏ có sourceDiscountChipListIndex thì chỉ khớp chip cùng mảng (món ăn hoặc miễn phí ship,
        /// theo isShippingDiscount) và cùng vị trí trong mảng.</summary>
        private static bool MatchesCartLineForChip(RestoOrderDiscount c, RestoDiscount discount, int? chipDishIdx, int? chipShipIdx)
        {
            // (1) sourceRestoDiscountId match exact; (2) nếu dòng có id mà chip không cùng id → false ngay
            if (discount.id > 0 && c.sourceRestoDiscountId.HasValue && c.sourceRestoDiscountId.Value == discount.id)
            {
                return true;
            }
            // A line tied to a positive source id matches only a chip with that id, even if the
            // names agree.
            if (c.sourceRestoDiscountId.HasValue && c.sourceRestoDiscountId.Value > 0)
            {
                if (discount.id <= 0 || c.sourceRestoDiscountId.Value != discount.id)
                {
                    return false;
                }
            }

            // (3) match theo mã/tên (code trên chip = tên line giỏ)
            if (!StringMatchesCartLine(c, discount))
            {
                return false;
            }

            // (4) nếu dòng biết vị trí nguồn của chip thì chỉ khớp chip cùng mảng và cùng vị trí,
            // để chip món ăn không sáng theo line miễn phí ship (và ngược lại).
            if (c.sourceDiscountChipListIndex.HasValue)
            {
                // Example: a shipping line with position 2 lights only the chip at index 2 of the
                // shipping list, never dish chip 2.
                var lineIdx = c.sourceDiscountChipListIndex.Value;
                if (c.isShippingDiscount)
                {
                    return chipShipIdx.HasValue && chipShipIdx.Value == lineIdx;
                }
                return chipDishIdx.HasValue && chipDishIdx.Value == lineIdx;
            }

            // Lines without a recorded position match on code or name alone.
            return true;
        }

        private static bool StringMatchesCartLine(RestoOrderDiscount c, RestoDiscount discount)
        {
            // The chip's code is tried first, then its name; both compare against the line name,
            // trimmed and case-insensitive. Blank values never match.
            var code = discount.code?.Trim();
            if (!string.IsNullOrEmpty(code))
            {
                var cn = c.name?.Trim();
                if (!string.IsNullOrEmpty(cn) && string.Equals(cn, code, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            var dn = discount.name?.Trim();
            if (!string.IsNullOrEmpty(dn))
            {
                var cn = c.name?.Trim();
                if (!string.IsNullOrEmpty(cn) && string.Equals(cn, dn, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
