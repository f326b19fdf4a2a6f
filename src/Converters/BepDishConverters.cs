/*
 * Turns a MerchantOrder into kitchen display rows and derives each row's UI state.
 * BepDishRowsConverter groups order items into dishes with their toppings and builds a multi-line
 * title for each group. The multi-value converters take the page view model in values[0] and a row
 * or order in values[2], and ask it for ready quantities, persisted selection and pending changes.
 * The header brush converter colours an order by its age.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Data;
using Ralvelia.Models;
using Ralvelia.Utils;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Converters
{
    // Chuyển đổi danh sách items thành các món ăn hoàn chỉnh (chính + toppings)
    public sealed class BepDishRowsConverter : IValueConverter
    {
        /// <summary>
        /// Returns an empty array when there is no order or no items. Groups are dropped when they
        /// are charged by time usage or have no line with an itemId.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var order = value as MerchantOrder;
            if (order == null || order.items == null || order.items.Count == 0)
                return Array.Empty<BepOrderDishRow>();

            var rows = new List<BepOrderDishRow>();

            foreach (var group in GroupItemsIntoCompleteDishes(order.items))
            {
                // A group made only of toppings has no main item, so its first topping stands in
                // as the primary line.
                var primary = group.FirstOrDefault(x => !IsTopping(x)) ?? group.FirstOrDefault();
                if (primary == null)
                    continue;

                if (primary.chargingByTimeUsage == true)
                    continue;

                // GroupLines keeps toppings as well as the main line. The persisted-style
                // converter needs every one of these lines to be selected before it shows the dish
                // as done.
                var groupLines = group
                    .Where(x => !string.IsNullOrEmpty(x.itemId))
                    .ToList();

                if (groupLines.Count == 0)
                    continue;

                var toppings = group
                    .Where(IsTopping)
                    .Select(t => BuildToppingText(t))
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList();

                var title = BuildTitle(primary, isIndented: false);

                // Check if dish has fixed combo items and show them
                if (Helper.HasFixedComboItems(primary))
                {
                    var comboItems = Helper.GetComboItemNames(primary);
                    if (comboItems.Count > 0)
                    {
                        // Combo component names follow a header line, each on its own line
                        // indented four spaces, and come before the toppings.
                        title += "\n  Gồm:\n    " + string.Join("\n    ", comboItems);
                    }
                }

                if (toppings.Count > 0)
                    title += "\n  " + string.Join("\n  ", toppings);

                rows.Add(new BepOrderDishRow
                {
                    Order = order,
                    PrimaryLine = primary,
                    GroupLines = groupLines,
                    IsIndented = false,
                    TitleText = title
                });
            }

            return rows;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// With a quantity, whole values drop the decimals: 2.0 gives "2 x Pho" and 1.5 gives "1.5
        /// x Pho". Without a quantity, it returns the name, or the itemId when the name is empty.
        /// </summary>
        private static string BuildTitle(MerchantOrderItem line, bool isIndented)
        {
            if (!isIndented && line.quantity.HasValue)
            {
                var q = line.quantity.Value;
                // A tolerance of 0.001 counts 2.0004 as whole and prints "2". A value of 2.9995 is
                // far from its floor, so it prints unchanged.
                string qStr = Math.Abs(q - Math.Floor(q)) < 0.001
                    ? ((int)q).ToString(CultureInfo.InvariantCulture)
                    : q.ToString(CultureInfo.InvariantCulture);
                return $"{qStr} x {line.name}";
            }
            return string.IsNullOrEmpty(line.name) ? line.itemId : line.name;
        }

        /// <summary>
        /// The name is cleaned and shortened by Helper and falls back to itemId when that leaves
        /// nothing. A quantity of 2 and the name "Cheese" give "+ 2 x Cheese".
        /// </summary>
        private static string BuildToppingText(MerchantOrderItem topping)
        {
            var name = Helper.ReduceDishName(Helper.CleanItemName(topping.name ?? string.Empty));
            if (string.IsNullOrWhiteSpace(name))
                name = topping.itemId;

            if (topping.quantity.HasValue)
            {
                var q = topping.quantity.Value;
                string qStr = Math.Abs(q - Math.Floor(q)) < 0.001
                    ? ((int)q).ToString(CultureInfo.InvariantCulture)
                    : q.ToString(CultureInfo.InvariantCulture);
                return $"+ {qStr} x {name}";
            }

            return $"+ {name}";
        }

        /// <summary>
        /// Walks the items in order. Each main item closes the previous group and opens a new one,
        /// registered under its dishId and restoOrderDishId. Output order follows the main items,
        /// and any leading toppings come first.
        /// </summary>
        private static List<List<MerchantOrderItem>> GroupItemsIntoCompleteDishes(List<MerchantOrderItem> items)
        {
            var groups = new List<List<MerchantOrderItem>>();
            List<MerchantOrderItem> current = null;
            var dishMap = new Dictionary<long, List<MerchantOrderItem>>();
            var restoMap = new Dictionary<long, List<MerchantOrderItem>>();

            foreach (var item in items)
            {
                if (!IsTopping(item))
                {
                    if (current != null)
                        groups.Add(current);

                    current = new List<MerchantOrderItem> { item };

                    // A later main item with the same id replaces the map entry, so linked
                    // toppings after it join the newer group.
                    if (item.dishId.HasValue)
                        dishMap[item.dishId.Value] = current;

                    if (item.restoOrderDishId.HasValue)
                        restoMap[item.restoOrderDishId.Value] = current;

                    continue;
                }

                if (current != null)
                {
                    // A topping joins the group whose dishId, or failing that restoOrderDishId,
                    // equals its linkedDishId. Unlinked or unmatched toppings stay with the most
                    // recent main item.
                    if (item.linkedDishId.HasValue &&
                        (dishMap.TryGetValue(item.linkedDishId.Value, out var owner) ||
                         restoMap.TryGetValue(item.linkedDishId.Value, out owner)))
                    {
                        owner.Add(item);
                    }
                    else
                    {
                        current.Add(item);
                    }

                    continue;
                }

                // Reached only before any main item has been seen, so groups then holds only
                // earlier single-topping groups. A match can only join one of those; otherwise the
                // topping forms its own group.
                var linkedId = item.linkedDishId ?? item.dishId;
                if (linkedId.HasValue)
                {
                    var parent = groups.LastOrDefault(g =>
                        g.Count > 0 &&
                        (g[0].dishId == linkedId || g[0].restoOrderDishId == linkedId));

                    if (parent != null)
                    {
                        parent.Add(item);
                        continue;
                    }
                }

                groups.Add(new List<MerchantOrderItem> { item });
            }

            if (current != null)
                groups.Add(current);

            return groups;
        }

        /// <summary>
        /// An item is a topping when it is a modifier, when its name starts with a plus sign after
        /// leading whitespace, or when it has a linkedDishId and either no dishId or a different
        /// one. An item linked to its own dishId counts as a main dish.
        /// </summary>
        private static bool IsTopping(MerchantOrderItem item)
        {
            if (item.isModifier)
                return true;

            var name = (item.name ?? string.Empty).TrimStart();
            if (!string.IsNullOrWhiteSpace(name) &&
                (name.StartsWith("++", StringComparison.Ordinal) ||
                 name.StartsWith("+", StringComparison.Ordinal)))
                return true;

            if (item.linkedDishId.HasValue && !item.dishId.HasValue)
                return true;

            if (item.linkedDishId.HasValue && item.dishId.HasValue &&
                item.linkedDishId.Value != item.dishId.Value)
                return true;

            return false;
        }
    }

    public sealed class BepDishReadyQuantityMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// The parameter selects the output: visibility, "done/requested" text, or a bool for
        /// minus, plus or full. For a quantity of 2.6 with 1 ready, requested is 3, giving "1/3",
        /// canMinus true, canPlus true and full false.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var mode = parameter as string ?? string.Empty;
            if (values.Length < 3 ||
                values[0] is not TaiQuanPageVM vm ||
                values[2] is not BepOrderDishRow row)
            {
                // The fallback matches the type each mode's target expects: Collapsed, an empty
                // string, or false.
                return mode == "visible" ? (object)Visibility.Collapsed : mode == "text" ? string.Empty : false;
            }

            _ = values[1];
            // Math.Round rounds halves to even by default, so a quantity of 2.5 requests 2.
            var requested = (int)Math.Round(row.PrimaryLine.quantity ?? 0);
            var done = vm.BepGetDisplayReadyQuantity(row);

            return mode switch
            {
                "visible" => vm.BepShowReadyQuantity(row) ? Visibility.Visible : Visibility.Collapsed,
                "text" => $"{done}/{requested}",
                "canMinus" => done > 0,
                "canPlus" => done < requested,
                "full" => done >= requested,
                _ => false
            };
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }

    /// <summary>Màu / độ đậm tên món theo trạng thái “Điểm món” đã lưu (không phụ thuộc tick tạm).</summary>
    public sealed class BepPersistedDishStyleMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// The "weight" parameter, in any letter case, returns a font weight; any other parameter
        /// returns a brush. A row is done only if it has group lines and the view model reports
        /// each one as persisted-selected.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 3 ||
                values[0] is not TaiQuanPageVM vm ||
                values[2] is not BepOrderDishRow row)
            {
                if (string.Equals(parameter as string, "weight", StringComparison.OrdinalIgnoreCase))
                    return FontWeights.Normal;
                return Brushes.Black;
            }

            _ = values[1];

            var allDone = row.GroupLines.Count > 0;
            foreach (var line in row.GroupLines)
            {
                if (!vm.BepIsItemLinePersistedSelected(row.Order, line))
                {
                    allDone = false;
                    break;
                }
            }

            if (string.Equals(parameter as string, "weight", StringComparison.OrdinalIgnoreCase))
                return allDone ? FontWeights.SemiBold : FontWeights.Normal;

            // Not done is dark grey and done is dark green. A new brush is created on each call.
            if (!allDone)
                return new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));

            return new SolidColorBrush(Color.FromRgb(0x1B, 0x5E, 0x20));
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }

    public sealed class BepSaveEnabledMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns false when fewer than four values arrive, when the types do not match, or
            // when values[3] is a true bool. Otherwise it returns whether the order has pending
            // changes.
            if (values.Length < 4 ||
                values[0] is not TaiQuanPageVM vm ||
                values[2] is not MerchantOrder order)
                return false;

            _ = values[1];

            if (values[3] is bool serving && serving)
                return false;

            return vm.BepOrderHasPendingChanges(order);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }

    public sealed class BepOrderHeaderBrushConverter : IValueConverter
    {
        private static readonly SolidColorBrush Green = CreateBrush(46, 125, 50);
        private static readonly SolidColorBrush Orange = CreateBrush(230, 81, 0);

        /// <summary>
        /// Orders with no orderTime stay green. Age is measured against DateTime.Now, so an order
        /// placed 12 minutes ago turns orange. The colour changes only when the binding evaluates
        /// again.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not MerchantOrder order || !order.orderTime.HasValue)
                return Green;

            var elapsed = DateTime.Now - order.orderTime.Value;
            return elapsed.TotalMinutes >= 10 ? Orange : Green;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();

        /// <summary>
        /// Freezing makes the shared static brushes immutable, so one instance can be handed to
        /// every binding.
        /// </summary>
        private static SolidColorBrush CreateBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
