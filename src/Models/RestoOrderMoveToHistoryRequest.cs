/*
 * Names the order, by its id string, to move into history.
 */
namespace Ralvelia.Models
{
    public class RestoOrderMoveToHistoryRequest
    {
        public string orderId { get; set; } = string.Empty;
    }
}
