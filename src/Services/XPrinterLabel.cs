/*
 * Turns order items into thermal label print jobs and sends them to a label printer over TCP,
 * Windows raw printing for USB, or a Bluetooth COM port. BuildBillContent produces one tagged text
 * string per label, with lines joined by the NewLine marker and tags such as [B,T], [P],
 * [FOOTER,...] or a _QRCODE_ marker, and moves lines that do not fit into extra overflow labels.
 * BuildTsplData parses those tags back into TsplLineInfo records, draws them with WPF into a 1-bit
 * bitmap and wraps it in TSPL commands. Print renders every label to bytes before sending any,
 * then sends them in one batch or one at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Drawing.Printing;
using System.Net.Http;
using System.Net.Sockets;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Utils;
using MaterialDesignThemes.Wpf;
using Microsoft.Toolkit.Uwp.Notifications;
using MQTTnet.Protocol;
using SkiaSharp;
using static Ralvelia.Utils.Helper;

using System.Windows;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxButton = System.Windows.MessageBoxButton;
using Brushes = System.Windows.Media.Brushes;
using QRCoder;

namespace Ralvelia.Services
{
    /// <summary>
    /// Instances hold no fields; the static entry points create one only to call the instance
    /// builders BuildTestPageContent and BuildBillContent, and everything else is static and
    /// stateless apart from the per-thread QR cache.
    /// </summary>
    public class XPrinterLabel
    {
        // ==================== SHARED CONSTANTS ====================
        private const string NewLine = "@@NL@@";

        /// <summary>
        /// Dòng cuối nội dung là FOOTER (ngày + giá). Mỗi nhãn luôn thêm đúng 1 dòng FOOTER ở cuối.
        /// </summary>
        private const int LabelFooterLineReserve = 1;

        /// <summary>Số dòng chừa thêm cho QR trên nhãn thường.</summary>
        private const int LabelAutoshopQrLineReserve = 3;

        /// <summary>Nhãn L có QR: giữ tối thiểu 6 dòng nội dung.</summary>
        private const int LargeLabelMinLinesWithQr = 6;

        /// <summary>
        /// Pixel offsets on the bitmap, where one pixel is one printer dot at 8 per millimetre: the
        /// two paddings shrink the width a text line may use, TsplStartY is where the first line is
        /// drawn, and the footer bottom margin is how far above the label's lower edge the footer
        /// is placed.
        /// </summary>
        private const double TsplLeftPadding = 8.0;
        private const double TsplRightPadding = 8.0;
        /// <summary>
        /// Font size for every line not tagged L, and also the lower clamp for the computed
        /// large-label font, so an L label never starts smaller than this.
        /// </summary>
        private const double TsplFontSize = 19;
        private const double TsplStartY = 4.0;
        private const double TsplFooterBottomMargin = 30.0;

        /// <summary>
        /// Rough per-character width and per-line height as fractions of the font size, used to
        /// estimate capacity before any text is measured. At 19 px a line step is 19 × 1.15 + 1 =
        /// 22.85 px, the extra pixel matching the 1 px gap the renderer adds after each line.
        /// </summary>
        private const double TsplAvgCharEm = 0.5;
        private const double TsplLineHeightEm = 1.15;

        // Font lớn nhất của nhãn L
        private const double TsplLargeFontMax = 22.0;
        /// <summary>
        /// Lowest font size that auto-shrinking may reach, both when a whole L label is shrunk to
        /// fit the height and when one L line is shrunk to fit the width.
        /// </summary>
        private const double TsplLargeFontMinShrink = 14.0;

        // Bottom safety margin for large labels
        private const double TsplLargeBottomSafety = 8.0;

        /// <summary>
        /// QR sizing: the base module size is floor(68.55 / modules) clamped to 2..3 px, and the
        /// renderer may enlarge it up to 4 px on labels with spare height. A 21-module code gives
        /// floor(3.26) = 3 px, a 63 px side; a 25-module code gives floor(2.74) = 2 px, a 50 px
        /// side. TsplQrSpacing is the gap left below the code.
        /// </summary>
        private const double TsplQrMaxSidePx = 68.55;
        private const int TsplQrMinModulePx = 2;
        private const int TsplQrMaxModulePx = 3;
        private const double TsplQrSpacing = 2.0;
        private const int TsplQrTallLabelMaxModulePx = 4;

        /// <summary>
        /// One line ready to draw, produced by ExtractTextFromXPrinterLine: tags are already turned
        /// into flags, and a non-null QrData means the line draws a QR code instead of Text.
        /// </summary>
        private record TsplLineInfo(string Text, bool IsBold, bool IsFooter, bool IsLarge = false, string? QrData = null);
        /// <summary>
        /// A QR matrix with the quiet zone removed, plus the module size in pixels chosen for it;
        /// Dark is indexed [row, column].
        /// </summary>
        private sealed record TsplQr(bool[,] Dark, int Modules, int ModulePx)
        {
            /// <summary>
            /// Printed width and height of the code, e.g. 25 modules × 2 px = 50 px.
            /// </summary>
            public int SidePx => Modules * ModulePx;
        }

        /// <summary>
        /// Per-thread cache of QR matrices keyed by the data string, created lazily by GetTsplQr.
        /// Failed encodings are stored as null so they are not retried. Because rendering may run
        /// on a fresh STA thread, that thread starts with its own empty cache.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<string, TsplQr?>? _tsplQrCache;

        /// <summary>
        /// Prints one sample label so layout and connection can be checked. SendPrintCommand builds
        /// the TSPL bytes itself here without a layout setting, so lines are drawn at the fixed 19
        /// px size; a missing height becomes 0, which BuildTsplData replaces with the configured
        /// default height.
        /// </summary>
        public static async Task PrintTestPage(PrinterLabelSetting printerLabelSetting)
        {
            var printer = new XPrinterLabel();
            var content = printer.BuildTestPageContent(printerLabelSetting);
            var setting = MapToPrinterSetting(printerLabelSetting);

            try
            {
                var success = await SendPrintCommand(
                    setting.ip,
                    setting.port,
                    setting.printerType ?? PrinterType.XPRINTER,
                    setting.printerWidthMM ?? AppConfig.default_printer_width,
                    printerLabelSetting.printerHeightMM ?? 0,
                    printerLabelSetting.spaceLeft ?? AppConfig.default_printer_label_space_left,
                    printerLabelSetting.spaceTop ?? AppConfig.default_printer_label_space_top,
                    printerLabelSetting.reversePaper ?? false,
                    closedAfterPrinted: true,
                    html: content,
                    printerSetting: setting,
                    printerOption: new PrinterOption()
                );

                // On failure a label-type specific error is shown; SendPrintCommand may already
                // have shown its own dialog for the same failure.
                if (!success)
                {
                    HelperForPrinter.ShowErrorMessageByPrinterLabelType(printerLabelSetting, printerLabelSetting.printerLabelTypeEnum);
                }
            }
            catch
            {
                // Exception already handled in SendPrintCommand
            }
        }

        /// <summary>
        /// Prints all labels of an order, or just one when labelNumberToPrint is given. Returns the
        /// order when every label was sent or there was nothing to print, and null when sending
        /// failed or the requested label number does not exist.
        /// </summary>
        public static async Task<MerchantOrder?> Print(PrinterLabelSetting printerLabelSetting, MerchantOrder merchantOrder, Dictionary<string, string> appSettings, object user, int? labelNumberToPrint = null, List<RestoDishConfigurationDto>? restoDishConfigurations = null, bool isPrintOnlyChangeDish = false)
        {
            var printer = new XPrinterLabel();
            var setting = MapToPrinterSetting(printerLabelSetting);

            // All labels are built first and one is then picked by position, so labelNumberToPrint
            // counts overflow labels too. For labels [dish 1, dish 1 overflow, dish 2], asking for
            // 3 prints dish 2; asking for 0 or 4 returns null.
            var labelPayloads = printer.BuildBillContent(merchantOrder, printerLabelSetting, appSettings, user, null, Helper.IsTurnOnOrderNoteOnFirstLabel(user, appSettings), restoDishConfigurations, isPrintOnlyChangeDish);
            if (labelPayloads == null || labelPayloads.Count == 0)
            {
                return merchantOrder;
            }

            if (labelNumberToPrint.HasValue)
            {
                var idx = labelNumberToPrint.Value - 1;
                if (idx < 0 || idx >= labelPayloads.Count) return null;
                labelPayloads = new List<string> { labelPayloads[idx] };
            }

            var printerType = setting.printerType ?? PrinterType.XPRINTER;
            var waitEach = printerLabelSetting.waitTimeEachLabel ?? 0;

            // A non-positive configured width is forced to 60 mm here so the bitmap width stays
            // positive.
            int printWidth = setting.printerWidthMM ?? AppConfig.default_printer_width;
            if (printWidth <= 0) printWidth = 60;
            int labelHeight = printerLabelSetting.printerHeightMM ?? 0;
            int spaceLeft = printerLabelSetting.spaceLeft ?? AppConfig.default_printer_label_space_left;
            int spaceTop = printerLabelSetting.spaceTop ?? AppConfig.default_printer_label_space_top;
            bool reversePaper = printerLabelSetting.reversePaper ?? false;

            // Pre-encode labels to bytes and apply Vietnamese removal if disabled
            bool allowAccent = setting.allowPrintBillWithAccent ?? true;
            // Every label is converted to TSPL bytes before anything is sent, so no rendering
            // happens between writes on an open connection. Passing printerLabelSetting lets
            // BuildTsplData compute the large-label font size; accents are stripped per label when
            // the setting disables them.
            var encodedPayloads = new List<byte[]>(labelPayloads.Count);
            foreach (var xprinterText in labelPayloads)
            {
                string content = allowAccent ? xprinterText : HelperForPrinter.RemoveVietnameseAccents(xprinterText);
                encodedPayloads.Add(BuildTsplData(content, printWidth, labelHeight, spaceLeft, spaceTop, reversePaper, printerLabelSetting));
            }

            bool printedSuccessfully;
            // USB and network printers take the batch path when there are at least two labels; a
            // single label, or any Bluetooth printer, goes through SendPayloadAsync one label at a
            // time.
            if (!HelperForPrinter.IsBluetoothPrinter(printerType) && encodedPayloads.Count > 1)
            {
                // Network printer: send all labels in ONE connection for max speed
                printedSuccessfully = await SendAllLabelsBatchAsync(
                    setting.ip,
                    setting.port,
                    printerType,
                    encodedPayloads,
                    waitEach,
                    printerLabelSetting
                );
            }
            else
            {
                // Bluetooth or single label: send each label individually
                printedSuccessfully = true;
                // Delay after each write before the connection closes, 100 ms when not configured;
                // it is used on the network path of SendPayloadAsync.
                int waitTime = setting.waitTimeBeforeClosed > 0 ? setting.waitTimeBeforeClosed.Value : 100;
                foreach (var data in encodedPayloads)
                {
                    try
                    {
                        var success = await SendPayloadAsync(setting.ip, setting.port, printerType, data, waitTime, printerLabelSetting);
                        // The first failed label stops the loop, so later labels are not sent and
                        // the error is shown once.
                        if (!success)
                        {
                            HelperForPrinter.ShowErrorMessageByPrinterLabelType(printerLabelSetting, printerLabelSetting.printerLabelTypeEnum);
                            printedSuccessfully = false;
                            break;
                        }

                        // waitEach is applied after every label, including the last one.
                        if (waitEach > 0)
                        {
                            await Task.Delay(waitEach);
                        }
                    }
                    catch (Exception)
                    {
                        // An exception here marks the job failed without showing a dialog.
                        printedSuccessfully = false;
                        break;
                    }
                }
            }

            return printedSuccessfully ? merchantOrder : null;
        }

        /// <summary>
        /// Builds a fixed sample label in the same tagged format as BuildBillContent, always at
        /// size T, with header, separator, bold dish name, two option lines and a footer priced at
        /// 30000.
        /// </summary>
        public string BuildTestPageContent(PrinterLabelSetting? setting)
        {
            // maxChars comes from the width table unless a positive maxCharsPerLine overrides it;
            // the separator below is exactly that many dashes.
            int maxCharsPerLine = GetDefaultMaxChars(setting?.printerWidthMM ?? 0);
            if (setting?.maxCharsPerLine != null && setting?.maxCharsPerLine > 0)
            {
                maxCharsPerLine = setting.maxCharsPerLine.Value;
            }

            var labelSize = "T"; // Test page sẽ dùng khổ chữ T
            var separator = new string('-', maxCharsPerLine);
            var builder = new StringBuilder();
            // The header line may be 3 characters longer than body lines, matching the maxChars +
            // 3 used for real headers.
            foreach (var line in Helper.SplitInto2Strings("GF-123(1/2)", maxCharsPerLine + 3))
            {
                builder.Append($"[{labelSize}]{line}{NewLine}");
            }
            builder.Append($"[{labelSize}]{separator}{NewLine}");
            foreach (var wrappedLine in Helper.SplitString("Trà đào cam sả", maxCharsPerLine))
            {
                builder.Append($"[B,{labelSize}]{wrappedLine.Trim()}{NewLine}");
            }
            foreach (var line in new[]
            {
                "+Size M",
                "+Ít ngọt"
            })
            {
                foreach (var wrappedLine in Helper.SplitString(line, maxCharsPerLine))
                {
                    builder.Append($"[{labelSize}]{wrappedLine}{NewLine}");
                }
            }

            builder.Append($"[FOOTER,B,{labelSize}]{GetLabelFooterDisplay(30000, setting)}{NewLine}");

            return builder.ToString();
        }

        /// <summary>
        /// Lines kept free below the counted body: one for the footer plus three more when a QR
        /// code will be printed, so 1 without QR and 4 with.
        /// </summary>
        private static int GetLabelTailReserveLines(bool includesAutoshopQr)
        {
            return LabelFooterLineReserve + (includesAutoshopQr ? LabelAutoshopQrLineReserve : 0);
        }

        /// <summary>
        /// Trần nội dung “counted” (không gồm dòng giữ vị trí) cho nhãn thường:
        /// luôn chừa dòng FOOTER cuối; nếu có QR (atDishFormula) chừa thêm QR.
        /// </summary>
        private static int GetMainLabelCountedBodyCeiling(int maxLines, bool hasAutoshopQr)
        {
            // With maxLines 10 the ceiling is 9 without QR and 6 with QR; when maxLines does not
            // exceed the reserve, e.g. 3 with QR, the ceiling falls to 1 rather than to zero or
            // below.
            int reserve = GetLabelTailReserveLines(hasAutoshopQr);
            return Math.Max(maxLines > reserve ? maxLines - reserve : 1, 1);
        }

        /// <summary>
        /// Số dòng nội dung (counted, không gồm dòng giữ vị trí) tối đa vừa vặn trên nhãn L
        /// Khoảng trống: HEIGHT - SpaceTop - 8 - 4 - 1 dòng - QR (nếu có).
        /// </summary>
        private static int GetLargeLabelFitLines(PrinterLabelSetting setting, string? qrData)
        {
            // Estimates how many counted lines fit on an L label from its pixel height. For 60 ×
            // 30 mm with default characters and lines, spaceTop 0 and no QR: the font is 19, the
            // step 22.85, usable = 240 − 0 − 8 − 4 − 22.85 = 205.15, floor(205.15 / 22.85) = 8
            // slots, and minus the footer reserve the result is 7.
            int widthMm = setting.printerWidthMM ?? 60;
            if (widthMm <= 0) widthMm = 60;
            int heightMm = setting.printerHeightMM ?? 30;
            if (heightMm <= 0) heightMm = 30;

            int spaceLeft = Math.Max(0, setting.spaceLeft ?? AppConfig.default_printer_label_space_left);
            int spaceTop = Math.Max(0, setting.spaceTop ?? AppConfig.default_printer_label_space_top);

            double fontSize = GetTsplLargeFontSize(widthMm, heightMm, spaceLeft, setting);
            double lineStep = fontSize * TsplLineHeightEm + 1.0;

            // One line step is taken off the usable height here, and LabelFooterLineReserve is
            // taken off the slot count again below.
            double usable = (heightMm * 8) - spaceTop - TsplLargeBottomSafety - TsplStartY - lineStep; 

            if (!string.IsNullOrEmpty(qrData))
            {
                var qr = GetTsplQr(qrData);
                if (qr != null)
                {
                    // A QR that encodes takes its base side plus spacing off the usable height; a
                    // failed encoding takes nothing.
                    usable -= qr.SidePx + TsplQrSpacing;
                }
            }

            int slots = (int)Math.Floor(usable / lineStep);
            // At least one line is always returned, even for a label too short to hold any.
            return Math.Max(1, slots - LabelFooterLineReserve);
        }

        /// <summary>
        /// Nhãn L: nếu có QR thì giữ tối thiểu 6 dòng; ngược lại fit tối đa vào khổ giấy.
        /// </summary>
        private static int GetLargeLabelMainMaxLines(PrinterLabelSetting setting, string? qrData)
        {
            // With QR the result is at least 6 but never above the no-QR fit: fit 7 and 4 with QR
            // gives min(7, max(4, 6)) = 6, while fit 5 gives 5. When those lines do not fit beside
            // the QR, the renderer's shrink loop lowers the font.
            int fitLines = GetLargeLabelFitLines(setting, null);
            if (string.IsNullOrEmpty(qrData))
                return fitLines;

            int withQr = GetLargeLabelFitLines(setting, qrData);
            return Math.Min(fitLines, Math.Max(withQr, LargeLabelMinLinesWithQr));
        }

        /// <summary>
        /// Số dòng nội dung (counted, không gồm dòng giữ vị trí) tối đa vừa vặn trên khổ giấy nhãn thường.
        /// Khoảng trống: HEIGHT - SpaceTop - 4 - BottomMargin(30) - FooterLine.
        /// </summary>
        private static int GetNormalLabelFitLines(PrinterLabelSetting setting)
        {
            // Same estimate for normal labels at the fixed 19 px font. For 30 mm and spaceTop 0:
            // 240 − 0 − 4 − 30 − 22.85 = 183.15 and floor(183.15 / 22.85) = 8; for 40 mm the same
            // sum gives 11.
            int heightMm = setting.printerHeightMM ?? 30;
            if (heightMm <= 0) heightMm = 30;
            int spaceTop = Math.Max(0, setting.spaceTop ?? AppConfig.default_printer_label_space_top);
            double lineStep = TsplFontSize * TsplLineHeightEm + 1.0;
            double usable = (heightMm * 8) - spaceTop - TsplStartY - TsplFooterBottomMargin - lineStep;
            return Math.Max(1, (int)Math.Floor(usable / lineStep));
        }

        /// <summary>
        /// Trần nội dung cho nhãn phụ khi nhãn tràn (overflow): chừa 1 dòng.
        /// </summary>
        private static int GetOverflowLabelCountedBodyCeiling(int maxLines)
        {
            // Overflow labels keep one line for the footer: maxLines 10 gives 9, and 1 or less
            // still gives 1.
            return Math.Max(maxLines - 1, 1);
        }

        /// <summary>
        /// Số dòng nội dung (counted chars, không gồm keeper) mà nhãn sẽ được pad lên:
        /// L = maxLines, T = maxLines - 1, khổ khác = maxLines + 1; luôn cap ở bodyCeilingLines.
        /// </summary>
        private static int GetPaddingTargetForLabelSize(string labelSize, int maxLines, int bodyCeilingLines)
        {
            // With maxLines 10 and ceiling 9, L targets 10 and is capped to 9, T targets 9, and
            // any other size targets 11 and is capped to 9. A ceiling of 6, as with a QR, caps all
            // three to 6.
            int labelBody = labelSize == "L"
                ? maxLines
                : labelSize == "T"
                ? Math.Max(1, maxLines - 1)
                : maxLines + 1;
            labelBody = Math.Max(1, labelBody);
            int capped = Math.Min(labelBody, bodyCeilingLines);
            capped = Math.Max(1, capped);
            return capped;
        }
        // ==================== MAIN BUILD (theo TMP) ====================
        public List<string> BuildBillContent(MerchantOrder merchantOrder, PrinterLabelSetting setting, Dictionary<string, string> appSettings, object? user, int? labelNumberToPrintNumber = null, bool isTurnOnOrderNoteOnFirstLabel = false, List<RestoDishConfigurationDto>? restoDishConfigurations = null, bool isPrintOnlyChangeDish = false)
        {
            // Builds one tagged text string per printed portion, plus overflow labels. For each
            // main item, once per rounded quantity, it appends the order index, a header with
            // (n/total), a separator, an optional order note, the bold dish name, topping lines,
            // the item comment, blank padding, an optional QR marker and the footer. Lines past
            // the counted ceiling go to overflowLines and become extra labels with the same header
            // and price.
            List<string> allLabels = new();
            int maxChars = GetDefaultMaxChars(setting.printerWidthMM ?? 0);
            if (setting.maxCharsPerLine != null && setting.maxCharsPerLine > 0)
            {
                maxChars = setting.maxCharsPerLine.Value;
            }

            string labelSize = string.IsNullOrWhiteSpace(setting.labelSize) ? "T" : setting.labelSize;
            string separator = new string('-', maxChars);

            // Base line count is 10, 12 for 40 mm labels, or a positive configured value. One is
            // taken off when the order index will be printed, since BuildOrderIndexLines adds it
            // above the header.
            int maxLines = 10;
            if (setting.printerHeightMM == 40)
            {
                maxLines = 12;
            }
            if (setting.maxLinesPerLabel != null && setting.maxLinesPerLabel > 0)
            {
                maxLines = setting.maxLinesPerLabel.Value;
            }
            if (ShouldShowTaiQuanOrderIndex(merchantOrder))
            {
                maxLines--;
            }

            // When FindMerchantOrderItems gives nothing, the empty list makes Print return the
            // order without sending anything.
            List<MerchantOrderItem>? serviceMerchantOrderItems = FindMerchantOrderItems(merchantOrder, true, restoDishConfigurations, setting.id);
            if (serviceMerchantOrderItems == null || serviceMerchantOrderItems.Count == 0)
            {
                return allLabels;
            }

            // Lọc lại 2 thực thể nếu chỉ in biến động
            if (isPrintOnlyChangeDish)
            {
                // In changed-only mode only edited main items and the ++ rows right after them
                // remain; if none remain no labels are built.
                serviceMerchantOrderItems = FilterChangedDishesWithToppings(serviceMerchantOrderItems);
                if (serviceMerchantOrderItems.Count == 0)
                {
                    return allLabels;
                }
            }

            // Nhóm: món chính + các dòng ++ đi kèm
            var itemsWithRelatedMap = BuildRelatedItemsMap(serviceMerchantOrderItems);

            // Đếm tổng số phần để in
            int numberOfMainDishes = 0;
            // Counts the total portions shown as the denominator in every header. ++ rows and rows
            // named exactly "Phí ship" in any case are skipped, while the printing loop below
            // skips any name containing it. Quantities are rounded with Math.Round, so 2.5 counts
            // as 2.
            foreach (var item in serviceMerchantOrderItems)
            {
                if (item.name != null && item.name.StartsWith("++")) continue;
                if (item.name?.Equals("Phí ship", StringComparison.OrdinalIgnoreCase) == true) continue;
                double mainDishQuantity = item.quantity ?? 1;
                
                // In changed-only mode an edited item with an old quantity counts only its
                // increase: quantity 3 with old 1 adds 2, quantity 3 with old 3 adds nothing.
                // Items without that data count their full quantity.
                if (isPrintOnlyChangeDish)
                {
                    if (item.editedState.HasValue && item.oldQuantity.HasValue)
                    {
                        double deltaQty = mainDishQuantity - item.oldQuantity.Value;
                        if (deltaQty <= 0) continue;
                        numberOfMainDishes += (int)Math.Round(deltaQty);
                    }
                    else
                    {
                        numberOfMainDishes += (int)Math.Round(mainDishQuantity);
                    }
                }
                else
                {
                    numberOfMainDishes += (int)Math.Round(mainDishQuantity);
                }
            }

            // In từng phần
            int printingNumber = 0;
            foreach (var (item, relatedItems) in itemsWithRelatedMap)
            {
                if (item.name?.IndexOf("Phí ship", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                var mainDishQuantity = item.quantity ?? 1;
                // dishCount is at least 1, so a quantity of 0 or a missing one still prints one
                // label, and it is the divisor for the footer price. labelDishCount is how many
                // labels this item prints; in changed-only mode it is just the increase, which may
                // be 0.
                int dishCount = Math.Max(1, (int)Math.Round(mainDishQuantity));
                int labelDishCount = dishCount;
                
                if (isPrintOnlyChangeDish)
                {
                    if (item.editedState.HasValue && item.oldQuantity.HasValue)
                    {
                        double deltaQty = mainDishQuantity - item.oldQuantity.Value;
                        labelDishCount = deltaQty > 0 ? Math.Max(0, (int)Math.Round(deltaQty)) : 0;
                    }
                }

                // The footer price is the discounted price when a promotion applies, else the
                // original price, split evenly over dishCount: 60000 over 3 portions shows 20000
                // on each label.
                decimal dishPriceForLabelFooter = (item.fare?.has_promotion ?? false)
                    ? item.fare.discount_price
                    : (item.fare?.original_price ?? 0);

                for (int i = 1; i <= labelDishCount; i++)
                {
                    // printingNumber advances for every portion even when it is skipped, so a
                    // requested label number keeps the same (n/total) it would have in a full
                    // print.
                    printingNumber++;
                    if (labelNumberToPrintNumber.HasValue && printingNumber != labelNumberToPrintNumber.Value)
                        continue;

                    decimal pricePerDishUnit = dishPriceForLabelFooter / dishCount;
                    // A non-blank atDishFormula means this label ends with a QR code, which lowers
                    // the body ceiling.
                    bool largeLabelHasAutoshopQr = Helper.IsNotBlank(item.atDishFormula);

                    // Nhãn L: luôn fit tối đa vào khổ giấy
                    // Nhãn T/A: maxLines cố định (cấu hình server, ví dụ 10 / 20) cho phép vượt 1 trang rồi tách overflow.
                    int largeKeeper = GetLargeLabelMainMaxLines(setting, largeLabelHasAutoshopQr ? item.atDishFormula : null);
                    // mainKeeper is the counted-line budget: for L the paper fit with this item's
                    // QR, otherwise the larger of the configured maxLines and the normal paper
                    // fit. mainNoKeeper is the same without QR and is used for overflow labels,
                    // which carry no QR. For T with maxLines 10 and fit 8: budget 10, ceiling and
                    // padding target 9 without QR, 6 with QR.
                    int mainKeeper = IsLargeLabelSize(labelSize) ? largeKeeper : Math.Max(maxLines, GetNormalLabelFitLines(setting));
                    int mainNoKeeper = IsLargeLabelSize(labelSize) ? GetLargeLabelMainMaxLines(setting, null) : Math.Max(maxLines, GetNormalLabelFitLines(setting));
                    int mainBodyCountedCeiling = IsLargeLabelSize(labelSize)
                        ? mainKeeper
                        : GetMainLabelCountedBodyCeiling(mainKeeper, largeLabelHasAutoshopQr);
                    int paddingTarget = GetPaddingTargetForLabelSize(labelSize, mainKeeper, mainBodyCountedCeiling);


                    var overflowLines = new List<string>();
                    var sb = new StringBuilder();
                    // lineCount counts every appended line, including order index, header and
                    // separator, so the ceiling limits the whole label and not just the body.
                    int lineCount = 0;

                    foreach (var line in BuildOrderIndexLines(merchantOrder, labelSize, maxChars))
                    {
                        sb.Append(line);
                        lineCount++;
                    }

                    string billOrderNb = TranslateSourceTem(merchantOrder);
                    // The source prefix is joined to the display id with a dash and an empty
                    // prefix leaves the id alone, e.g. prefix "A" and id 123 give "A-123". This
                    // value, not the header lines, is reused on overflow labels.
                    billOrderNb = string.IsNullOrEmpty(billOrderNb) ? merchantOrder.displayOrderId : $"{billOrderNb}-{merchantOrder.displayOrderId}";

                    // Header
                    Func<string, bool>? fitsLineWidth = IsLargeLabelSize(labelSize) ? null : text => FitsTsplLineWidth(text, setting);
                    // Normal labels let the header builder test rendered width through
                    // FitsTsplLineWidth; L labels pass null and are shrunk per line when drawn.
                    foreach (var line in HelperForPrinter.BuildLabelHeaderLines($"{billOrderNb}({printingNumber}/{numberOfMainDishes})", setting, appSettings, user, maxChars + 3, fitsLineWidth))
                    {
                        sb.Append($"[{labelSize}]{line}{NewLine}");
                        lineCount++;
                    }

                    sb.Append($"[{labelSize}]{separator}{NewLine}");
                    lineCount++;

                    // The order note goes only on the first portion label and only when the flag
                    // is on. The listed utensil phrases are removed and the rest is cut to three
                    // lines' worth of characters, 135 for maxChars 45, before wrapping.
                    if (printingNumber == 1 && isTurnOnOrderNoteOnFirstLabel)
                    {
                        string noteOrder = merchantOrder.orderNote ?? "";
                        foreach (var removed in new[] { "CẦN dụng cụ ăn uống nhựa", "Không dụng cụ ăn uống nhựa", "CẦN dụng cụ ăn uống nhựa.", "Không dụng cụ ăn uống nhựa." })
                            noteOrder = noteOrder.Replace(removed, "");
                        noteOrder = noteOrder.Trim();

                        if (!string.IsNullOrEmpty(noteOrder))
                        {
                            string noteOrderLine = "Ghi chú đơn hàng:" + noteOrder;
                            int maxNoteOrderChars = maxChars * 3;
                            if (noteOrderLine.Length > maxNoteOrderChars)
                            {
                                noteOrderLine = noteOrderLine.Substring(0, maxNoteOrderChars);
                            }

                            foreach (var line in Helper.SplitString(noteOrderLine, maxChars))
                            {
                                // The check uses >, so a line is still placed when lineCount
                                // equals the ceiling; with ceiling 9 the label holds up to 10
                                // counted lines. Once one line overflows, lineCount stops growing
                                // and every later line of every section also overflows, keeping
                                // their order.
                                if (lineCount > mainBodyCountedCeiling)
                                {
                                    overflowLines.Add(line);
                                    continue;
                                }
                                sb.Append($"[B,{labelSize}]{ReduceTextLengthInTem(line.Trim())}{NewLine}");
                                lineCount++;
                            }

                            // The closing separator is added only while there is room below the
                            // ceiling, and it never goes to an overflow label.
                            if (lineCount < mainBodyCountedCeiling)
                            {
                                sb.Append($"[{labelSize}]{separator}{NewLine}");
                                lineCount++;
                            }
                        }
                    }

                    // Tên món chính
                    foreach (var line in Helper.SplitString(Helper.RemovePrice(item.name ?? "") ?? "", maxChars))
                    {
                        if (lineCount > mainBodyCountedCeiling)
                        {
                            overflowLines.Add(line); // chua vua thi sẽ tạo nhãn mới cho dong con
                            continue;
                        }
                        sb.Append($"[B,{labelSize}]{ReduceTextLengthInTem(line.Trim())}{NewLine}");
                        lineCount++;
                    }

                    // Per-portion sum of topping prices, added to the footer only for some order
                    // sources below.
                    decimal singlePartDishPrice = 0;

                    // Các topping/món ++
                    foreach (var dto in relatedItems)
                    {
                        var toppingQuantity = dto.quantity ?? 1;
                        var fare = dto.fare?.has_promotion ?? false ? dto.fare.discount_price : (dto.fare?.original_price ?? 0);

                        // The topping price is spread across the rounded topping quantity and the
                        // dish count. A topping quantity that rounds to 0 is treated as 1, so the
                        // divisor is never 0.
                        singlePartDishPrice += fare / (Math.Max(1, (int)Math.Round(toppingQuantity)) * dishCount);

                        // Each topping line shows its name without price plus " (xQty)" when a
                        // quantity is set, e.g. "+Extra (x2)", since ReduceTextLengthInTem turns
                        // the leading "++" into "+".
                        var wrappedLines = Helper.SplitString(ReduceTextLengthInTem((Helper.RemovePrice(dto.name ?? "") ?? "") + (dto.quantity != null ? $" (x{dto.quantity})" : "")), maxChars);
                        foreach (var line in wrappedLines)
                        {
                            if (lineCount > mainBodyCountedCeiling)
                            {
                                overflowLines.Add(ReduceTextLengthInTem(line));
                                continue;
                            }
                            sb.Append($"[{labelSize}]{ReduceTextLengthInTem(line)}{NewLine}");
                            lineCount++;
                        }
                    }

                    // The topping sum is added to the footer price only for the order sources
                    // tested here; for other sources the footer shows the main dish share alone.
                    if (IsOrderAtRestoOrWebsite(merchantOrder.orderSource) ||
                        IsGrabOrder(merchantOrder.orderSource) ||
                        IsSpfOrder(merchantOrder.orderSource) ||
                        IsBefoodOrder(merchantOrder.orderSource))
                    {
                        pricePerDishUnit += singlePartDishPrice;
                    }

                    // Ghi chú món
                    var comment = item.comment ?? "";
                    // The item comment is prefixed, wrapped, and blank pieces are dropped so they
                    // neither print nor count.
                    if (!string.IsNullOrEmpty(comment))
                    {
                        foreach (var line in Helper.SplitString(ReduceTextLengthInTem("Ghi chú: " + comment.Trim()), maxChars))
                        {
                            if (string.IsNullOrWhiteSpace(line))
                                continue;
                            if (lineCount > mainBodyCountedCeiling)
                            {
                                overflowLines.Add(line);
                                continue;
                            }
                            sb.Append($"[{labelSize}]{line}{NewLine}");
                            lineCount++;
                        }
                    }

                    // Padding: paddingTarget đã cap ở mainBodyCountedCeiling
                    while (lineCount < paddingTarget)
                    {
                        // Padding rows carry only the [P] tag, which the renderer reads as an
                        // empty line and advances 6 px, not a full line; they bring the counted
                        // total up to paddingTarget.
                        sb.Append($"[P] {NewLine}");
                        lineCount++;
                    }

                    // ===== DÒNG QR CỦA NHÃN CHÍNH ĐỨNG Ở VỊ TRÍ CUỐI CÙNG (SAU KHI ĐƯỢC PADDING) =====
                    if (Helper.IsNotBlank(item.atDishFormula))
                    {
                        // The QR marker comes after padding so the code is drawn below the body,
                        // just before the footer; the [C] tag has no effect because the parser
                        // takes everything after _QRCODE_ as QR data.
                        sb.Append($"[C]{"_QRCODE_"}{item.atDishFormula}{NewLine}");
                    }

                    // The footer is always the last line; the renderer pushes it down toward the
                    // bottom edge.
                    sb.Append($"[FOOTER,B,{labelSize}]{GetLabelFooterDisplay(pricePerDishUnit, setting)}{NewLine}");

                    allLabels.Add(sb.ToString());

                    // Tạo nhãn phụ cho phần overflow (thực tế)
                    if (overflowLines.Count > 0)
                    {
                        // Overflow labels reuse this portion's number and price, and get the no-QR
                        // budget because the QR stays on the main label.
                        var extraLabels = BuildOverflowLabels(
                            overflowLines,
                            billOrderNb,
                            printingNumber,
                            numberOfMainDishes,
                            pricePerDishUnit,
                            labelSize,
                            separator,
                            maxChars,
                            mainNoKeeper,
                            setting,
                            merchantOrder
                        );
                        allLabels.AddRange(extraLabels);
                    }
                }
            }

            return allLabels;
        }

        /// <summary>
        /// Tạo các nhãn phụ cho phần bị tràn.
        /// overflowLines: tất cả các dòng tràn (thực tế thay vì ước tính cứng).
        /// Mỗi nhãn phụ có đầy đủ header (mã đơn + thứ tự nhãn) giống nhãn gốc.
        /// </summary>
        private List<string> BuildOverflowLabels(
            List<string> overflowLines,
            string billOrderNb,
            int currentDishIdx,
            int numberOfMainDishes,
            decimal dishPrice,
            string labelSize,
            string separator,
            int maxChars,
            int maxLines,
            PrinterLabelSetting setting,
            MerchantOrder merchantOrder)
        {
            // Each pass builds one overflow label: order index, header, separator, then remaining
            // lines up to the ceiling, with the rest carried to the next pass. Headers here come
            // from SplitInto2Strings without a width check. Lines still left after 200 labels are
            // not printed.
            var extraLabels = new List<string>();
            var remainingWorkLines = new List<string>(overflowLines);

            // L overflow labels use the full budget; others keep one line for the footer, e.g. 9
            // for a budget of 10.
            int fitForOverflowCeiling = IsLargeLabelSize(labelSize) ? maxLines : GetOverflowLabelCountedBodyCeiling(maxLines);
            const int maxExtraLabels = 200;

            for (int extra = 0; remainingWorkLines.Count > 0 && extra < maxExtraLabels; extra++)
            {
                var extraLabelLines = new List<string>();
                var extraSb = new StringBuilder();
                int extraLineCount = 0;
                foreach (var extraHeaderLine in BuildOrderIndexLines(merchantOrder, labelSize, maxChars))
                {
                    extraSb.Append(extraHeaderLine);
                    extraLineCount++;
                }
                foreach (var line in Helper.SplitInto2Strings($"{billOrderNb}({currentDishIdx}/{numberOfMainDishes})", maxChars + 3))
                {
                    extraSb.Append($"[{labelSize}]{line}{NewLine}");
                    extraLineCount++;
                }
                extraSb.Append($"[{labelSize}]{separator}{NewLine}");
                extraLineCount++;

                foreach (var line in remainingWorkLines)
                {
                    if (extraLineCount > fitForOverflowCeiling)
                    {
                        extraLabelLines.Add(line);
                        continue;
                    }

                    extraSb.Append($"[{labelSize}]{ReduceTextLengthInTem(line)}{NewLine}");
                    extraLineCount++;
                }

                // Padding follows the same rule as the main label, so an overflow label with few
                // lines still reaches the target count.
                int paddingTarget = GetPaddingTargetForLabelSize(labelSize, maxLines, fitForOverflowCeiling);

                while (extraLineCount < paddingTarget)
                {
                    extraSb.Append($"[P] {NewLine}");
                    extraLineCount++;
                }

                extraSb.Append($"[FOOTER,B,{labelSize}]{GetLabelFooterDisplay(dishPrice, setting)}{NewLine}");

                extraLabels.Add(extraSb.ToString());
                // Lines that did not fit become the input of the next overflow label.
                remainingWorkLines = extraLabelLines;
            }

            return extraLabels;
        }

        /// <summary>
        /// Nhóm: mỗi món chính + danh sách các dòng ++ ngay phía sau (topping/ghi chú món).
        /// </summary>
        private static List<(MerchantOrderItem MainItem, List<MerchantOrderItem> Related)> BuildRelatedItemsMap(List<MerchantOrderItem> items)
        {
            // Walks items in order: a row whose name starts with "++" joins the current main item,
            // and any other row closes the previous group and starts a new one. ++ rows before the
            // first main item are cleared when it arrives and belong to no group.
            var result = new List<(MerchantOrderItem, List<MerchantOrderItem>)>();

            MerchantOrderItem? currentMain = null;
            var currentRelated = new List<MerchantOrderItem>();

            foreach (var item in items)
            {
                if (item.name != null && item.name.StartsWith("++"))
                {
                    currentRelated.Add(item);
                    continue;
                }

                // Đánh dấu kết thúc nhóm trước
                if (currentMain != null)
                {
                    // A copy is stored because currentRelated is cleared and reused for the next
                    // group.
                    result.Add((currentMain, new List<MerchantOrderItem>(currentRelated)));
                }

                currentRelated.Clear();
                currentMain = item;
            }

            if (currentMain != null)
            {
                result.Add((currentMain, new List<MerchantOrderItem>(currentRelated)));
            }

            return result;
        }

        private static List<MerchantOrderItem> FilterChangedDishesWithToppings(List<MerchantOrderItem> items)
        {
            // Keeps each edited main item together with the ++ rows directly after it; unedited
            // main items and their ++ rows are dropped, and ++ rows are only ever taken through
            // their main item.
            var result = new List<MerchantOrderItem>();
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item?.name?.StartsWith("++") == true)
                    continue;

                if (item != null && item.editedState.HasValue)
                {
                    result.Add(item);
                    int j = i + 1;
                    while (j < items.Count && items[j]?.name?.StartsWith("++") == true)
                    {
                        result.Add(items[j]);
                        j++;
                    }
                }
            }
            return result;
        }

        // ==================== HELPER / CONFIG CONVERSION ====================
        private static PrinterSetting MapToPrinterSetting(PrinterLabelSetting s)
        {
            // Only printer type, address, port, width and close delay are copied; callers supply
            // ?? defaults for the other PrinterSetting values.
            PrinterType type = PrinterType.XPRINTER;
            if (s.printerLabelTypeEnum.HasValue)
            {
                type = s.printerLabelTypeEnum.Value switch
                {
                    PrinterLabelType.BLUETOOTH_XPRINTER => PrinterType.BLUETOOH_PRINTER,
                    PrinterLabelType.USB_XPRINTER => PrinterType.USB_XPRINTER,
                    _ => PrinterType.XPRINTER,
                };
            }

            return new PrinterSetting
            {
                ip = s.ip,
                port = s.port,
                printerType = type,
                printerWidthMM = s.printerWidthMM ?? 0,
                waitTimeBeforeClosed = s.waitTimeBeforeClosed
            };
        }

        private static string GetLabelFooterDisplay(decimal dishPrice, PrinterLabelSetting? setting)
        {
            // The footer is the local current time as d/M/yyyy H:mm, preceded by the price and "đ
            // - " unless hidePriceWhenPrint is set; 25000 gives "25,000đ - " followed by the date.
            string datePart = DateTime.Now.ToString("d/M/yyyy H:mm");
            if (setting?.hidePriceWhenPrint == true)
            {
                return datePart;
            }

            return FormatMoneyForLabel(dishPrice) + "đ - " + datePart;
        }

        private static string FormatMoneyForLabel(decimal amount)
        {
            // Invariant culture gives comma thousands separators and no decimals, so 12345.6
            // prints as "12,346".
            return amount.ToString("#,##0", CultureInfo.InvariantCulture);
        }

        private static string TranslateSourceTem(MerchantOrder order)
        {
            // Each order source maps to a short tag, usually connectorIdx and a dot before a fixed
            // code, or the code alone when connectorIdx is empty. Two sources use serviceType
            // instead, and any other source gives "N/A".
            var source = order.orderSource;
            var connectorIdx = order.connectorIdx;
            var serviceType = order.serviceType;

            return source switch
            {
                MerchantOrderSource.GRAB => !string.IsNullOrEmpty(connectorIdx) ? $"{connectorIdx}." : "",
                MerchantOrderSource.SPF => !string.IsNullOrEmpty(connectorIdx) ? $"{connectorIdx}.SPF" : "SPF",
                MerchantOrderSource.KDLRY => (!string.IsNullOrEmpty(connectorIdx) ? $"{connectorIdx}." : "") + "DK" + (!string.IsNullOrEmpty(serviceType) ? $"-{serviceType}" : ""),
                MerchantOrderSource.XANH => !string.IsNullOrEmpty(connectorIdx) ? $"{connectorIdx}.Xanh" : "Xanh",
                MerchantOrderSource.SHOPEE => !string.IsNullOrEmpty(connectorIdx) ? $"{connectorIdx}.Shopee" : "Shopee",
                MerchantOrderSource.TIKTOK => !string.IsNullOrEmpty(connectorIdx) ? $"{connectorIdx}.TikTok" : "TikTok",
                MerchantOrderSource.BAEMIN => !string.IsNullOrEmpty(connectorIdx) ? $"{connectorIdx}.BAE" : "BAE",
                MerchantOrderSource.GOJEK => !string.IsNullOrEmpty(connectorIdx) ? $"{connectorIdx}.GJK" : "GJK",
                MerchantOrderSource.BEFOOD => !string.IsNullOrEmpty(connectorIdx) ? $"{connectorIdx}.BEF" : "BEF",
                MerchantOrderSource.RESTO => serviceType ?? "",
                MerchantOrderSource.WEBSITE => serviceType ?? "",
                _ => "N/A"
            };
        }

        private static string ReduceTextLengthInTem(string str)
        {
            // Collapses "++ " and "++" to "+" so topping markers take one character, then passes
            // the text to Helper.ReplaceSquareBracketsForLabel; null or empty input is returned as
            // it is.
            if (string.IsNullOrEmpty(str)) return str;
            str = str.Replace("++ ", "+").Replace("++", "+");
            return Helper.ReplaceSquareBracketsForLabel(str);
        }

        private static List<string> BuildOrderIndexLines(MerchantOrder merchantOrder, string labelSize, int maxChars)
        {
            var lines = new List<string>();
            // No lines when the order index is not shown; otherwise the "STT: " text wrapped to
            // maxChars, each entry already tagged and ending in NewLine so callers append it
            // directly.
            if (!Helper.ShouldShowTaiQuanOrderIndex(merchantOrder))
            {
                return lines;
            }

            const string orderIndexPrefix = "STT: ";
            foreach (var line in Helper.SplitString(orderIndexPrefix + Helper.FormatOrderIndexDisplay(merchantOrder.orderIndex.Value), maxChars))
            {
                lines.Add($"[{labelSize}]{line}{NewLine}");
            }
            return lines;
        }

        private static int GetDefaultMaxChars(int printerWidthMm)
        {
            // Width bands: up to 40 mm gives 27 characters, up to 50 mm gives 40, wider gives 45.
            // An unset width of 0 falls in the first band.
            if (printerWidthMm <= 40)
            {
                return 27;
            }

            if (printerWidthMm <= 50)
            {
                return 40;
            }

            return 45;
        }

        // ==================== PRINT EXECUTION ====================

        /// <summary>
        /// Gửi tất cả nhãn qua 1 kết nối TCP duy nhất (network printer).
        /// Nhanh hơn nhiều so với multithread vì tránh TCP handshake overhead.
        /// </summary>
        private static async Task<bool> SendAllLabelsBatchAsync(
            string ip,
            string port,
            PrinterType printerType,
            List<byte[]> payloads,
            int waitEach,
            PrinterLabelSetting labelSetting)
        {
            // Nếu USB: dùng cách đặt tên RAW print (rất nhanh, 1 job queue hoặc từng file data tốc độ cao)
            if (HelperForPrinter.IsUsbXPrinter(printerType))
            {
                // USB path: nothing is printed when no USB plug-and-play printer is found;
                // otherwise the first label is sent to each candidate name in turn, and the first
                // success both prints label one and fixes the name for the remaining labels.
                var usbPnp = await PrinterDiscoveryService.FindUsbPnpPrintersAsync();
                if (usbPnp.Count == 0)
                {
                    MessageBox.Show("Máy in USB chưa được kết nối. Vui lòng kiểm tra cáp USB đã cắm chưa.", "Lỗi máy in USB", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                var usbPrinters = await PrinterDiscoveryService.FindUsbPrintersAsync();
                var installedPrinters = System.Drawing.Printing.PrinterSettings.InstalledPrinters
                    .Cast<string>()
                    .Where(p => !HelperForPrinter.IsVirtualWindowsPrinter(p))
                    .ToList();

                var selectedPrinterName = ip?.Trim() ?? string.Empty;
                // A name such as USB001 is a port rather than a printer name, so it is handled
                // like an empty selection and every installed and USB printer becomes a candidate.
                bool selectedLooksLikeUsbPort = selectedPrinterName.StartsWith("USB", StringComparison.OrdinalIgnoreCase) &&
                                                selectedPrinterName.Length > 3 &&
                                                selectedPrinterName.Substring(3).All(char.IsDigit);

                List<string> printerNameCandidates = new List<string>();
                if (string.IsNullOrWhiteSpace(selectedPrinterName) ||
                    selectedPrinterName.Equals("USB", StringComparison.OrdinalIgnoreCase) ||
                    selectedLooksLikeUsbPort)
                {
                    printerNameCandidates.AddRange(installedPrinters);
                    printerNameCandidates.AddRange(usbPrinters);
                }
                else
                {
                    // For a named printer, candidates run from exact installed match, to partial
                    // installed match in either direction, to USB matches, and finally the typed
                    // name itself.
                    printerNameCandidates.AddRange(installedPrinters.Where(p => p.Equals(selectedPrinterName, StringComparison.OrdinalIgnoreCase)));
                    printerNameCandidates.AddRange(installedPrinters.Where(p => p.Contains(selectedPrinterName, StringComparison.OrdinalIgnoreCase) || selectedPrinterName.Contains(p, StringComparison.OrdinalIgnoreCase)));
                    printerNameCandidates.AddRange(usbPrinters.Where(p => p.Equals(selectedPrinterName, StringComparison.OrdinalIgnoreCase)));
                    printerNameCandidates.AddRange(usbPrinters.Where(p => p.Contains(selectedPrinterName, StringComparison.OrdinalIgnoreCase) || selectedPrinterName.Contains(p, StringComparison.OrdinalIgnoreCase)));
                    printerNameCandidates.Add(selectedPrinterName);
                }

                // Blank names are dropped and duplicates removed case-insensitively, keeping the
                // first occurrence and so the priority order.
                var distinctPrinterNameCandidates = printerNameCandidates
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                string? resolvedPrinter = null;
                foreach (var printerName in distinctPrinterNameCandidates)
                {
                    // The blocking spooler call runs on the thread pool; out _ discards the
                    // Windows error code here.
                    if (await Task.Run(() => RawPrinterHelper.SendBytesToPrinter(printerName, payloads[0], out _)))
                    {
                        resolvedPrinter = printerName;
                        break;
                    }
                }

                if (resolvedPrinter == null)
                {
                    MessageBox.Show("Không thể kết nối máy in USB: " + selectedPrinterName, "Lỗi máy in USB", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                // Gửi nhãn liên tiếp (mỗi nhãn cậu TSPL riêng biệt) với tốc độ cực cao.
                for (int i = 1; i < payloads.Count; i++)
                {
                    // The delay comes before each later label, so none follows the last.
                    if (waitEach > 0) await Task.Delay(waitEach);
                    int winErrNested = 0;
                    // Any later failure stops the batch and returns false without a dialog.
                    if (!await Task.Run(() => RawPrinterHelper.SendBytesToPrinter(resolvedPrinter, payloads[i], out winErrNested)))
                    {
                        return false;
                    }
                }
                return true;
            }

            // Network printer: 1 connection, gửi tất cả
            int parsedPort = int.TryParse(port, out var p) ? p : 9100;
            // Ports are tried in order: the configured one, then 9100 and 9101 when they differ. A
            // port text of 9200 gives 9200, 9100, 9101; an unparsable text gives 9100, 9101.
            string host = NormalizeTcpHost(ip);
            var portsToTry = new List<int> { parsedPort };
            if (parsedPort != 9100) portsToTry.Add(9100);
            if (parsedPort != 9101) portsToTry.Add(9101);

            foreach (var currentPort in portsToTry.Distinct())
            {
                try
                {
                    // Each connection attempt waits up to 5 seconds; a timeout or unconnected
                    // client moves on to the next port, and the client is disposed when the loop
                    // continues.
                    using var client = new TcpClient();
                    client.SendTimeout = 5000;
                    client.ReceiveTimeout = 5000;
                    var connectTask = client.ConnectAsync(host, currentPort);
                    var timeoutTask = Task.Delay(5000);
                    if (await Task.WhenAny(connectTask, timeoutTask) != connectTask || !client.Connected)
                    {
                        continue;
                    }

                    using var stream = client.GetStream();
                    // All labels go over this one stream with a flush after each and waitEach only
                    // between labels; the last 100 ms delay comes before the connection is closed.
                    for (int i = 0; i < payloads.Count; i++)
                    {
                        // An exception while writing moves on to the next port, which sends the
                        // whole batch again from the first label.
                        await stream.WriteAsync(payloads[i], 0, payloads[i].Length);
                        await stream.FlushAsync();
                        if (waitEach > 0 && i < payloads.Count - 1)
                        {
                            await Task.Delay(waitEach);
                        }
                    }
                    await Task.Delay(100);
                    return true;
                }
                catch (Exception)
                {
                    // Thử port tiếp theo
                }
            }

            // Shown only after every port failed; it lists the host and each port tried.
            MessageBox.Show(
                "Không thể kết nối máy in tem qua mạng." +
                "\nĐịa chỉ: " + host +
                "\nCổng đã thử: " + string.Join(", ", portsToTry.Distinct()),
                "Lỗi kết nối máy in tem",
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
            return false;
        }

        /// <summary>
        /// Gửi 1 payload (1 nhãn) tới máy in tuần tự có retry kết nối.
        /// </summary>
        private static async Task<bool> SendPayloadAsync(
            string ip,
            string port,
            PrinterType printerType,
            byte[] data,
            int waitTime,
            PrinterLabelSetting labelSetting)
        {
            // Bluetooth sends the bytes to the COM port named in ip at 9600 baud and shows its own
            // dialog on failure.
            if (HelperForPrinter.IsBluetoothPrinter(printerType))
            {
                var comPortOrMac = ip?.Trim() ?? string.Empty;
                bool btSent = await BluetoothPrinterHelper.SendBytesViaComPort(comPortOrMac, data, 9600);
                if (!btSent)
                {
                    MessageBox.Show(
                        "Không thể kết nối máy in Bluetooth: " + comPortOrMac +
                        "\nVui lòng kiểm tra máy in đã pair và bật chưa.",
                        "Lỗi máy in Bluetooth",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                }
                return btSent;
            }

            if (HelperForPrinter.IsUsbXPrinter(printerType))
            {
                // USB reuses SendPrintCommand with the prebuilt bytes; the zero sizes and empty
                // html go unused because prebuiltData skips building.
                var dummySetting = new PrinterSetting { ip = ip, port = port, printerType = printerType };
                return await SendPrintCommand(ip, port, printerType, 0, 0, 0, 0, false, false, string.Empty, dummySetting, new PrinterOption(), data);
            }

            // Network: thử port cấu hình rồi 9100/9101
            int parsedPort = int.TryParse(port, out var p) ? p : 9100;
            // Same port order as the batch sender: configured, then 9100 and 9101.
            string host = NormalizeTcpHost(ip);
            var portsToTry = new List<int> { parsedPort };
            if (parsedPort != 9100) portsToTry.Add(9100);
            if (parsedPort != 9101) portsToTry.Add(9101);

            foreach (var currentPort in portsToTry.Distinct())
            {
                try
                {
                    using var client = new TcpClient();
                    client.SendTimeout = 5000;
                    client.ReceiveTimeout = 5000;
                    var connectTask = client.ConnectAsync(host, currentPort);
                    if (await Task.WhenAny(connectTask, Task.Delay(5000)) != connectTask || !client.Connected)
                    {
                        continue;
                    }

                    using var stream = client.GetStream();
                    await stream.WriteAsync(data, 0, data.Length);
                    await stream.FlushAsync();
                    // waitTime keeps the connection open after the flush, before disposal closes
                    // it.
                    await Task.Delay(waitTime);
                    return true;
                }
                catch (Exception)
                {
                    // Thử port tiếp
                }
            }

            // Network failure returns false without a dialog here; Print then shows the label-type
            // error.
            return false;
        }

        /// <summary>
        /// SendPrintCommand: dùng cho Test Page, bytes được build một lần và tái sử dụng qua retry
        /// </summary>
        private static async Task<bool> SendPrintCommand(
            string ip, string port, PrinterType printerType,
            int printWidth, int labelHeight,
            int spaceLeft, int spaceTop,
            bool reversePaper, bool closedAfterPrinted,
            string html, PrinterSetting printerSetting,
            PrinterOption printerOption, byte[]? prebuiltData = null)
        {
            // Sends one label: builds TSPL bytes from html unless prebuiltData is given, then
            // dispatches by printer type with the same Bluetooth, USB and port-fallback steps as
            // the other senders. Any unexpected exception is shown in a dialog and gives false.
            try
            {
                if (printWidth <= 0) printWidth = 60;

                // Accent removal changes only html; prebuilt bytes are sent as they are.
                if (!(printerSetting.allowPrintBillWithAccent ?? true))
                {
                    html = HelperForPrinter.RemoveVietnameseAccents(html);
                }

                // No layout setting is passed, so L lines start at the fixed 19 px font here.
                var data = prebuiltData ?? BuildTsplData(html, printWidth, labelHeight, spaceLeft, spaceTop, reversePaper);
                int waitTime = printerSetting.waitTimeBeforeClosed > 0 ? printerSetting.waitTimeBeforeClosed.Value : 100;

                if (HelperForPrinter.IsBluetoothPrinter(printerType))
                {
                    var comPortOrMac = ip?.Trim() ?? string.Empty;
                    bool btSent = await BluetoothPrinterHelper.SendBytesViaComPort(comPortOrMac, data, 9600);
                    if (!btSent)
                    {
                        MessageBox.Show(
                            "Không thể kết nối máy in Bluetooth: " + comPortOrMac +
                            "\nVui lòng kiểm tra máy in đã pair và bật chưa.",
                            "Lỗi máy in Bluetooth",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error
                        );
                    }
                    return btSent;
                }

                if (HelperForPrinter.IsUsbXPrinter(printerType))
                {
                    var usbPnpPrinters = await PrinterDiscoveryService.FindUsbPnpPrintersAsync();
                    // Printing is refused when no USB plug-and-play printer is attached, even if
                    // Windows lists print queues.
                    if (usbPnpPrinters.Count == 0)
                    {
                        // Tránh in vào giấy ảo
                        MessageBox.Show(
                            "Máy in USB chưa được kết nối. Vui lòng kiểm tra cáp USB đã cắm chưa.",
                            "Lỗi máy in USB",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning
                        );
                        return false;
                    }

                    var selectedPrinterName = ip?.Trim() ?? string.Empty;

                    // Nếu printerIpAddress là USB001/USB002/... thì đó KHÔNG phải tên máy in in được.
                    bool selectedLooksLikeUsbPort = selectedPrinterName.StartsWith("USB", StringComparison.OrdinalIgnoreCase)
                        && selectedPrinterName.Length > 3
                        && selectedPrinterName.Substring(3).All(char.IsDigit);

                    var usbPrinters = await PrinterDiscoveryService.FindUsbPrintersAsync();
                    var installedPrinters = System.Drawing.Printing.PrinterSettings.InstalledPrinters
                        .Cast<string>()
                        .Where(p => !HelperForPrinter.IsVirtualWindowsPrinter(p))
                        .ToList();

                    // This path also stops when neither list holds any printer at all.
                    if (usbPrinters.Count == 0 && installedPrinters.Count == 0)
                    {
                        MessageBox.Show(
                            "Không tìm thấy máy in USB nào. Vui lòng kiểm tra kết nối cáp USB.",
                            "Lỗi máy in USB",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error
                        );
                        return false;
                    }

                    List<string> printerNameCandidates = new List<string>();

                    if (string.IsNullOrWhiteSpace(selectedPrinterName) ||
                        selectedPrinterName.Equals("USB", StringComparison.OrdinalIgnoreCase) ||
                        selectedLooksLikeUsbPort)
                    {
                        // Dùng tên in được: ưu tiên installedPrinters, sau đó usbPrinters
                        printerNameCandidates.AddRange(installedPrinters);
                        printerNameCandidates.AddRange(usbPrinters);
                    }
                    else
                    {
                        // Ưu tiên installedPrinters khớp selected (in được)
                        printerNameCandidates.AddRange(installedPrinters.Where(p => p.Equals(selectedPrinterName, StringComparison.OrdinalIgnoreCase)));
                        printerNameCandidates.AddRange(installedPrinters.Where(p => p.Contains(selectedPrinterName, StringComparison.OrdinalIgnoreCase) || selectedPrinterName.Contains(p, StringComparison.OrdinalIgnoreCase)));

                        // Fallback: nếu installedPrinters không khớp, thử usbPrinters
                        printerNameCandidates.AddRange(usbPrinters.Where(p => p.Equals(selectedPrinterName, StringComparison.OrdinalIgnoreCase)));
                        printerNameCandidates.AddRange(usbPrinters.Where(p => p.Contains(selectedPrinterName, StringComparison.OrdinalIgnoreCase) || selectedPrinterName.Contains(p, StringComparison.OrdinalIgnoreCase)));

                        // Cuối cùng thử chính chuỗi selected (phòng trường hợp driver gửi được theo đúng tên đó)
                        printerNameCandidates.Add(selectedPrinterName);
                    }

                    // Loại bỏ rỗng và trùng
                    var distinctPrinterNameCandidates = printerNameCandidates
                        .Where(p => !string.IsNullOrWhiteSpace(p))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // The error code of the last failed candidate is kept for the dialog.
                    var lastWinErr = 0;

                    foreach (var printerName in distinctPrinterNameCandidates)
                    {
                        int winErr = 0;
                        // Returns on the first candidate that accepts the bytes; each candidate is
                        // tried once.
                        if (await Task.Run(() => RawPrinterHelper.SendBytesToPrinter(printerName, data, out winErr)))
                        {
                            return true;
                        }
                        lastWinErr = winErr;
                    }

                    MessageBox.Show(
                        $"Không thể gửi lệnh in tới máy in USB đã chọn: {selectedPrinterName}\n" +
                        $"Danh sách máy in USB tìm thấy: {string.Join(", ", usbPrinters)}\n" +
                        $"Danh sách máy in đã cài trong Windows: {string.Join(", ", installedPrinters)}\n" +
                        $"Mã lỗi hệ thống: {lastWinErr}",
                        "Lỗi máy in USB",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    return false;
                }

                // Same port order as the other senders: configured, then 9100 and 9101.
                int parsedPort = int.TryParse(port, out var p) ? p : 9100;

                // Với máy in mạng (TCP/IP) -> thử port, nếu fail thì fallback 9100/9101
                string host = NormalizeTcpHost(ip);
                var portsToTry = new List<int> { parsedPort };
                if (parsedPort != 9100) portsToTry.Add(9100);
                if (parsedPort != 9101) portsToTry.Add(9101);

                foreach (var currentPort in portsToTry.Distinct())
                {
                    try
                    {
                        using var client = new TcpClient();
                        client.SendTimeout = 5000;
                        client.ReceiveTimeout = 5000;

                        var connectTask = client.ConnectAsync(host, currentPort);
                        var timeoutTask = Task.Delay(5000);
                        if (await Task.WhenAny(connectTask, timeoutTask) != connectTask || !client.Connected)
                        {
                            continue;
                        }

                        using var stream = client.GetStream();
                        await stream.WriteAsync(data, 0, data.Length);
                        await stream.FlushAsync();
                        await Task.Delay(waitTime);
                        return true;
                    }
                    catch (Exception)
                    {
                        // ignore port chưa chuẩn, thử port tiếp theo
                    }
                }

                MessageBox.Show(
                    "Không thể kết nối máy in tem qua mạng." +
                    "\nĐịa chỉ: " + host +
                    "\nCổng đã thử: " + string.Join(", ", portsToTry.Distinct()),
                    "Lỗi kết nối máy in tem",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi khi in tem: " + ex.Message, "Lỗi máy in tem", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }


        /// <summary>
        /// Encode text (có thể chứa tiếng Việt có dấu) thành lệnh TSPL với ảnh bitmap 1-bit.
        /// Tách dòng theo số ký tự tối đa; nhãn L tự động co font size để nội dung vừa một trang.
        /// </summary>
        private static byte[] BuildTsplData(string xprinterText, int widthMm, int heightMm, int spaceLeft, int spaceTop, bool reversePaper, PrinterLabelSetting? layoutSetting = null)
        {
            // Non-positive sizes fall back to the configured defaults, while a negative offset
            // falls back to the default offset and 0 is kept. Both offsets are applied by the
            // BITMAP command; offsetX also narrows the line width and offsetY lowers the usable
            // height of L labels.
            int labelWidthMm = widthMm > 0 ? widthMm : AppConfig.default_printer_label_width;
            int labelHeightMm = heightMm > 0 ? heightMm : AppConfig.default_printer_label_height;
            int offsetX = spaceLeft >= 0 ? spaceLeft : AppConfig.default_printer_label_space_left;
            int offsetY = spaceTop >= 0 ? spaceTop : AppConfig.default_printer_label_space_top;

            // Độ phân giải in nhiệt chuẩn 203 DPI = 8 dot/mm (khớp tuyệt đối với càng in TSPL và tọa độ BITMAP)
            int widthPx = labelWidthMm * 8;
            // Sizes are in dots at 8 per millimetre, so 60 × 30 mm becomes a 480 × 240 bitmap.
            int heightPx = labelHeightMm * 8;

            // Trích xuất văn bản từ cú pháp server và xác định các dòng có chứa dấu gạch ngang
            var lines = xprinterText.Split(NewLine)
                .Select(ExtractTextFromXPrinterLine)
                .Where(s => s != null)
                .SelectMany(s => s!.IsLarge ? new[] { s } : SplitTsplLine(s, GetTsplMaxCharsPerLine(widthPx)))
                .ToList();

            // Mặc định: nhãn thường 19px, nhãn L (size con/to) = AUTO 14-22px fit lấp trọn.
            double defaultFontSize = layoutSetting != null ? GetTsplLargeFontSize(labelWidthMm, labelHeightMm, offsetX, layoutSetting) : TsplFontSize;
            // Width a text line may take, e.g. 480 − 8 − 8 − 0 = 464 px for 60 mm with no left
            // offset.
            double maxLineWidthPx = widthPx - TsplLeftPadding - TsplRightPadding - Math.Max(0, offsetX);

            var (dataPart, rowBytes, rowCount) = RenderTsplBitmap(lines, widthPx, heightPx, defaultFontSize, maxLineWidthPx, offsetY);

            var headerBuilder = new StringBuilder();
            // The header sets label size, a 2 mm gap, print direction (flipped when reversePaper),
            // the reference origin, and clears the buffer before the bitmap.
            headerBuilder.AppendLine($"SIZE {labelWidthMm} mm,{labelHeightMm} mm");
            headerBuilder.AppendLine($"GAP 2 mm,0 mm");
            headerBuilder.AppendLine(reversePaper ? "DIRECTION 0,0" : "DIRECTION 1,0");
            headerBuilder.AppendLine($"REFERENCE 0,0");
            headerBuilder.AppendLine($"CLS");

            // BITMAP takes x, y, width in bytes, height in rows and mode 0, followed directly by
            // the raw rows; a 480 px wide label gives 60 bytes per row.
            byte[] headerBytes = Encoding.ASCII.GetBytes(headerBuilder.ToString() + $"BITMAP {offsetX},{offsetY},{rowBytes},{rowCount},0,");
            // PRINT 1,1 after the bitmap data prints one copy of the label.
            byte[] footerBytes = Encoding.ASCII.GetBytes("\r\nPRINT 1,1\r\n");

            // The result is the ASCII header, the binary rows and the PRINT command joined into
            // one buffer.
            byte[] finalData = new byte[headerBytes.Length + dataPart.Length + footerBytes.Length];
            System.Buffer.BlockCopy(headerBytes, 0, finalData, 0, headerBytes.Length);
            System.Buffer.BlockCopy(dataPart, 0, finalData, headerBytes.Length, dataPart.Length);
            System.Buffer.BlockCopy(footerBytes, 0, finalData, headerBytes.Length + dataPart.Length, footerBytes.Length);

            return finalData;
        }

        /// <summary>
        /// Tells the header builder whether text fits on one rendered line, measured in Arial with
        /// the same width budget and font size the renderer uses. Any exception while measuring
        /// returns true.
        /// </summary>
        private static bool FitsTsplLineWidth(string text, PrinterLabelSetting setting)
        {
            try
            {
                int w = setting.printerWidthMM ?? AppConfig.default_printer_width;
                if (w <= 0) w = 60;
                int spaceLeft = Math.Max(0, setting.spaceLeft ?? AppConfig.default_printer_label_space_left);
                double maxLineWidthPx = (w * 8) - TsplLeftPadding - TsplRightPadding - spaceLeft;

                int hMm = setting.printerHeightMM ?? 30;
                if (hMm <= 0) hMm = 30;
                
                double fontSize = IsLargeLabelSize(setting.labelSize) 
                    ? GetTsplLargeFontSize(w, hMm, spaceLeft, setting) 
                    : TsplFontSize;

                var typeface = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                var ft = new System.Windows.Media.FormattedText(
                    EscapeTsplText(text),
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    fontSize,
                    Brushes.Black,
                    1.0
                );

                return ft.WidthIncludingTrailingWhitespace <= maxLineWidthPx;
            }
            catch (Exception)
            {
                return true;
            }
        }

        private static bool IsLargeLabelSize(string? labelSize) =>
            string.Equals(labelSize?.Trim(), "L", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Largest font at which the configured characters per line and lines per label fit,
        /// clamped to 19..22. For 60 × 30 mm with 45 characters and 10 lines: width gives 464 /
        /// 22.5 ≈ 20.6 and height 206 / 12.65 ≈ 16.3, so the floor 16 is raised to 19. For 80 × 40
        /// mm with 6 lines: about 27.7 and 35.5, floor 27, lowered to 22.
        /// </summary>
        private static double GetTsplLargeFontSize(int widthMm, int heightMm, int spaceLeft, PrinterLabelSetting setting)
        {
            int maxCharsPerLine = setting.maxCharsPerLine != null && setting.maxCharsPerLine > 0
                ? setting.maxCharsPerLine.Value
                : GetDefaultMaxChars(widthMm);

            int maxLinesPerLabel = setting.maxLinesPerLabel != null && setting.maxLinesPerLabel > 0
                ? setting.maxLinesPerLabel.Value
                : (heightMm == 40 ? 12 : 10);

            double usableWidthPx = (widthMm * 8) - TsplLeftPadding - TsplRightPadding - Math.Max(0, spaceLeft);
            double usableHeightPx = (heightMm * 8) - TsplStartY - TsplFooterBottomMargin;

            double maxByWidth = usableWidthPx / (maxCharsPerLine * TsplAvgCharEm);
            double maxByHeight = usableHeightPx / ((maxLinesPerLabel + LabelFooterLineReserve) * TsplLineHeightEm);

            return Math.Clamp(Math.Floor(Math.Min(maxByWidth, maxByHeight)), TsplFontSize, TsplLargeFontMax);
        }

        /// <summary>
        /// Tách dòng TEXT theo số ký tự tối đa. Tên món rộng hơn dấu '-' nên giới hạn số ký tự tránh tràn mép giấy.
        /// </summary>
        private static int GetTsplMaxCharsPerLine(int widthPx)
        {
            // Character cap for splitting non-L lines, about 9.3 px per character after 20 px of
            // margins, never below 16. A 480 px label gives floor(460 / 9.3) = 49; a 320 px label
            // gives 32.
            int usablePx = Math.Max(1, widthPx - 8 - 8 - 4);
            return Math.Max(16, (int)Math.Floor(usablePx / 9.3));
        }

        private static TsplLineInfo ExtractTextFromXPrinterLine(string? line)
        {
            // Empty lines become an empty entry, which draws as a 6 px gap.
            if (string.IsNullOrWhiteSpace(line))
                return new TsplLineInfo(string.Empty, false, false, false, null);

            // QR bên trái nhãn ;dấu '\' sẽ bị đoán sai thành Bold/footer và sau đó bị bỏ.
            if (line.Contains("_QRCODE_VAT_") || line.Contains("_QRCODE_SMALL_"))
                return new TsplLineInfo(string.Empty, false, false, false, null);

            // _QRCODE_VAT_ and _QRCODE_SMALL_ markers print nothing. Any other _QRCODE_ marker
            // turns the line into a QR entry whose data is everything after the marker, trimmed;
            // text before the marker is dropped, and empty data gives an empty line.
            int qrIdx = line.IndexOf("_QRCODE_", StringComparison.Ordinal);
            if (qrIdx >= 0)
            {
                var qrText = line.Substring(qrIdx + "_QRCODE_".Length).Trim();
                return new TsplLineInfo(string.Empty, false, false, false, string.IsNullOrEmpty(qrText) ? null : qrText);
            }

            // Bold comes from a leading [B, or [FOOTER, tag, so footers are always bold. L is
            // detected from the comma-separated parts of the first tag only, e.g. [FOOTER,B,L].
            // Every bracketed group anywhere in the line is then removed from the text.
            bool hasFooter = line.StartsWith("[FOOTER,");
            bool isBold = hasFooter || line.StartsWith("[B,");

            var tagMatch = Regex.Match(line, @"^\s*\[([^\]]*)\]");
            bool isLarge = tagMatch.Success && tagMatch.Groups[1].Value.Split(',').Any(t => IsLargeLabelSize(t));

            string text = Regex.Replace(line, @"\[[^\]]*\]", string.Empty).Trim();

            return new TsplLineInfo(text, isBold, hasFooter, isLarge, null);
        }

        /// <summary>
        /// Cuts a line into fixed-size pieces by character count, without looking for word breaks;
        /// 100 characters at a cap of 49 give 49, 49 and 2. Blank lines and all-dash separators
        /// pass through unchanged.
        /// </summary>
        private static IEnumerable<TsplLineInfo> SplitTsplLine(TsplLineInfo lineInfo, int maxChars)
        {
            var line = lineInfo.Text;
            if (string.IsNullOrWhiteSpace(line))
            {
                yield return lineInfo with { Text = string.Empty };
                yield break;
            }

            if (line.All(c => c == '-'))
            {
                yield return lineInfo;
                yield break;
            }

            if (line.Length <= maxChars)
            {
                yield return lineInfo;
                yield break;
            }

            for (int i = 0; i < line.Length; i += maxChars)
            {
                int count = Math.Min(maxChars, line.Length - i);
                yield return lineInfo with { Text = line.Substring(i, count) };
            }
        }

        private static string EscapeTsplText(string text)
        {
            // Backslashes become spaces and double quotes become single quotes before drawing;
            // separators are drawn without this.
            return text.Replace("\\", " ").Replace("\"", "'");
        }

        private static string NormalizeTcpHost(string? host)
        {
            var value = host?.Trim() ?? string.Empty;
            if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring("http://".Length);
            }
            else if (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring("https://".Length);
            }

            var slashIndex = value.IndexOf('/');
            if (slashIndex >= 0)
            {
                value = value.Substring(0, slashIndex);
            }

            return value;
        }

        /// <summary>
        /// WPF visuals need an STA thread, so from any other thread the rendering runs on a new STA
        /// thread and this call blocks until it ends; that thread also gets its own empty QR cache.
        /// </summary>
        private static (byte[] data, int rowBytes, int rowCount) RenderTsplBitmap(List<TsplLineInfo> lines, int widthPx, int heightPx, double defaultFontSize, double maxLineWidthPx = 0, int offsetY = 0)
        {
            // Vẽ trên thread STA của WPF nếu cần
            if (System.Threading.Thread.CurrentThread.GetApartmentState() != System.Threading.ApartmentState.STA)
            {
                var result = default((byte[] data, int rowBytes, int rowCount));
                System.Threading.Thread t = new System.Threading.Thread(() =>
                {
                    result = RenderTsplBitmapInternal(lines, widthPx, heightPx, defaultFontSize, maxLineWidthPx, offsetY);
                });
                t.SetApartmentState(System.Threading.ApartmentState.STA);
                t.Start();
                t.Join();
                return result;
            }
            return RenderTsplBitmapInternal(lines, widthPx, heightPx, defaultFontSize, maxLineWidthPx, offsetY);
        }

        private static double MeasureTsplContentHeight(List<TsplLineInfo> lines, double largeFontSize, double maxLineWidthPx,
            Typeface typeface, Typeface typefaceBold, int? qrModulePx = null)
        {
            // Repeats the renderer's vertical steps without drawing, to give the total height for
            // the shrink loop and QR sizing. It does not move the footer down or stop at the page
            // limit the way drawing does; qrModulePx overrides each QR's base module size.
            double yPos = TsplStartY;
            foreach (var line in lines)
            {
                if (line.QrData != null)
                {
                    var qrData = GetTsplQr(line.QrData);
                    if (qrData != null)
                    {
                        int modulePx = qrModulePx ?? qrData.ModulePx;
                        yPos += qrData.Modules * modulePx + TsplQrSpacing;
                    }
                    continue;
                }

                if (string.IsNullOrWhiteSpace(line.Text))
                {
                    yPos += 6.0;
                    continue;
                }

                var fontSize = line.IsLarge ? largeFontSize : TsplFontSize;
                bool isSeparator = line.Text.All(c => c == '-');
                var textToMeasure = isSeparator ? line.Text : EscapeTsplText(line.Text);
                var ft = new System.Windows.Media.FormattedText(
                    textToMeasure,
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    isSeparator || !line.IsBold ? typeface : typefaceBold,
                    fontSize,
                    Brushes.Black,
                    1.0);
                if (!isSeparator && line.IsLarge && maxLineWidthPx > 0 && ft.WidthIncludingTrailingWhitespace > maxLineWidthPx)
                {
                    // Wide L lines are measured at their shrunk size, as drawing will do.
                    ft.SetFontSize(Math.Max(TsplLargeFontMinShrink, Math.Floor(fontSize * maxLineWidthPx / ft.WidthIncludingTrailingWhitespace)));
                }
                yPos += ft.Height + 1.0;
            }
            return yPos;
        }
        private static TsplQr? GetTsplQr(string data)
        {
            // Created on first use on the current thread.
            _tsplQrCache ??= new Dictionary<string, TsplQr?>();
            if (_tsplQrCache.TryGetValue(data, out var cached)) return cached;

            TsplQr? result = null;
            try
            {
                using var generator = new QRCodeGenerator();
                // The code strips 4 modules from each side of ModuleMatrix and keeps the inner
                // square as the dark/light grid.
                using var qrData = generator.CreateQrCode(data, QRCodeGenerator.ECCLevel.M);
                var matrix = qrData.ModuleMatrix;
                int quietZone = 4;
                int modules = matrix.Count - 2 * quietZone;
                if (modules > 0)
                {
                    var dark = new bool[modules, modules];
                    for (int r = 0; r < modules; r++)
                    {
                        for (int c = 0; c < modules; c++)
                        {
                            dark[r, c] = matrix[r + quietZone][c + quietZone];
                        }
                    }
                    // Base module size: floor(68.55 / modules), clamped to 2..3 px.
                    int modulePx = (int)Math.Floor(TsplQrMaxSidePx / modules);
                    modulePx = Math.Clamp(modulePx, TsplQrMinModulePx, TsplQrMaxModulePx);
                    result = new TsplQr(dark, modules, modulePx);
                }
            }
            catch (Exception) { /* QR render failed; skip the line */ }

            // When more than 50 entries exist the whole cache is cleared before the new entry is
            // stored; null results are cached too.
            if (_tsplQrCache.Count > 50) _tsplQrCache.Clear();
            _tsplQrCache[data] = result;
            return result;
        }

        /// <summary>
        /// Xuất bitmap thô 1-bit packed (per-byte) thay vì PNG để TSPL BITMAP xử lý đồng nhất, nhanh, và không còn đọc C00! lỗi.
        /// </summary>
        private static (byte[] data, int rowBytes, int rowCount) RenderTsplBitmapInternal(List<TsplLineInfo> lines, int widthPx, int heightPx, double defaultFontSize, double maxLineWidthPx = 0, int offsetY = 0)
        {
            // Draws all lines top to bottom onto a white DrawingVisual, rasterizes it at 96 DPI so
            // one unit is one pixel, and packs the used rows into 1-bit bytes. L labels first
            // shrink their font until everything fits, and a QR may be enlarged into spare height.
            DrawingVisual dv = new DrawingVisual();
            double yPos = TsplStartY;
            double pixelsPerDip = 1.0;

            var typeface = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var typefaceBold = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

            bool hasLarge = lines.Any(l => l.IsLarge);
            // L labels reserve offsetY and an 8 px safety margin at the bottom; other labels use
            // the full height here, with drawing cut 12 px above the bottom.
            double usableH = hasLarge ? (heightPx - Math.Max(0, offsetY) - TsplLargeBottomSafety) : (double)heightPx;
            if (hasLarge)
            {
                // The L font drops 1 px at a time, not below 14, until the measured content
                // including any QR fits usableH, e.g. 19, 18, 17 until it fits.
                while (defaultFontSize > TsplLargeFontMinShrink && MeasureTsplContentHeight(lines, defaultFontSize, maxLineWidthPx, typeface, typefaceBold) > usableH)
                {
                    defaultFontSize -= 1.0;
                }
            }

            // Only the first QR line decides the enlarged module size, and every QR line is then
            // drawn with it.
            var qrLine = lines.FirstOrDefault(l => l.QrData != null);
            var qr = qrLine != null ? GetTsplQr(qrLine.QrData!) : null;
            int? qrModulePx = null;
            if (qr != null)
            {
                // Spare rows below the content become extra pixels per module, up to 4 px, then
                // are reduced while the code would be wider than a text line, but never below the
                // base size. With 25 modules at 2 px, a 210 px limit (30 mm, offsetY 0) and 160 px
                // content, floor(50 / 25) = 2 extra gives 4 px and a 100 px side.
                double qrTopLimit = Math.Min(hasLarge ? usableH : heightPx - 12, heightPx - Math.Max(0, offsetY) - TsplFooterBottomMargin);
                double contentHeight = MeasureTsplContentHeight(lines, defaultFontSize, maxLineWidthPx, typeface, typefaceBold);
                int freeRows = (int)Math.Floor((qrTopLimit - contentHeight) / qr.Modules);
                int modulePx = Math.Min(qr.ModulePx + Math.Max(0, freeRows), TsplQrTallLabelMaxModulePx);
                while (modulePx > qr.ModulePx && qr.Modules * modulePx > maxLineWidthPx) modulePx--;
                qrModulePx = modulePx;
            }

            using (DrawingContext dc = dv.RenderOpen())
            {
                // The white background makes undrawn pixels light, so they pack as set bits below.
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, widthPx, heightPx));

                foreach (var line in lines)
                {
                    // Drawing stops once the cursor reaches the limit; lines after it, including
                    // the footer, are not drawn.
                    if (yPos >= (hasLarge ? usableH : heightPx - 12)) break;

                    string text = line.Text;

                    if (line.QrData != null)
                    {
                        var qrData = GetTsplQr(line.QrData);
                        if (qrData != null)
                        {
                            int modulePx = qrModulePx ?? qrData.ModulePx;
                            int side = qrData.Modules * modulePx;
                            double qrAreaWidth = maxLineWidthPx + TsplLeftPadding + TsplRightPadding;
                            // The code is centred within widthPx minus the left offset; for 464 +
                            // 16 = 480 px and a 63 px side, Math.Round(208.5) gives 208.
                            double qrLeft = Math.Max(0, Math.Round((qrAreaWidth - side) / 2));
                            double qrTop = Math.Round(yPos);
                            for (int r = 0; r < qrData.Modules; r++)
                                for (int c = 0; c < qrData.Modules; c++)
                                    if (qrData.Dark[r, c])
                                        dc.DrawRectangle(Brushes.Black, null,
                                            new Rect(qrLeft + c * modulePx, qrTop + r * modulePx, modulePx, modulePx));
                            yPos += side + TsplQrSpacing;
                        }
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(text))
                    {
                        // Blank and padding lines advance 6 px, not a full line height.
                        yPos += 6.0;
                        continue;
                    }

                    var fontSize = line.IsLarge ? defaultFontSize : TsplFontSize;
                    var leftMargin = TsplLeftPadding;

                    // The footer moves down so its top is at heightPx − (fontSize + 1) − 30, e.g.
                    // 240 − 20 − 30 = 190 for a 30 mm label at 19 px; on L labels it also stays
                    // one line step above usableH. It is never moved up, so long content pushes it
                    // lower.
                    if (line.IsFooter)
                    {
                        double screenFontSize = fontSize + 1.0;
                        double desiredFooterTop = heightPx - screenFontSize - TsplFooterBottomMargin;
                        if (hasLarge)
                        {
                            double footerCap = usableH - (fontSize * TsplLineHeightEm + 1.0);
                            desiredFooterTop = Math.Min(desiredFooterTop, footerCap);
                        }
                        if (desiredFooterTop > yPos) yPos = desiredFooterTop;
                    }

                    // Separators use the regular face, are not escaped and are never shrunk.
                    bool isSeparator = text.All(c => c == '-');

                    if (isSeparator)
                    {
                        var formatText = new System.Windows.Media.FormattedText(
                            text, 
                            CultureInfo.InvariantCulture, 
                            FlowDirection.LeftToRight, 
                            typeface, 
                            fontSize, 
                            Brushes.Black, 
                            pixelsPerDip);
                        
                        dc.DrawText(formatText, new System.Windows.Point(leftMargin, yPos));
                        yPos += formatText.Height + 1.0;
                        continue;
                    }

                    var typefaceToUse = line.IsBold ? typefaceBold : typeface;

                    var ft = new System.Windows.Media.FormattedText(
                        EscapeTsplText(text), 
                        CultureInfo.InvariantCulture, 
                        FlowDirection.LeftToRight, 
                        typefaceToUse, 
                        fontSize, 
                        Brushes.Black, 
                        pixelsPerDip);
                    // An L line wider than the budget gets a font smaller in proportion to the
                    // excess, not below 14: a 500 px line at 19 px against 464 px becomes floor(19
                    // × 464 / 500) = 17.
                    if (line.IsLarge && maxLineWidthPx > 0 && ft.WidthIncludingTrailingWhitespace > maxLineWidthPx)
                    {
                        double fitted = Math.Max(TsplLargeFontMinShrink, Math.Floor(fontSize * maxLineWidthPx / ft.WidthIncludingTrailingWhitespace));
                        ft.SetFontSize(fitted);
                    }
                    dc.DrawText(ft, new System.Windows.Point(leftMargin, yPos));

                    yPos += ft.Height + 1.0;
                }
            }

            // Pbgra32 at 96 DPI gives four bytes per pixel and one pixel per drawing unit.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(widthPx, heightPx, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(dv);

            // yPos là bottom của nội dung đã vẽ; +4 để đệm nhẹ. TSPL in đúng bitmapHeight hàng (không gộp 8).
            int bitmapHeight = Math.Max(1, Math.Min(heightPx, (int)Math.Ceiling(yPos) + 4));
            // Only rows down to the last drawn line plus 4 px are sent, never more than the label
            // height; L labels are also cut at usableH.
            if (hasLarge)
                bitmapHeight = Math.Max(1, Math.Min(bitmapHeight, (int)Math.Floor(usableH)));

            // The full rendered height is copied even when fewer rows are packed.
            int stride = widthPx * 4;
            byte[] pixels = new byte[heightPx * stride];
            rtb.CopyPixels(pixels, stride, 0);

            // Each row is packed 8 pixels per byte, leftmost pixel in the highest bit. A bit is
            // set for a light pixel, average channel above 180, and left clear for a dark one, so
            // black text becomes zero bits. A 480 px row gives 60 bytes, and unused bits past
            // widthPx stay 0.
            int rowBytes = (widthPx + 7) / 8;
            byte[] tsplData = new byte[rowBytes * bitmapHeight];
            for (int y = 0; y < bitmapHeight; y++)
            {
                for (int rb = 0; rb < rowBytes; rb++)
                {
                    byte b = 0;
                    for (int bit = 0; bit < 8; bit++)
                    {
                        int x = rb * 8 + bit;
                        if (x < widthPx)
                        {
                            int offset = y * stride + x * 4;
                            int B = pixels[offset];
                            int G = pixels[offset + 1];
                            int R = pixels[offset + 2];
                            
                            int gray = (R + G + B) / 3;
                            if (gray > 180)
                            {
                                b |= (byte)(0x80 >> bit);
                            }
                        }
                    }
                    tsplData[y * rowBytes + rb] = b;
                }
            }
            return (tsplData, rowBytes, bitmapHeight);
        }
    }
}
