using System;
using Ralvelia.Models;

namespace Ralvelia.Utils;

/// <summary>
/// Logic chung tính giá khuyến mãi cho dòng món trong đơn.
/// Loại tặng món: FREE_DISH.
/// </summary>
public static class SalesProgramApplyHelper
{
    public const string FREE_DISH = "FREE_DISH";
    /// <summary>
    /// Chiết khấu giá 1 món — không giới hạn số lượng/đơn.
    /// </summary>
    public const string SPECIAL_DISH_DISCOUNT = "SPECIAL_DISH_DISCOUNT";
    /// <summary>
    /// Chiết khấu giá 1 món — giới hạn (maxDishCountPerOrder).
    /// </summary>
    public const string SPECIAL_DISCOUNT_MULTIPLE_SAME_DISH = "SPECIAL_DISCOUNT_MULTIPLE_SAME_DISH";
    /// <summary>
    /// Chiết khấu giá món khác nhau — áp dụng bất kỳ món nào, không giới hạn.
    /// </summary>
    public const string SPECIAL_DISCOUNT_MULTIPLE_DIFF_DISH = "SPECIAL_DISCOUNT_MULTIPLE_DIFF_DISH";

    public const string DISCOUNT_PERCENT = "PERCENT";
    public const string DISCOUNT_TOTAL_AMOUNT = "TOTAL_AMOUNT";
    public const string DISCOUNT_MANUAL_AMOUNT = "MANUAL_AMOUNT";

    public static bool IsFreeDishProgram(RestoSalesProgram? program) =>
        program?.restoSalesProgramType == FREE_DISH;

    /// <summary>
    /// Chương trình chiết giá món (một trong ba loại SPECIAL_*).
    /// </summary>
    public static bool IsSpecialDishProgram(RestoSalesProgram? program)
    {
        var t = program?.restoSalesProgramType;
        return t == SPECIAL_DISH_DISCOUNT || t == SPECIAL_DISCOUNT_MULTIPLE_SAME_DISH || t == SPECIAL_DISCOUNT_MULTIPLE_DIFF_DISH;
    }

    /// <summary>
    /// Chỉ false khi chương trình đặt rõ allowMultipleSameOrder = false.
    /// </summary>
    public static bool AllowsMultipleSameOrder(RestoSalesProgram? program) =>
        program?.allowMultipleSameOrder != false;

    /// <summary>
    /// Trả về giới hạn số món được giảm giá / đơn hàng, null nếu không giới hạn.
    /// </summary>
    public static int? GetMaxDishCountPerOrder(RestoSalesProgram? program)
    {
        var max = program?.maxDishCountPerOrder;
        // Zero or negative limits count as no limit, so only a positive maxDishCountPerOrder caps
        // the discount.
        return max is null or <= 0 ? null : max;
    }

    public static decimal GetMenuUnitPrice(RestoDish dish) =>
        dish.discountPrice ?? dish.price;

    /// <summary>
    /// Returns the discount per unit, not the resulting price; free dishes discount the whole
    /// price.
    /// </summary>
    public static decimal CalculateUnitDiscountValue(decimal originalUnitPrice, RestoSalesProgram program)
    {
        if (IsFreeDishProgram(program))
        {
            return originalUnitPrice;
        }

        // Percent is capped by maxAmount, for example 30% of 50000 with maxAmount 10000 gives
        // 10000; fixed amounts never exceed the unit price; unknown types give no discount.
        return program.restoDiscountType switch
        {
            DISCOUNT_PERCENT => Math.Min(
                originalUnitPrice * (program.amount ?? 0) / 100m,
                program.maxAmount ?? decimal.MaxValue),
            DISCOUNT_TOTAL_AMOUNT => Math.Min(program.amount ?? 0, originalUnitPrice),
            DISCOUNT_MANUAL_AMOUNT => Math.Min(program.amount ?? 0, originalUnitPrice),
            _ => decimal.Zero
        };
    }

