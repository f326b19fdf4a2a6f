using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace Ralvelia.Services
{
    // In phiếu chế biến bằng XPrinter, gồm phiếu bổ sung khi chỉ in món thay đổi.
    public static class KitchenPrinter
    {
        // Token tạm dùng khi đang thiết kế mẫu để thay xuống hàng khi tạo string in.
        private const string NewLine = "@@NL@@";

        // Token tạm dùng để tách cột trong row table.
        private const string CellSeparator = "@@TD@@";

        // Token tạm dùng khi một cell cần in nhiều dòng.
        private const string CellLineBreak = "@@BR@@";

        // In phiếu chế biến ra máy in theo cấu hình truyền vào.
        public static async Task<bool> PrintAsync(PrinterSetting printerSetting, MerchantOrder merchantOrder,
            PrinterOption printerOption, bool isAdditionPrinter = false, bool showAlerts = true, bool showConnectionError = true)
        {
            // Checked first, so a setting without an IP is refused before the order or the printer
            // type is looked at, whatever that type is.
            if (printerSetting == null || string.IsNullOrWhiteSpace(printerSetting.ip))
            {
                if (showAlerts)
                {
                    MessageBox.Show("Bạn hãy cài đặt máy in trước.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return false;
            }

            if (merchantOrder == null)
            {
                if (showAlerts)
                {
                    MessageBox.Show("Không có đơn hàng cần in.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return false;
            }

            // A missing printer type is treated as a network XPrinter.
            PrinterType printerType = printerSetting.printerType ?? PrinterType.XPRINTER;
            if (HelperForPrinter.NotSupportPrintForDesktopApp(printerType))
            {
                if (showAlerts)
                {
                    MessageBox.Show("Thiết bị hiện tại không hỗ trợ loại máy in này.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return false;
            }

            // A null ticket means nothing on this order belongs to this printer, so it returns
            // true with no alert.
            KitchenTicket ticket = BuildTicket(merchantOrder, printerSetting, printerOption);
            if (ticket == null)
            {
                return true; // nothing printable on this printer — treated as a no-op success
            }

            try
            {
                string content = BuildXPrinterTableContent(ticket, printerSetting);
                bool result = await new XPrinter().SendPrintCommand(
                    printerSetting.ip, printerSetting.port, printerType,
                    printerSetting.printerWidthMM ?? AppConfig.default_printer_width,
                    true, content, printerSetting, printerOption ?? new PrinterOption());

                // The connection error dialog appears only for network printers. A failed
                // Bluetooth or USB send just returns false.
                if (!result && showConnectionError && !HelperForPrinter.IsBluetoothPrinter(printerType)
                    && !HelperForPrinter.IsUsbXPrinter(printerType))
                {
                    HelperForPrinter.ShowErrorMessageByPrinterType(printerSetting, printerType, isAdditionPrinter);
                }

                return result;
            }
            catch (Exception)
            {
                // Any exception while building or sending returns false with no message, even when
                // showAlerts is true.
                return false;
            }
        }

        // Build data phiếu chế biến từ đơn hàng, lọc item không cần chế biến theo cấu hình.
        // Khi bật "chỉ in món thay đổi": chỉ giữ món có chỉnh sửa, số lượng là phần chênh lệch.
        public static KitchenTicket BuildTicket(MerchantOrder merchantOrder, PrinterSetting printerSetting, PrinterOption printerOption)
        {
            if (merchantOrder?.items == null || merchantOrder.items.Count == 0)
            {
                return null;
            }

            // Items are filtered against the dish configuration for this printer's id.
            List<MerchantOrderItem> printableItems = Helper.FindPrintableMerchantItems(merchantOrder, printerOption?.restoDishConfigurations, printingKitchen: true, currentSettingId: printerSetting?.id);
            if (printableItems == null || printableItems.Count == 0)
            {
                return null;
            }

            bool supplementOnly = printerOption?.isPrintOnlyChangeDish ?? false;

            List<KitchenTicketItem> items = new List<KitchenTicketItem>();
            KitchenTicketItem currentParent = null;
            double currentParentQty = 0;

            foreach (MerchantOrderItem mi in printableItems)
            {
                // A nameless item is skipped without resetting currentParent, so a topping after
                // it still attaches to the main item before it.
                if (string.IsNullOrEmpty(mi?.name))
                {
                    continue;
                }

                // Topping gắn vào món chính đứng ngay trước nó.
                if (mi.name.StartsWith("++"))
                {
                    // This relies on list order. A topping with no main item before it is dropped,
                    // and so is one whose main item was skipped in supplement mode.
                    if (currentParent != null)
                    {
                        string top = Clean(mi.name.Substring(2));
                        // The suffix appears only when the topping's quantity differs from the
                        // main item's full quantity. With main 2, a topping of 2 gets no suffix
                        // and a topping of 4 gets " x4".
                        if (mi.quantity.HasValue && mi.quantity.Value != 0 && mi.quantity.Value != currentParentQty)
                        {
                            top += " x" + FormatQuantity(mi.quantity.Value);
                        }
                        currentParent.Toppings.Add(top);
                    }
                    continue;
                }

                // An unedited main item clears currentParent, so its toppings are dropped with it.
                if (supplementOnly && mi.editedState == null)
                {
                    currentParent = null;
                    continue;
                }

                // This is stored before the supplement difference is taken, so topping quantities
                // are compared against the full quantity.
                currentParentQty = mi.quantity ?? 0;
                // In supplement mode the printed quantity is the change. Quantity 5 with old 3
                // prints 2, and quantity 2 with old 5 prints -3. An old quantity of 0 or none
                // prints the full quantity.
                double lineQty = supplementOnly && mi.oldQuantity.HasValue && mi.oldQuantity.Value != 0
                    ? currentParentQty - mi.oldQuantity.Value
                    : currentParentQty;

                currentParent = new KitchenTicketItem
                {
                    Quantity = FormatQuantity(lineQty),
                    NameLines = GetItemPrintNameLines(mi).Select(Clean).ToList(),
                    Unit = Clean(mi.unit ?? string.Empty),
                    Note = Clean(mi.comment ?? string.Empty)
                };
                items.Add(currentParent);
            }

            // If every item was skipped this returns null, which PrintAsync treats as success.
            if (items.Count == 0)
            {
                return null;
            }

            // An order index of 0 or none leaves OrderIndex empty, which drops the STT line.
            // HasUnit adds the unit column when any item has a unit.
            return new KitchenTicket
            {
                Title = "PHIẾU CHẾ BIẾN",
                Subtitle = supplementOnly ? "BỔ SUNG" : string.Empty,
                OrderLabel = Clean(Helper.DisplayOrderSource(merchantOrder) + " - " + merchantOrder.displayOrderId),
                OrderIndex = merchantOrder.orderIndex.GetValueOrDefault() != 0
                    ? Helper.FormatOrderIndexDisplay(merchantOrder.orderIndex.GetValueOrDefault())
                    : string.Empty,
                PrintingTime = Helper.GetPrintingTime(printerSetting, merchantOrder),
                OrderNote = Clean(merchantOrder.orderNote ?? string.Empty),
                Items = items,
                HasUnit = items.Any(i => i.Unit.Length > 0)
            };
        }

        // Tách label hiển thị khi in phiếu chế biến.
        // Món thường và combo chọn được → 1 dòng.
        // Combo có thành phần → "tên combo" / "Gồm" / "N thành phần" mỗi dòng.
        private static List<string> GetItemPrintNameLines(MerchantOrderItem item)
        {
            string itemName = Helper.CleanItemName(item.name);
            // A selectable combo prints on one line even when it has combo items.
            if (item.comboItems == null || item.comboItems.Count == 0 || Helper.IsSelectableCombo(item))
            {
                return new List<string> { itemName };
            }

            List<string> lines = new List<string> { itemName, "Gồm" };
            foreach (MerchantOrderComboItem comboItem in item.comboItems)
            {
                if (string.IsNullOrWhiteSpace(comboItem?.name))
                {
                    continue;
                }
                // A component quantity of 0 or none prints as 1. Names are raw here and get
                // cleaned by the caller through Clean.
                lines.Add($"{FormatQuantity(comboItem.unitQuantity is float q && q != 0 ? q : 1)} {comboItem.name}");
            }
            return lines;
        }

        // In số nguyên (1/2/3); chỉ giữ phần thập phân khi thực sự lẻ. Invariant culture.
        private static string FormatQuantity(double quantity)
        {
            // Values within 0.0001 of a whole number print without decimals, so 2.00001 gives "2".
            // Other values keep up to two decimals, so 1.256 gives "1.26".
            if (Math.Abs(quantity % 1) < 0.0001)
            {
                return ((long)Math.Round(quantity)).ToString(CultureInfo.InvariantCulture);
            }
            return quantity.ToString("0.##", CultureInfo.InvariantCulture);
        }

        // Làm sạch text dùng chung cho phiếu chế biến.
        private static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Square brackets would read as template style tags like [C,B,XL], so they become
            // parentheses.
            string t = Helper.RemoveSpecialChars(text)
                .Replace('[', '(').Replace(']', ')')
                .Replace('\u00A0', ' ');
            // Collapsing runs of "@" keeps data from forming the @@NL@@, @@TD@@ or @@BR@@ tokens.
            t = Regex.Replace(t, "@{2,}", "@");
            // Line breaks become spaces so each value stays on one template line.
            t = Regex.Replace(t, "[\\r\\n]+", " ");
            // Trimming comes before the brace check so leading spaces cannot hide a "{".
            t = t.Trim();
            // `{` là cú pháp style trong design mẫu, không được mở đầu dòng dữ liệu.
            if (t.StartsWith('{'))
            {
                t = "(" + t.Substring(1);
            }
            return t;
        }

        // Kiểm tra máy in có đang dùng khổ giấy nhỏ.
        private static bool IsSmallPaper(PrinterSetting printerSetting)
        {
            // Only an exact match counts. A null width counts as normal paper here, even though
            // PrintAsync falls back to the default width when sending.
            return printerSetting?.printerWidthMM == AppConfig.smaller_printer_width;
        }

        // Dựng phần header/thông tin đơn hàng dùng chung cho template XPrinter table.
        private static string BuildXPrinterHeader(KitchenTicket ticket, PrinterSetting printerSetting)
        {
            bool smallPaper = IsSmallPaper(printerSetting);
            // On small paper each info line also gets the BL style. Title lines stay XL either
            // way.
            string smallStyle = smallPaper ? ",BL" : string.Empty;
            StringBuilder sb = new StringBuilder();
            sb.Append($"[C,B,XL]{ticket.Title}{NewLine}");
            if (!string.IsNullOrEmpty(ticket.Subtitle))
            {
                sb.Append($"[C,B,XL]{ticket.Subtitle}{NewLine}");
            }
            sb.Append($"[C,B,XL]{ticket.OrderLabel}{NewLine}");
            if (!string.IsNullOrEmpty(ticket.OrderIndex))
            {
                sb.Append($"[C{smallStyle}]STT: {ticket.OrderIndex}{NewLine}");
            }
            sb.Append($"[C{smallStyle}]Thời gian in: {ticket.PrintingTime}{NewLine}");
            if (!string.IsNullOrEmpty(ticket.OrderNote))
            {
                sb.Append($"[P{smallStyle}] {NewLine}");
                sb.Append($"[B{smallStyle}]Ghi chú từ khách hàng: {ticket.OrderNote}{NewLine}");
            }
            // Một dòng trống trước bảng món.
            sb.Append($"[P{smallStyle}] {NewLine}");
            return sb.ToString();
        }

        // Dựng file content XPrinter.txt cho phiếu chế biến.
        public static string BuildXPrinterTableContent(KitchenTicket ticket, PrinterSetting printerSetting)
        {
            bool smallPaper = IsSmallPaper(printerSetting);
            // Độ rộng cột theo khổ giấy và có/không cột ĐVT.
            string spec = ticket.HasUnit
                ? (smallPaper ? "56:L;26:C;18:C" : "62:L;22:C;16:C")
                : (smallPaper ? "78:L;22:C" : "84:L;16:C");

            // Every row repeats the column spec. Its cell count must match the columns: three with
            // the unit column, two without. The widths in each spec add up to 100.
            string Row(string formats, IEnumerable<string> cells)
            {
                return $"[TB{formats},BL]{spec}{CellSeparator}{string.Join(CellSeparator, cells)}{NewLine}";
            }

            StringBuilder sb = new StringBuilder(BuildXPrinterHeader(ticket, printerSetting));

            if (ticket.HasUnit)
            {
                sb.Append(Row(",B", new[] { "Tên món", "ĐVT", "SL" }));
            }
            else
            {
                sb.Append(Row(",B", new[] { "Tên món", "SL" }));
            }

            foreach (KitchenTicketItem item in ticket.Items)
            {
                // Các dòng trong một cell được nối bằng token xuống dòng của cell.
                List<string> nameParts = new List<string>();
                for (int p = 0; p < item.NameLines.Count; p++)
                {
                    // Only the first name line gets the {b} marker. "Gồm" and the component lines
                    // stay plain.
                    nameParts.Add(p == 0 ? "{b}" + item.NameLines[p] : item.NameLines[p]);
                }
                // Inside the cell the order is name lines, then toppings, then the note.
                nameParts.AddRange(item.Toppings.Select(t => "+ " + t));
                if (!string.IsNullOrEmpty(item.Note))
                {
                    nameParts.Add("{b}{i}* " + item.Note);
                }
                string nameCell = string.Join(CellLineBreak, nameParts);

                if (ticket.HasUnit)
                {
                    sb.Append(Row(string.Empty, new[] { nameCell, item.Unit, "{b}" + item.Quantity }));
                }
                else
                {
                    sb.Append(Row(string.Empty, new[] { nameCell, "{b}" + item.Quantity }));
                }
            }

            // Thêm dòng trống ở cuối phiếu.
            sb.Append("[P,XL] @@NL@@[P,XL] @@NL@@[P,XL] @@NL@@");

            return sb.ToString();
        }
    }
}
