/*
 * Approval states for a merchant device, serialized by System.Text.Json as member-name strings.
 */
using System;
using System.Text.Json.Serialization;

namespace Ralvelia.Models.Enum
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MerchantDeviceStatus
    {
        PENDING = 0,
        APPROVED = 1,
        DECLINED = 2,
        NOT_FOUND = 3
    }
}
