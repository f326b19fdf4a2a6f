/*
 * Identifies a driver review lookup by order id, additional order id, connector and order source,
 * all starting as empty strings.
 */
using System.Text.Json.Serialization;
using Ralvelia.Models.Enum;

namespace Ralvelia.Models
{
    public class SearchDriverReviewFromMerchantDto
    {
        public string orderId { get; set; } = string.Empty;
        public string additionalOrderId { get; set; } = string.Empty;
        public string connectorIdx { get; set; } = string.Empty;
        public string orderSource { get; set; } = string.Empty;
    }
}
