/*
 * Turns receipt text, with lines joined by "@@NL@@" and styled by bracket tags, into one ESC/POS
 * byte stream for a thermal printer. Convert makes sure the work runs on an STA thread, because
 * WPF text and bitmap rendering needs one. ConvertInternal then picks the dot width and font scale
 * and sends each line down one path: dashed separator, bordered table row, native printer QR code,
 * or styled text drawn with WPF. Separators, table rows and text lines are drawn into bitmaps and
 * packed by WriteBitmapAsRaster. Every helper appends to the same MemoryStream, so the output
 * order is the call order, between a leading ESC @ and a trailing cut.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;
using Ralvelia.Config;

namespace Ralvelia.Services;

/// <summary>
/// Converts segment-formatted text into ESC/POS commands for XPrinter thermal printers.
///
/// APPROACH: Renders each line as a monochrome bitmap using the SAME
/// WPF DrawingVisual + RenderTargetBitmap pipeline used for digital printing (JalnoroPrint).
/// This keeps glyph metrics, bold weights, and alignment consistent between
/// HardCopy (ESC/POS) and SoftCopy (ReceiptPreview) — eliminating the bitmap-font vs
/// vector-font rendering discrepancy.
///
/// The receipt is written as: ESC @ → one raster image (GS v 0) per line → cut
/// </summary>
public static class XPrinterEscPosConverter
{
    // ═══════════════════════════════════════════════════════════════════════════
    // ESC/POS Command Bytes
    // ═══════════════════════════════════════════════════════════════════════════
    private static readonly byte[] ESC_INIT = { 0x1B, 0x40 };
    /// <summary>
    /// ESC a sets justification. WriteQrCode switches to center before the printer-drawn QR symbol
    /// and back to left afterwards, so later output starts from left justification again.
    /// </summary>
    private static readonly byte[] ESC_ALIGN_LEFT = { 0x1B, 0x61, 0x00 };
    private static readonly byte[] ESC_ALIGN_CENTER = { 0x1B, 0x61, 0x01 };
    /// <summary>
    /// A bare line feed is written for paper-feed-only lines, for normal lines whose text is blank,
    /// and after each QR symbol.
    /// </summary>
    private static readonly byte[] LF = { 0x0A };
    private static readonly byte[] ESC_CUT = { 0x1D, 0x56, 0x42, 0x00 }; // Full cut
    private static readonly byte[] ESC_FEED_1 = { 0x1B, 0x64, 0x01 };

    // ═══════════════════════════════════════════════════════════════════════════
    // Pixel constants (must match JalnoroPrint receipt widths)
    // ═══════════════════════════════════════════════════════════════════════════
    private const int PIXELS_80MM = 576;  // 72mm × 8 dots/mm
    /// <summary>
    /// This width is used when printerWidthMM is at or below AppConfig.smaller_printer_width. Any
    /// width at or below it also turns on the narrow-paper rules: SemiBold instead of Bold,
    /// ultra-condensed stretch, a fixed line height and tighter word spacing.
    /// </summary>
    private const int PIXELS_58MM = 384;  // 48mm × 8 dots/mm

    private const double DPI = 203.0;

    /// <summary>
    /// Only a line that equals this token exactly, after trailing whitespace is trimmed, becomes a
    /// dashed rule; any other text around it makes it an ordinary line.
    /// </summary>
    private const string FULL_WIDTH_SEPARATOR_TOKEN = "@@SEP@@";
    /// <summary>
    /// Dashes repeat every 16 dots: a 10-dot dash and a 6-dot gap. At 576 dots they start at 0, 16,
    /// … 560, which gives 36 dashes; at 384 dots there are 24, and the last one spans 368 to 378.
    /// </summary>
    private const int SEPARATOR_DASH_LENGTH = 10;
    private const int SEPARATOR_GAP_LENGTH = 6;
    /// <summary>
    /// With the fixed 29-dot strip, the 1-dot rule is drawn at y = (29 - 1) / 2 = 14, which centres
    /// it vertically.
    /// </summary>
    private const int SEPARATOR_THICKNESS = 1;
    private const int SEPARATOR_MARGIN_TOP = 14;
    private const int SEPARATOR_MARGIN_BOTTOM = 14;

    private const double DPI_SCALE = 2.1145833333333335;
    /// <summary>
    /// Every text path uses this one font family; GetFontSize picks one of the sizes below and
    /// callers multiply it by fontScale.
    /// </summary>
    private const string FONT_FAMILY = "Consolas";
    private const double FONT_SIZE_NORMAL = 27.9125;
    private const double FONT_SIZE_BL = 35.94791666666667;
    /// <summary>
    /// L and VT map to the same size, so text tagged with either prints the same.
    /// </summary>
    private const double FONT_SIZE_L = 44.40625;
    private const double FONT_SIZE_VT = 44.40625;
    private const double FONT_SIZE_XL = 57.09375000000001;
    private const double FONT_SIZE_3XL = 74.01041666666667;

    /// <summary>
    /// In a table row, the text after the closing bracket is split on this token: the first part is
    /// the column spec and each later part is one cell's content.
    /// </summary>
    private const string TABLE_CELL_SEPARATOR = "@@TD@@";
    /// <summary>
    /// Splits one cell into stacked lines; each line is measured on its own and drawn directly
    /// under the one before it.
    /// </summary>
    private const string TABLE_CELL_LINE_BREAK = "@@BR@@";
    /// <summary>
    /// The border is 2 dots thick. Taking it off the table width puts the last vertical border at
    /// pixelWidth - 2, so it ends exactly at the paper edge.
    /// </summary>
    private const int TABLE_BORDER = 2;
    /// <summary>
    /// Taken twice off each cell's wrap width, and also used as the left inset of the cell text.
    /// </summary>
    private const int TABLE_CELL_PADDING_X = 6;
    private const int TABLE_CELL_PADDING_Y = 4;

    // ═══════════════════════════════════════════════════════════════════════════
    // Font Size Multipliers for ESC/POS
    // ═══════════════════════════════════════════════════════════════════════════
    private enum FontSizeTag { Normal, BL, L, VT, XL, ThreeXL }

    /// <summary>
    /// One run of a line: the flags set by the most recent bracket tag plus the text that follows
    /// it up to the next tag.
    /// </summary>
    private class LineFormat
    {
        public bool Bold { get; set; }
        public bool CenterAlign { get; set; }
        public bool RightAlign { get; set; }
        /// <summary>
        /// Only when a line has SameLine and also some RightAlign segment does it use the two-part
        /// left/right layout.
        /// </summary>
        public bool SameLine { get; set; }
        /// <summary>
        /// If every segment of a line has this flag, the line is sent as a single LF instead of a
        /// bitmap.
        /// </summary>
        public bool PaperFeed { get; set; }
        public FontSizeTag FontSize { get; set; } = FontSizeTag.Normal;
        public string Text { get; set; } = "";
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // PUBLIC API
    // ═══════════════════════════════════════════════════════════════════════════

    public static byte[] Convert(string xprinterText, int printerWidthMM = 80, int receiptImageWidth = 0)
    {
        // Null or empty input gives zero bytes: no init and no cut.
        if (string.IsNullOrEmpty(xprinterText))
            return Array.Empty<byte>();

        // On a non-STA caller a dedicated STA thread does the conversion, and Join blocks the
        // caller until it finishes, so the method stays synchronous.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
        {
            byte[]? staResult = null;
            Thread staThread = new Thread(() =>
            {
                staResult = ConvertInternal(xprinterText, printerWidthMM, receiptImageWidth);
            });
            staThread.SetApartmentState(ApartmentState.STA);
            staThread.Start();
            staThread.Join();
            // If the worker never assigned a result, the caller gets an empty array.
            return staResult ?? Array.Empty<byte>();
        }

        return ConvertInternal(xprinterText, printerWidthMM, receiptImageWidth);
    }

    // Font size scale for 58mm printers (96% of original)
    private const double FONT_SCALE_COMPENSATION_58MM = 0.96;
    /// <summary>
    /// On narrow paper the line height of every FormattedText is set to 1.08 times its font size.
    /// </summary>
    private const double LINE_HEIGHT_SCALE_58MM = 1.08;
    /// <summary>
    /// Blank dots added below each text bitmap, on top of the measured text height.
    /// </summary>
    private const int LINE_PADDING_80MM = 2;
    private const int LINE_PADDING_58MM = 1;

    private static byte[] ConvertInternal(string xprinterText, int printerWidthMM, int receiptImageWidth)
    {
        // A positive receiptImageWidth overrides the millimetre setting; otherwise a width at or
        // below AppConfig.smaller_printer_width gives 384 dots and any other width gives 576.
        int pixelWidth = receiptImageWidth > 0
            ? receiptImageWidth
            : (printerWidthMM <= AppConfig.smaller_printer_width ? PIXELS_58MM : PIXELS_80MM);

        // At 576 dots the scale is 1.0. At 384 it is 384/576 = 0.667, plus 0.05 = 0.717, times
        // 0.96 = 0.688, so Normal text goes from 27.91 to about 19.2. Widths between the two get
        // the +0.05 but not the 0.96.
        double baseFontScale = (double)pixelWidth / PIXELS_80MM;
        double fontScale = pixelWidth < PIXELS_80MM ? baseFontScale + 0.05 : baseFontScale;
        if (pixelWidth <= PIXELS_58MM)
            fontScale *= FONT_SCALE_COMPENSATION_58MM;

        using var ms = new MemoryStream();

        // ESC @ resets the printer's mode settings before the first image is sent.
        ms.Write(ESC_INIT);

        // Split all lines — blank lines are dropped
        var lines = xprinterText.Split("@@NL@@")
            .Select(l => l.TrimEnd())
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .ToList();

        // The order of checks matters. "_QRCODE_VAT_" and "_QRCODE_SMALL_" both contain
        // "_QRCODE_", so the generic marker has to be tested last, or it would take those lines
        // and put "VAT_" or "SMALL_" into the QR data.
        for (int lineIdx = 0; lineIdx < lines.Count; lineIdx++)
        {
            var line = lines[lineIdx];

            if (line.Equals(FULL_WIDTH_SEPARATOR_TOKEN, StringComparison.Ordinal))
            {
                WriteFullWidthSeparator(ms, pixelWidth);
                continue;
            }

            // A table row draws a bottom border only when it is the last row in a run. Lookahead
            // to the next line decides that, and the last line of the receipt counts as the end of
            // a run.
            if (IsTableRow(line))
            {
                // Border only on last table row when next line is NOT a table row
                bool isLastTableRow = lineIdx + 1 >= lines.Count || !IsTableRow(lines[lineIdx + 1]);
                RenderTableRow(ms, line, pixelWidth, fontScale, isLastTableRow);
                continue;
            }

            // QR CODE handling — supports [QR], [QRVAT], [QRSmall]
            if (line.Contains("_QRCODE_VAT_"))
            {
                // The VAT form sizes its modules from the data length, to fit the compact dot
                // budget; an empty payload skips this branch and the next checks run.
                var qrData = ExtractQrData(line, "_QRCODE_VAT_");
                if (!string.IsNullOrEmpty(qrData))
                {
                    var moduleSize = ResolveCompactQrModuleSize(qrData);
                    WriteQrCode(ms, qrData, moduleSize);
                    continue;
                }
            }
            if (line.Contains("_QRCODE_SMALL_"))
            {
                var qrData = ExtractQrData(line, "_QRCODE_SMALL_");
                if (!string.IsNullOrEmpty(qrData))
                {
                    // The small and generic forms use fixed module sizes of 7 and 8 dots, whatever
                    // the data length.
                    WriteQrCode(ms, qrData, 7);
                    continue;
                }
            }
            if (line.Contains("_QRCODE_"))
            {
                var qrData = ExtractQrData(line, "_QRCODE_");
                if (!string.IsNullOrEmpty(qrData))
                {
                    WriteQrCode(ms, qrData, 8);
                    continue;
                }
            }

            // ✅ RENDER every line as a bitmap using the same WPF vector pipeline as digital printing
            // This keeps glyph metrics, bold weights, and centering consistent between
            // HardCopy (ESC/POS) and SoftCopy (ReceiptPreview).
            RenderAndWriteLine(ms, line, pixelWidth, fontScale);
        }

        // Cut paper
        ms.Write(ESC_CUT);

        // The stream now holds the init bytes, every line's commands in order, and the cut.
        return ms.ToArray();
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // LINE RENDERING — Converts a single formatted line into an ESC/POS bitmap
    // ═══════════════════════════════════════════════════════════════════════════

    private static void RenderAndWriteLine(MemoryStream ms, string line, int pixelWidth, double fontScale)
    {
        // ParseSegments always returns at least one segment, so this early return covers an empty
        // list only.
        var segments = ParseSegments(line);
        if (segments.Count == 0)
            return;

        // If the line is just a paper feed command, output a line feed
        if (segments.All(s => s.PaperFeed))
        {
            // A line such as "[P]" parses to one segment with PaperFeed set and no text, which
            // comes out as one feed.
            ms.Write(LF);
            return;
        }

        // Detect layout mode
        // 1. [S] — Same-line: left text + right text on ONE line (Grand Total, Tendered, Change)
        bool hasSameLine = segments.Any(s => s.SameLine);
        bool hasRightAlign = segments.Any(s => s.RightAlign);

        // A line with [S] but no [R], or [R] but no [S], goes to the single-format path.
        if (hasSameLine && hasRightAlign)
        {
            RenderSameLineBitmap(ms, segments, pixelWidth, fontScale);
        }
        else
        {
            RenderNormalLineBitmap(ms, segments, pixelWidth, fontScale);
        }
    }

    private static void RenderNormalLineBitmap(MemoryStream ms, List<LineFormat> segments, int pixelWidth, double fontScale)
    {
        // The whole line is styled by the first segment that has text: its size, weight and
        // alignment apply to all of it, and the texts of all segments are joined. In
        // "[B]Total[R]5.00", "Total" is first, so the whole line is bold and left-aligned.
        var primaryLine = segments.FirstOrDefault(s => !string.IsNullOrEmpty(s.Text)) ?? segments[0];
        var rawText = string.Join("", segments.Select(s => s.Text));
        rawText = OptimizeWordSpacingFor58mm(rawText, pixelWidth);

        if (string.IsNullOrWhiteSpace(rawText))
        {
            ms.Write(LF);
            return;
        }

        // The size comes from the tag of the primary segment only; size tags on later segments
        // have no effect here.
        double fontSize = GetFontSize(primaryLine.FontSize) * fontScale;
        var typeface = new Typeface(new FontFamily(FONT_FAMILY), FontStyles.Normal, ResolveFontWeight(primaryLine.Bold, pixelWidth), ResolveFontStretch(pixelWidth));
        double pixelsPerDip = GetPixelsPerDip();

        var formattedText = new FormattedText(rawText, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black, pixelsPerDip);
        if (pixelWidth <= PIXELS_58MM)
            formattedText.LineHeight = fontSize * LINE_HEIGHT_SCALE_58MM;
        // Wrapping at the paper width means long text flows onto more lines, and the taller Height
        // makes one bitmap hold all of them.
        formattedText.MaxTextWidth = pixelWidth;

        if (primaryLine.CenterAlign) formattedText.TextAlignment = TextAlignment.Center;
        else if (primaryLine.RightAlign) formattedText.TextAlignment = TextAlignment.Right;

        int pad = pixelWidth <= PIXELS_58MM ? LINE_PADDING_58MM : LINE_PADDING_80MM;
        // Example: measured height 33.4 on 80mm paper gives ceil(33.4) + 2 = 36 rows of dots.
        int lineHeight = (int)Math.Ceiling(formattedText.Height) + pad;
        if (lineHeight < 1) lineHeight = 1;

        var drawingVisual = new DrawingVisual();
        using (var dc = drawingVisual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, pixelWidth, lineHeight));
            double startX = 0;
            // Center and right alignment come from TextAlignment inside MaxTextWidth, so the text
            // origin stays at x = 0 for every alignment.
            if (primaryLine.CenterAlign || primaryLine.RightAlign)
                startX = 0; // DIRECTLY MAPPED TO THE XPRINTER BUFFER (0 LEFT SHIFT)

            if (startX < 0) startX = 0;
            dc.DrawText(formattedText, new Point(startX, 0));
        }

        // At 96 DPI one WPF unit is one bitmap pixel, so the bitmap is exactly pixelWidth dots
        // wide; Pbgra32 gives the 4-byte BGRA pixels that WriteBitmapAsRaster reads.
        var rtb = new RenderTargetBitmap(pixelWidth, lineHeight, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(drawingVisual);

        WriteBitmapAsRaster(ms, rtb, pixelWidth);
    }

    private static void RenderSameLineBitmap(MemoryStream ms, List<LineFormat> segments, int pixelWidth, double fontScale)
    {
        // Segments before the first right-aligned one go to the left text. That segment and
        // everything after it go to the right text. The left style comes from the last left
        // segment and the right style from the first right-aligned one.
        string leftText = "";
        string rightText = "";
        var leftSeg = new LineFormat();
        var rightSeg = new LineFormat();
        bool foundRight = false;

        foreach (var seg in segments)
        {
            if (seg.RightAlign && !foundRight)
            {
                foundRight = true;
                rightSeg = seg;
                rightText = seg.Text;
            }
            else if (!foundRight)
            {
                leftSeg = seg;
                leftText += seg.Text;
            }
            else
            {
                rightText += seg.Text;
            }
        }

        // Word spacing is tightened before the right text's leading spaces are trimmed, so a
        // leading run of spaces is kept here and then removed by TrimStart.
        leftText = OptimizeWordSpacingFor58mm(leftText, pixelWidth);
        rightText = OptimizeWordSpacingFor58mm(rightText, pixelWidth);

        double leftFontSize = GetFontSize(leftSeg.FontSize) * fontScale;
        // A right part with no size tag takes the left size, and a larger one is capped to it.
        // With left [L] at 44.41 and right [XL] at 57.09, both print at 44.41 times fontScale.
        double rightFontSize = GetFontSize(rightSeg.FontSize == FontSizeTag.Normal ? leftSeg.FontSize : rightSeg.FontSize) * fontScale;
        if (rightFontSize > leftFontSize)
            rightFontSize = leftFontSize; // Keep right segments aligned with the same visual size as the left ones

        var leftTypeface = new Typeface(new FontFamily(FONT_FAMILY), FontStyles.Normal, ResolveFontWeight(leftSeg.Bold, pixelWidth), ResolveFontStretch(pixelWidth));
        var rightTypeface = new Typeface(new FontFamily(FONT_FAMILY), FontStyles.Normal, ResolveFontWeight(rightSeg.Bold, pixelWidth), ResolveFontStretch(pixelWidth));

        double pixelsPerDip = GetPixelsPerDip();

        var leftFormatted = new FormattedText(leftText, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, leftTypeface, leftFontSize, Brushes.Black, pixelsPerDip);
        // Leading spaces are removed so that measuring and right-anchoring use only the visible
        // text.
        var rightFormatted = new FormattedText(rightText.TrimStart(), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, rightTypeface, rightFontSize, Brushes.Black, pixelsPerDip);

        if (pixelWidth <= PIXELS_58MM)
        {
            leftFormatted.LineHeight = leftFontSize * LINE_HEIGHT_SCALE_58MM;
            rightFormatted.LineHeight = rightFontSize * LINE_HEIGHT_SCALE_58MM;
        }

        int pad = pixelWidth <= PIXELS_58MM ? LINE_PADDING_58MM : LINE_PADDING_80MM;
        // The row is as tall as the taller of the two texts plus the padding, so both texts fit.
        int lineHeight = (int)Math.Ceiling(Math.Max(leftFormatted.Height, rightFormatted.Height)) + pad;
        if (lineHeight < 1) lineHeight = 1;

        var drawingVisual = new DrawingVisual();
        using (var dc = drawingVisual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, pixelWidth, lineHeight));
            dc.DrawText(leftFormatted, new Point(0, 0)); // FLUSH LEFT 

            // Neither text has MaxTextWidth, so each stays on one line; the right text starts at
            // the width minus its measured width and so ends flush with the right edge.
            double rightX = pixelWidth - rightFormatted.Width;
            dc.DrawText(rightFormatted, new Point(rightX, 0));
        }

        var rtb = new RenderTargetBitmap(pixelWidth, lineHeight, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(drawingVisual);

        WriteBitmapAsRaster(ms, rtb, pixelWidth);
    }

    private static void WriteBitmapAsRaster(MemoryStream ms, RenderTargetBitmap rtb, int pixelWidth)
    {
        int width = rtb.PixelWidth;
        int height = rtb.PixelHeight;
        // Pbgra32 uses 4 bytes per pixel with no row padding, so a row is width × 4 bytes.
        int stride = width * 4;
        byte[] pixels = new byte[height * stride];
        rtb.CopyPixels(pixels, stride, 0);

        // Rounds up to whole bytes: 576 dots give 72 bytes and 384 give 48; a 570-dot width would
        // give 72, with its last 6 bits left as zero.
        int bytesPerLine = (width + 7) / 8;

        // GS v 0 — Raster Bit Image (normal mode)
        byte xL = (byte)(bytesPerLine % 256);
        // GS v 0 takes width in bytes and height in dots as little-endian 16-bit pairs; a height
        // of 300 gives yL = 44 and yH = 1.
        byte xH = (byte)(bytesPerLine / 256);
        byte yL = (byte)(height % 256);
        byte yH = (byte)(height / 256);

        // This header is followed by exactly bytesPerLine × height data bytes, row by row from the
        // top.
        ms.Write(new byte[] { 0x1D, 0x76, 0x30, 0x00, xL, xH, yL, yH });

        for (int row = 0; row < height; row++)
        {
            for (int col = 0; col < bytesPerLine; col++)
            {
                byte b = 0;
                for (int bit = 0; bit < 8; bit++)
                {
                    // The most significant bit is the leftmost dot, so pixel col*8 maps to mask
                    // 0x80.
                    int px = col * 8 + bit;
                    if (px < width)
                    {
                        int offset = row * stride + px * 4;
                        // Native WPF Pbgra32 pixels format is in Blue, Green, Red order
                        int blue = pixels[offset];
                        int green = pixels[offset + 1];
                        int red = pixels[offset + 2];
                        
                        // The white background averages 255 and prints no dot; black text and the
                        // darker anti-aliased edge pixels fall below 128 and print.
                        int luminance = (red + green + blue) / 3;
                        // Render anything that is text or alignment border
                        if (luminance < 128)
                            b |= (byte)(0x80 >> bit);
                    }
                }
                ms.WriteByte(b);
            }
        }
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // TABLE RENDERING
    // ═══════════════════════════════════════════════════════════════════════════

    private static bool IsTableRow(string line)
        => line.StartsWith("[TB,", StringComparison.Ordinal) ||
           line.StartsWith("[TB]", StringComparison.Ordinal);

    private static void RenderTableRow(MemoryStream ms, string line, int pixelWidth, double fontScale, bool isLastRow)
    {
        // The first ']' ends the tag. ParseTag reads its comma-separated flags, so "[TB,B,L]"
        // gives a bold, large row; the "TB" token itself matches no flag and is ignored.
        int closeIdx = line.IndexOf(']');
        if (closeIdx < 0) return;

        // For "[TB]2:L;1:R@@TD@@Item@@TD@@5.00", parts[0] is "2:L;1:R" and parts[1] and parts[2]
        // are the two cells.
        string[] parts = line.Substring(closeIdx + 1).Split(TABLE_CELL_SEPARATOR, StringSplitOptions.None);
        var columns = ParseTableSpec(parts[0]);
        // A spec with no valid columns prints nothing for this row.
        if (columns.Count == 0) return;

        var tag = ParseTag(line.Substring(1, closeIdx - 1));

        double fontSize = GetFontSize(tag.FontSize) * fontScale;
        double ppd = GetPixelsPerDip();
        int tableWidth = pixelWidth - TABLE_BORDER;
        int totalFraction = Math.Max(1, columns.Sum(c => c.Item1));

        // Column edges come from cumulative weights, and the last edge is pinned to tableWidth so
        // rounding cannot leave a gap. For "2:L;1:R" at 576 dots: tableWidth 574, edges 0,
        // round(574·2/3) = 383, 574.
        int[] borders = new int[columns.Count + 1];
        borders[0] = 0;
        int runningFraction = 0;
        for (int i = 0; i < columns.Count; i++)
        {
            runningFraction += columns[i].Item1;
            borders[i + 1] = i == columns.Count - 1
                ? tableWidth
                : (int)Math.Round((double)tableWidth * runningFraction / totalFraction);
        }

        // Build FormattedText per cell
        var cellTexts = new List<List<FormattedText>>();
        double maxContentHeight = 0;

        for (int i = 0; i < columns.Count; i++)
        {
            // Cells the row doesn't supply are left empty; parts beyond the column count are
            // ignored.
            string raw = i + 1 < parts.Length ? parts[i + 1] : string.Empty;
            // Wrap width is the column span minus one border and both paddings; for the first
            // column above that is 383 - 0 - 2 - 12 = 369, with a floor of 1.
            int innerWidth = Math.Max(1, borders[i + 1] - borders[i] - TABLE_BORDER - TABLE_CELL_PADDING_X * 2);
            var lineParts  = raw.Split(TABLE_CELL_LINE_BREAK, StringSplitOptions.None);
            var lineTexts  = new List<FormattedText>();
            double totalH  = 0;

            foreach (var lp in lineParts)
            {
                string text   = lp;
                bool   lineBold   = tag.Bold;
                bool   lineItalic = false;

                // Consumes any mix of leading {b} and {i} markers, in any order; markers later in
                // the text are printed literally.
                while (true)
                {
                    if (text.StartsWith("{b}", StringComparison.Ordinal))      { lineBold   = true; text = text[3..]; }
                    else if (text.StartsWith("{i}", StringComparison.Ordinal)) { lineItalic = true; text = text[3..]; }
                    else break;
                }

                // Empty lines become one space so they still measure a full line height and keep
                // their place in the stack.
                if (string.IsNullOrWhiteSpace(text)) text = " ";

                var tf = new Typeface(new FontFamily(FONT_FAMILY),
                    lineItalic ? FontStyles.Italic : FontStyles.Normal,
                    ResolveFontWeight(lineBold, pixelWidth), ResolveFontStretch(pixelWidth));

                var ft = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, tf, fontSize, Brushes.Black, ppd)
                {
                    MaxTextWidth  = innerWidth,
                    TextAlignment = columns[i].Item2
                };
                if (pixelWidth <= PIXELS_58MM) ft.LineHeight = fontSize * LINE_HEIGHT_SCALE_58MM;
                lineTexts.Add(ft);
                totalH += ft.Height;
            }

            cellTexts.Add(lineTexts);
            // The row takes the height of its tallest cell, so shorter cells leave white space
            // below their text.
            maxContentHeight = Math.Max(maxContentHeight, totalH);
        }

        const int HORIZONTAL_MARGIN = TABLE_CELL_PADDING_X; // must match TableCellPaddingX

        int paddingY = 6;
        // Top padding 6, content, and bottom padding 4, plus 2 on the last row to make room for
        // the bottom border. Content 30.2 high gives 6 + 31 + 4 = 41 dots, or 43 on the last row.
        int rowH = paddingY + (int)Math.Ceiling(maxContentHeight) + paddingY - 2 + (isLastRow ? 2 : 0);

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, pixelWidth, rowH));

            // Top border + bottom border (last row only)
            dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, pixelWidth, TABLE_BORDER));
            if (isLastRow)
                dc.DrawRectangle(Brushes.Black, null, new Rect(0, rowH - TABLE_BORDER, pixelWidth, TABLE_BORDER));

            // Vertical borders — always drawn, content fits within pixelWidth
            for (int i = 0; i <= columns.Count; i++)
                dc.DrawRectangle(Brushes.Black, null, new Rect(borders[i], 0, TABLE_BORDER, rowH));

            // DRAW CONTENT INSIDE BORDERS - Left-aligned from borders[i] to avoid right overflow
            for (int i = 0; i < columns.Count; i++)
            {
                // Every cell starts at the same inset from its left border; center and right
                // alignment come from each FormattedText's TextAlignment within its wrap width.
                double x = borders[i] + TABLE_BORDER + HORIZONTAL_MARGIN;
                double y = paddingY;
                foreach (var ft in cellTexts[i])
                {
                    dc.DrawText(ft, new Point(x, y));
                    y += ft.Height;
                }
            }
        }

        var rtb = new RenderTargetBitmap(pixelWidth, rowH, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        WriteBitmapAsRaster(ms, rtb, pixelWidth);
    }

    /// <summary>
    /// The spec is ';'-separated "weight[:align]" entries. Entries whose weight is not a positive
    /// integer are skipped, and a missing or unknown alignment means left, so "3:C;x;1" gives (3,
    /// Center) and (1, Left).
    /// </summary>
    private static List<(int, TextAlignment)> ParseTableSpec(string spec)
    {
        var cols = new List<(int, TextAlignment)>();
        foreach (var raw in spec.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = raw.Split(':');
            if (!int.TryParse(parts[0].Trim(), out int w) || w <= 0) continue;
            var align = (parts.Length > 1 ? parts[1].Trim().ToUpperInvariant() : "L") switch
            {
                "C" => TextAlignment.Center,
                "R" => TextAlignment.Right,
                _   => TextAlignment.Left
            };
            cols.Add((w, align));
        }
        return cols;
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // HELPER METHODS
    // ═══════════════════════════════════════════════════════════════════════════

    private static double GetPixelsPerDip()
    {
        try
        {
            // Reads the horizontal device scale of the main window. With no application or window,
            // no composition target, or any exception, it falls back to 1.0.
            var source = PresentationSource.FromVisual(Application.Current.MainWindow);
            if (source?.CompositionTarget != null)
            {
                var m = source.CompositionTarget.TransformToDevice;
                return m.M11;
            }
        }
        catch { }
        return 1.0;
    }

    private static FontWeight ResolveFontWeight(bool isBold, int pixelWidth)
    {
        if (!isBold) return FontWeights.Normal;
        // Narrow paper uses SemiBold instead of Bold, alongside the condensed stretch below.
        return pixelWidth > PIXELS_58MM ? FontWeights.Bold : FontWeights.SemiBold;
    }

    private static FontStretch ResolveFontStretch(int pixelWidth)
    {
        // Ultra-condensed glyphs fit more characters per line on narrow paper.
        return pixelWidth > PIXELS_58MM ? FontStretches.Normal : FontStretches.UltraCondensed;
    }

    private static void WriteFullWidthSeparator(MemoryStream ms, int pixelWidth)
    {
        // The separator strip is a fixed 29 dots tall and does not follow fontScale.
        int lineHeight = 29;
        var drawingVisual = new DrawingVisual();
        using (var dc = drawingVisual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, pixelWidth, lineHeight));
            double y = (double)(lineHeight - SEPARATOR_THICKNESS) / 2;
            for (int x = 0; x < pixelWidth; x += SEPARATOR_DASH_LENGTH + SEPARATOR_GAP_LENGTH)
            {
                // The last dash is cut short if fewer than 10 dots are left before the edge.
                int segmentWidth = Math.Min(SEPARATOR_DASH_LENGTH, pixelWidth - x);
                if (segmentWidth <= 0)
                    continue;

                dc.DrawRectangle(Brushes.Black, null, new Rect(x, y, segmentWidth, SEPARATOR_THICKNESS));
            }
        }

        var rtb = new RenderTargetBitmap(pixelWidth, lineHeight, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(drawingVisual);
        WriteBitmapAsRaster(ms, rtb, pixelWidth);
    }

    private static string OptimizeWordSpacingFor58mm(string text, int pixelWidth)
    {
        // Only widths at or below 384 dots are changed; wider paper and empty text come back as
        // they were.
        if (pixelWidth > PIXELS_58MM || string.IsNullOrEmpty(text))
            return text;

        var optimized = new StringBuilder(text.Length);
        int index = 0;

        while (index < text.Length)
        {
            if (text[index] != ' ')
            {
                optimized.Append(text[index]);
                index++;
                continue;
            }

            int runStart = index;
            while (index < text.Length && text[index] == ' ')
                index++;

            int runLength = index - runStart;
            if (runLength == 1)
            {
                // A lone space keeps the artwork ratio but collapses into a hairline-thin gap
                // so letterforms stay closer together on narrow receipt printers.
                optimized.Append('\u200A');
            }
            else if (runStart == 0)
            {
                // Preserve explicit leading indentation untouched.
                optimized.Append(' ', runLength);
            }
            else
            {
                // Collapse one visible column out of any explicit double+ space run,
                // while still keeping at least one real blank column.
                optimized.Append(' ', Math.Max(1, runLength - 1));
            }
        }

        return optimized.ToString();
    }

    /// <summary>
    /// Any tag without a case of its own, Normal included, gets the normal size.
    /// </summary>
    private static double GetFontSize(FontSizeTag tag) => tag switch
    {
        FontSizeTag.BL   => FONT_SIZE_BL,
        FontSizeTag.L    => FONT_SIZE_L,
        FontSizeTag.VT   => FONT_SIZE_VT,
        FontSizeTag.XL   => FONT_SIZE_XL,
        FontSizeTag.ThreeXL => FONT_SIZE_3XL,
        _                => FONT_SIZE_NORMAL,
    };

    private static List<LineFormat> ParseSegments(string line)
    {
        // Each tag starts a new segment, and text seen so far is flushed with the previous format.
        // Tags with no text between them don't merge: "[B][C]Hi" gives one centered, non-bold
        // segment. A '[' with no later ']' is kept as literal text.
        var segments = new List<LineFormat>();
        int i = 0;
        var currentFormat = new LineFormat();
        var textBuilder = new StringBuilder();

        while (i < line.Length)
        {
            if (line[i] == '[')
            {
                if (textBuilder.Length > 0)
                {
                    currentFormat.Text = textBuilder.ToString();
                    segments.Add(currentFormat);
                    textBuilder.Clear();
                    currentFormat = new LineFormat();
                }

                int close = line.IndexOf(']', i);
                if (close < 0)
                {
                    textBuilder.Append(line[i]);
                    i++;
                    continue;
                }

                string tag = line.Substring(i + 1, close - i - 1);
                currentFormat = ParseTag(tag);
                i = close + 1;
            }
            else
            {
                textBuilder.Append(line[i]);
                i++;
            }
        }

        // A line holding only tags, such as "[P]", still yields one segment with empty text, so
        // callers can read its flags.
        if (textBuilder.Length > 0 || segments.Count == 0)
        {
            currentFormat.Text = textBuilder.ToString();
            segments.Add(currentFormat);
        }

        return segments;
    }

    private static LineFormat ParseTag(string tagContent)
    {
        var fmt = new LineFormat();

        var parts = tagContent.Split(',');
        foreach (var part in parts)
        {
            // Tokens are case-insensitive; unknown ones are ignored, and if there are several size
            // tokens the last one wins.
            switch (part.Trim().ToUpper())
            {
                case "B": fmt.Bold = true; break;
                case "C": fmt.CenterAlign = true; break;
                case "R": fmt.RightAlign = true; break;
                case "S": fmt.SameLine = true; break;
                case "P": fmt.PaperFeed = true; break;
                case "BL": fmt.FontSize = FontSizeTag.BL; break;
                case "L": fmt.FontSize = FontSizeTag.L; break;
                case "VT": fmt.FontSize = FontSizeTag.VT; break;
                case "XL": fmt.FontSize = FontSizeTag.XL; break;
                case "3XL": fmt.FontSize = FontSizeTag.ThreeXL; break;
            }
        }

        return fmt;
    }

    private static string ExtractQrData(string line, string prefix)
    {
        // Finds the first occurrence of the marker; everything after it, trimmed, is the payload,
        // and text before it is discarded.
        int idx = line.IndexOf(prefix);
        return idx >= 0 ? line.Substring(idx + prefix.Length).Trim() : "";
    }

    private const int COMPACT_QR_MAX_DOTS = 246;
    private const int COMPACT_QR_MAX_MODULE = 6;
    private const int COMPACT_QR_MIN_MODULE = 3;

    /// <summary>
    /// Pick a QR module size (dots) so the whole code fits in the paper budget (~246 dots).
    /// </summary>
    private static int ResolveCompactQrModuleSize(string data)
    {
        try
        {
            using var qrGenerator = new QRCoder.QRCodeGenerator();
            using var qrCodeData = qrGenerator.CreateQrCode(data, QRCoder.QRCodeGenerator.ECCLevel.M, forceUtf8: false);
            // A version-v symbol is 17 + 4v modules wide. Version 3 has 29 modules: 246/29 = 8,
            // clamped to 6. Version 10 has 57: 246/57 = 4. Version 20 has 97: 2, raised to the
            // floor of 3. Any generation failure gives 6.
            int modules = 17 + 4 * qrCodeData.Version;
            int fromBudget = (int)Math.Floor((double)COMPACT_QR_MAX_DOTS / modules);
            return Math.Clamp(fromBudget, COMPACT_QR_MIN_MODULE, COMPACT_QR_MAX_MODULE);
        }
        catch
        {
            return COMPACT_QR_MAX_MODULE;
        }
    }

    private static void WriteQrCode(MemoryStream ms, string data, int moduleSize = 8)
    {
        if (string.IsNullOrEmpty(data))
            return;

        // The data is sent as ASCII, so any character outside ASCII is replaced before it reaches
        // the printer.
        var qrBytes = Encoding.ASCII.GetBytes(data);
        // The store command's length covers the data plus its 3 leading bytes, as a little-endian
        // 16-bit value; 120 data bytes give pL = 123, so pLl = 123 and pLh = 0.
        int pL = qrBytes.Length + 3;
        byte pLl = (byte)(pL % 256);
        byte pLh = (byte)(pL / 256);

        ms.Write(ESC_ALIGN_CENTER);
        ms.Write(new byte[] { 0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00 });
        // Module size is the dot width of one QR module, taken from the caller.
        ms.Write(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, (byte)moduleSize });
        ms.Write(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x31 }); // Error correction level M
        // The data is stored in the printer's symbol buffer first; the print command after it
        // draws the stored symbol.
        ms.Write(new byte[] { 0x1D, 0x28, 0x6B, pLl, pLh, 0x31, 0x50, 0x30 });
        ms.Write(qrBytes);
        ms.Write(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30 });
        // The line feed ends the QR output, and left alignment is restored for the following
        // output.
        ms.Write(LF);
        ms.Write(ESC_ALIGN_LEFT);
    }
}
