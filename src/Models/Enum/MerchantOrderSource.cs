/*
 * Sources an order can come from; JSON conversion goes through
 * TolerantMerchantOrderSourceConverter instead of the default numeric form.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralvelia.Models.Inventory;

namespace Ralvelia.Models.Enum
{
    [JsonConverter(typeof(TolerantMerchantOrderSourceConverter))]
    public enum MerchantOrderSource
    {
        GRAB,
        SPF,
        KDLRY,
        BAEMIN,
        GOJEK,
        BEFOOD,
        COMMON,
        RESTO,
        WEBSITE,
        XANH,
        SHOPEE,
        TIKTOK
    }
}
