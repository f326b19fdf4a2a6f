namespace Ralvelia.State
{
    /// Cờ báo sổ nợ cần tải lại dữ liệu mới (không dùng cache) sau khi vừa ghi giao dịch.
    public static class DebtLedgerRefreshState
    {
        /// <summary>
        /// A plain static flag with no change notification, so readers have to check it themselves.
        /// </summary>
        public static bool Pending { get; set; }
    }
}
