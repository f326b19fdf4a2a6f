namespace Ralvelia.Models.Enum;

/// <summary>
/// Display labels for MerchantRoleName enum values (matching Angular's role names).
/// </summary>
public static class MerchantRoleLabelMap
{
    /// <summary>
    /// Used for display only. A role missing from this map has no label, so lookups should use
    /// TryGetValue.
    /// </summary>
    public static readonly Dictionary<MerchantRoleName, string> Labels = new()
    {
        { MerchantRoleName.ADMIN, "Chủ sở hữu" },
        { MerchantRoleName.MANAGER, "Quản lý" },
        { MerchantRoleName.KITCHEN, "Bếp" },
        { MerchantRoleName.CASHIER, "Thu ngân" },
        { MerchantRoleName.WAITER, "Phục vụ" },
        { MerchantRoleName.EXTERNAL_VIEWER, "Theo dõi đơn" },
        { MerchantRoleName.CALCULATOR_AND_HRM, "Thiết bị chấm công" }
    };
}
