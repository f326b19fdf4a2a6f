/*
 * Navigation data for delivery: the required source page, the order, whether it is a food app
 * order, and optional delivery info.
 */
using Ralvelia.Models;

namespace Ralvelia.Navigation.ParameterModels;

public class OrderDeliveryNavigationParameter
{
    public required string SourcePage { get; set; }
    public MerchantOrder MerchantOrder { get; set; }
    public bool IsFoodAppOrder { get; set; }
    public RestoOrderDeliveryInfo? RestoOrderDeliveryInfo { get; set; }
}
