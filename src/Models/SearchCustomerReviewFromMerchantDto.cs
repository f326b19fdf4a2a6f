/*
 * Identifies a customer review lookup by order id, additional order id, connector and order
 * source, all starting as empty strings.
 */
using System.Text.Json.Serialization;
using Ralvelia.Models.Enum;

namespace Ralvelia.Models
{
    public class SearchCustomerReviewFromMerchantDto
    {
        public string orderId { get; set; } = string.Empty;
        public string additionalOrderId { get; set; } = string.Empty;
        public string connectorIdx { get; set; } = string.Empty;
        public string orderSource { get; set; } = string.Empty;
    }
}
