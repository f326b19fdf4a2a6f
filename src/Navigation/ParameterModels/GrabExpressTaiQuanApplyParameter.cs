/*
 * Values for applying an express delivery: the shipping amount plus the dropoff contact, address
 * and coordinates, with the text fields defaulting to empty.
 */
namespace Ralvelia.Navigation.ParameterModels;

public class GrabExpressTaiQuanApplyParameter
{
    public decimal ShippingAmount { get; set; }

    public string DropoffName { get; set; } = string.Empty;

    public string DropoffPhone { get; set; } = string.Empty;

    public string DropoffEmail { get; set; } = string.Empty;

    public string DropoffAddress { get; set; } = string.Empty;

    public double DropoffLat { get; set; }
    public double DropoffLng { get; set; }
}
