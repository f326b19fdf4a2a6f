/*
 * Dish edit kinds, written and read by System.Text.Json as the strings ITEM_ADDED, ITEM_EDITED and
 * ITEM_DELETED.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models.Enum
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum DishEditState
    {
        [JsonStringEnumMemberName("ITEM_ADDED")] ITEM_ADDED,
        [JsonStringEnumMemberName("ITEM_EDITED")] ITEM_EDITED,
        [JsonStringEnumMemberName("ITEM_DELETED")] ITEM_DELETED
    }
}
