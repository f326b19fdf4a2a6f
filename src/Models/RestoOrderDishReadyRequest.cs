/*
 * Marks dishes of an order as ready, keyed by order dish id, both as flags and as ready
 * quantities.
 */
using System.Collections.Generic;

namespace Ralvelia.Models
{
    public class RestoOrderDishReadyRequest
    {
        public string orderId { get; set; } = string.Empty;
        public Dictionary<long, bool> restoOrderDishIdToReadyMap { get; set; } = [];
        public Dictionary<long, int> restoOrderDishIdToReadyQuantityMap { get; set; } = [];
    }
}
