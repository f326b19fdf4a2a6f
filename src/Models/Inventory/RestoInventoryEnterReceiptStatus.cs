namespace Ralvelia.Models.Inventory
{
    /// <summary>
    /// The numbers are implicit, so CREATED, the first member, is the default value.
    /// </summary>
    public enum RestoInventoryEnterReceiptStatus
    {
        CREATED,      // Just created (default)
        APPROVED,     // Payment confirmed by manager
        REJECTED,     // Payment rejected
        COMPLETED     // All items checked off
    }
}
