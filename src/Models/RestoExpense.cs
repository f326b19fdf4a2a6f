/*
 * Describes an expense entry by name and description, with optional id and sort order.
 */
namespace Ralvelia.Models
{
    public class RestoExpense
    {
        public long? id { get; set; }
        public string name { get; set; } = string.Empty;
        public string description { get; set; } = string.Empty;
        public int? sortIndex { get; set; }
    }
}
