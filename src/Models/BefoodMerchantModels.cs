/*
 * Shapes the reply to a merchant connect request: a success flag, a message, and the stores found,
 * each with its user, store, restaurant, vendor and merchant identifiers.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Ralvelia.Models
{
    public class BefoodMerchantConnectResult
    {
        public string message { get; set; } = string.Empty;
        public bool connected { get; set; }
        /// <summary>
        /// Nullable, so a reply without stores leaves it null rather than empty.
        /// </summary>
        public List<BefoodMerchantInformationDto>? befoodStores { get; set; }
    }

    public class BefoodMerchantInformationDto
    {
        public long userId { get; set; }
        public string storeId { get; set; } = string.Empty;
        public string restaurantId { get; set; } = string.Empty;
        public string vendorId { get; set; } = string.Empty;
        public string merchantId { get; set; } = string.Empty;
        public string merchantName { get; set; } = string.Empty;
    }
}