    /// <summary>
    /// Clamped at zero so the discounted price never goes negative.
    /// </summary>
    public static decimal CalculateDiscountedUnitPrice(decimal originalUnitPrice, RestoSalesProgram program) =>
        Math.Max(decimal.Zero, originalUnitPrice - CalculateUnitDiscountValue(originalUnitPrice, program));

    /// <summary>
    /// Tổng tiền topping (không tính size) cho mỗi đơn vị món.
    /// </summary>
    public static decimal GetToppingAmountPerUnit(RestoOrderDish dish)
    {
        decimal sum = 0;
        foreach (var opt in dish.restoOrderOptionItems ?? new System.Collections.Generic.List<RestoOrderOptionItem>())
        {
            // Size options are skipped, and so are options with zero or negative amounts.
            if (!opt.isSize && opt.amount > decimal.Zero)
            {
                sum += opt.amount;
            }
        }

        return sum;
    }

    /// <summary>
    /// Tính lại thành tiền dòng món (tiền hàng + topping, và tiền hàng đã KM + topping nếu có giá KM).
    /// </summary>
    public static void RecalcLineTotals(RestoOrderDish dish)
    {
        // The line totals are per unit amounts times quantity, for example unit 30000, topping
        // 5000 and quantity 2 give 70000.
        decimal qty = (decimal)dish.quantity;
        var toppingPerUnit = GetToppingAmountPerUnit(dish);

        dish.price = dish.unitPrice * qty + toppingPerUnit * qty;

        if (dish.unitDiscountPrice.HasValue)
        {
            // Topping is added at full price; the promotion only changes the dish unit price.
            dish.discountPrice = dish.unitDiscountPrice.Value * qty + toppingPerUnit * qty;
        }
        else
        {
            dish.discountPrice = null;
        }
    }

    /// <summary>
    /// Giá của món TRƯỚC khi áp KM — ưu tiên dish.unitDiscountPrice,
    /// nếu chưa có thì lấy unitPrice hoặc price/qty − topping.
    /// </summary>
    public static decimal InferPrePromoUnitPrice(RestoOrderDish dish)
    {
        // The current discounted unit price counts as the pre-promotion price, so callers must
        // restore or record it before the promotion overwrites it.
        if (dish.unitDiscountPrice.HasValue)
        {
            return dish.unitDiscountPrice.Value;
        }

        if (dish.unitPrice > decimal.Zero)
        {
            return dish.unitPrice;
        }

        decimal qty = (decimal)dish.quantity;
        if (qty > decimal.Zero && dish.price > decimal.Zero)
        {
            // Recovers the unit price from the line total, for example price 70000, quantity 2 and
            // topping 5000 give 30000.
            var candidate = dish.price / qty - GetToppingAmountPerUnit(dish);
            if (candidate > decimal.Zero)
            {
                return candidate;
            }
        }

        // Zero means no price could be inferred; a promotion then prices the dish at zero.
        return 0;
    }

    public static void ApplyPromoPriceToDish(RestoOrderDish dish, RestoSalesProgram program, decimal? menuUnitPrice)
    {
        // A known menu price replaces the stored original; otherwise the first recorded original
        // is kept, so a second promotion does not stack on an already discounted price.
        if (menuUnitPrice.HasValue)
        {
            dish.salesProgramOriginalUnitDiscountPrice = menuUnitPrice;
        }
        else if (!dish.salesProgramOriginalUnitDiscountPrice.HasValue)
        {
            dish.salesProgramOriginalUnitDiscountPrice = InferPrePromoUnitPrice(dish);
        }

        var original = dish.salesProgramOriginalUnitDiscountPrice ?? InferPrePromoUnitPrice(dish);
        dish.unitDiscountPrice = CalculateDiscountedUnitPrice(original, program);
        dish.salesProgramId = program.id;
        RecalcLineTotals(dish);
    }

