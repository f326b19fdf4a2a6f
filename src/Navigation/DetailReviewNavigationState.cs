namespace Ralvelia.Navigation;

/// <summary>
/// Cờ đánh dấu đơn đã bị sửa trong flow chi tiết-review; đọc một lần rồi xóa.
/// </summary>
public static class DetailReviewNavigationState
{
    public static bool OrderMutatedInReviewFlow { get; set; }

    public static void MarkOrderMutated() => OrderMutatedInReviewFlow = true;

    /// <summary>
    /// Returns true only once per mark, then clears the flag.
    /// </summary>
    public static bool ConsumeOrderMutated()
    {
        if (!OrderMutatedInReviewFlow)
            return false;

        OrderMutatedInReviewFlow = false;
        return true;
    }
}
