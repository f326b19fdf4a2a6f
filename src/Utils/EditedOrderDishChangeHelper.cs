/*
 * Reduces an order's dishes to a string key so that saved merchant lines can be compared with a
 * key taken earlier. Each main dish becomes M|dishId|salesProgramId|quantity|comment and each
 * topping becomes T|name|quantity. The parts are sorted ordinally and joined with semicolons, so
 * line order does not change the key. Restaurant dishes with nested options and flat merchant
 * lines share the same topping normalisation, so both models can produce the same key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Ralvelia.Models;

namespace Ralvelia.Utils
{
    /// <summary>
    /// Empreinte des plats « contenu métier » d'une commande marchand (même convention de clé que la facture modifiée).
    /// </summary>
    public static class EditedOrderDishChangeHelper
    {
        /// <summary>
        /// Captures the digits before an x in the first parenthesis, case-insensitively, so "Sauce
        /// (3 X)" gives 3.
        /// </summary>
        private static readonly Regex QtyFromToppingNameRegex = new Regex(@"\((\d+)\s*x", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private const string MAIN_DISH_KEY_PREFIX = "M";
        private const string TOPPING_DISH_KEY_PREFIX = "T";

        /// <summary>
        /// For example, "++ Sauce (2x)" is trimmed, loses its leading plus signs and space to
        /// become "Sauce (2x)", then is cut from " (" on, leaving "Sauce"; null or blank input
        /// gives an empty string that callers skip.
        /// </summary>
        private static string NormalizeToppingName(string? rawName)
        {
            string trimmed = (rawName ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed)) return "";
            string unprefixed = trimmed.StartsWith("++")
                ? trimmed.TrimStart('+').TrimStart()
                : trimmed;
            int parenIdx = unprefixed.IndexOf(" (", StringComparison.Ordinal);
            string core = parenIdx >= 0 ? unprefixed.Substring(0, parenIdx) : unprefixed;
            return core.Trim();
        }

        private static int? ParseQtyFromToppingName(string? rawName)
        {
            string input = rawName ?? "";
            var match = QtyFromToppingNameRegex.Match(input);
            if (!match.Success) return null;
            return int.TryParse(match.Groups[1].Value, out int qty) ? qty : (int?)null;
        }

        /// <summary>
        /// A positive quantity wins and is truncated, so 2.7 gives 2; zero, negative or missing
        /// falls back to the count in the name, then to 1.
        /// </summary>
        private static int ResolveToppingQuantity(double? quantity, string? rawName)
        {
            if (quantity.HasValue && quantity.Value > 0)
                return (int)quantity.Value;
            return ParseQtyFromToppingName(rawName) ?? 1;
        }

        /// <summary>Empreinte des plats principaux et de leurs options à partir des plats d'une commande restaurant.</summary>
        public static string BuildMainDishesFingerprintKeyFromRestoOrderDishes(List<RestoOrderDish>? dishes)
        {
            if (dishes == null || dishes.Count == 0)
                return "";

            var parts = new List<string>();
            foreach (RestoOrderDish d in dishes)
            {
                long? dishId = d.dishId;
                long? sp = d.salesProgramId;
                double qty = d.quantity;
                string commentNorm = (d.comment ?? "").Trim();
                // The comment is trimmed so surrounding spaces don't alter the key, and a missing
                // id or program leaves an empty field: dish 12 with no program, quantity 1 and no
                // comment gives "M|12||1|".
                parts.Add(string.Join("|", MAIN_DISH_KEY_PREFIX, dishId?.ToString() ?? "", sp?.ToString() ?? "", qty, commentNorm));
                if (d.restoOrderOptionItems != null)
                {
                    foreach (RestoOrderOptionItem opt in d.restoOrderOptionItems)
                    {
                        string tName = NormalizeToppingName(opt.name);
                        if (string.IsNullOrEmpty(tName))
                            continue;
                        int tQty = ResolveToppingQuantity(opt.quantity, opt.name);
                        // A topping part carries no parent dish, so toppings match by name and
                        // count alone, and identical toppings stay as separate parts.
                        parts.Add(string.Join("|", TOPPING_DISH_KEY_PREFIX, tName, tQty));
                    }
                }
            }
            parts.Sort(StringComparer.Ordinal);
            return string.Join(";", parts);
        }

        /// <summary>Empreinte des plats principaux et des options (<c>++</c>) à partir des lignes d'une commande marchand.</summary>
        public static string BuildMainDishesFingerprintKeyFromMerchantOrderItems(List<MerchantOrderItem>? items)
        {
            if (items == null || items.Count == 0)
                return "";
            var parts = new List<string>();
            foreach (MerchantOrderItem item in items)
            {
                string name = item.name ?? "";
                // A line counts as a topping when it is flagged or when its name starts with ++
                // after leading spaces.
                bool isModifier = item.isModifier || name.TrimStart().StartsWith("++");
                long? mainDishId = item.dishId ?? item.linkedDishId;
                long? sp = item.salesProgramId;
                // A missing quantity becomes 0, which for a topping makes ResolveToppingQuantity
                // use the count in the name.
                double qty = item.quantity ?? 0;
                string commentNorm = (item.comment ?? "").Trim();
                if (!isModifier)
                {
                    parts.Add(string.Join("|", MAIN_DISH_KEY_PREFIX, mainDishId?.ToString() ?? "", sp?.ToString() ?? "", qty, commentNorm));
                }
                else
                {
                    string tName = NormalizeToppingName(name);
                    if (string.IsNullOrEmpty(tName))
                        continue;
                    int tQty = ResolveToppingQuantity(qty, name);
                    parts.Add(string.Join("|", TOPPING_DISH_KEY_PREFIX, tName, tQty));
                }
            }
            parts.Sort(StringComparer.Ordinal);
            return string.Join(";", parts);
        }

        /// <summary>
        /// Compare l'empreinte prise à l’ouverture du dialog à celle du document marchand sauvegardé.
        /// Si <paramref name="originalSnapshotKey"/> est null : repli sur <paramref name="fallbackToEditedState"/>.
        /// </summary>
        public static bool HasMainDishChanges(string? originalSnapshotKey, List<MerchantOrderItem>? savedItems, bool fallbackToEditedState = false)
        {
            string afterKey = BuildMainDishesFingerprintKeyFromMerchantOrderItems(savedItems);
            string? normalizedOriginal = string.IsNullOrEmpty(originalSnapshotKey) ? null : originalSnapshotKey;
            // This is true only when the fallback is requested and some saved item has an
            // editedState; an empty snapshot is treated like a missing one.
            bool fallbackByFlags = fallbackToEditedState
                && (savedItems?.Any(item => item.editedState.HasValue) ?? false);

            if (normalizedOriginal == null)
            {
                return fallbackByFlags;
            }

            // An empty key from the saved items also returns the flag fallback instead of counting
            // as a change.
            if (string.IsNullOrEmpty(afterKey))
            {
                return fallbackByFlags;
            }

            return !string.Equals(afterKey, normalizedOriginal, StringComparison.Ordinal);
        }
    }
}