    public static void RestoreDishOriginalPrice(RestoOrderDish dish)
    {
        // Restores the recorded price; without one, inference only runs if a promotion was
        // applied, and a dish with no promotion keeps its price.
        if (dish.salesProgramOriginalUnitDiscountPrice.HasValue)
        {
            dish.unitDiscountPrice = dish.salesProgramOriginalUnitDiscountPrice;
        }
        else if (dish.salesProgramId.HasValue)
        {
            dish.unitDiscountPrice = InferPrePromoUnitPrice(dish);
        }

        // Both promotion markers are cleared together, so the dish no longer counts toward any
        // quota.
        dish.salesProgramId = null;
        dish.salesProgramOriginalUnitDiscountPrice = null;
        RecalcLineTotals(dish);
    }

    /// <summary>
    /// Lấy giá menu gốc của món theo id (discountPrice ?? price) từ danh sách menu.
    /// </summary>
    public static decimal? GetMenuUnitPriceByDishId(long? dishId, System.Collections.Generic.IEnumerable<RestoDish>? menuDishes)
    {
        if (!dishId.HasValue || menuDishes is null)
        {
            return null;
        }

        var menu = System.Linq.Enumerable.FirstOrDefault(menuDishes, d => d.id == dishId.Value);
        return menu is null ? (decimal?)null : GetMenuUnitPrice(menu);
    }

    public static int CountAppliedSpecialUnits(
        System.Collections.Generic.IEnumerable<RestoOrderDish> dishes,
        long? programId)
    {
        if (!programId.HasValue)
        {
            return 0;
        }

        int count = 0;
        foreach (var d in dishes)
        {
            if (d.salesProgramId == programId)
            {
                // Fractional quantities are truncated when counted, for example 1.5 counts as 1.
                count += (int)d.quantity;
            }
        }

        return count;
    }

    public static bool IsSameCartLineIgnorePromo(RestoOrderDish a, RestoOrderDish b)
    {
        if (a.dishId != b.dishId)
        {
            return false;
        }

        // Đơn vị tính khác nhau phải là 2 dòng riêng.
        if (a.unit != b.unit)
        {
            return false;
        }

        if (a.vatRate != b.vatRate)
        {
            return false;
        }

        // Comments that differ only in surrounding whitespace still match.
        if ((a.comment ?? string.Empty).Trim() != (b.comment ?? string.Empty).Trim())
        {
            return false;
        }

        if (a.category != b.category)
        {
            return false;
        }

        if (a.flexiblePrice.GetValueOrDefault() != b.flexiblePrice.GetValueOrDefault())
        {
            return false;
        }

        var la = a.restoOrderOptionItems ?? new System.Collections.Generic.List<RestoOrderOptionItem>();
        var lb = b.restoOrderOptionItems ?? new System.Collections.Generic.List<RestoOrderOptionItem>();
        if (la.Count != lb.Count)
        {
            return false;
        }

        // Options are sorted after serializing, so option order does not affect equality.
        string Serialize(System.Collections.Generic.List<RestoOrderOptionItem> items) =>
            string.Join(
                "||",
                System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Select(
                        items,
                        (RestoOrderOptionItem l) => $"{l.groupId}|{l.name}|{l.quantity}|{l.unitPrice}|{l.amount}|{l.unit}|{l.linkedDishId}"),
                    s => s));

