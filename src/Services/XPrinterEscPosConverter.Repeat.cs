/*
 * Turns a marked-up receipt string into one ESC/POS byte stream. Lines are separated by "@@NL@@",
 * and each line is one of three things: a dashed separator token, a QR token, or text with
 * bracketed tags. Convert makes sure the work runs on an STA thread. ConvertInternal then chooses
 * the dot width and font scale and sends each line to the right writer. Text lines are split into
 * tagged segments by ParseSegments and ParseTag, drawn into a WPF bitmap, and packed by
 * WriteBitmapAsRaster into a 1-bit GS v 0 raster. QR lines become native printer QR commands
 * instead. All writers append in order to one shared MemoryStream, which starts with ESC @ and
 * ends with the cut command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ralvelia.Services
{
    /// <summary>
    /// Converts xprinter string output to ESC/POS raw bytes.
    ///
    /// Strategy: Render each line to a bitmap with the correct font size using WPF,
    /// then send the bitmap as GS v 0 raster to the printer. This gives precise
    /// control over font size which text ESC/POS commands cannot provide on 80mm printers.
    ///
    /// For plain text lines (no tags), also renders to bitmap for consistent output.
    /// Same-line [S] pairs are rendered as two side-by-side text blocks in one bitmap.
    /// </summary>
    public static class XPrinterEscPosConverter
    {
        // 80mm printer = 576 dots wide, 58mm printer = 384 dots wide
        private const int PIXELS_80MM = 576;
        /// <summary>
        /// Besides giving the 58mm width, this value is the threshold for every 58mm rule: any
        /// pixelWidth at or below it gets the 58mm weight, stretch, line height, padding and
        /// word-spacing handling.
        /// </summary>
        private const int PIXELS_58MM = 384;           // 58mm paper @ 203 DPI = 48mm = 384 dots
        private const double DPI = 203.0;
        /// <summary>
        /// Used as FormattedText.LineHeight = fontSize × 1.08, and only when pixelWidth is at most
        /// 384.
        /// </summary>
        private const double LINE_HEIGHT_SCALE_58MM = 1.08; // Slightly open line spacing for 58mm for better readability.
        /// <summary>
        /// Multiplied into fontScale after the width ratio. For 384 dots: 384/576 ≈ 0.667, plus
        /// 0.05 ≈ 0.717, times 0.96 ≈ 0.688.
        /// </summary>
        private const double FONT_SCALE_COMPENSATION_58MM = 0.96; // Keep 58mm visually balanced versus wider thermal spread.
        private const int LINE_PADDING_80MM = 2;
        private const int LINE_PADDING_58MM = 1;
        /// <summary>
        /// The trimmed line must equal this token exactly (ordinal comparison) to print the dashed
        /// rule; embedded inside other text it prints as literal characters.
        /// </summary>
        private const string FULL_WIDTH_SEPARATOR_TOKEN = "@@SEP@@";
        /// <summary>
        /// Dash plus gap gives a 16-dot period. On 576 dots the dashes start at 0, 16, …, 560, so
        /// 36 dashes are drawn; on 384 dots there are 24.
        /// </summary>
        private const int SEPARATOR_DASH_LENGTH = 10;
        private const int SEPARATOR_GAP_LENGTH = 6;
        private const int SEPARATOR_THICKNESS = 1;
        /// <summary>
        /// Together with the bottom margin and thickness this gives a separator bitmap 14 + 14 + 1
        /// = 29 rows tall.
        /// </summary>
        private const int SEPARATOR_MARGIN_TOP = 14;
        private const int SEPARATOR_MARGIN_BOTTOM = 14;

        // Font rendering settings
        // WPF: 1pt = 1/96 inch. At 203 DPI printer: 1pt = 203/96 dots
        private const double DPI_SCALE = DPI / 96.0; // ~2.1146
        /// <summary>
        /// Every text bitmap uses this one family; typefaces differ only in weight and stretch.
        /// </summary>
        private const string FONT_FAMILY = "Consolas";

        // Font sizes in WPF (pt), scaled to printer dots:
        // NORMAL=13.2, BL=17, L=21, VT=21, XL=27, 3XL=35
        private const double FONT_SIZE_NORMAL = 27.9125;           // 13.2pt
        private const double FONT_SIZE_BL     = 17.0 * DPI_SCALE;
        private const double FONT_SIZE_L      = 21.0 * DPI_SCALE;
        /// <summary>
        /// Same value as FONT_SIZE_L, so [VT] and [L] print at the same size.
        /// </summary>
        private const double FONT_SIZE_VT     = 21.0 * DPI_SCALE;
        private const double FONT_SIZE_XL     = 27.0 * DPI_SCALE;
        private const double FONT_SIZE_3XL    = 35.0 * DPI_SCALE;
        /// <summary>
        /// ResolveCompactQrModuleSize divides this by the symbol's modules per side to get a module
        /// size, then clamps the result to the 3..6 range below.
        /// </summary>
        private const int COMPACT_QR_MAX_DOTS = 246;
        private const int COMPACT_QR_MAX_MODULE = 6;
        private const int COMPACT_QR_MIN_MODULE = 3;

        // ESC/POS commands
        private static readonly byte[] ESC_INIT        = { 0x1B, 0x40 };
        private static readonly byte[] ESC_ALIGN_LEFT  = { 0x1B, 0x61, 0x00 };
        private static readonly byte[] ESC_ALIGN_CENTER= { 0x1B, 0x61, 0x01 };
        private static readonly byte[] LF              = { 0x0A };
        private static readonly byte[] ESC_CUT         = { 0x1D, 0x56, 0x42, 0x00 };
        private static readonly byte[] ESC_FEED_1      = { 0x1B, 0x64, 0x01 };

        /// <summary>
        /// Public entry point. Null or empty text gives an empty array. A positive
        /// receiptImageWidth overrides printerWidthMM as the bitmap width in dots.
        /// </summary>
        public static byte[] Convert(string xprinterText, int printerWidthMM = 80, int receiptImageWidth = 0)
        {
            if (string.IsNullOrEmpty(xprinterText))
                return Array.Empty<byte>();

            // WPF bitmap rendering requires STA thread
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                // WPF drawing objects need an STA thread. When called from an MTA or pool thread,
                // the work runs on a dedicated STA thread and the caller blocks on Join, so the
                // call stays synchronous; the closure carries the result back.
                byte[]? result = null;
                var t = new Thread(() =>
                {
                    result = ConvertInternal(xprinterText, printerWidthMM, receiptImageWidth);
                });
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                t.Join();
                // If the worker never assigned result, an empty array is returned instead of null.
                return result ?? Array.Empty<byte>();
            }

            return ConvertInternal(xprinterText, printerWidthMM, receiptImageWidth);
        }

        private static byte[] ConvertInternal(string xprinterText, int printerWidthMM, int receiptImageWidth)
        {
            int pixelWidth;
            // An explicit image width is used as is; otherwise printerWidthMM ≤ 58 picks 384 dots
            // and anything larger picks 576.
            if (receiptImageWidth > 0) pixelWidth = receiptImageWidth;
            else pixelWidth = printerWidthMM <= 58 ? PIXELS_58MM : PIXELS_80MM;
            // Font scale follows the width ratio. 576 gives 1.0; 384 gives 0.717, then 0.688 after
            // compensation. A width between 384 and 576 gets the +0.05 but not the 0.96 factor.
            double fontScale = pixelWidth < PIXELS_80MM
                // Keep 58mm close to 80mm visual balance while preserving width to avoid clipping.
                ? (pixelWidth / (double)PIXELS_80MM) + 0.05
                // Keep 80mm unchanged.
                : (pixelWidth / (double)PIXELS_80MM);
            if (pixelWidth <= PIXELS_58MM)
                fontScale *= FONT_SCALE_COMPENSATION_58MM;

            // Every writer appends to this stream in line order; ToArray at the end snapshots all
            // commands.
            using var ms = new MemoryStream();

            // Initialize
            ms.Write(ESC_INIT);

            // Lines are split only on the "@@NL@@" marker, so any real newline characters stay
            // inside a line and reach FormattedText as line breaks.
            var lines = xprinterText.Split("@@NL@@");

            foreach (var rawLine in lines)
            {
                // Empty and whitespace-only lines emit nothing at all; a blank feed has to be
                // requested with a [P] tag.
                if (string.IsNullOrEmpty(rawLine)) continue;

                // Only trailing whitespace is removed; leading spaces stay, so indentation reaches
                // the renderer.
                var trimmed = rawLine.TrimEnd();
                if (string.IsNullOrWhiteSpace(trimmed)) continue;

                if (trimmed.Equals(FULL_WIDTH_SEPARATOR_TOKEN, StringComparison.Ordinal))
                {
                    WriteFullWidthSeparator(ms, pixelWidth);
                    continue;
                }

                // Extract QR code data from special tokens.
                if (trimmed.Contains("_QRCODE_VAT_"))
                {
                    // The specific tokens are tested before "_QRCODE_", which is a substring of
                    // both. Under the generic prefix, "_QRCODE_VAT_abc" would yield "VAT_abc".
                    var qrData = ExtractQrData(trimmed, "_QRCODE_VAT_");
                    // If nothing follows the token, the line falls through to the later checks and
                    // is finally rendered as text.
                    if (!string.IsNullOrEmpty(qrData))
                    {
                        WriteQrCode(ms, qrData, ResolveCompactQrModuleSize(qrData));
                        continue;
                    }
                }
                if (trimmed.Contains("_QRCODE_SMALL_"))
                {
                    var qrData = ExtractQrData(trimmed, "_QRCODE_SMALL_");
                    if (!string.IsNullOrEmpty(qrData))
                    {
                        // Fixed module sizes: 7 for the small token, 8 for the generic one. Only
                        // the VAT token sizes itself from the data.
                        WriteQrCode(ms, qrData, moduleSize: 7);
                        continue;
                    }
                }
                if (trimmed.Contains("_QRCODE_"))
                {
                    var qrData = ExtractQrData(trimmed, "_QRCODE_");
                    if (!string.IsNullOrEmpty(qrData))
                    {
                        WriteQrCode(ms, qrData, moduleSize: 8);
                        continue;
                    }
                }

                // Render line to bitmap and send as raster
                RenderAndWriteLine(ms, trimmed, pixelWidth, fontScale);
            }

            // Cut
            ms.Write(ESC_CUT);

            return ms.ToArray();
        }

        /// <summary>
        /// Parses the line into segments and picks one of three outputs: a bare LF, a two-sided
        /// bitmap, or a single-block bitmap.
        /// </summary>
        private static void RenderAndWriteLine(MemoryStream ms, string line, int pixelWidth, double fontScale)
        {
            var segments = ParseSegments(line);

            if (segments.Count == 0) return;

            // A line made only of paper-feed hints (`[P]`) becomes a single LF.
            if (segments.All(s => s.PaperFeed))
            {
                // The check looks only at the flag, so "[P]abc" also produces just an LF.
                ms.Write(LF);
                return;
            }

            // The two-sided path needs [S] on some segment and [R] on some segment, not
            // necessarily the same one; "[S]Item[R]9.99" qualifies. [S] without any [R] takes the
            // normal path.
            bool hasSameLine = segments.Any(s => s.SameLine);
            bool hasRight    = segments.Any(s => s.RightAlign);

            // SAME-LINE render path: left text + right text on one row.
            if (hasSameLine && hasRight)
            {
                RenderSameLineBitmap(ms, segments, pixelWidth, fontScale);
                return;
            }

            // Normal lines: concat the segments (in order) and honor the
            // alignment of the first non-empty segment.
            RenderNormalLineBitmap(ms, segments, pixelWidth, fontScale);
        }

        /// <summary>
        /// Build a single text string from all segments.
        /// Emphasis (size, weight, alignment) comes from the first non-empty segment.
        /// </summary>
        private static void RenderNormalLineBitmap(MemoryStream ms, List<LineFormat> segments, int pixelWidth, double fontScale)
        {
            // Pick first non-empty segment as emphasis source
            var emphasis = segments.FirstOrDefault(s => !string.IsNullOrEmpty(s.Text)) ?? segments[0];
            // Only the text of later segments survives; their tags have no effect once the
            // segments are concatenated.
            var fullText = string.Join("", segments.Select(s => s.Text));
            // Spacing is rewritten before measurement, so the bitmap height reflects the tightened
            // text.
            fullText = OptimizeWordSpacingFor58mm(fullText, pixelWidth);
            // A line of only tags, such as "[B]", parses to one segment with empty text and comes
            // out as a single LF.
            if (string.IsNullOrWhiteSpace(fullText))
            {
                ms.Write(LF);
                return;
            }

            // Example: [XL] on 576 dots gives 27 × 2.1146 × 1.0 ≈ 57.1 dots.
            double fontSize  = GetFontSize(emphasis.FontSize) * fontScale;
            var typeface = new Typeface(
                new FontFamily(FONT_FAMILY),
                System.Windows.FontStyles.Normal,
                ResolveFontWeight(emphasis.Bold, pixelWidth),
                ResolveFontStretch(pixelWidth));
            double pixelsPerDip = GetPixelsPerDip();

            var ft = new FormattedText(
                fullText,
                CultureInfo.InvariantCulture,
                System.Windows.FlowDirection.LeftToRight,
                typeface,
                fontSize,
                System.Windows.Media.Brushes.Black,
                pixelsPerDip);
            if (pixelWidth <= PIXELS_58MM)
                ft.LineHeight = fontSize * LINE_HEIGHT_SCALE_58MM;

            // Setting MaxTextWidth makes FormattedText wrap long text onto more lines, so
            // ft.Height and the bitmap grow instead of the text being clipped at the edge.
            ft.MaxTextWidth = pixelWidth;
            // Honour CENTER/RIGHT alignment by setting FormattedText.TextAlignment.
            if (emphasis.CenterAlign)
                ft.TextAlignment = TextAlignment.Center;
            else if (emphasis.RightAlign)
                ft.TextAlignment = TextAlignment.Right;

            // 58mm: compact slack; 80mm: +2px slack so neither size clips the text cell.
            int lineSlack = pixelWidth <= PIXELS_58MM ? LINE_PADDING_58MM : LINE_PADDING_80MM;
            // Example: ft.Height of 33.4 on 80mm gives 34 + 2 = 36 raster rows.
            int height = (int)Math.Ceiling(ft.Height) + lineSlack;
            if (height < 1) height = 1;

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // White background
                dc.DrawRectangle(System.Windows.Media.Brushes.White, null,
                    new System.Windows.Rect(0, 0, pixelWidth, height));
                // The text is anchored at x=0; TextAlignment positions the glyphs
                // inside MaxTextWidth, which is the full image width.
                double textX = 0;
                dc.DrawText(ft, new System.Windows.Point(textX, 0));
            }

            // At 96 DPI one device-independent unit is one bitmap pixel, and so one printer dot;
            // the font sizes are already in dots.
            var rtb = new RenderTargetBitmap(pixelWidth, height,
                96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(visual);

            WriteBitmapAsRaster(ms, rtb, pixelWidth);
        }

        /// <summary>
        /// Same-line rendering: left text + right text in one horizontal bitmap row.
        /// Left text is drawn from x=0, right text is anchored at the right edge.
        /// </summary>
        private static void RenderSameLineBitmap(MemoryStream ms, List<LineFormat> segments, int pixelWidth, double fontScale)
        {
            // Split into left group and right group
            var leftText  = "";
            // Segments before the first [R] segment form the left side: their text is
            // concatenated, and the last of them supplies the left formatting. The first [R]
            // segment starts the right side, and every later segment is appended to it whatever
            // its tags. "[S]Total[R,B]12.00" gives left "Total" and bold right "12.00".
            var rightText = "";
            var leftEmph  = new LineFormat();
            var rightEmph = new LineFormat();
            bool hitRight = false;

            foreach (var seg in segments)
            {
                if (seg.RightAlign && !hitRight)
                {
                    hitRight  = true;
                    rightEmph = seg;
                    rightText = seg.Text;
                }
                else if (!hitRight)
                {
                    leftEmph = seg;
                    leftText += seg.Text;
                }
                else
                {
                    rightText += seg.Text;
                }
            }

            leftText = OptimizeWordSpacingFor58mm(leftText, pixelWidth);
            rightText = OptimizeWordSpacingFor58mm(rightText, pixelWidth);

            double leftFontSize  = GetFontSize(leftEmph.FontSize) * fontScale;
            // A right side at Normal size inherits the left size, and is then capped at the left
            // size. "[XL]Total[R]9" prints both sides at XL; "[S]a[R,3XL]b" prints b at Normal.
            double rightFontSize = GetFontSize(rightEmph.FontSize == FontSizeTag.Normal ? leftEmph.FontSize : rightEmph.FontSize) * fontScale;
            // Normalize: right side font can't be larger than left side font
            if (rightFontSize > leftFontSize) rightFontSize = leftFontSize;

            var leftTypeface = new Typeface(
                new FontFamily(FONT_FAMILY),
                System.Windows.FontStyles.Normal,
                ResolveFontWeight(leftEmph.Bold, pixelWidth),
                ResolveFontStretch(pixelWidth));
            var rightTypeface = new Typeface(
                new FontFamily(FONT_FAMILY),
                System.Windows.FontStyles.Normal,
                ResolveFontWeight(rightEmph.Bold, pixelWidth),
                ResolveFontStretch(pixelWidth));
            double pixelsPerDip = GetPixelsPerDip();

            var leftFt = new FormattedText(
                leftText,
                CultureInfo.InvariantCulture,
                System.Windows.FlowDirection.LeftToRight,
                leftTypeface,
                leftFontSize,
                System.Windows.Media.Brushes.Black,
                pixelsPerDip);
            // Leading spaces are trimmed so they add no width to rightFt.Width, which sets where
            // the right text starts. Neither side sets MaxTextWidth, so neither is wrapped to the
            // image width.
            var rightFt = new FormattedText(
                rightText.TrimStart(),
                CultureInfo.InvariantCulture,
                System.Windows.FlowDirection.LeftToRight,
                rightTypeface,
                rightFontSize,
                System.Windows.Media.Brushes.Black,
                pixelsPerDip);
            if (pixelWidth <= PIXELS_58MM)
            {
                leftFt.LineHeight = leftFontSize * LINE_HEIGHT_SCALE_58MM;
                rightFt.LineHeight = rightFontSize * LINE_HEIGHT_SCALE_58MM;
            }

            int lineSlack = pixelWidth <= PIXELS_58MM ? LINE_PADDING_58MM : LINE_PADDING_80MM;
            // The row height comes from the taller side, so a larger left font sets the height for
            // both.
            int height = (int)Math.Ceiling(Math.Max(leftFt.Height, rightFt.Height)) + lineSlack;
            if (height < 1) height = 1;

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawRectangle(System.Windows.Media.Brushes.White, null,
                    new System.Windows.Rect(0, 0, pixelWidth, height));
                // Left text from x=0
                dc.DrawText(leftFt, new System.Windows.Point(0, 0));
                // Right text from right edge — compute actual width, anchor right edge
                double rightX = pixelWidth - rightFt.Width;
                // Example: a 576-dot image and 80-dot-wide right text give rightX = 496, so the
                // text ends flush at the right edge.
                dc.DrawText(rightFt, new System.Windows.Point(rightX, 0));
            }

            var rtb = new RenderTargetBitmap(pixelWidth, height,
                96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(visual);

            WriteBitmapAsRaster(ms, rtb, pixelWidth);
        }

        /// <summary>
        /// Emits GS v 0 followed by the width in bytes and the height in dots, each as a low and
        /// high byte. A 576-wide, 300-tall bitmap gives 72 bytes, so xL = 72, xH = 0, yL = 44, yH =
        /// 1.
        /// </summary>
        private static void WriteBitmapAsRaster(MemoryStream ms, RenderTargetBitmap rtb, int pixelWidth)
        {
            int w = rtb.PixelWidth;
            int h = rtb.PixelHeight;
            // Pbgra32 is 4 bytes per pixel, so rows are exactly w × 4 bytes with no padding.
            int stride = w * 4;
            var pixels = new byte[h * stride];
            rtb.CopyPixels(pixels, stride, 0);

            // Rounds up to whole bytes: 384 dots gives 48 bytes, and 577 dots would give 73.
            int bytesPerRow = (w + 7) / 8;
            byte xL = (byte)(bytesPerRow % 256);
            byte xH = (byte)(bytesPerRow / 256);
            byte yL = (byte)(h % 256);
            byte yH = (byte)(h / 256);

            // GS v 0 m=0 (normal density)
            ms.Write(new byte[] { 0x1D, 0x76, 0x30, 0x00, xL, xH, yL, yH });

            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < bytesPerRow; col++)
                {
                    byte b = 0;
                    // Most significant bit first: bit 0 maps to the leftmost pixel of the byte
                    // through 0x80 >> bit.
                    for (int bit = 0; bit < 8; bit++)
                    {
                        int x = col * 8 + bit;
                        // Bits past the image width in the last byte stay 0, so they print white.
                        if (x >= w) break;
                        int offset = row * stride + x * 4;
                        // Pbgra32 stores blue, green, red, alpha in that order. The plain average
                        // treats the three channels equally, so the order does not change lum, and
                        // alpha is ignored.
                        byte pr = pixels[offset];
                        byte pg = pixels[offset + 1];
                        byte pb = pixels[offset + 2];
                        int lum = (pb + pg + pr) / 3;
                        // A fixed cut at 128: anti-aliased glyph edges become either a full black
                        // dot or nothing.
                        if (lum < 128)
                            b |= (byte)(0x80 >> bit);
                    }
                    ms.WriteByte(b);
                }
            }
        }

        /// <summary>
        /// Returns the main window's horizontal device scale, for example 1.25 on a 120 DPI
        /// display, which FormattedText uses for glyph layout.
        /// </summary>
        private static double GetPixelsPerDip()
        {
            try
            {
                var source = PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow);
                if (source?.CompositionTarget != null)
                {
                    var transform = source.CompositionTarget.TransformToDevice;
                    return transform.M11;
                }
            }
            catch { }
            // Fallback: one pixel per device-independent unit
            return 1.0;
        }

        /// <summary>
        /// Non-bold text is always Normal weight; bold is SemiBold at or below 384 dots and Bold
        /// above.
        /// </summary>
        private static FontWeight ResolveFontWeight(bool isBold, int pixelWidth)
        {
            if (!isBold)
                return FontWeights.Normal;

            // On 58mm rendering, SemiBold reduces excessive ink spread while preserving emphasis.
            return pixelWidth <= PIXELS_58MM ? FontWeights.SemiBold : FontWeights.Bold;
        }

        private static FontStretch ResolveFontStretch(int pixelWidth)
        {
            // Requests the narrowest stretch on 58mm so that more characters fit in 384 dots.
            return pixelWidth <= PIXELS_58MM ? FontStretches.UltraCondensed : FontStretches.Normal;
        }

        /// <summary>
        /// Draws a dashed rule 1 dot thick, centred in a 29-row white bitmap, and sends it as
        /// raster like any text line.
        /// </summary>
        private static void WriteFullWidthSeparator(MemoryStream ms, int pixelWidth)
        {
            const int separatorHeight = SEPARATOR_MARGIN_TOP + SEPARATOR_MARGIN_BOTTOM + SEPARATOR_THICKNESS;

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawRectangle(System.Windows.Media.Brushes.White, null,
                    new System.Windows.Rect(0, 0, pixelWidth, separatorHeight));

                // Draw repeating dash + gap pattern across full width of paper.
                double y = SEPARATOR_MARGIN_TOP;
                for (int x = 0; x < pixelWidth; x += (SEPARATOR_DASH_LENGTH + SEPARATOR_GAP_LENGTH))
                {
                    // Clips the final dash at the paper edge; for 576 dots the last one starts at
                    // 560 and stays the full 10 dots wide.
                    int dashWidth = Math.Min(SEPARATOR_DASH_LENGTH, pixelWidth - x);
                    if (dashWidth <= 0) break;
                    dc.DrawRectangle(System.Windows.Media.Brushes.Black, null,
                        new System.Windows.Rect(x, y, dashWidth, SEPARATOR_THICKNESS));
                }
            }

            var rtb = new RenderTargetBitmap(pixelWidth, separatorHeight,
                96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(visual);

            WriteBitmapAsRaster(ms, rtb, pixelWidth);
        }

        /// <summary>
        /// Only changes text when pixelWidth is at most 384. A single space becomes a hair space
        /// (U+200A). A run of 2 or more spaces inside the text loses one space, and a run at the
        /// very start is kept whole. "  Item  A B" becomes "  Item A" + hair space + "B".
        /// </summary>
        private static string OptimizeWordSpacingFor58mm(string text, int pixelWidth)
        {
            if (pixelWidth > PIXELS_58MM || string.IsNullOrEmpty(text))
                return text;

            var sb = new StringBuilder(text.Length);
            int i = 0;

            while (i < text.Length)
            {
                char ch = text[i];
                if (ch != ' ')
                {
                    sb.Append(ch);
                    i++;
                    continue;
                }

                int spaceStart = i;
                while (i < text.Length && text[i] == ' ')
                    i++;

                int spaceCount = i - spaceStart;

                // Single word gap:
                // use U+200A (hair space) to visually tighten one normal space.
                if (spaceCount == 1)
                {
                    sb.Append('\u200A');
                    continue;
                }

                // Multi-space formatting:
                // keep leading intentional indentation as-is, but compress in-sentence double+ spaces.
                if (spaceStart == 0)
                    sb.Append(' ', spaceCount);
                else
                    sb.Append(' ', Math.Max(1, spaceCount - 1));
            }

            return sb.ToString();
        }

        // ========================================================
        // Segment parsing
        // ========================================================

        private enum FontSizeTag { Normal, BL, L, VT, XL, ThreeXL }

        /// <summary>
        /// One run of text plus the flags from the single tag that came before it. Flags are not
        /// inherited from earlier tags.
        /// </summary>
        private class LineFormat
        {
            public bool Bold        { get; set; }
            public bool CenterAlign { get; set; }
            public bool RightAlign  { get; set; }
            public bool SameLine    { get; set; }
            public bool PaperFeed   { get; set; }   // [P] — paper feed (single LF)
            public FontSizeTag FontSize { get; set; } = FontSizeTag.Normal;
            public string Text      { get; set; } = "";
        }

        /// <summary>
        /// Any tag with no mapped size, including Normal, falls back to FONT_SIZE_NORMAL.
        /// </summary>
        private static double GetFontSize(FontSizeTag tag) => tag switch
        {
            FontSizeTag.BL     => FONT_SIZE_BL,
            FontSizeTag.L      => FONT_SIZE_L,
            FontSizeTag.VT     => FONT_SIZE_VT,
            FontSizeTag.XL     => FONT_SIZE_XL,
            FontSizeTag.ThreeXL => FONT_SIZE_3XL,
            _                  => FONT_SIZE_NORMAL
        };

        /// <summary>
        /// Text before the first tag becomes a segment with default formatting. Each tag starts a
        /// fresh LineFormat, so a tag followed directly by another tag is dropped. "[B]Name[R]Qty"
        /// gives {Bold, "Name"} and {Right, "Qty"}; "[B][C]Hi" keeps only centre.
        /// </summary>
        private static List<LineFormat> ParseSegments(string line)
        {
            var results = new List<LineFormat>();
            int i = 0;
            LineFormat current = new LineFormat();
            var buffer = new StringBuilder();
            while (i < line.Length)
            {
                if (line[i] == '[')
                {
                    if (buffer.Length > 0)
                    {
                        current.Text = buffer.ToString();
                        results.Add(current);
                        buffer.Clear();
                        current = new LineFormat();
                    }
                    int closeIdx = line.IndexOf(']', i);
                    // A '[' with no later ']' is kept as a literal character, so "a[b" stays the
                    // text "a[b".
                    if (closeIdx < 0) { buffer.Append(line[i]); i++; continue; }
                    var tagContent = line.Substring(i + 1, closeIdx - i - 1);
                    current = ParseTag(tagContent);
                    i = closeIdx + 1;
                }
                else
                {
                    buffer.Append(line[i]);
                    i++;
                }
            }
            // The final flush also adds a segment when none exist yet. A tag-only line like "[P]"
            // therefore yields one segment with empty text and the last tag's flags.
            if (buffer.Length > 0 || results.Count == 0)
            {
                current.Text = buffer.ToString();
                results.Add(current);
            }
            return results;
        }

        /// <summary>
        /// Parts are separated by commas, trimmed and upper-cased, so "b, xl" gives Bold plus XL.
        /// Unknown parts are ignored, and when several sizes are given the last one wins.
        /// </summary>
        private static LineFormat ParseTag(string tagContent)
        {
            var fmt = new LineFormat();
            foreach (var part in tagContent.Split(','))
            {
                switch (part.Trim().ToUpper())
                {
                    case "B":   fmt.Bold        = true; break;
                    case "C":   fmt.CenterAlign = true; break;
                    case "R":   fmt.RightAlign  = true; break;
                    case "S":   fmt.SameLine    = true; break;
                    case "P":   fmt.PaperFeed   = true; break;
                    case "BL":  fmt.FontSize    = FontSizeTag.BL; break;
                    case "L":   fmt.FontSize    = FontSizeTag.L; break;
                    case "VT":  fmt.FontSize    = FontSizeTag.VT; break;
                    case "XL":  fmt.FontSize    = FontSizeTag.XL; break;
                    case "3XL": fmt.FontSize    = FontSizeTag.ThreeXL; break;
                }
            }
            return fmt;
        }

        // ========================================================
        // Special token extraction
        // ========================================================

        private static string ExtractQrData(string line, string prefix)
        {
            // Returns everything after the first occurrence of the prefix, trimmed; any text
            // before the token is discarded.
            int idx = line.IndexOf(prefix);
            if (idx >= 0)
                return line.Substring(idx + prefix.Length).Trim();
            return "";
        }

        // A QR symbol of version V has 17 + 4 * V modules per side.
        // Return the largest module size in [3, 6] whose symbol still fits
        // within COMPACT_QR_MAX_DOTS; fall back to the maximum on failure.
        private static int ResolveCompactQrModuleSize(string data)
        {
            try
            {
                // Generates the symbol with QRCoder only to learn the version it picks for this
                // data at level M.
                using var qrGen = new QRCoder.QRCodeGenerator();
                using var qrData = qrGen.CreateQrCode(data, QRCoder.QRCodeGenerator.ECCLevel.M);
                // Version 3 has 29 modules, and 246 / 29 = 8 clamps to 6. Version 10 has 57
                // modules, giving 4. Version 20 has 97 modules, giving 2, which clamps up to 3.
                int dotsPerSide = 17 + (4 * qrData.Version);
                int size = COMPACT_QR_MAX_DOTS / dotsPerSide;
                return Math.Clamp(size, COMPACT_QR_MIN_MODULE, COMPACT_QR_MAX_MODULE);
            }
            catch
            {
                // Any generator failure falls back to the largest compact module size, 6.
                return COMPACT_QR_MAX_MODULE;
            }
        }

        // ========================================================
        // QR code (inline ESC/POS command)
        // ========================================================

        private static void WriteQrCode(MemoryStream ms, string data, int moduleSize = 8)
        {
            // Writes the QR as native printer commands, in order: model, module size, error level,
            // stored data, then print. Alignment is centred for the symbol and set back to left
            // afterwards.
            if (string.IsNullOrEmpty(data)) return;
            // ASCII encoding replaces any non-ASCII character with '?', so only ASCII data
            // survives unchanged.
            byte[] encoded  = System.Text.Encoding.ASCII.GetBytes(data);
            // The stored length counts the three bytes 0x31 0x50 0x30 that follow pL and pH. 100
            // data bytes give 103, so pL = 103, pH = 0; 300 give 303, so pL = 47, pH = 1.
            int    dataLen  = encoded.Length + 3;
            byte   pL = (byte)(dataLen % 256);
            byte   pH = (byte)(dataLen / 256);

            ms.Write(ESC_ALIGN_CENTER);
            ms.Write(new byte[] { 0x1D,0x28,0x6B,0x04,0x00, 0x31,0x41,0x32,0x00 }); // Select QR model 2
            ms.Write(new byte[] { 0x1D,0x28,0x6B,0x03,0x00, 0x31,0x43, (byte)moduleSize }); // Module size
            ms.Write(new byte[] { 0x1D,0x28,0x6B,0x03,0x00, 0x31,0x45, 0x31 }); // EC level M
            ms.Write(new byte[] { 0x1D,0x28,0x6B,(byte)pL,(byte)pH, 0x31,0x50,0x30 }); // Store data
            ms.Write(encoded);
            ms.Write(new byte[] { 0x1D,0x28,0x6B,0x03,0x00, 0x31,0x51,0x30 }); // Print symbol
            // The LF after the print command moves the paper past the symbol before left alignment
            // is restored.
            ms.Write(LF);
            ms.Write(ESC_ALIGN_LEFT);
        }
    }
}
