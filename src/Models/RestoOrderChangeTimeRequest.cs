/*
 * Asks to change an order's times, with start and optional end as strings, the staff name, and a
 * flag on recalculating the final amount.
 */
namespace Ralvelia.Models
{
    public class RestoOrderChangeTimeRequest
    {
        public string orderId { get; set; } = string.Empty;
        public string merchantStaff { get; set; } = string.Empty;
        public string orderStartTime { get; set; } = string.Empty;
        public string? orderEndTime { get; set; }
        public bool? notRecalculateFinalAmount { get; set; }
    }
}
