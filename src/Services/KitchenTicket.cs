using System.Collections.Generic;

namespace Ralvelia.Services
{
    /// <summary>
    /// Dữ liệu thô của phiếu bếp.
    /// </summary>
    public class KitchenTicket
    {
        /// <summary>
        /// Text fields start as empty strings and lists start empty rather than null, so an unset
        /// field can be rendered without null checks.
        /// </summary>
        public string Title { get; set; } = string.Empty;      // vd "Phiếu Bếp" / "Phiếu Pha Chế"
        public string Subtitle { get; set; } = string.Empty;
        public string OrderLabel { get; set; } = string.Empty; // tên bàn đầy đủ
        public string OrderIndex { get; set; } = string.Empty; // "#12" hoặc mã đơn
        public string PrintingTime { get; set; } = string.Empty;
        public string OrderNote { get; set; } = string.Empty;
        public bool HasUnit { get; set; }
        public List<KitchenTicketItem> Items { get; set; } = new();
    }

    public class KitchenTicketItem
    {
        /// <summary>
        /// Quantity is kept as text, not a number.
        /// </summary>
        public string Quantity { get; set; } = string.Empty;
        public List<string> NameLines { get; set; } = new(); // tên món, có thể rớt dòng
        public string Unit { get; set; } = string.Empty;
        public List<string> Toppings { get; set; } = new();
        public string Note { get; set; } = string.Empty;     // ghi chú món
    }
}
