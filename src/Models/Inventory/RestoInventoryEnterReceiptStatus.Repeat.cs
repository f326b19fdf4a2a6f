/*
 * Four status values for inventory enter receipts, with no JSON converter attribute attached.
 */
namespace Ralvelia.Models.Inventory;

public enum RestoInventoryEnterReceiptStatus
{
    CREATED,
    APPROVED,
    REJECTED,
    COMPLETED
}
