/*
 * Tags a synced order change as an update (0) or a creation (1).
 */
namespace Ralvelia.Services;

public enum RestoOrderSyncChangeType
{
    UPDATE = 0,
    CREATE = 1,
}
