/*
 * Builds the rows of a recipe view for one merchant order: it gathers the order's dish and
 * combo-item names, asks the order service for their formulas in a single query, and turns each
 * matched formula into readable ingredient lines. Rows keep the order's item sequence, with combo
 * items listed under their parent and modifier lines taking the quantity of the dish before them.
 * Loading state and the finished row list are observable so a page can bind to them.
 */
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Ralvelia.ViewModels.PageViewModels;

public partial class DishFormulaPageVM : ObservableObject
{
    private readonly IOrderService _orderService;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private ObservableCollection<DishFormulaDisplayRow> dishFormulaRows = new();

    public DishFormulaPageVM(IOrderService orderService)
    {
        _orderService = orderService;
    }

    /// <summary>
    /// Runs in two passes over order.items: the first collects names for one query, the second
    /// builds rows in order, so the lookup must be complete before any row is made.
    /// </summary>
    public async void LoadFormulas(DishFormulaNavigationParameter parameter)
    {
        var order = parameter.MerchantOrder;
        // With no items the method returns before IsLoading is set and leaves DishFormulaRows as
        // it was.
        if (order?.items == null || order.items.Count == 0) return;

        IsLoading = true;

        try
        {
            // Collect dish names: items + combo items (including ++ modifiers)
            var dishNames = new HashSet<string>();
            foreach (var item in order.items)
            {
                dishNames.Add(Helper.ReduceDishNameWithoutPlus(item.name));
                if (Helper.HasFixedComboItems(item))
                {
                    foreach (var comboItem in item.comboItems!)
                    {
                        dishNames.Add(Helper.ReduceDishNameWithoutPlus(comboItem.name));
                    }
                }
            }

            var request = new RestoFormulaDishRequest { dishNames = dishNames.ToList() };
            // A null reply becomes an empty list, so every row is still built but none gets
            // HasFormula.
            var formulas = await _orderService.QueryDishFormulaAsync(request) ?? new List<RestoFormulaDishDto>();

            // Group by reduced dish name (case-insensitive) and take first
            var formulaLookup = formulas
                .GroupBy(f => Helper.ReduceDishNameWithoutPlus(f.dishName), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var rows = new ObservableCollection<DishFormulaDisplayRow>();
            // Starts at 1 so a modifier line that comes before any parent dish still gets a
            // quantity.
            double currentMulti = 1;

            foreach (var item in order.items)
            {
                // The item named "Phí ship" (any case) gets no row, though its name was still part
                // of the query.
                if (string.Equals(item.name, "Phí ship", StringComparison.OrdinalIgnoreCase)) continue;

                // Track multi for parent dishes
                if (!item.isModifier && !(!string.IsNullOrEmpty(item.name) && item.name.StartsWith("++")))
                    currentMulti = item.quantity ?? 1;

                var dishName = Helper.ReduceDishNameWithoutPlus(item.name);
                formulaLookup.TryGetValue(dishName, out var dishFormula);

                var row = new DishFormulaDisplayRow
                {
                    Title = $"{currentMulti:0.##} phần x {dishName}",
                    IsExpanded = true,
                    FormulaItems = new ObservableCollection<string>()
                };
                // Rows without formula items stay in the list with HasFormula false and an empty
                // FormulaItems.
                if (dishFormula?.formulaItems != null && dishFormula.formulaItems.Count > 0)
                {
                    row.HasFormula = true;
                    foreach (var fi in dishFormula.formulaItems)
                    {
                        row.FormulaItems.Add($"{fi.quantity:0.##} {fi.unit} - {fi.inventoryName}");
                    }
                }
                rows.Add(row);

                // Combo items (including ++ modifiers)
                if (Helper.HasFixedComboItems(item))
                {
                    foreach (var ci in item.comboItems!)
                    {
                        var ciName = Helper.ReduceDishNameWithoutPlus(ci.name);
                        formulaLookup.TryGetValue(ciName, out var comboFormula);

                        var ciRow = new DishFormulaDisplayRow
                        {
                            Title = $"- {ciName}",
                            IsExpanded = true,
                            FormulaItems = new ObservableCollection<string>()
                        };
                        if (comboFormula?.formulaItems != null && comboFormula.formulaItems.Count > 0)
                        {
                            ciRow.HasFormula = true;
                            foreach (var fi in comboFormula.formulaItems)
                            {
                                ciRow.FormulaItems.Add($"{fi.quantity:0.##} {fi.unit} - {fi.inventoryName}");
                            }
                        }
                        rows.Add(ciRow);
                    }
                }
            }

            // The whole collection is swapped at once, so bound views get one change notification
            // instead of one per row.
            DishFormulaRows = rows;
        }
        catch (Exception)
        {
        }
        finally
        {
            // Clears the loading flag whether building succeeded or threw.
            IsLoading = false;
        }
    }
    
}

public partial class DishFormulaDisplayRow : ObservableObject
{
    [ObservableProperty]
    private string title = string.Empty;

    [ObservableProperty]
    private bool isExpanded = true;

    [ObservableProperty]
    private bool hasFormula;

    [ObservableProperty]
    private ObservableCollection<string> formulaItems = new();
}
