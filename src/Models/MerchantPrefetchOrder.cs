/*
 * Holds a map from string keys to raw JSON text, bound to a fixed JSON name.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ralvelia.Models;

public class MerchantPrefetchOrder
{
    [JsonPropertyName("spfConnectorToPrefetchOrderJson")]
    public Dictionary<string, string> SpfConnectorToPrefetchOrderJson { get; set; } = new();
}
