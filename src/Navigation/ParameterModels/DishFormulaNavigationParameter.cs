/*
 * Navigation data naming the required source page and the order involved.
 */
using Ralvelia.Models;

namespace Ralvelia.Navigation.ParameterModels;

public class DishFormulaNavigationParameter
{
    public required string SourcePage { get; set; }
    public MerchantOrder MerchantOrder { get; set; }
}
