/*
 * Request body naming the order ids to combine and, optionally, the staff member doing it.
 */
using System.Collections.Generic;

namespace Ralvelia.Models
{
    public class CombineRestoOrderV2Dto
    {
        public int? merchantStaffId { get; set; }
        public List<string> orderIds { get; set; } = new List<string>();
    }
}
