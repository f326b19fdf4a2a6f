/*
 * Builds receipt-style print jobs for point-of-sale printers and delivers them over Bluetooth, USB
 * or TCP. Each public print entry point composes a text document in a small markup and hands it to
 * SendPrintCommand. The markup uses bracket tags such as [C,B,BL] at line starts, @@NL@@ breaks,
 * @@SEP@@ separators and _QRCODE_ prefixes. SendPrintCommand may strip accents, converts the text
 * to bytes with XPrinterEscPosConverter.Convert and routes the bytes by printer type. A single
 * isSmallPaper flag, from comparing printerWidthMM with AppConfig.smaller_printer_width, picks
 * wrap widths, size tags and the number of trailing feed lines. The cash drawer kick skips the
 * converter and uses SendRawEscPosPayloadAsync, which has the same three transports but shows no
 * dialogs.
 */
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.State;
using Ralvelia.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Ralvelia.Services
{
    /// <summary>
    /// Has no fields. The static entry points each create a fresh instance only to reach the
    /// instance builders and SendPrintCommand, so nothing carries over between jobs.
    /// </summary>
    public class XPrinter
    {
        private const string NewLine = "@@NL@@";
        /// <summary>
        /// Token appended on its own line wherever a full-width separator row is wanted. How it is
        /// drawn is decided by XPrinterEscPosConverter.Convert, not here.
        /// </summary>
        private const string FullWidthSeparator = "@@SEP@@";

        /// <summary>
        /// Prints the fixed sample from BuildTestPageContent with an empty PrinterOption. The send
        /// result is discarded, so the caller only learns of a failure through the message box
        /// SendPrintCommand raises.
        /// </summary>
        public static async Task PrintTestPage(PrinterSetting printerSetting)
        {
            var printer = new XPrinter();
            var content = printer.BuildTestPageContent();
            var printerOption = new PrinterOption();

            try
            {
                // A null printerType falls back to PrinterType.XPRINTER and a null printerWidthMM
                // to AppConfig.default_printer_width. Every entry point below repeats the same two
                // fallbacks.
                await printer.SendPrintCommand(printerSetting.ip, printerSetting.port, printerSetting.printerType ?? PrinterType.XPRINTER, printerSetting.printerWidthMM ?? AppConfig.default_printer_width, true, content, printerSetting, printerOption);
            }
            catch (Exception ex)
            {
                // SendPrintCommand turns its own exceptions into a message box and false. What
                // reaches this catch comes from evaluating the arguments, for example a null
                // printerSetting.
                Console.Error.WriteLine("Print rejected: " + ex.Message);
            }
        }

        /// <summary>
        /// ESC p — mở két tiền (RJ11 DK). Chỉ hiệu lực nếu máy in XPrinter POS + két lắp đúng theo sổ hướng dẫn.
        /// </summary>
        public static async Task<bool> OpenCashDrawerAsync(PrinterSetting printerSetting)
        {
            // Returns false before any device is touched when there is no setting or the address
            // field is blank. For USB and Bluetooth types this same field carries the printer or
            // port name used by SendRawEscPosPayloadAsync.
            if (printerSetting == null || string.IsNullOrWhiteSpace(printerSetting.ip))
                return false;
            var pt = printerSetting.printerType ?? PrinterType.XPRINTER;
            // Types for which HelperForPrinter.NotSupportPrintForDesktopApp is true are refused
            // here, before the payload is built.
            if (HelperForPrinter.NotSupportPrintForDesktopApp(pt))
                return false;
            // ESC p m t1 t2: dùng m=0 để tương thích driver phổ thông
            var kickPayload = new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA };
            // The five bytes go out unchanged, with no markup conversion or accent stripping. Any
            // failure comes back as false with no dialog.
            var xp = new XPrinter();
            return await xp.SendRawEscPosPayloadAsync(printerSetting.ip, printerSetting.port, pt, kickPayload).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the bill and sends it. Returns the same merchantOrder on success, and null when
        /// there is nothing to print, when the send reports false, or when an exception escapes.
        /// </summary>
        public static async Task<MerchantOrder> Print(PrinterSetting printerSetting, MerchantOrder merchantOrder, PrinterOption printerOption, Dictionary<string, string> appSettings, object user)
        {
            var printer = new XPrinter();
            string htmlContent = printer.BuildBillContent(merchantOrder, printerSetting, printerOption, user, appSettings);

            // BuildBillContent returns an empty string when no printable items remain, or when
            // change-only mode finds no edited item. That is the normal way a job is skipped, and
            // no error is shown for it.
            if (string.IsNullOrWhiteSpace(htmlContent))
                return null;

            try
            {
                if (!await printer.SendPrintCommand(printerSetting.ip, printerSetting.port, printerSetting.printerType ?? PrinterType.XPRINTER, printerSetting.printerWidthMM ?? AppConfig.default_printer_width, false, htmlContent, printerSetting, printerOption))
                {
                    // For USB and Bluetooth, SendPrintCommand may already have shown its own
                    // message box. This adds the per-type error message on top of it.
                    HelperForPrinter.ShowErrorMessageByPrinterType(printerSetting, printerSetting.printerType, false);
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Only exceptions thrown while evaluating the call arguments land here. The order
                // is then reported as not printed by returning null.
                Console.Error.WriteLine("Print rejected: " + ex.Message);
                return null;
            }

            return merchantOrder;
        }


        /// <summary>
        /// Sends the cancellation slip and returns merchantOrder whether or not the send succeeded.
        /// The boolean result is ignored, and exceptions are only written to stderr.
        /// </summary>
        public static async Task<MerchantOrder> PrintCanceled(PrinterSetting printerSetting, MerchantOrder merchantOrder, PrinterOption printerOption)
        {
            var printer = new XPrinter();
            string htmlContent = printer.BuildCanceledBillContent(merchantOrder, printerSetting);

            try
            {
                await printer.SendPrintCommand(printerSetting.ip, printerSetting.port, printerSetting.printerType ?? PrinterType.XPRINTER, printerSetting.printerWidthMM ?? AppConfig.default_printer_width, false, htmlContent, printerSetting, printerOption);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Print rejected: " + ex.Message);
            }

            return merchantOrder;
        }

        /// <summary>
        /// In mã QR thanh toán.
        /// </summary>
        public static async Task PrintQRCode(PrinterSetting printerSetting, QRReceiptInfo receiptInfo, Dictionary<string, string> appSettings, object user)
        {
            var printer = new XPrinter();
            var sb = new StringBuilder();


            // A null printerWidthMM compares unequal, so an unset width counts as the larger
            // paper. This matches SendPrintCommand, which then receives
            // AppConfig.default_printer_width.
            bool isSmallPaper = printerSetting.printerWidthMM == AppConfig.smaller_printer_width;
            var extraSizeTag = isSmallPaper ? ",BL" : "";
            // Wrap width handed to Helper.SplitString for the centered intro and expiry lines: 25
            // characters on small paper, 33 otherwise.
            var maxCharsLine = isSmallPaper ? 25 : 33;

            // Header - Mã hóa đơn
            if (!string.IsNullOrEmpty(receiptInfo.displayOrderId))
                sb.Append($"[C,B{extraSizeTag}]Mã HĐ{receiptInfo.displayOrderId}{NewLine}");
            // Dynamic QR receipts get a fixed title plus a short wrapped line. Static ones get a
            // longer bank-transfer instruction, wrapped at the same width.
            if (receiptInfo.isDynamicQr)
            {
                sb.Append($"[C,B{extraSizeTag}]QR đa năng{NewLine}");
                foreach (var item in Helper.SplitString($"Thanh toán qua mọi ứng dụng", maxCharsLine))
                {
                    sb.Append($"[C,B{extraSizeTag}]{item}{NewLine}");
                }
            }
            else
            {
                foreach (var item in Helper.SplitString($"Vui lòng quét mã QR sau để thanh toán chuyển khoản nhanh chóng", maxCharsLine))
                {
                    sb.Append($"[C,B{extraSizeTag}]{item}{NewLine}");
                }
            }

            // Ngày giờ
            sb.Append($"[C,B{extraSizeTag}]{Helper.FormatDateTime(DateTime.Now)}{NewLine}");

            // QR Code
            if (Helper.IsNotBlank(receiptInfo.qrCode))
            {
                sb.Append($"[P{extraSizeTag}] {NewLine}");
                // The payload uses the _QRCODE_SMALL_ prefix, unlike the _QRCODE_ and _QRCODE_VAT_
                // prefixes used elsewhere. The converter reads the prefix, so the three are not
                // interchangeable.
                sb.Append($"[C]_QRCODE_SMALL_{receiptInfo.qrCode}{NewLine}");
            }

            if (receiptInfo.isDynamicQr)
            {
                // The expiry is computed from the local clock at print time, not read from
                // receiptInfo. Printing at 14:05 shows 14:20, 15 minutes ahead.
                DateTime linkExpiredTime = DateTime.Now.AddMinutes(15);
                foreach (var item in Helper.SplitString($"Mã QR chỉ tồn tại trong 15 phút (đến {Helper.FormatTimeOnly(linkExpiredTime)})", maxCharsLine))
                {
                    sb.Append($"[C{extraSizeTag}]{item}{NewLine}");
                }
            }

            // Tổng tiền
            if (!string.IsNullOrEmpty(receiptInfo.totalAmount))
            {
                sb.Append($"[C,B {extraSizeTag}]Tổng tiền: {receiptInfo.totalAmount}{NewLine}");
            }

            // One padding line always, plus a second on the larger paper. Every job built in this
            // class ends with this pattern, with a bit more padding in some jobs.
            sb.Append($"[P{extraSizeTag}] {NewLine}");
            if (!isSmallPaper)
            {
                sb.Append($"[P{extraSizeTag}] {NewLine}");
            }

            try
            {
                // QR jobs pass a new PrinterOption instead of a caller's, so no per-order option
                // changes how they print.
                if (!await printer.SendPrintCommand(printerSetting.ip, printerSetting.port, printerSetting.printerType ?? PrinterType.XPRINTER, printerSetting.printerWidthMM ?? AppConfig.default_printer_width, true, sb.ToString(), printerSetting, new PrinterOption()))
                {
                    HelperForPrinter.ShowErrorMessageByPrinterType(printerSetting, printerSetting.printerType, false);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Print rejected: " + ex.Message);
            }
        }

        /// <summary>
        /// Mã QR góp ý dịch vụ
        /// </summary>
        /// <param name="feedbackInfo"></param>
        public static async Task PrintQRFeedback(PrinterSetting printerSetting, QRFeedbackInfo feedbackInfo, Dictionary<string, string> appSettings, object user)
        {
            var printer = new XPrinter();
            var sb = new StringBuilder();

            bool isSmallPaper = printerSetting.printerWidthMM == AppConfig.smaller_printer_width;
            var extraSizeTag = isSmallPaper ? ",BL" : "";

            // Reuses the standalone fragment with its default widths and prefixes, then adds the
            // same trailing padding as the other QR jobs.
            sb.Append(BuildQRFeedbackContent(printerSetting, feedbackInfo));
            sb.Append($"[P{extraSizeTag}] {NewLine}");
            if (!isSmallPaper)
                sb.Append($"[P{extraSizeTag}] {NewLine}");

            try
            {
                if (!await printer.SendPrintCommand(
                    printerSetting.ip,
                    printerSetting.port,
                    printerSetting.printerType ?? PrinterType.XPRINTER,
                    printerSetting.printerWidthMM ?? AppConfig.default_printer_width,
                    true,
                    sb.ToString(),
                    printerSetting,
                    new PrinterOption()))
                {
                    HelperForPrinter.ShowErrorMessageByPrinterType(printerSetting, printerSetting.printerType, false);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Print rejected: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the "Mã QR đánh giá" ESC-POS fragment for embedding inside another bill.
        /// Uses the printer's line margins / max chars so it fits the narrow layout.
        /// </summary>
        public static string BuildQRFeedbackContent(
            PrinterSetting printerSetting, QRFeedbackInfo feedbackInfo,
            int? noteMaxChars = null, string? qrLinePrefix = null, string? noteLinePrefix = null)
        {
            var sb = new StringBuilder();

            bool isSmallPaper = printerSetting.printerWidthMM == AppConfig.smaller_printer_width;
            var extraSizeTag = isSmallPaper ? ",BL" : "";
            // Note wrap width when the caller doesn't precompute one. The caller
            // (BuildBillContent) knows the remaining horizontal room in its layout and passes
            // the exact width it wants here.
            int noteMax = isSmallPaper ? 23 : 33;

            sb.Append($"[C,B{extraSizeTag}]Mã QR đánh giá{NewLine}");
            sb.Append($"[C{extraSizeTag}] {NewLine}");
            // When qrCode is blank only the QR line is dropped; the heading and note are still
            // produced. BuildBillContent therefore checks the code before calling this.
            if (Helper.IsNotBlank(feedbackInfo.qrCode))
                sb.Append($"[C]{qrLinePrefix ?? "_QRCODE_"}{feedbackInfo.qrCode}{NewLine}");
            // Each wrapped note piece is prefixed with noteLinePrefix, or with a centered tag
            // carrying the paper size tag. BuildBillContent passes "[C]" to drop the size tag
            // inside a bill.
            foreach (var item in Helper.SplitString("Quét mã góp ý cho quán vài lời nha. Cảm ơn bạn đã giúp quán ngon hơn mỗi ngày!", noteMaxChars ?? noteMax))
            {
                sb.Append($"{noteLinePrefix ?? ("[C" + extraSizeTag + "]")}{item}{NewLine}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Same flow as PrintQRFeedback: the standalone loyalty fragment with default widths, then
        /// trailing padding, then SendPrintCommand with an empty PrinterOption.
        /// </summary>
        public static async Task PrintQRLoyalty(PrinterSetting printerSetting, QRLoyaltyInfo loyaltyInfo, Dictionary<string, string> appSettings, object user)
        {
            var printer = new XPrinter();
            var sb = new StringBuilder();

            bool isSmallPaper = printerSetting.printerWidthMM == AppConfig.smaller_printer_width;
            var extraSizeTag = isSmallPaper ? ",BL" : "";

            sb.Append(BuildQRLoyaltyContent(printerSetting, loyaltyInfo));
            sb.Append($"[P{extraSizeTag}] {NewLine}");
            if (!isSmallPaper)
                sb.Append($"[P{extraSizeTag}] {NewLine}");

            try
            {
                if (!await printer.SendPrintCommand(
                    printerSetting.ip,
                    printerSetting.port,
                    printerSetting.printerType ?? PrinterType.XPRINTER,
                    printerSetting.printerWidthMM ?? AppConfig.default_printer_width,
                    true,
                    sb.ToString(),
                    printerSetting,
                    new PrinterOption()))
                {
                    HelperForPrinter.ShowErrorMessageByPrinterType(printerSetting, printerSetting.printerType, false);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Print rejected: " + ex.Message);
            }
        }

        public static string BuildQRLoyaltyContent(
            PrinterSetting printerSetting, QRLoyaltyInfo loyaltyInfo,
            int? noteMaxChars = null, string? qrLinePrefix = null, string? noteLinePrefix = null,
            string? noteText = null, bool hideInfoLines = false)
        {
            var sb = new StringBuilder();

            bool isSmallPaper = printerSetting.printerWidthMM == AppConfig.smaller_printer_width;
            var extraSizeTag = isSmallPaper ? ",BL" : "";
            int noteMax = isSmallPaper ? 23 : 33;
            // One prefix serves both the info lines and the note lines, so a caller override
            // changes both.
            var notePrefix = noteLinePrefix ?? ("[C" + extraSizeTag + "]");

            sb.Append($"[C,B{extraSizeTag}]Tích điểm thành viên{NewLine}");
            // hideInfoLines suppresses the lines from Helper.BuildQRLoyaltyInfoLines.
            // BuildBillContent sets it and keeps only the heading, QR and a shorter note.
            if (!hideInfoLines)
            {
                foreach (var infoLine in Helper.BuildQRLoyaltyInfoLines(loyaltyInfo))
                {
                    sb.Append($"{notePrefix}{infoLine}{NewLine}");
                }
            }

            if (Helper.IsNotBlank(loyaltyInfo.qrCode))
                sb.Append($"[C]{qrLinePrefix ?? "_QRCODE_"}{loyaltyInfo.qrCode}{NewLine}");

            // The long default note applies only when noteText is null. A caller-supplied string,
            // even a short one, is used as given.
            noteText ??= "Quét mã để tích điểm cho đơn hàng này và nhận ưu đãi dành riêng cho thành viên. Cảm ơn bạn, hẹn gặp lại!";
            foreach (var item in Helper.SplitString(noteText, noteMaxChars ?? noteMax))
            {
                sb.Append($"{notePrefix}{item}{NewLine}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// closedAfterPrinted is passed through to SendPrintCommand unchanged. The end-shift report
        /// is the only job where the caller decides this flag.
        /// </summary>
        public static async Task PrintEndShiftReport(PrinterSetting printerSetting, RestoShiftDetailsDto shiftDetails, bool closedAfterPrinted)
        {
            var printer = new XPrinter();

            // 1. Xây dựng nội dung EndShift
            string htmlContent = printer.BuildEndShiftReportContent(shiftDetails, printerSetting);

            // BuildEndShiftReportContent returns an empty string for a null shiftDetails, and that
            // case ends here silently.
            if (string.IsNullOrWhiteSpace(htmlContent))
                return;

            var printerOption = new PrinterOption();

            try
            {
                if (!await printer.SendPrintCommand(printerSetting.ip, printerSetting.port, printerSetting.printerType ?? PrinterType.XPRINTER, printerSetting.printerWidthMM ?? AppConfig.default_printer_width, closedAfterPrinted, htmlContent, printerSetting, printerOption))
                {
                    HelperForPrinter.ShowErrorMessageByPrinterType(printerSetting, printerSetting.printerType, false);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Print end shift report rejected: " + ex.Message);
            }
        }

        /// <summary>
        /// In mã QR đặt món (Table Service).
        /// </summary>
        public static async Task PrintQRTableServiceCode(PrinterSetting printerSetting, QRTableServiceInfo tableServiceInfo, Dictionary<string, string> appSettings, object user)
        {
            var printer = new XPrinter();
            var sb = new StringBuilder();

            bool isSmallPaper = printerSetting.printerWidthMM == AppConfig.smaller_printer_width;
            // Unlike the other QR jobs, the size tag is ",BL" on both paper sizes, and text wraps
            // at 24 or 32 characters.
            var extraSizeTag = ",BL";
            var maxCharsLine = isSmallPaper ? 24 : 32;

            // The restaurant name and address lines appear only when user is a UserModel. Any
            // other object, including null, skips them without error.
            if (user is UserModel userModel)
            {
                // Restaurant Name (In dong 1 mac dinh)
                if (Helper.IsNotBlank(userModel.RestoDisplayName))
                {
                    foreach (var item in Helper.SplitString(userModel.RestoDisplayName, maxCharsLine))
                    {
                        // The name is split first and each piece is sanitized afterwards. The
                        // address below is cleaned before splitting, so its wrap is measured on
                        // the cleaned text.
                        sb.Append($"[C]{Helper.RemoveSpecialChars(item)}{NewLine}");
                    }
                }

                // Restaurant Address
                if (Helper.IsNotBlank(userModel.Address))
                {
                    foreach (var item in Helper.SplitString(Helper.RemoveSpecialChars(Helper.RemoveVietnamAddressSuffix(userModel.Address)), maxCharsLine))
                    {
                        sb.Append($"[C]{item}{NewLine}");
                    }
                }
            }

            // Guide
            sb.Append(@$"[C] {NewLine}");

            foreach (var item in Helper.SplitString("Vui lòng mở camera hoặc zalo để quét mã đặt món", maxCharsLine))
            {
                sb.Append($"[C]{item}{NewLine}");
            }

            // Table Name
            sb.Append($"[C,B{extraSizeTag}]{tableServiceInfo.tableName}{NewLine}");

            // QR Code
            if (Helper.IsNotBlank(tableServiceInfo.qrCode))
                sb.Append($"[C]_QRCODE_{tableServiceInfo.qrCode}{NewLine}");

            // The padding lines here also carry ",BL" on every paper size, following the
            // extraSizeTag fixed above.
            sb.Append($"[P{extraSizeTag}] {NewLine}");
            if (!isSmallPaper)
                sb.Append($"[P{extraSizeTag}] {NewLine}");

            try
            {
                if (!await printer.SendPrintCommand(printerSetting.ip, printerSetting.port, printerSetting.printerType ?? PrinterType.XPRINTER, printerSetting.printerWidthMM ?? AppConfig.default_printer_width, true, sb.ToString(), printerSetting, new PrinterOption()))
                {
                    HelperForPrinter.ShowErrorMessageByPrinterType(printerSetting, printerSetting.printerType, false);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Print rejected: " + ex.Message);
            }
        }

        /// <summary>
        /// Fixed sample that writes the tokens as literals rather than through the constants. The
        /// total line has a second bracket tag in the middle, the same two-part form the bill uses
        /// for name and amount.
        /// </summary>
        public string BuildTestPageContent()
        {
            var sb = new StringBuilder();
            sb.Append("[B,BL]Đơn hàng kiểm tra@@NL@@");
            sb.Append("[B,BL]GH-10000@@NL@@");
            sb.Append("[P,BL] @@NL@@");
            sb.Append("[S,B,BL]Tổng đơn hàng[B,R,L]10,560,000@@NL@@");
            sb.Append("[P,BL] @@NL@@");
            sb.Append("[P,BL] @@NL@@");
            return sb.ToString();
        }

        /// <summary>
        /// Short slip with a title, the source-and-order label and, if known, the cancel time. It
        /// needs no items or prices.
        /// </summary>
        public string BuildCanceledBillContent(MerchantOrder merchantOrder, PrinterSetting printerSetting)
        {
            var sb = new StringBuilder();
            bool isSmallPaper = printerSetting.printerWidthMM == AppConfig.smaller_printer_width;

            // Small paper uses ",XL" here, where the other builders use ",BL". The label lines
            // below are always "[B,XL]" whatever the paper.
            var extraSizeTag = isSmallPaper ? ",XL" : "";
            sb.Append($"[B{extraSizeTag}]Đơn hàng bị huỷ{NewLine}");
            // Source and display id are joined with a hyphen and split by Helper.SplitInto2Strings
            // at 17. Each resulting piece gets its own bold line.
            foreach (var item in Helper.SplitInto2Strings(Helper.DisplayOrderSource(merchantOrder) + "-" + merchantOrder.displayOrderId, 17))
            {
                sb.Append($"[B,XL]{item}{NewLine}");
            }

            // Printed only when canceledTime has a value, formatted as HH:mm dd/MM/yyyy.
            if (merchantOrder.canceledTime.HasValue)
                sb.Append($"Thời gian huỷ: {merchantOrder.canceledTime.Value:HH:mm dd/MM/yyyy}{NewLine}");

            // Two padding lines on every paper size, unlike the bill, which adds the second only
            // on larger paper.
            sb.Append($"[P{extraSizeTag}] {NewLine}");
            sb.Append($"[P{extraSizeTag}] {NewLine}");
            return sb.ToString();
        }

        /// <summary>
        /// Appends sections top to bottom, each behind its own condition. Order: header, queue
        /// number, order label, merchant, print time, item count, driver, order id, payment method,
        /// customer, note, items, then subtotal, discounts, surcharges, remaining total, cash, VAT,
        /// footer label. Then come the invoice, payment, review and loyalty QR blocks, and finally
        /// the footer text and padding. The one early exit, for missing items, drops everything
        /// appended before it.
        /// </summary>
        public string BuildBillContent(MerchantOrder merchantOrder, PrinterSetting printerSetting, PrinterOption printerOption, object user, Dictionary<string, string> appSettings)
        {
            var sb = new StringBuilder();
            // Every font variable below depends only on this flag. On small paper they become "BL"
            // or "[BL]"; on larger paper they are mostly empty. The code tests for empty strings
            // so it never writes a bare "[]" or "[,X]" tag.
            bool isSmallPaper = printerSetting.printerWidthMM == AppConfig.smaller_printer_width;
            string normalFontSize = isSmallPaper ? "XL" : "XL";
            string normalFontSizeWithComma = isSmallPaper ? "BL" : "";
            string normalFontSizeWithComma2 = isSmallPaper ? "BL" : "L";
            string normalFontSize2 = isSmallPaper ? "[BL]" : "";

            var extraSizeTag = isSmallPaper ? ",BL" : "";

            // Width from AppConfig, used to wrap the footer text and as the base for the width of
            // the notes under the QR codes.
            var numberOfCharsDeducted = isSmallPaper ? AppConfig.smaller_xprinter_numberchars : AppConfig.default_xprinter_numberchars;
            var maxCharsLine = isSmallPaper ? 25 : 33;
            // Width shared by an item's name and its price column: 29 on small paper, 33
            // otherwise. For non-modifier items the loop takes off 4 more, and
            // AppendXPrinterItemLine then subtracts the price width.
            var maxCharsLinePriceSplitter = isSmallPaper ? 29 : 33;
            var strFullWidthSplitter = FullWidthSeparator;

            if (HelperForPrinter.IsShowHeaderInBill(printerSetting, merchantOrder) && !string.IsNullOrEmpty(printerSetting.billHeader))
            {
                // Carriage returns are removed before splitting on newlines, so both line-ending
                // styles give the same lines. Each line is sanitized and trimmed, and lines left
                // blank are skipped.
                foreach (var headerLine in printerSetting.billHeader.Replace("\r", "").Split('\n'))
                {
                    var sanitizedHeaderLine = Helper.RemoveSpecialChars(headerLine ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(sanitizedHeaderLine))
                        continue;
                    // On larger paper normalFontSizeWithComma is empty, giving "[C,B]". On small
                    // paper it gives "[C,B,BL]".
                    string headerFont = string.IsNullOrEmpty(normalFontSizeWithComma) ? "[C,B]" : $"[C,B,{normalFontSizeWithComma}]";
                    sb.Append($"{headerFont}{sanitizedHeaderLine}{NewLine}");
                }
                sb.Append($"[C{extraSizeTag}]**********{NewLine}");
                sb.Append("[P]@@NL@@");
            }


            // The queue number line is printed in XL and wrapped at maxCharsLine, and only when
            // Helper.ShouldShowTaiQuanOrderIndex allows it.
            if (Helper.ShouldShowTaiQuanOrderIndex(merchantOrder))
            {
                var displayIndex = Helper.FormatOrderIndexDisplay(merchantOrder.orderIndex.Value);
                foreach (var item in Helper.SplitString("STT: " + displayIndex, maxCharsLine))
                {
                    sb.Append($"[XL{extraSizeTag}]{item}{NewLine}");
                }
            }

            // For example, source "ABC" and id "123" give "ABC-123". The pieces from
            // SplitInto2Strings at 17 are printed bold in XL, and the same block is repeated near
            // the end when allowPrintOrderIdFooter is true.
            foreach (var item in Helper.SplitInto2Strings(Helper.DisplayOrderSource(merchantOrder) + "-" + merchantOrder.displayOrderId, 17))
            {
                sb.Append($"[B,{normalFontSize}]{Helper.RemoveSpecialChars(item)}{NewLine}");
            }

            // The connector merchant name is sanitized before wrapping, so the wrap widths count
            // the cleaned characters.
            if (!string.IsNullOrEmpty(merchantOrder.connectorMerchantName))
            {
                foreach (var item in Helper.SplitString(Helper.RemoveSpecialChars(merchantOrder.connectorMerchantName), maxCharsLine))
                {
                    string nameFont = string.IsNullOrEmpty(normalFontSizeWithComma) ? "[B]" : $"[B,{normalFontSizeWithComma}]";
                    sb.Append($"{nameFont}{item}{NewLine}");
                }
            }

            // The print-time value comes from Helper.GetPrintingTime, which receives both the
            // setting and the order.
            foreach (var item in Helper.SplitString("Thời gian in: " + Helper.GetPrintingTime(printerSetting, merchantOrder), maxCharsLine))
            {
                sb.Append($"[B{extraSizeTag}]{item}{NewLine}");
            }

            // Resto orders without customer info show only the count, such as "3 món". Other
            // orders add "cho" and the customer name, or "***" when the customer or the name is
            // missing.
            var numberOfItemsWithCustomer = Helper.IsOrderAtRestoWithoutCustomerInfo(merchantOrder.orderSource, merchantOrder)
                ? $"{Helper.GetNumberOfItems(merchantOrder)} món"
                : $"{Helper.GetNumberOfItems(merchantOrder)} món cho {merchantOrder.customer?.name ?? "***"}";
            foreach (var item in Helper.SplitInto2Strings(numberOfItemsWithCustomer, maxCharsLine))
            {
                sb.Append(string.IsNullOrEmpty(normalFontSizeWithComma) ? $"{Helper.RemoveSpecialChars(item)}{NewLine}" : $"[{normalFontSizeWithComma}]{Helper.RemoveSpecialChars(item)}{NewLine}");
            }

            // The driver block needs prices shown and a source that is neither resto nor website.
            // A missing driver prints an empty name line and "***" for the phone.
            if (Helper.IsShowPriceInBill(printerSetting, merchantOrder) && !Helper.IsOrderAtRestoOrWebsite(merchantOrder.orderSource))
            {
                sb.Append("[P] @@NL@@");
                sb.Append($"[B{extraSizeTag}]Tài xế{NewLine}");
                sb.Append($"{normalFontSize2}{Helper.RemoveSpecialChars(merchantOrder.driver?.name ?? "")}{NewLine}");
                sb.Append($"{normalFontSize2}{Helper.RemoveSpecialChars(merchantOrder.driver?.mobileNumber ?? "***")}{NewLine}");
            }

            // Only the tail of orderId from Helper.GetLastCharacters is printed, unlike the full
            // displayOrderId in the label above.
            foreach (var item in Helper.SplitInto2Strings("Mã đơn: " + Helper.GetLastCharacters(merchantOrder.orderId), maxCharsLine))
            {
                sb.Append(string.IsNullOrEmpty(normalFontSizeWithComma) ? $"{item}{NewLine}" : $"[{normalFontSizeWithComma}]{item}{NewLine}");
            }

            // The payment method is printed for website, DeliveryK and Xanh orders, and for resto
            // or website orders already in the completed status.
            if (Helper.IsOrderAtWebsite(merchantOrder.orderSource) || Helper.IsDeliveryKOrder(merchantOrder.orderSource) || Helper.IsXanhOrder(merchantOrder.orderSource) || (Helper.IsHoanThanhStatus(merchantOrder.orderStatus) && Helper.IsOrderAtRestoOrWebsite(merchantOrder.orderSource)))
            {
                var paymentMethodName = Helper.GetPaymentMethodDisplayName(merchantOrder.cash, merchantOrder.paymentMethod);
                sb.Append($"[{normalFontSizeWithComma}]{paymentMethodName}{NewLine}");
            }

            // The customer block reuses the check from the item-count line above, so an order that
            // printed "N món cho ..." also gets this block when prices are shown.
            if (Helper.IsShowPriceInBill(printerSetting, merchantOrder) && !Helper.IsOrderAtRestoWithoutCustomerInfo(merchantOrder.orderSource, merchantOrder))
            {
                sb.Append("[P] @@NL@@");
                sb.Append($"[B{extraSizeTag}]Khách hàng{NewLine}");
                sb.Append($"{normalFontSize2}{Helper.RemoveSpecialChars(merchantOrder.customer?.name ?? "***")}{NewLine}");
                // The phone is printed only when a number exists, the option does not ask to hide
                // it (a null printerOption does not hide it), and Helper.AllowPrintPhone accepts
                // the source. Otherwise "***" is printed.
                string phone = merchantOrder.customer?.mobileNumber != null && printerOption?.isHidePhoneNumber != true && Helper.AllowPrintPhone(merchantOrder.orderSource)
                    ? Helper.RemoveSpecialChars(merchantOrder.customer.mobileNumber)
                    : "***";
                sb.Append($"{normalFontSize2}{phone}{NewLine}");

                // The address is added only for sources accepted by
                // Helper.IsOrderAtRestoWithAddress, and only when it is non-empty. It is wrapped
                // at maxCharsLine.
                if (Helper.IsOrderAtRestoWithAddress(merchantOrder.orderSource, merchantOrder))
                {
                    if (!string.IsNullOrEmpty(merchantOrder.customer?.address))
                    {
                        foreach (var item in Helper.SplitString(Helper.RemoveSpecialChars(merchantOrder.customer?.address ?? ""), maxCharsLine))
                        {
                            sb.Append($"{normalFontSize2}{item}{NewLine}");
                        }
                    }
                }
            }

            // Each piece of the order note is sanitized after wrapping, so the width is measured
            // on the raw note text.
            if (Helper.IsNotBlank(merchantOrder.orderNote))
            {
                sb.Append("[P] @@NL@@");
                sb.Append($"[B{extraSizeTag}]Ghi chú từ khách hàng:{NewLine}");
                foreach (var item in Helper.SplitString(merchantOrder.orderNote, maxCharsLine))
                {
                    sb.Append(string.IsNullOrEmpty(normalFontSizeWithComma) ? $"{Helper.RemoveSpecialChars(item)}{NewLine}" : $"[{normalFontSizeWithComma}]{Helper.RemoveSpecialChars(item)}{NewLine}");
                }
            }

            // Items
            bool isPrintOnlyChangeDish = printerOption?.isPrintOnlyChangeDish ?? false;
            // The title differs in change-only mode; the items loop below then skips every item
            // whose editedState is null.
            sb.Append("[P] @@NL@@");
            sb.Append(isPrintOnlyChangeDish ? $"[B{extraSizeTag}]Gồm các món đã sửa đổi:@@NL@@" : $"[B{extraSizeTag}]Gồm các món:@@NL@@");

            // printerSetting?.id is passed so the item filter can take the printer into account,
            // together with the dish configurations from printerOption.
            var items = Helper.FindPrintableMerchantItems(merchantOrder, printerOption?.restoDishConfigurations, true, printerSetting?.id);
            // Returning string.Empty here discards the header already in sb. Print relies on that
            // empty result to skip the job. In change-only mode, an order with no edited item at
            // all is skipped the same way.
            if (items == null || items.Count == 0 || (isPrintOnlyChangeDish && !items.Any(i => i?.editedState != null))) return string.Empty;

            // Computed once and reused for every later section, so the item lines, totals and
            // discount lines always agree on whether money is printed.
            bool showPriceInBill = Helper.IsShowPriceInBill(printerSetting, merchantOrder);
            bool showDiscountInfo = HelperForPrinter.IsShowDiscountInfoInBill(printerSetting, merchantOrder);

            // Eight columns are reserved for an amount when prices show, none otherwise. The value
            // shrinks the discount and surcharge name widths, for example 33 - 8 = 25, and is
            // passed to each item line as charsDeducted.
            int maxCharsDiscountLine = showPriceInBill ? 8 : 0;

            foreach (var item in items)
            {
                // Items whose editedState has no value are left out in change-only mode; the early
                // exit above guarantees that at least one remains.
                if (isPrintOnlyChangeDish && !item.editedState.HasValue) continue;

                // Names starting with "++" are treated as modifiers. They get no separator above
                // them, use the full name width and take a different font tag in
                // AppendXPrinterItemLine.
                bool isModifierItem = item?.name != null && item.name.StartsWith("++");
                int itemNameMaxChars = isModifierItem ? maxCharsLinePriceSplitter : maxCharsLinePriceSplitter - 4;

                // The separator goes before each top-level item only, so modifiers that follow
                // stay grouped under their parent.
                if (!isModifierItem)
                {
                    sb.Append($"{strFullWidthSplitter}{NewLine}");
                }

                AppendXPrinterItemLine(
                    sb,
                    item,
                    printerSetting,
                    merchantOrder,
                    isPrintOnlyChangeDish,
                    itemNameMaxChars,
                    maxCharsLine,
                    maxCharsDiscountLine,
                    normalFontSizeWithComma,
                    extraSizeTag,
                    showPriceInBill,
                    showDiscountInfo);
            }

            // ==========================================================
            // TỔNG TIỀN TRƯỚC THUẾ VÀ CÁC LOẠI PHÍ, PHỤ THU 
            // ==========================================================
            if (showPriceInBill)
            {
                // The subtotal prints subTotalDisplay as given; it is not recomputed from the item
                // lines.
                sb.Append($"{strFullWidthSplitter}{NewLine}");
                sb.Append($"[B,S{extraSizeTag}]Tổng (tạm tính)[B,R{extraSizeTag}]{FormatMoneyForBill(merchantOrder.subTotalDisplay)}{NewLine}");
            }

            // Discount
            if (showDiscountInfo)
            {
                // The heading appears only when the order has at least one discount. A null or
                // empty list prints nothing.
                if (merchantOrder.orderDiscounts?.Count > 0)
                {
                    sb.Append($"[B{extraSizeTag}]Giảm giá:{NewLine}");
                    foreach (var item in merchantOrder.orderDiscounts)
                    {
                        var strLineItem = Helper.RemoveSpecialChars(item.discountName ?? item.discountType ?? "");
                        // Discounts above 100 print the name with the amount in a second tag on
                        // the first line. Amounts of 100 or less print only the wrapped name, at
                        // full width.
                        if (item.discountAmountValue > 100m)
                        {
                            // The name falls back to discountType and then to an empty string.
                            // With prices shown on large paper it wraps at 33 - 8 = 25 characters,
                            // and continuation lines carry no amount.
                            var arrLinesOfItem = Helper.SplitString(strLineItem, maxCharsLine - maxCharsDiscountLine);
                            bool isFirstDiscountLine = true;

                            foreach (var lineItem in arrLinesOfItem)
                            {
                                // Blank pieces from SplitString are skipped. The first-line flag
                                // therefore lands on the first non-blank piece, so the amount is
                                // never attached to an empty line.
                                if (string.IsNullOrWhiteSpace(lineItem)) continue;
                                if (isFirstDiscountLine)
                                {
                                    // With prices shown, the first line's font group includes "S"
                                    // before the size tag; with prices hidden it carries only the
                                    // size tag, or no tag on larger paper.
                                    string catFont = showPriceInBill ? (string.IsNullOrEmpty(normalFontSizeWithComma) ? "[S]" : "[S," + normalFontSizeWithComma + "]") : (string.IsNullOrEmpty(normalFontSizeWithComma) ? "" : "[" + normalFontSizeWithComma + "]");
                                    sb.Append($"{catFont}{lineItem}");
                                    if(showPriceInBill)
                                        sb.Append($"[R{extraSizeTag}]{FormatMoneyForBill(item.discountAmountValue)}{NewLine}");
                                    else
                                        sb.Append($"{NewLine}");

                                    isFirstDiscountLine = false;
                                }
                                else
                                {
                                    sb.Append(string.IsNullOrEmpty(normalFontSizeWithComma) ? $"{lineItem}{NewLine}" : $"[{normalFontSizeWithComma}]{lineItem}{NewLine}");
                                }
                            }
                        }
                        else
                        {
                            foreach (var lineItem in Helper.SplitString(strLineItem, maxCharsLine))
                            {
                                if (string.IsNullOrWhiteSpace(lineItem)) continue;
                                sb.Append(string.IsNullOrEmpty(normalFontSizeWithComma) ? $"{lineItem}{NewLine}" : $"[{normalFontSizeWithComma}]{lineItem}{NewLine}");
                            }
                        }

                    }
                }
            }

            // Surcharges
            if (showPriceInBill)
            {
                // Surcharges are listed only when prices show, and they have no heading of their
                // own.
                if (merchantOrder.orderSurcharges?.Count > 0)
                {
                    foreach (var item in merchantOrder.orderSurcharges)
                    {
                        // Zero and negative surcharges are skipped entirely, name included.
                        if (item.surchargeAmountValue > 0)
                        {
                            // Name wrapping mirrors the discount lines: 8 columns are kept for the
                            // amount, and only the first non-blank piece carries it.
                            var lineItems = Helper.SplitString(Helper.RemoveSpecialChars(item.surchargeName ?? item.surchargeType ?? ""), maxCharsLine - maxCharsDiscountLine);
                            bool isFirstSurchargeLine = true;
                            foreach (var lineItem in lineItems)
                            {
                                if (string.IsNullOrWhiteSpace(lineItem)) continue;
                                if (isFirstSurchargeLine)
                                {
                                    string catFont = string.IsNullOrEmpty(normalFontSizeWithComma) ? "[S]" : "[S," + normalFontSizeWithComma + "]";
                                    sb.Append($"{catFont}{lineItem}");
                                    sb.Append($"[R{extraSizeTag}]{FormatMoneyForBill(item.surchargeAmountValue)}{NewLine}");
                                    isFirstSurchargeLine = false;
                                }
                                else
                                {
                                    sb.Append(string.IsNullOrEmpty(normalFontSizeWithComma) ? $"{lineItem}{NewLine}" : $"[{normalFontSizeWithComma}]{lineItem}{NewLine}");
                                }
                            }
                        }
                    }
                }
            }

            if (showPriceInBill)
            {
                sb.Append($"{strFullWidthSplitter}{NewLine}");

                // This total adds the merchant fee and tax fee on top of totalDisplay, e.g.
                // 5,000 + 100,000 + 8,000 = 113,000.
                var totalRemaining = Helper.GetMerchantFeeAmount(merchantOrder) + merchantOrder.totalDisplay + (merchantOrder.taxFee ?? 0);
                // normalFontSizeWithComma2 is "BL" or "L", so this line always carries a size tag,
                // including on larger paper.
                sb.Append($"[{normalFontSizeWithComma2},B,S]Tổng còn lại[B,R,{normalFontSizeWithComma2}]{FormatMoneyForBill(totalRemaining)}{NewLine}");

                // The received and change lines appear only when the caller supplied
                // cashPaymentPrintInfo, and both amounts are printed as given.
                var cp = printerOption?.cashPaymentPrintInfo;
                if (cp != null)
                {
                    sb.Append($"[S{extraSizeTag}]Tiền nhận[R{extraSizeTag}]{FormatMoneyForBill(cp.customerGivingAmount)}{NewLine}");
                    sb.Append($"[S{extraSizeTag}]Tiền thừa[R{extraSizeTag}]{FormatMoneyForBill(cp.exchangeAfterGivingAmount)}{NewLine}");
                }
            }


            // The VAT breakdown needs prices shown, invoice settings on for this user, a resto or
            // website order, and an electronic invoice configuration in printerOption.
            if (showPriceInBill && Helper.IsTurnOnInvoiceSettings(user, appSettings) && Helper.IsOrderAtRestoOrWebsite(merchantOrder.orderSource))
            {
                if (printerOption?.restoElectronicInvoiceConfigurationDto != null)
                {
                    var invoiceTaxAmounts = Helper.CalculateVATMerchantOrder(merchantOrder, printerOption.restoElectronicInvoiceConfigurationDto);
                    // Zero-rate keys and zero amounts are dropped. For example {0: 5,000, 8:
                    // 8,000, 10: 0} keeps only the 8% line. A null result becomes an empty list.
                    var filteredVATInSameOrder = invoiceTaxAmounts?.Where(x => x.Key > 0 && x.Value != 0).ToList() ?? new();
                    if (filteredVATInSameOrder.Count > 0)
                    {
                        sb.Append($"[{normalFontSizeWithComma}]Đã bao gồm:{NewLine}");
                        foreach (var (tax, totalTax) in filteredVATInSameOrder)
                        {
                            sb.Append($"[S{extraSizeTag}]  + VAT {tax}%[R{extraSizeTag}]{FormatMoneyForBill(totalTax)}{NewLine}");
                        }
                    }

                    // The extra tax line needs both taxFee and additionalTaxAmountShownOnBill. It
                    // prints the configured percentage beside taxFee itself; neither value is
                    // computed here.
                    if (merchantOrder.taxFee != null && printerOption.restoElectronicInvoiceConfigurationDto.additionalTaxAmountShownOnBill != null)
                    {
                        sb.Append($"[S{extraSizeTag}]  + Thuế TMĐT {printerOption.restoElectronicInvoiceConfigurationDto.additionalTaxAmountShownOnBill}%[R{extraSizeTag}]{FormatMoneyForBill(merchantOrder.taxFee.Value)}{NewLine}");
                    }
                }
            }

            // FOOTER
            if (printerSetting.allowPrintOrderIdFooter == true)
            {
                // Repeats the order label block from the top of the bill, so the id can be read
                // from both ends.
                foreach (var item in Helper.SplitInto2Strings(Helper.DisplayOrderSource(merchantOrder) + "-" + merchantOrder.displayOrderId, 17))
                {
                    sb.Append($"[B,{normalFontSize}]{Helper.RemoveSpecialChars(item)}{NewLine}");
                }
            }

            // The invoice QR block for resto and website orders. It is skipped when
            // disallowPrintInvoiceQrCode is true; a null value still prints.
            if (printerSetting.disallowPrintInvoiceQrCode != true && Helper.IsTurnOnInvoiceSettings(user, appSettings) && Helper.IsOrderAtRestoOrWebsite(merchantOrder.orderSource) && showPriceInBill)
            {
                sb.Append($"{strFullWidthSplitter}{NewLine}");
                var strHDDTMsg = "Quý khách vui lòng quét mã QR để xuất HĐĐT. Lưu ý: Quý khách thực hiện cập nhật thông tin ngay khi hoàn thành đơn hàng và chỉ xuất hoá đơn trong ngày";
                if (!string.IsNullOrEmpty(strHDDTMsg))
                {
                    // For example, with numberOfCharsDeducted 30 on small paper (maxCharsLine 25)
                    // the width is min(30, 25) - 2 = 23. The result is never below 12.
                    int qrNoteMax = Math.Max(12, Math.Min(numberOfCharsDeducted, maxCharsLine) - 2);
                    foreach (var item in Helper.SplitString(strHDDTMsg, qrNoteMax))
                    {
                        var normalizedLine = item?.Trim() ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(normalizedLine)) continue;
                        sb.Append($"[C]{normalizedLine}{NewLine}");
                    }
                    sb.Append("[P]@@NL@@");

                    string? urlInvoice = Helper.BuildRestoInvoiceQrUrl(merchantOrder);

                    sb.Append($"[C]_QRCODE_VAT_{urlInvoice}{NewLine}");
                }

            }

            // The same block for food-app orders, except that the URL comes from
            // Helper.BuildExternalInvoiceQrUrl instead of the resto invoice URL.
            if (printerSetting.disallowPrintInvoiceQrCode != true && Helper.IsTurnOnInvoiceSettings(user, appSettings) && Helper.IsFoodAppOrder(merchantOrder.orderSource) && showPriceInBill)
            {
                sb.Append($"{strFullWidthSplitter}{NewLine}");
                var strHDDTMsg = "Quý khách vui lòng quét mã QR để xuất HĐĐT. Lưu ý: Quý khách thực hiện cập nhật thông tin ngay khi hoàn thành đơn hàng và chỉ xuất hoá đơn trong ngày";
                if (!string.IsNullOrEmpty(strHDDTMsg))
                {
                    int qrNoteMaxFood = Math.Max(12, Math.Min(numberOfCharsDeducted, maxCharsLine) - 2);
                    foreach (var item in Helper.SplitString(strHDDTMsg, qrNoteMaxFood))
                    {
                        var normalizedLine = item?.Trim() ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(normalizedLine)) continue;
                        sb.Append($"[C]{normalizedLine}{NewLine}");
                    }
                    sb.Append("[P]@@NL@@");

                    string? urlInvoice = Helper.BuildExternalInvoiceQrUrl(merchantOrder);

                    sb.Append($"[C]_QRCODE_VAT_{urlInvoice}{NewLine}");
                }

            }

            // The payment QR needs a vietQRCode and no disallowPrintPaymentQrCode flag. It uses
            // the _QRCODE_VAT_ prefix like the other bill QR codes.
            if (Helper.IsNotBlank(merchantOrder.vietQRCode))
            {
                if (printerSetting.disallowPrintPaymentQrCode != true)
                {
                    sb.Append($"{strFullWidthSplitter}{NewLine}");

                    if (!string.IsNullOrEmpty(merchantOrder.vietQRAccountName)) sb.Append($"[C,B]{merchantOrder.vietQRAccountName}{NewLine}");
                    // The account number line appends the bank name after a hyphen. It is printed
                    // whenever the number is present, even if the bank name is empty.
                    if (!string.IsNullOrEmpty(merchantOrder.vietQRAccountNo)) sb.Append($"[C,B]{merchantOrder.vietQRAccountNo}-{merchantOrder.vietQRBankName}{NewLine}");
                    sb.Append("[C,B]Quét mã để CK nhanh@@NL@@");
                    sb.Append($"[C]_QRCODE_VAT_{merchantOrder.vietQRCode}{NewLine}");
                }

            }

            // Review QR — only when the account has at least one online store connector
            if (user is UserModel reviewUser
                && printerSetting.allowPrintReviewQrCode == true
                && reviewUser.NumberOnlineStoreConnector >= 1)
            {
                // The review QR payload comes from the user's custom website URL, store name and
                // the order. If Helper.BuildFeedbackQrUrl yields a blank value, nothing from this
                // section is printed.
                var feedbackInfo = new QRFeedbackInfo
                {
                    qrCode = Helper.BuildFeedbackQrUrl(reviewUser.CustomWebsiteUrl, reviewUser.NameOnlineStore, merchantOrder)
                };
                if (Helper.IsNotBlank(feedbackInfo.qrCode))
                {
                    int noteMaxLen = Math.Max(12, Math.Min(numberOfCharsDeducted, maxCharsLine) - 2);
                    sb.Append($"{strFullWidthSplitter}{NewLine}");
                    // Passes the computed note width, the "_QRCODE_VAT_" prefix used by the bill's
                    // other QR codes, and "[C]" so the note lines carry no size tag.
                    sb.Append(BuildQRFeedbackContent(printerSetting, feedbackInfo, noteMaxLen, "_QRCODE_VAT_", "[C]"));
                }
            }

            // Loyalty QR — only when CRM is on and the order is eligible
            if (printerSetting.allowPrintLoyaltyQrCode == true
                && Helper.IsShowCrmSettings(appSettings)
                && Helper.IsLoyaltyQrEligibleOrder(merchantOrder))
            {
                // The loyalty section needs the printer flag, CRM settings on in appSettings, and
                // an eligible order; after that it still needs a non-blank QR payload.
                var loyaltyInfo = Helper.BuildQRLoyaltyInfo(merchantOrder);
                if (Helper.IsNotBlank(loyaltyInfo.qrCode))
                {
                    int noteMaxLen = Math.Max(12, Math.Min(numberOfCharsDeducted, maxCharsLine) - 2);
                    sb.Append($"{strFullWidthSplitter}{NewLine}");
                    // Info lines are hidden and a shorter note replaces the default, keeping the
                    // embedded block compact.
                    sb.Append(BuildQRLoyaltyContent(printerSetting, loyaltyInfo, noteMaxLen, "_QRCODE_VAT_", "[C]", "Quét mã để tích điểm và nhận ưu đãi thành viên bạn nhé!", true));
                }
            }

            if (!string.IsNullOrEmpty(printerSetting.billFooter))
            {
                // Line breaks are removed and "Jalnoro - " is tightened to "Jalnoro-" so the
                // brand is not split at the hyphen when wrapped.
                var strBillFooter = printerSetting.billFooter.Replace("\n", "").Replace("Jalnoro - ", "Jalnoro-");

                // Text from the first "Website:" onward is kept as one unwrapped line. Only the
                // text before it is wrapped. For example, "Thanks Website: x.vn" wraps "Thanks "
                // and adds "Website: x.vn" as its own line.
                int indexWebsiteString = strBillFooter.IndexOf("Website:");
                string strBeforeWebsite = indexWebsiteString >= 0 ? strBillFooter.Substring(0, indexWebsiteString) : strBillFooter;
                string strAfterWebsite = indexWebsiteString >= 0 ? strBillFooter.Substring(indexWebsiteString) : "";

                // The footer wraps at numberOfCharsDeducted rather than maxCharsLine. Because only
                // "\n" was removed above, neighboring footer lines join with no space between
                // them.
                var splittedStrs = Helper.SplitString(strBeforeWebsite, numberOfCharsDeducted).ToList();
                if (!string.IsNullOrEmpty(strAfterWebsite))
                {
                    splittedStrs.Add(strAfterWebsite);
                }
                // The extra padding line appears only when prices are hidden, before the star rule
                // that opens the footer.
                if (!showPriceInBill)
                {
                    sb.Append($"[P{extraSizeTag}] {NewLine}");
                }
                sb.Append($"[C{extraSizeTag}]**********{NewLine}");
                foreach (var item in splittedStrs)
                {
                    var footerLine = Helper.RemoveSpecialChars(item);
                    string footerFont = string.IsNullOrEmpty(normalFontSizeWithComma) ? "[C,B]" : $"[C,B,{normalFontSizeWithComma}]";
                    sb.Append($"{footerFont}{footerLine}{NewLine}");
                }
                sb.Append($"[P{extraSizeTag}] {NewLine}");
            }


            // Closing padding as in the other jobs: one line always, plus a second on larger
            // paper.
            sb.Append($"[P{extraSizeTag}] {NewLine}");

            if (!isSmallPaper)
            {
                sb.Append($"[P{extraSizeTag}] {NewLine}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Lays out a fixed sequence of sections: status, opening and closing cash, one block per
        /// payment channel (Grab voucher only when present), net revenue per channel, order counts
        /// and a closing note. All amounts come from shiftDetails, and only the remaining and
        /// difference lines are computed here.
        /// </summary>
        public string BuildEndShiftReportContent(RestoShiftDetailsDto shiftDetails, PrinterSetting printerSetting)
        {
            // A null amount prints as "0". The cast to decimal throws OverflowException for NaN,
            // infinity or values out of decimal range; that exception reaches the caller's catch.
            string FormatMoney(double? amount)
            {
                return FormatMoneyForBill((decimal)amount.GetValueOrDefault());
            }

            // A missing time prints "---", so an open shift shows "---" for its end time.
            string FormatDate(DateTime? date)
            {
                if (!date.HasValue)
                    return "---";
                return date.Value.ToString("HH:mm dd/MM/yyyy");
            }

            // The date and money helpers are local functions, so this check is the first statement
            // that runs and a null shiftDetails returns before any layout work.
            if (shiftDetails == null)
                return string.Empty;

            StringBuilder sb = new StringBuilder();
            // A null printerSetting is tolerated here and counts as larger paper.
            // PrintEndShiftReport itself still reads printerSetting fields.
            bool isSmallPaper = printerSetting?.printerWidthMM == AppConfig.smaller_printer_width;
            var extraSizeTag = isSmallPaper ? ",BL" : "";
            // Wrap width for the closing note only: 23 on small paper, 33 otherwise. The section
            // lines are not wrapped.
            var maxCharsLine = isSmallPaper ? 23 : 33;
            var strFullWidthSplitter = FullWidthSeparator;

            sb.Append("[C,B,L]BÁO CÁO KẾT CA@@NL@@");
            sb.Append($"{strFullWidthSplitter}{NewLine}");

            // Only the exact string "OPEN" shows "Đã mở". Any other status, including null, shows
            // "Đã đóng".
            string shiftStatus = shiftDetails.restoShift?.restoShiftStatus == "OPEN" ? "Đã mở" : "Đã đóng";
            sb.Append($"[B{extraSizeTag}]Trạng thái ca: {shiftStatus}{NewLine}");

            sb.Append($"{strFullWidthSplitter}{NewLine}");

            // Start Shift
            sb.Append($"[B{extraSizeTag}]Đầu ca{NewLine}");
            sb.Append($"[{extraSizeTag}]Thời gian: {FormatDate(shiftDetails.restoShift?.startShift)}{NewLine}");
            sb.Append($"[{extraSizeTag}]Nhân viên: {shiftDetails.restoShift?.startShiftStaff ?? "---"}{NewLine}");
            sb.Append($"[{extraSizeTag}]Tiền mặt đầu ca: {FormatMoney((double)(shiftDetails.restoShift?.startShiftAmount ?? 0))}{NewLine}");

            sb.Append($"{strFullWidthSplitter}{NewLine}");

            // End Shift
            sb.Append($"[B{extraSizeTag}]Cuối ca{NewLine}");
            sb.Append($"[{extraSizeTag}]Thời gian: {FormatDate(shiftDetails?.restoShift?.endShift)}{NewLine}");
            sb.Append($"[{extraSizeTag}]Nhân viên: {shiftDetails?.restoShift?.endShiftStaff ?? "---"}{NewLine}");
            sb.Append($"[{extraSizeTag}]Tiền mặt thực tế: {FormatMoney((double)(shiftDetails?.restoShift?.endShiftAmount ?? 0))}{NewLine}");
            sb.Append($"[{extraSizeTag}]Rút về: {FormatMoney((double)(shiftDetails?.restoShift?.takeHomeAmount ?? 0))}{NewLine}");
            // Remaining cash equals the actual closing cash minus the amount taken home. For
            // example, 2,000,000 - 500,000 prints "1,500,000". Each missing value counts as 0.
            decimal remainingAmount = (shiftDetails?.restoShift?.endShiftAmount ?? 0) - (shiftDetails?.restoShift?.takeHomeAmount ?? 0);
            sb.Append($"[{extraSizeTag}]Còn lại: {FormatMoneyForBill(remainingAmount)}{NewLine}");

            sb.Append($"{strFullWidthSplitter}{NewLine}");

            // Cash
            sb.Append($"[B{extraSizeTag}]Tổng tiền mặt{NewLine}");
            sb.Append($"[{extraSizeTag}]Thu vào: {FormatMoney(shiftDetails.totalCashIn)}{NewLine}");
            sb.Append($"[{extraSizeTag}]Nạp thêm: {FormatMoney(shiftDetails.totalCashTopup)}{NewLine}");
            sb.Append($"[{extraSizeTag}]Chi ra: {FormatMoney(shiftDetails.totalCashOut)}{NewLine}");
            sb.Append($"[{extraSizeTag}]Dự kiến: {FormatMoney(shiftDetails.totalCashInTheory)}{NewLine}");
            sb.Append($"[{extraSizeTag}]Thực tế: {FormatMoney((double)(shiftDetails.restoShift?.endShiftAmount ?? 0))}{NewLine}");

            // The difference is actual closing cash minus expected cash. For example, 1,450,000 -
            // 1,500,000 = -50,000 picks the shortfall title and prints "-50,000". Exactly zero
            // gets the surplus title.
            double diff = (double)(shiftDetails.restoShift?.endShiftAmount ?? 0) - (shiftDetails.totalCashInTheory ?? 0);
            string diffTitle = diff < 0 ? "Chênh lệch (Thiếu)" : "Chênh lệch (Dư)";
            sb.Append($"[{extraSizeTag}]{diffTitle}: {FormatMoneyForBill((decimal)diff)}{NewLine}");

            sb.Append($"{strFullWidthSplitter}{NewLine}");

            // Bank
            sb.Append($"[B{extraSizeTag}]Tổng chuyển khoản{NewLine}");
            sb.Append($"[{extraSizeTag}]Thu vào: {FormatMoney(shiftDetails.totalBankIn)}{NewLine}");
            sb.Append($"[{extraSizeTag}]Chi ra: {FormatMoney(shiftDetails.totalBankOut)}{NewLine}");
            sb.Append($"[{extraSizeTag}]Dự kiến: {FormatMoney(shiftDetails.totalBankInTheory)}{NewLine}");

            sb.Append($"{strFullWidthSplitter}{NewLine}");

            // Zalopay
            sb.Append($"[B{extraSizeTag}]Tổng Zalopay{NewLine}");
            sb.Append($"[{extraSizeTag}]Thu vào: {FormatMoney(shiftDetails.totalZaloPayIn)}{NewLine}");
            sb.Append($"[{extraSizeTag}]Chi ra: {FormatMoney(shiftDetails.totalZaloPayOut)}{NewLine}");
            sb.Append($"[{extraSizeTag}]Dự kiến: {FormatMoney(shiftDetails.totalZaloPayInTheory)}{NewLine}");

            sb.Append($"{strFullWidthSplitter}{NewLine}");

            // VNPAY
            sb.Append($"[B{extraSizeTag}]Tổng VNPAY{NewLine}");
            sb.Append($"[{extraSizeTag}]Thu vào: {FormatMoney(shiftDetails.totalVnPayIn)}{NewLine}");
            sb.Append($"[{extraSizeTag}]Chi ra: {FormatMoney(shiftDetails.totalVnPayOut)}{NewLine}");
            sb.Append($"[{extraSizeTag}]Dự kiến: {FormatMoney(shiftDetails.totalVnPayInTheory)}{NewLine}");

            sb.Append($"{strFullWidthSplitter}{NewLine}");

            // Momo
            sb.Append($"[B{extraSizeTag}]Tổng MoMo{NewLine}");
            sb.Append($"[{extraSizeTag}]Thu vào: {FormatMoney(shiftDetails.totalMomoIn)}{NewLine}");
            sb.Append($"[{extraSizeTag}]Chi ra: {FormatMoney(shiftDetails.totalMomoOut)}{NewLine}");
            sb.Append($"[{extraSizeTag}]Dự kiến: {FormatMoney(shiftDetails.totalMomoInTheory)}{NewLine}");

            sb.Append($"{strFullWidthSplitter}{NewLine}");

            // Card Scanning
            sb.Append($"[B{extraSizeTag}]Tổng quẹt thẻ (VISA/Master){NewLine}");
            sb.Append($"[{extraSizeTag}]Thu vào: {FormatMoney(shiftDetails.totalCardScanningIn)}{NewLine}");
            sb.Append($"[{extraSizeTag}]Chi ra: {FormatMoney(shiftDetails.totalCardScanningOut)}{NewLine}");
            sb.Append($"[{extraSizeTag}]Dự kiến: {FormatMoney(shiftDetails.totalCardScanningInTheory)}{NewLine}");

            sb.Append($"{strFullWidthSplitter}{NewLine}");

            // Grab Voucher
            if (shiftDetails.HasGrabVoucher)
            {
                sb.Append($"[B{extraSizeTag}]Tổng Voucher Grab{NewLine}");
                sb.Append($"[{extraSizeTag}]Thu vào: {FormatMoney(shiftDetails.totalGrabVoucherIn)}{NewLine}");
                sb.Append($"[{extraSizeTag}]Chi ra: {FormatMoney(shiftDetails.totalGrabVoucherOut)}{NewLine}");
                sb.Append($"[{extraSizeTag}]Dự kiến: {FormatMoney(shiftDetails.totalGrabVoucherInTheory)}{NewLine}");

                sb.Append($"{strFullWidthSplitter}{NewLine}");
            }

            // Total
            sb.Append($"[B,L{extraSizeTag}]Tổng doanh thu tạm tính{NewLine}");
            // The per-channel nets and the grand total are read from shiftDetails as given; this
            // method does not add them up.
            double netCash = shiftDetails.NetCash;
            double netBank = shiftDetails.NetBank;
            double netZaloPay = shiftDetails.NetZaloPay;
            double netVnPay = shiftDetails.NetVnPay;
            double netMomo = shiftDetails.NetMomo;
            double netCardScanning = shiftDetails.NetCardScanning;
            double grandTotalNet = shiftDetails.GrandTotalNet;

            sb.Append($"[{extraSizeTag}]Tiền mặt: {FormatMoney(netCash)}{NewLine}");
            sb.Append($"[{extraSizeTag}]Chuyển khoản: {FormatMoney(netBank)}{NewLine}");
            sb.Append($"[{extraSizeTag}]Zalopay: {FormatMoney(netZaloPay)}{NewLine}");
            sb.Append($"[{extraSizeTag}]VNPAY: {FormatMoney(netVnPay)}{NewLine}");
            sb.Append($"[{extraSizeTag}]MoMo: {FormatMoney(netMomo)}{NewLine}");
            sb.Append($"[{extraSizeTag}]Quẹt thẻ: {FormatMoney(netCardScanning)}{NewLine}");
            if (shiftDetails.HasGrabVoucher)
            {
                sb.Append($"[{extraSizeTag}]Voucher Grab: {FormatMoney(shiftDetails.NetGrabVoucher)}{NewLine}");
            }

            sb.Append($"{strFullWidthSplitter}{NewLine}");
            // The grand total is printed from GrandTotalNet. It is not checked against the lines
            // above, including the Grab voucher line shown only when HasGrabVoucher is set.
            sb.Append($"[B,L{extraSizeTag}]Tổng cộng: {FormatMoney(grandTotalNet)}{NewLine}");

            sb.Append($"{strFullWidthSplitter}{NewLine}");

            // Stats
            sb.Append($"[B{extraSizeTag}]Thống kê đơn hàng{NewLine}");
            sb.Append($"[{extraSizeTag}]Tổng đơn hủy: {shiftDetails.restoShift?.totalCancelledOrders ?? 0}{NewLine}");
            sb.Append($"[{extraSizeTag}]Tổng đơn sửa: {shiftDetails.restoShift?.totalEditedOrders ?? 0}{NewLine}");

            sb.Append($"{strFullWidthSplitter}{NewLine}");

            // Note
            foreach (var item in Helper.SplitString("*Đây là doanh thu của tất cả đơn hàng hoàn thành từ Đầu ca đến Cuối ca. Đã trừ các khoản chi (nếu có). Không bao gồm các đơn hàng nằm ngoài thời gian ca.", maxCharsLine))
            {
                sb.Append($"{item}{NewLine}");
            }

            // Two padding lines on every paper and a third on larger paper, one more than the bill
            // uses.
            sb.Append($"[P{extraSizeTag}] {NewLine}");
            sb.Append($"[P{extraSizeTag}] {NewLine}");
            if (!isSmallPaper)
            {
                sb.Append($"[P{extraSizeTag}] {NewLine}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// BuildBillContent passes the bill line width as maxCharsPerLineInBill, the discount
        /// price column (8 or 0) as charsDeducted, the font code without a leading comma as
        /// normalFontSize and extraSizeTag (",BL" or "") as normalFontSizeWithComma.
        /// </summary>
        private static void AppendXPrinterItemLine(StringBuilder sb, MerchantOrderItem item, PrinterSetting printerSetting, MerchantOrder merchantOrder, bool isPrintingOnlyChange, int itemNameMaxChars, int maxCharsPerLineInBill, int charsDeducted, string normalFontSize, string normalFontSizeWithComma, bool showPrice, bool showDiscount)
        {
            // Missing quantities count as 0. A zero quantity later prints the name with four
            // leading spaces instead of "N x".
            double qty = item.quantity ?? 0;
            double oldQty = item.oldQuantity ?? 0;
            // In change-only mode with a known old quantity, the printed count is the difference.
            // For example, 3 now and 1 before prints "2 x". Otherwise the current quantity is
            // printed. The cast truncates, so 2.5 prints "2".
            int displayQty = (int)(isPrintingOnlyChange && item.oldQuantity != null ? qty - oldQty : qty);

            decimal originalPrice = item.fare?.original_price ?? 0;
            decimal discountedPrice = item.fare?.discount_price ?? 0;
            // A missing fare gives 0 for both prices, which counts as normal. hasFare then stays
            // false, so no price column is printed.
            bool isNormal = originalPrice == discountedPrice;
            bool hasFare = showPrice && originalPrice > 0;
            bool isModifierItem = item?.name != null && item.name.StartsWith("++");

            string priceStr = string.Empty;
            if (hasFare)
            {
                // Undiscounted items show the original price. Discounted items show the original
                // price when a named discount line with a positive amount will follow, and the
                // discounted price otherwise.
                priceStr = FormatMoneyForBill(isNormal ? originalPrice : (showDiscount && item.discountInfo != null && item.discountInfo.itemDiscountPrice > 0 && !string.IsNullOrEmpty(item.discountInfo.discountName) ? originalPrice : discountedPrice));
            }

            bool isSmallPaper = printerSetting.printerWidthMM == AppConfig.smaller_printer_width;
            int charsDeductedForPrice = 0;
            // On small paper the name gives up charsDeducted + 1 columns whatever the price, for
            // example 8 + 1 = 9. On larger paper it gives up the exact price text length, for
            // example 6 for "45,000".
            if (hasFare) charsDeductedForPrice = isSmallPaper ? charsDeducted + 1 : Math.Max(0, priceStr.Length);

            // For example, a large-paper item has 33 - 4 = 29 columns, minus 6 for "45,000",
            // leaving 23. The floor of 1 keeps SplitString from getting zero or a negative width.
            int nameMaxChars = Math.Max(1, itemNameMaxChars - charsDeductedForPrice);
            var itemName = Helper.RemoveSpecialChars(Helper.GetItemName(item));
            var lineByLineItemName = Helper.SplitString(itemName, nameMaxChars).ToList();

            string leadingFontGroup = hasFare ? ",S" : "";
            string leadingBracket;
            // Modifiers get a group built only from what applies, such as "[S,BL]" or "[S]", or no
            // tag at all. Ordinary items always start bold, for example "[B,S]" or "[B,S,BL]".
            if (isModifierItem)
            {
                var fontParts = new List<string>();
                if (hasFare) fontParts.Add("S");
                var normalizedFontSizeWithComma = normalFontSizeWithComma.TrimStart(',');
                if (!string.IsNullOrWhiteSpace(normalizedFontSizeWithComma)) fontParts.Add(normalizedFontSizeWithComma);
                leadingBracket = fontParts.Count > 0 ? "[" + string.Join(",", fontParts) + "]" : string.Empty;
            }
            else
            {
                leadingBracket = $"[B{leadingFontGroup}{normalFontSizeWithComma}]";
            }

            bool isFirstLineOfName = true;
            foreach (string itemLine in lineByLineItemName)
            {
                if (string.IsNullOrWhiteSpace(itemLine)) continue;

                if (isFirstLineOfName)
                {
                    // Only the first non-blank name piece carries the quantity and the price;
                    // wrapped pieces below it are indented by one space.
                    if (qty > 0)
                        sb.Append($"{leadingBracket}{displayQty} x {itemLine}");
                    else
                        sb.Append($"{leadingBracket}    {itemLine}");

                    // The price segment is followed by a space before the line break, and it uses
                    // the same size tag as the rest of the bill.
                    if (hasFare)
                        sb.Append($"[R{normalFontSizeWithComma}]{priceStr} {NewLine}");
                    else
                        sb.Append(NewLine);

                    isFirstLineOfName = false;
                }
                else
                {
                    // Continuation pieces keep the modifier or bold style of their first line.
                    // normalFontSize here is "BL" or "", as BuildBillContent passes it.
                    if (isModifierItem)
                        sb.Append(string.IsNullOrEmpty(normalFontSize) ? $" {itemLine}{NewLine}" : $"[{normalFontSize}] {itemLine}{NewLine}");
                    else
                        sb.Append(string.IsNullOrEmpty(normalFontSize) ? $"[B] {itemLine}{NewLine}" : $"[B,{normalFontSize}] {itemLine}{NewLine}");
                }
            }

            // The discount line is printed only when discounts are shown and the discount amount
            // is positive. It also prints when prices are hidden, in that case without the amount.
            if (showDiscount && item.discountInfo != null && item.discountInfo.itemDiscountPrice > 0)
            {
                // The width is the bill line width minus the reserved price columns, for example
                // 33 - 8 = 25. Only the first non-blank piece carries the negative amount, such as
                // "-10,000".
                var discountNameLines = Helper.SplitString(Helper.RemoveSpecialChars(Helper.GetItemDiscountName(item.discountInfo.discountName)), maxCharsPerLineInBill - charsDeducted);
                bool isFirstLine = true;
                foreach (var discountLine in discountNameLines)
                {
                    if (string.IsNullOrWhiteSpace(discountLine)) continue;
                    if (isFirstLine)
                    {
                        string catFont = showPrice ? (string.IsNullOrEmpty(normalFontSize) ? "[S]" : "[S," + normalFontSize + "]") : (string.IsNullOrEmpty(normalFontSize) ? "" : "[" + normalFontSize + "]");
                        sb.Append($"{catFont}{discountLine}");
                        if (showPrice)
                            sb.Append($"[R{normalFontSizeWithComma}]-{FormatMoneyForBill(item.discountInfo.itemDiscountPrice)}{NewLine}");
                        else
                            sb.Append(NewLine);
                        isFirstLine = false;
                    }
                    else
                    {
                        sb.Append(string.IsNullOrEmpty(normalFontSize) ? $"{discountLine}{NewLine}" : $"[{normalFontSize}]{discountLine}{NewLine}");
                    }
                }
            }

            var noteContent = item.comment ?? "";
            if (!string.IsNullOrEmpty(noteContent))
            {
                noteContent = "Ghi chú: " + noteContent.Trim();
                // The "Ghi chú: " label is added before wrapping and the note is trimmed. It wraps
                // at the full line width because no price column shares the line, and every piece
                // is bold.
                var noteLines = Helper.SplitString(Helper.RemoveSpecialChars(noteContent), maxCharsPerLineInBill);
                foreach (var noteLine in noteLines)
                {
                    if (string.IsNullOrWhiteSpace(noteLine)) continue;
                    sb.Append($"[B{normalFontSizeWithComma}]{noteLine}{NewLine}");
                }
            }
        }

        /// <summary>
        /// Send raw ESC/POS bytes directly to printer (for Cash Drawer)
        /// </summary>
        private async Task<bool> SendRawEscPosPayloadAsync(string ip, string port, PrinterType printerType, byte[] data)
        {
            // Sends bytes unchanged over the transport chosen by printerType. Every failure,
            // including exceptions and timeouts, becomes false with no dialog, unlike
            // SendPrintCommand.
            try
            {
                // An empty or null payload is refused before any device is opened.
                if (data == null || data.Length == 0)
                    return false;

                if (HelperForPrinter.IsBluetoothPrinter(printerType))
                {
                    return await BluetoothPrinterHelper.SendBytesViaComPort(ip?.Trim() ?? "", data, 9600);
                }
                else if (HelperForPrinter.IsUsbXPrinter(printerType))
                {
                    string selectedPrinterName = ip?.Trim() ?? "";
                    List<string> candidates = new List<string>();
                    // A specific name is the only candidate. A blank name or "USB" tries every
                    // installed printer that HelperForPrinter.IsVirtualWindowsPrinter does not
                    // reject.
                    if (!string.IsNullOrWhiteSpace(selectedPrinterName) && !selectedPrinterName.Equals("USB", StringComparison.OrdinalIgnoreCase))
                    {
                        candidates.Add(selectedPrinterName);
                    }
                    else
                    {
                        candidates.AddRange(System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().Where(p => !HelperForPrinter.IsVirtualWindowsPrinter(p)));
                    }

                    // Unlike SendPrintCommand, an empty PnP list does not stop the attempt here;
                    // every candidate simply goes to the spooler path.
                    var pnpPrinters = await PrinterDiscoveryService.FindUsbPnpPrintersAsync();
                    var activePnpNames = pnpPrinters.ToHashSet(StringComparer.OrdinalIgnoreCase);

                    // Candidates are deduplicated case-insensitively, keeping the first
                    // occurrence. The first printer that accepts the bytes ends the loop with
                    // true.
                    foreach (var printerName in candidates.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        // Prefer direct driver I/O when the OEM PnP device is active
                        var pnpName = Config.OemPrinterMap.FindPnpNameByDriverName(printerName);
                        if (pnpName != null && activePnpNames.Contains(pnpName))
                        {
                            var directErr = 0;
                            if (await Task.Run(() => RawPrinterHelper.SendBytesDirectToPrinter(printerName, data, out directErr)))
                                return true;
                        }
                        else
                        {
                            var win32Error = 0;
                            if (await Task.Run(() => RawPrinterHelper.SendBytesToPrinter(printerName, data, out win32Error)))
                                return true;
                        }
                    }

                    // Reached only when every candidate failed. Error codes from the helpers are
                    // not kept on this path.
                    return false;
                }
                else
                {
                    // A port that is not an integer, or a blank address, returns false without
                    // opening a socket.
                    if (!int.TryParse(port, out int tcpPort)) return false;
                    string ipAddress = ip?.Trim() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(ipAddress)) return false;

                    using var client = new TcpClient();
                    client.SendTimeout = 5000;
                    client.ReceiveTimeout = 5000;

                    var connectTask = client.ConnectAsync(ipAddress, tcpPort);
                    // The connect races a 2.5-second delay. If the delay wins, or the socket is
                    // not connected, the method returns false and the using declaration disposes
                    // the client.
                    if (await Task.WhenAny(connectTask, Task.Delay(2500)) != connectTask || !client.Connected)
                        return false;
                    // The task has already completed at this point; awaiting it only observes that
                    // result.
                    await connectTask;

                    using var stream = client.GetStream();
                    // The write and the flush each get 3 seconds through WaitAsync. A timeout
                    // throws TimeoutException, which the catch below turns into false.
                    await stream.WriteAsync(data, 0, data.Length).WaitAsync(TimeSpan.FromSeconds(3));
                    await stream.FlushAsync().WaitAsync(TimeSpan.FromSeconds(3));
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Converts the markup to printer bytes and delivers them by printer type. USB and
        /// Bluetooth failures show their own message box; any exception shows a generic one. The
        /// method returns true only after the bytes were handed to a transport without error.
        /// </summary>
        public async Task<bool> SendPrintCommand(string ip, string port, PrinterType printerType, int printWidth, bool closedAfterPrinted, string html, PrinterSetting printerSetting, PrinterOption printerOption)
        {
            try
            {
                // A zero or negative width falls back to AppConfig.default_printer_width before
                // conversion.
                if (printWidth <= 0)
                {
                    printWidth = AppConfig.default_printer_width;
                }

                // Converting if not allow print Bill With Accent.
                if (printerSetting.allowPrintBillWithAccent == false)
                {
                    // Only an explicit false strips accents. A null allowPrintBillWithAccent keeps
                    // them.
                    html = HelperForPrinter.RemoveVietnameseAccents(html);
                }

                // A null receiptImageWidth becomes 0 before it is passed to the converter.
                int bmpWidthForceValue = printerSetting.receiptImageWidth ?? 0;

                // Conversion happens once, before the transport is chosen, so every transport
                // sends the same bytes.
                var data = XPrinterEscPosConverter.Convert(html, printWidth, bmpWidthForceValue);

                if (HelperForPrinter.IsBluetoothPrinter(printerType))
                {
                    string comPortOrMac = ip?.Trim() ?? "";
                    var sentToBluetooth = await BluetoothPrinterHelper.SendBytesViaComPort(comPortOrMac, data, 9600);
                    if (!sentToBluetooth)
                    {
                        // The dialog shows the port or name that was tried. The method then
                        // returns the same false.
                        System.Windows.MessageBox.Show("Không thể kết nối máy in Bluetooth: " + comPortOrMac + "\nVui lòng kiểm tra máy in đã pair và bật chưa.", "Lỗi máy in Bluetooth", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }

                    return sentToBluetooth;
                }
                else if (HelperForPrinter.IsUsbXPrinter(printerType))
                {

                    // The check for an active PnP USB printer comes first. When none is found, the
                    // job is refused even if a spooler printer with the selected name exists.
                    var pnpPrinters = await PrinterDiscoveryService.FindUsbPnpPrintersAsync();
                    if (pnpPrinters.Count == 0)
                    {
                        System.Windows.MessageBox.Show(
                            "Máy in USB chưa được kết nối. Vui lòng kiểm tra cáp USB đã cắm chưa.",
                            "Lỗi máy in USB",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Warning);
                        return false;
                    }
                    string selectedPrinterName = ip?.Trim() ?? "";
                    // Two sources of names are gathered: known USB printers from discovery, and
                    // installed spooler printers minus those that
                    // HelperForPrinter.IsVirtualWindowsPrinter rejects.
                    var knownUsbPrinters = await PrinterDiscoveryService.FindUsbPrintersAsync();
                    var installedPrinters = System.Drawing.Printing.PrinterSettings.InstalledPrinters
                        .Cast<string>()
                        .Where(p => !HelperForPrinter.IsVirtualWindowsPrinter(p))
                        .ToList();

                    if (knownUsbPrinters.Count == 0 && installedPrinters.Count == 0)
                    {
                        System.Windows.MessageBox.Show(
                            "Không tìm thấy máy in USB nào. Vui lòng kiểm tra kết nối cáp USB.",
                            "Lỗi máy in USB",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Error);
                        return false;
                    }

                    // Candidate order sets the try order, and the first success wins. Distinct
                    // later keeps the first occurrence of each name.
                    var candidates = new List<string>();
                    var hasKnownUsbNames = knownUsbPrinters.Count > 0;

                    if (string.IsNullOrWhiteSpace(selectedPrinterName) || selectedPrinterName.Equals("USB", StringComparison.OrdinalIgnoreCase))
                    {
                        // Windows can rename XPrinter spool entries after install (e.g. "XP-80C (copy 2)").
                        // Always attempt every installed printer.
                        candidates.AddRange(installedPrinters);
                        if (hasKnownUsbNames) candidates.AddRange(knownUsbPrinters);
                    }
                    else
                    {
                        // For a named printer the order is: exact installed match, installed names
                        // containing or contained in the selection, then the same two steps for
                        // known USB names, and finally the raw selection itself. For example,
                        // "XP-80" also matches an installed "XP-80C".
                        candidates.AddRange(installedPrinters.Where(p => p.Equals(selectedPrinterName, StringComparison.OrdinalIgnoreCase)));
                        candidates.AddRange(installedPrinters.Where(p => p.Contains(selectedPrinterName, StringComparison.OrdinalIgnoreCase) || selectedPrinterName.Contains(p, StringComparison.OrdinalIgnoreCase)));
                        if (hasKnownUsbNames)
                        {
                            candidates.AddRange(knownUsbPrinters.Where(p => p.Equals(selectedPrinterName, StringComparison.OrdinalIgnoreCase)));
                            candidates.AddRange(knownUsbPrinters.Where(p => p.Contains(selectedPrinterName, StringComparison.OrdinalIgnoreCase) || selectedPrinterName.Contains(p, StringComparison.OrdinalIgnoreCase)));
                        }
                        candidates.Add(selectedPrinterName);
                    }

                    // Only the error code and name from the last failed candidate are kept, and
                    // they feed the message shown after the loop.
                    int lastErr = 0;
                    string lastTried = "";
                    var activePnpNames = pnpPrinters.ToHashSet(StringComparer.OrdinalIgnoreCase);

                    foreach (var printerName in candidates.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        // Prefer direct driver I/O when the OEM PnP device is active
                        var pnpName = Config.OemPrinterMap.FindPnpNameByDriverName(printerName);
                        if (pnpName != null && activePnpNames.Contains(pnpName))
                        {
                            var directErr = 0;
                            // On a direct-send failure the loop records the error and moves to the
                            // next candidate. It does not fall back to the spooler for the same
                            // name.
                            if (await Task.Run(() => RawPrinterHelper.SendBytesDirectToPrinter(printerName, data, out directErr)))
                                return true;
                            lastErr = directErr;
                            lastTried = printerName;
                            continue;
                        }

                        // Names without an active OEM PnP device go through the spooler send. Its
                        // Win32 error replaces the recorded one when it fails.
                        var win32Error = 0;
                        if (await Task.Run(() => RawPrinterHelper.SendBytesToPrinter(printerName, data, out win32Error)))
                        {
                            return true;
                        }

                        lastErr = win32Error;
                        lastTried = printerName;
                    }

                    // Maps the last recorded code to a message; any code not listed is shown as
                    // its number.
                    var errorMsg = lastErr switch
                    {
                        0    => "OpenPrinter thành công nhưng WritePrinter không ghi được — printer có thể đang lỗi.",
                        5    => "Access denied — chạy app với quyền Administrator.",
                        1801 => "Tên máy in không hợp lệ hoặc không tồn tại trong Windows Spooler.",
                        1800 => "OpenPrinter thất bại — printer offline hoặc driver lỗi.",
                        _    => $"Mã lỗi Win32: {lastErr}",
                    };

                    // The dialog lists the last name tried and every distinct candidate, including
                    // names that were never attempted because they were blank.
                    System.Windows.MessageBox.Show(
                        $"Không thể gửi lệnh in tới máy in USB.\n\n" +
                        $"Tên printer đã thử: {lastTried}\n" +
                        $"Danh sách đã thử: {string.Join(", ", candidates.Distinct(StringComparer.OrdinalIgnoreCase))}\n\n" +
                        $"Lỗi: {errorMsg}\n\n" +
                        $"(Nếu danh sách chỉ có OneNote/PDF thì cần cài driver máy in POS/XPrinter trên Windows trước)",
                        "Lỗi máy in USB",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                    return false;
                }
                else
                {
                    // Network / TCP
                    if (!int.TryParse(port, out int tcpPort)) return false;
                    // An unparsable port or blank address returns false here with no dialog,
                    // unlike the USB and Bluetooth paths.
                    string ipAddress = ip?.Trim() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(ipAddress)) return false;

                    using var client = new TcpClient();
                    client.SendTimeout = 5000;
                    client.ReceiveTimeout = 5000;

                    var connectTask = client.ConnectAsync(ipAddress, tcpPort);
                    // Same 2.5-second connect race as the cash drawer path. A timeout returns
                    // false without a dialog, and the client is disposed on return.
                    if (await Task.WhenAny(connectTask, Task.Delay(2500)) != connectTask || !client.Connected)
                        return false;
                    await connectTask;

                    using var stream = client.GetStream();
                    // The 3-second WaitAsync bounds limit the async write and flush. A
                    // TimeoutException goes to the catch below, which shows the error dialog and
                    // returns false.
                    await stream.WriteAsync(data, 0, data.Length).WaitAsync(TimeSpan.FromSeconds(3));
                    await stream.FlushAsync().WaitAsync(TimeSpan.FromSeconds(3));
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from conversion, discovery or any transport end here. The caller gets
                // false, so a failed job shows this dialog instead of throwing.
                System.Windows.MessageBox.Show("Lỗi khi in: " + ex.Message, "Lỗi máy in", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return false;
            }
        }



        /// <summary>
        /// Formats with comma grouping and no decimals under the invariant culture, whatever the
        /// machine's locale. For example, 10560000 gives "10,560,000", 1234.6 gives "1,235" and
        /// -5000 gives "-5,000".
        /// </summary>
        private static string FormatMoneyForBill(decimal amount)
        {
            return amount.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
