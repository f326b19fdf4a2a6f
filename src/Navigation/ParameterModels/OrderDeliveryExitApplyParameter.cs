/*
 * Dropoff details for a delivery exit: the coordinates default to zero, and the contact, address
 * and note text default to empty strings.
 */
namespace Ralvelia.Navigation.ParameterModels;

public class OrderDeliveryExitApplyParameter
{
    public double DropoffLat { get; set; }
    public double DropoffLng { get; set; }

    public string DropoffName { get; set; } = string.Empty;

    public string DropoffPhone { get; set; } = string.Empty;

    public string DropoffEmail { get; set; } = string.Empty;

    public string DropoffAddress { get; set; } = string.Empty;

    public string DropoffNote { get; set; } = string.Empty;
}
