/*
 * Order status and print state serialize as member-name strings; SelectLocationType has no
 * converter, so default System.Text.Json writes it as a number.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models.Enum
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MerchantOrderStatus
    {
        MOI = 0,
        SAN_SANG = 1,
        DA_HUY = 2,
        DANG_GIAO = 3,
        HOAN_THANH = 4
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum PrintStatus
    {
        DA_IN = 0,
        CHUA_IN = 1
    }

    public enum SelectLocationType
    {
        PICKUP = 0,
        DROPOFF = 1
    }
}
