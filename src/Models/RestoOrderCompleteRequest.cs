/*
 * Carries what completing an order needs: order id, payment type and method, an optional list of
 * payment methods, cash given as a float, flags for a shipper QR and forced subscription renewal,
 * and the completing staff name.
 */
using System.Collections.Generic;

namespace Ralvelia.Models
{
    public class RestoOrderCompleteRequest
    {
        public string orderId { get; set; } = string.Empty;
        public string restoPaymentType { get; set; } = string.Empty;
        public float? customerGivingAmount { get; set; }
        public bool generateQRForShipper { get; set; }
        public string? restoPaymentMethod { get; set; }
        public List<RestoOrderPaymentMethod>? restoOrderPaymentMethods { get; set; }
        public bool forceRenewSubscriptions { get; set; }
        public string? completeMerchantStaff { get; set; }
    }
}
