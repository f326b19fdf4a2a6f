/*
 * Plain address models: AddressLocation carries a name and address with a coordinate object that
 * is never null at construction, while AddressPoi describes a point of interest whose fields may
 * all be null.
 */
namespace Ralvelia.Models
{
    public class AddressLocation
    {
        public string name { get; set; } = string.Empty;
        public string address { get; set; } = string.Empty;

        public AddressCoordinate location { get; set; } = new AddressCoordinate(); 
    }
    public class AddressCoordinate
    {
        public double latitude { get; set; }
        public double longitude { get; set; } 
    }

    /// <summary>
    /// Every member is nullable, unlike AddressLocation, so readers must check location before
    /// reading its coordinates.
    /// </summary>
    public class AddressPoi
    {
        public string? poiID { get; set; }
        public string? address { get; set; }
        public AddressPoiLocation? location { get; set; }
        public string? name { get; set; }
        public string? label { get; set; }
        public string? city { get; set; }
        public string? cityID { get; set; }
        public string? country { get; set; }
        public string? countryID { get; set; }
        public string? countryCode { get; set; }
    }
    public class AddressPoiLocation
    {
        public double latitude { get; set; }
        public double longitude { get; set; } 
    }
}