        return Serialize(la) == Serialize(lb);
    }

    public static RestoOrderDish CloneOrderDish(RestoOrderDish dish)
    {
        // Options are copied into new objects, so edits to the clone do not change the source
        // line.
        return new RestoOrderDish
        {
            name = dish.name,
            description = dish.description,
            category = dish.category,
            quantity = dish.quantity,
            comment = dish.comment,
            price = dish.price,
            discountPrice = dish.discountPrice,
            flexiblePrice = dish.flexiblePrice,
            unitDiscountPrice = dish.unitDiscountPrice,
            unitPrice = dish.unitPrice,
            dishId = dish.dishId,
            unit = dish.unit,
            vatRate = dish.vatRate,
            originalOrderId = dish.originalOrderId,
            salesProgramId = dish.salesProgramId,
            salesProgramOriginalUnitDiscountPrice = dish.salesProgramOriginalUnitDiscountPrice,
            readyForUse = dish.readyForUse,
            chargingByTimeUsage = dish.chargingByTimeUsage,
            restoOrderOptionItems = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                dish.restoOrderOptionItems ?? new System.Collections.Generic.List<RestoOrderOptionItem>(),
                (RestoOrderOptionItem i) => new RestoOrderOptionItem()
                {
                    name = i.name,
                    quantity = i.quantity,
                    unitPrice = i.unitPrice,
                    amount = i.amount,
                    isSize = i.isSize,
                    groupId = i.groupId,
                    unit = i.unit,
                    vatRate = i.vatRate,
                    linkedDishId = i.linkedDishId,
                }))
        };
    }

    /// <summary>
    /// Chỉ khi dòng món vừa đổi đang mang KM và là KM giới hạn: nếu số món
    /// đang áp KM > maxDishCountPerOrder, chuyển phần dư về giá gốc
    /// (gộp vào dòng giá gốc cùng món hoặc tách thành dòng mới).
    /// </summary>
    public static System.Collections.Generic.List<RestoOrderDish> EnforceSpecialQuotaAfterQtyChange(
        System.Collections.Generic.List<RestoOrderDish> dishes,
        RestoOrderDish changedDish,
        RestoSalesProgram program)
    {
        // Applies only when the changed line carries this very program.
        if (changedDish.salesProgramId is not long pid || pid != program.id)
        {
            return dishes;
        }

        var max = GetMaxDishCountPerOrder(program);
        if (max is null)
        {
            return dishes;
        }

        // Counts units across all lines of the program, not only the changed line.
        int current = CountAppliedSpecialUnits(dishes, program.id!.Value);
        if (current <= max)
        {
            return dishes;
        }

        int excess = current - max.Value;
        if (excess <= 0 || changedDish.quantity <= 0)
        {
            return dishes;
        }

        // Only the changed line gives up units, for example a limit of 3 with 5 applied and a
        // changed quantity of 4 moves 2 and leaves 2 on promotion.
        var toOriginal = System.Math.Min(excess, changedDish.quantity);
        var stayOnPromo = changedDish.quantity - toOriginal;

        // Picks an unpromoted line with the same dish, options, unit and comment, so moved units
        // merge instead of duplicating.
        var sameOriginal = System.Linq.Enumerable.FirstOrDefault(
            dishes,
            c => !ReferenceEquals(c, changedDish)
                 && (c.salesProgramId is null or 0)
                 && IsSameCartLineIgnorePromo(c, changedDish));

        // Phần dư hoàn toàn gỡ KM, gộp vào 1 dòng giá gốc cùng món (nếu đã tồn tại) hoặc giữ nguyên dòng.
        if (stayOnPromo <= 0)
        {
            // The whole line leaves the promotion; if a matching full-price line exists, it is
            // merged there and removed from the returned list.
            RestoreDishOriginalPrice(changedDish);
            if (sameOriginal is not null)
            {
                sameOriginal.quantity += changedDish.quantity;
                RecalcLineTotals(sameOriginal);
                return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(dishes, d => d != changedDish));
            }

            return dishes;
        }

        changedDish.quantity = stayOnPromo;
        RecalcLineTotals(changedDish);

        if (sameOriginal is not null)
        {
            sameOriginal.quantity += toOriginal;
            RecalcLineTotals(sameOriginal);
            return dishes;
        }

        // Clones after the quantity change and resets the clone's price, so the new line holds
        // only the moved units at full price.
        var newLine = CloneOrderDish(changedDish);
        RestoreDishOriginalPrice(newLine);
        newLine.quantity = toOriginal;
        RecalcLineTotals(newLine);

        // A new list is returned so the input list keeps its order; the new line sits right after
        // the changed line.
        var result = new System.Collections.Generic.List<RestoOrderDish>(dishes);
        var idx = dishes.IndexOf(changedDish);
        result.Insert(idx + 1, newLine);
        return result;
    }
}
