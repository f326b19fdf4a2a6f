/*
 * Describes a group of dish options with mandatory, multiple-selection and size flags,
 * availability defaulting to true, optional unit, VAT rate and required count of different items,
 * and its items.
 */
namespace Ralvelia.Models
{
    public class RestoOptionGroup
    {
        public long id { get; set; }
        public string name { get; set; } = string.Empty;
        public string? description { get; set; }
        public bool mandatory { get; set; }
        public bool multipleSelection { get; set; }
        public bool isSize { get; set; }
        public int? sortIndex { get; set; }
        public bool isAvailable { get; set; } = true;
        public string? unit { get; set; }
        public decimal? vatRate { get; set; }
        public int? numberDifferentItemsMandatory { get; set; }
        public List<RestoOptionGroupItem> restoOptionGroupItems { get; set; } = [];
    }
}
