/*
 * Two CRM reward kinds; each member carries a Newtonsoft JsonProperty attribute holding its own
 * name.
 */
using System.Text.Json.Serialization;
using Ralvelia.Models.Inventory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ralvelia.Models
{
    public enum CrmRewardType
    {
        [JsonProperty("DISCOUNT")]
        DISCOUNT,

        [JsonProperty("FREE_DISH_PROGRAM")]
        FREE_DISH_PROGRAM
    }
}
