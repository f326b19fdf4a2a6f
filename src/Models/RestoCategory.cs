/*
 * Represents a dish category with an id and name, plus optional description, color and sort order.
 */
namespace Ralvelia.Models
{
    public class RestoCategory
    {
        public long id { get; set; }
        public string name { get; set; } = string.Empty;
        public string? description { get; set; }
        public string? color { get; set; }
        public int? sortIndex { get; set; }
    }
}
