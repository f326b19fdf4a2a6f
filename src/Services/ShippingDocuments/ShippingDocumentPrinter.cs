/*
 * Decodes a base64 PDF shipping document and either opens it in the system's default viewer or
 * rasterizes each page into a TSPL label job. PrintToLabelPrinterAsync validates and decodes, then
 * runs RenderPdfToTsplAsync on the thread pool; that method renders, scales and rotates every page
 * and hands each bitmap to BuildTsplPage. SendAsync then routes the payloads to a COM-port
 * Bluetooth loop, SendUsbAsync or SendTcpAsync by printer type. A per-printer paper size is stored
 * in a JSON file in the local app folder, read and rewritten under one static lock. Undecodable or
 * unreadable PDFs raise ShippingDocumentPdfException, and delivery or file failures raise
 * ShippingDocumentOutputException.
 */
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Models.ShippingDocuments;
using Ralvelia.Utils;

namespace Ralvelia.Services.ShippingDocuments;

/// <summary>
/// In phiếu vận đơn: render PDF bằng WinRT (PdfDocument) → bitmap 1-bit → lệnh TSPL → máy in tem LAN/USB/Bluetooth.
/// </summary>
public static class ShippingDocumentPrinter
{
    /// <summary>Khổ tem hỗ trợ: key lưu cấu hình → khổ tem vật lý.</summary>
    public static readonly IReadOnlyDictionary<string, ShippingLabelSize> PaperSizes =
        new Dictionary<string, ShippingLabelSize>
        {
            ["A7"] = ShippingLabelSize.A7,
            ["A6"] = ShippingLabelSize.A6,
            ["A5"] = ShippingLabelSize.A5
        };
    
    /// <summary>Menu chọn khổ giấy tem.</summary>
    public static readonly IReadOnlyList<ShippingDocumentChoice> PaperOptions = new List<ShippingDocumentChoice>
    {
        new("A7", "A7 (74×105)"),
        new("A6", "A6 (100×150)"),
        new("A5", "A5 (148×210)")
    };

    /// <summary>
    /// Label millimetres are multiplied by this to get printer dots (about 203 dpi), e.g. a 100 mm
    /// width becomes 800 dots.
    /// </summary>
    private const int DotsPerMm = 8;
    /// <summary>
    /// Compared against the 0–255 weighted gray computed in BuildTsplPage. Pixels at or above it
    /// stay white, so raising the value turns more light-gray content black.
    /// </summary>
    private const int BlackThreshold = 150; // < 150 độ sáng ⇒ điểm đen

    /// <summary>
    /// Serializes the read-modify-write of the paper file between LoadPrinterPaper and
    /// SavePrinterPaper across threads of this process.
    /// </summary>
    private static readonly object PaperFileLock = new();
    private static string PaperFilePath =>
        Path.Combine(AppEnvironment.LocalFolder, "shipping-label-paper.json");

    private static string PaperKey(PrinterLabelSetting setting) =>
        (setting.ip ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Never returns null: a missing file, a JSON null, or any read or parse exception all give an
    /// empty map. It takes no lock itself, and both callers hold PaperFileLock around it.
    /// </summary>
    private static Dictionary<string, string> ReadPaperFile()
    {
        try
        {
            if (File.Exists(PaperFilePath))
                return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(
                           File.ReadAllText(PaperFilePath))
                       ?? new Dictionary<string, string>();
        }
        catch (Exception)
        {
            /* file hỏng ⇒ coi như chưa lưu */
        }

        return new Dictionary<string, string>();
    }
    
    /// <summary>Khổ giấy tem (A7/A6/A5) đã lưu cho máy in này; null nếu chưa lưu.</summary>
    public static string? LoadPrinterPaper(PrinterLabelSetting setting)
    {
        lock (PaperFileLock)
        {
            // A stored value is returned only if it is still a key of PaperSizes, so an entry such
            // as "A4" left in the file reads back as null.
            return ReadPaperFile().TryGetValue(PaperKey(setting), out var paper)
                   && PaperSizes.ContainsKey(paper)
                ? paper
                : null;
        }
    }

    /// <summary>
    /// Stores a known paper key for this printer. A null or unrecognized value removes the
    /// printer's entry instead of being saved. The whole file is rewritten, and any failure is
    /// swallowed.
    /// </summary>
    public static void SavePrinterPaper(PrinterLabelSetting setting, string? paper)
    {
        lock (PaperFileLock)
        {
            try
            {
                // Reading first and writing the full map back keeps entries saved for other
                // printers.
                var data = ReadPaperFile();
                if (paper is not null && PaperSizes.ContainsKey(paper))
                    data[PaperKey(setting)] = paper;
                else
                    data.Remove(PaperKey(setting));
                // The local folder may not exist yet on first save, and WriteAllText would fail
                // without it.
                Directory.CreateDirectory(Path.GetDirectoryName(PaperFilePath)!);
                File.WriteAllText(PaperFilePath, System.Text.Json.JsonSerializer.Serialize(data));
            }
            catch (Exception)
            {
                /* không ghi được chỉ mất mặc định lần sau */
            }
        }
    }

    /// <summary>
    /// Khổ tem theo loại phiếu:
    /// - TikTok: A5 nếu chọn khổ A5, còn lại A6;
    /// - Shopee: phiếu NORMAL_AIR_WAYBILL / NORMAL_JOB_AIR_WAYBILL = A5, còn lại A6;
    /// - sàn khác: A6.
    /// </summary>
    public static ShippingLabelSize GetLabelSize(
        string source,
        ShippingDocumentOptions options) => source switch
        {
            "TIKTOK" => options.TiktokDocumentSize == "A5"
                ? ShippingLabelSize.A5
                : ShippingLabelSize.A6,
            "SHOPEE" when options.ShopeeDocumentType is "NORMAL_AIR_WAYBILL" or "NORMAL_JOB_AIR_WAYBILL"
                => ShippingLabelSize.A5,
            "SHOPEE" => ShippingLabelSize.A6,
            _ => ShippingLabelSize.A6
        };

    /// <summary>Mô tả cổng in tem (Bluetooth / USB / LAN) kèm địa chỉ; null nếu chưa cài máy in.</summary>
    public static string? DescribeLabelPrinter(PrinterLabelSetting? setting)
    {
        // A blank address counts as no printer at all, matching the check in GetLabelPrinters and
        // PrintToLabelPrinterAsync.
        if (setting is null || string.IsNullOrWhiteSpace(setting.ip))
            return null;

        var address = setting.ip.Trim();

        // A type that cannot be determined (null) falls through to the LAN branch, as SendAsync
        // also treats it.
        var printerType = GetLabelType(setting);
        return printerType switch
        {
            PrinterLabelType.BLUETOOTH_XPRINTER => $"Bluetooth · {address}",
            PrinterLabelType.USB_XPRINTER => $"USB · {address}",
            _ => $"LAN · {address}:{(string.IsNullOrWhiteSpace(setting.port) ? "9100" : setting.port.Trim())}"
        };
    }

    /// <summary>
    /// The stored enum wins. Otherwise the string name is parsed with the case-sensitive TryParse
    /// overload, and a null or unmatched string yields null.
    /// </summary>
    private static PrinterLabelType? GetLabelType(PrinterLabelSetting setting)
        => (setting.printerLabelTypeEnum ?? (Enum.TryParse(setting.printerLabelType, out PrinterLabelType t) ? t : null));

    /// <summary>
    /// Builds the printer picker list: the main printer first under id "main", then each usable
    /// additional printer. Entries with no address are left out.
    /// </summary>
    public static List<ShippingLabelPrinterChoice> GetLabelPrinters(
        PrinterLabelSetting? mainSetting,
        IEnumerable<AdditionPrinterLabelSetting?>? additionSettings)
    {
        var choices = new List<ShippingLabelPrinterChoice>();

        if (mainSetting is not null && !string.IsNullOrWhiteSpace(mainSetting.ip))
        {
            choices.Add(new ShippingLabelPrinterChoice(
                "main",
                "Máy in tem chính",
                DescribeLabelPrinter(mainSetting) ?? string.Empty,
                mainSetting));
        }

        // i counts every entry, including null and skipped ones, so names and fallback ids follow
        // input position. If the second entry has no address, the third still becomes "Máy in tem
        // thêm 3" / "addition-3".
        var i = 0;
        foreach (var setting in additionSettings ?? Array.Empty<AdditionPrinterLabelSetting?>())
        {
            i++;
            if (setting is null || string.IsNullOrWhiteSpace(setting.ip))
                continue;
            // The converted setting is both described and carried in the choice, so printing later
            // uses the same values shown to the user.
            var label = setting.AsPrinterLabelSetting();
            choices.Add(new ShippingLabelPrinterChoice(
                $"addition-{setting.id?.ToString() ?? i.ToString()}",
                string.IsNullOrWhiteSpace(setting.name) ? $"Máy in tem thêm {i}" : setting.name.Trim(),
                DescribeLabelPrinter(label) ?? string.Empty,
                label));
        }

        return choices;
    }

    /// <summary>
    /// Blank names get a default. Every character other than ASCII letters, digits, '-', '.' and
    /// '_' becomes '_', which also removes path separators. ".pdf" is appended unless present, e.g.
    /// "đơn 01" becomes "__n_01.pdf".
    /// </summary>
    private static string SafeFileName(string fileName)
    {
        var safeName = string.IsNullOrWhiteSpace(fileName) ? "phieu-van-don.pdf" : fileName;
        safeName = new string(safeName.Select(c =>
                char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'
                    ? c
                    : '_')
            .ToArray());
        return safeName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            ? safeName
            : safeName + ".pdf";
    }

    /// <summary>
    /// Decoding errors are reported as a PDF problem before any file is touched. The file goes to a
    /// fixed folder under the temp path and overwrites an earlier file with the same sanitized
    /// name.
    /// </summary>
    public static async Task OpenPdfAsync(ShippingDocument document)
    {
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(document.ContentBase64);
        }
        catch (FormatException ex)
        {
            throw new ShippingDocumentPdfException(ex.Message);
        }

        try
        {
            var folder = Path.Combine(Path.GetTempPath(), "Jalnoro", "shipping-documents");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, SafeFileName(document.FileName));
            await File.WriteAllBytesAsync(path, bytes);
            // Shell execute is required so the .pdf path opens in its associated application
            // rather than being started as a program.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any folder, write or launch failure is wrapped with the system message appended.
            throw new ShippingDocumentOutputException("Không mở được file PDF. (" + ex.Message + ")");
        }
    }
    
    /// <summary>
    /// Returns the number of pages sent, one TSPL payload per PDF page. The printer check comes
    /// before decoding, so a missing printer is reported even for a bad document.
    /// </summary>
    public static async Task<int> PrintToLabelPrinterAsync(
        ShippingDocument document,
        PrinterLabelSetting setting,
        ShippingLabelSize size)
    {
        if (setting is null || string.IsNullOrWhiteSpace(setting.ip))
            throw new ShippingDocumentOutputException("Chưa cài máy in tem nhãn (Menu → Cài đặt máy in tem nhãn).");

        byte[] pdf;
        try
        {
            pdf = Convert.FromBase64String(document.ContentBase64);
        }
        catch (FormatException ex)
        {
            throw new ShippingDocumentPdfException(ex.Message);
        }

        // An unset reversePaper is treated as normal direction.
        var reversePaper = setting.reversePaper ?? false;
        // Render PDF WinRT + encode TSPL chạy nền để không treo UI.
        var payloads = await Task.Run(() => RenderPdfToTsplAsync(pdf, size, reversePaper));
        // Sending starts only after every page has rendered, so a failure on any page prints
        // nothing.
        await SendAsync(setting, payloads);
        return payloads.Count;
    }

    private static async Task<List<byte[]>> RenderPdfToTsplAsync(
        byte[] pdf,
        ShippingLabelSize size,
        bool reversePaper)
    {
        // Label size in dots, e.g. 100×150 mm gives 800×1200.
        var widthDots = size.Width * DotsPerMm;
        var heightDots = size.Height * DotsPerMm;
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        await stream.WriteAsync(pdf.AsBuffer());
        // Writing leaves the stream position at the end, so it is rewound for LoadFromStreamAsync
        // to read from the start.
        stream.Seek(0);
        Windows.Data.Pdf.PdfDocument document;
        try
        {
            // Any load failure (corrupt or unsupported data) becomes ShippingDocumentPdfException.
            document = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(stream);
        }
        catch (Exception ex)
        {
            throw new ShippingDocumentPdfException(ex.Message);
        }

        if (document.PageCount == 0)
            throw new ShippingDocumentPdfException("PDF không có trang nào");

        var pages = new List<byte[]>();
        for (uint pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
        {
            // Each page object is disposed at the end of its iteration.
            using var page = document.GetPage(pageIndex);
            var pageWidth = page.Size.Width;
            var pageHeight = page.Size.Height;
            if (pageWidth <= 0 || pageHeight <= 0)
                throw new ShippingDocumentPdfException("Kích thước trang PDF không hợp lệ");

            // Xoay trang 90° nếu khổ nội dung lệch chiều so với tem.
            var rotated = (pageWidth > pageHeight) != (widthDots > heightDots);
            var boxWidth = rotated ? heightDots : widthDots;
            var boxHeight = rotated ? widthDots : heightDots;
            // Fits the page inside the box while keeping its aspect ratio: a 500×600 page in an
            // 800×1200 box gives scale = min(1.6, 2.0) = 1.6, so it renders at 800×960.
            var scale = Math.Min((double)boxWidth / pageWidth, (double)boxHeight / pageHeight);
            // Floor keeps the render within the box, and Max keeps each side at least one pixel
            // for very small scales.
            var renderWidth = (int)Math.Max(1, Math.Floor(pageWidth * scale));
            var renderHeight = (int)Math.Max(1, Math.Floor(pageHeight * scale));

            using var pageStream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(
                pageStream,
                new Windows.Data.Pdf.PdfPageRenderOptions
                {
                    DestinationWidth = (uint)renderWidth,
                    DestinationHeight = (uint)renderHeight,
                    BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
                });
            pageStream.Seek(0);

            // Converts to Bgra32 so BuildTsplPage can read four bytes per pixel in B, G, R, A
            // order. OnLoad decodes all pixels before pageStream is disposed.
            BitmapSource img = new FormatConvertedBitmap(
                BitmapDecoder.Create(
                    pageStream.AsStream(),
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad).Frames[0],
                System.Windows.Media.PixelFormats.Bgra32,
                null,
                0);
            var actualWidth = img.PixelWidth;
            var actualHeight = img.PixelHeight;
            // If the decoded size differs from the requested one, it is stretched back so later
            // sizing and centering work on the computed dimensions.
            if (actualWidth != renderWidth || actualHeight != renderHeight)
                img = new TransformedBitmap(img, new ScaleTransform(
                    (double)renderWidth / actualWidth,
                    (double)renderHeight / actualHeight));
            // Rotation happens after scaling, turning the fitted landscape render into the label's
            // orientation. WPF's positive angle turns it clockwise.
            if (rotated)
                img = new TransformedBitmap(img, new RotateTransform(90));

            pages.Add(BuildTsplPage(img, size, widthDots, heightDots, reversePaper));
        }
        return pages;
    }

    /// <summary>
    /// Converts one page bitmap into a complete TSPL job. The 1-bit buffer always covers the whole
    /// label; the image is centered, cropped to the label, and framed by the setup commands and a
    /// PRINT command.
    /// </summary>
    private static byte[] BuildTsplPage(BitmapSource bitmap, ShippingLabelSize size, int labelWidth, int labelHeight, bool reversePaper)
    {
        // Anything wider or taller than the label is cut from the right or bottom, since copying
        // starts at pixel 0.
        var contentWidth = Math.Min(bitmap.PixelWidth, labelWidth);
        var contentHeight = Math.Min(bitmap.PixelHeight, labelHeight);
        var sourceStride = bitmap.PixelWidth * 4;
        var pixels = new byte[bitmap.PixelHeight * sourceStride];
        bitmap.CopyPixels(pixels, sourceStride, 0);

        // Centering offsets, e.g. 800×960 content on an 800×1200 label gives left 0 and top 120.
        var left = (labelWidth - contentWidth) / 2;
        var top = (labelHeight - contentHeight) / 2;
        // Rows are padded to whole bytes: 800 dots need 100 bytes, 801 need 101.
        var bytesPerRow = (labelWidth + 7) / 8;
        var bitmapRows = new byte[bytesPerRow * labelHeight];
        // TSPL BITMAP: bit 0 là điểm đen; nền trắng nên khởi tạo toàn bộ bit 1.
        Array.Fill(bitmapRows, (byte)0xFF);

        for (var sourceY = 0; sourceY < contentHeight; sourceY++)
        {
            var sourceRow = sourceY * sourceStride;
            var targetRow = (sourceY + top) * bytesPerRow;
            for (var sourceX = 0; sourceX < contentWidth; sourceX++)
            {
                var sourceIndex = sourceRow + sourceX * 4;
                var b = pixels[sourceIndex];
                var g = pixels[sourceIndex + 1];
                var r = pixels[sourceIndex + 2];
                // Integer luma with weights 0.299/0.587/0.114, ignoring alpha. Pure red (255,0,0)
                // gives 76 and prints black; yellow (255,255,0) gives 225 and stays white.
                var gray = (r * 299 + g * 587 + b * 114) / 1000;
                if (gray >= BlackThreshold)
                    continue;

                var x = sourceX + left;
                // The most significant bit is the leftmost dot. For x = 10 the byte is 1 and the
                // mask 0x80 >> 2 = 0x20 is cleared.
                bitmapRows[targetRow + (x >> 3)] &= (byte)~(0x80 >> (x & 7));
            }
        }

        // SIZE and GAP set the label and a 2 mm gap, and DIRECTION 0 versus 1 turns output by 180°
        // for reversed paper. CLS clears the image buffer, and BITMAP places the raw rows at the
        // origin in mode 0 (overwrite). Its width is given in bytes and its height in dots.
        var header = new StringBuilder()
            .Append($"SIZE {size.Width} mm,{size.Height} mm\r\n")
            .Append("GAP 2 mm,0 mm\r\n")
            .Append(reversePaper ? "DIRECTION 0,0\r\n" : "DIRECTION 1,0\r\n")
            .Append("REFERENCE 0,0\r\n")
            .Append("CLS\r\n")
            .Append($"BITMAP 0,0,{bytesPerRow},{labelHeight},0,")
            .ToString();
        // The binary rows sit directly after the ASCII header. Their length must equal bytesPerRow
        // × labelHeight as declared in BITMAP. The trailer's line break closes the data, and PRINT
        // 1,1 prints one copy.
        var headerBytes = Encoding.ASCII.GetBytes(header);
        var trailer = Encoding.ASCII.GetBytes("\r\nPRINT 1,1\r\n");
        var payload = new byte[headerBytes.Length + bitmapRows.Length + trailer.Length];
        Buffer.BlockCopy(headerBytes, 0, payload, 0, headerBytes.Length);
        Buffer.BlockCopy(bitmapRows, 0, payload, headerBytes.Length, bitmapRows.Length);
        Buffer.BlockCopy(trailer, 0, payload, headerBytes.Length + bitmapRows.Length, trailer.Length);
        return payload;
    }

    /// <summary>
    /// Dispatches by printer type: Bluetooth and USB have their own paths, and LAN, unknown or
    /// unparseable types go to TCP. Negative or missing waits become 0, and delays are in
    /// milliseconds.
    /// </summary>
    private static async Task SendAsync(PrinterLabelSetting setting, List<byte[]> payloads)
    {
        var address = setting.ip.Trim();
        var waitEach = Math.Max(0, setting.waitTimeEachLabel ?? 0);
        var labelType = GetLabelType(setting);

        // Each page is a separate call that passes the address to the COM helper at 9600 baud. The
        // first failed page throws, while pages already sent have been printed.
        if (labelType == PrinterLabelType.BLUETOOTH_XPRINTER)
        {
            // Bluetooth qua cổng COM, 9600 baud.
            for (var i = 0; i < payloads.Count; i++)
            {
                if (i > 0 && waitEach > 0)
                    await Task.Delay(waitEach);
                var sent = await BluetoothPrinterHelper.SendBytesViaComPort(address, payloads[i], 9600);
                if (!sent)
                    throw new ShippingDocumentOutputException(
                        $"Không kết nối được máy in tem Bluetooth {address}. Kiểm tra máy in đã ghép đôi và đang bật.");
            }

            return;
        }

        if (labelType == PrinterLabelType.USB_XPRINTER)
        {
            await SendUsbAsync(address, payloads, waitEach);
            return;
        }
        
        await SendTcpAsync(address, setting.port, payloads, waitEach,
            setting.waitTimeBeforeClosed ?? 0);
    }

    /// <summary>
    /// Resolves a Windows printer name by trying candidates with the first page, then sends the
    /// remaining pages only to the name that accepted it.
    /// </summary>
    private static async Task SendUsbAsync(string address, List<byte[]> payloads, int waitEach)
    {
        // Installed printers are filtered through HelperForPrinter.IsVirtualWindowsPrinter, and
        // discovered USB printers are added unfiltered.
        var installed = PrinterSettings.InstalledPrinters
            .Cast<string>()
            .Where(p => !HelperForPrinter.IsVirtualWindowsPrinter(p))
            .ToList();
        var detected = await PrinterDiscoveryService.FindUsbPrintersAsync();

        // A blank address, one equal to AppConfig.usb_printer_type, or "USB" followed by digits
        // (e.g. "USB001") tries every candidate, installed printers first. Otherwise only names
        // equal to or containing the address, either way, are tried, exact match first, with the
        // raw address last; "Label" matches "Label (copy 1)".
        var namesToTry = string.IsNullOrWhiteSpace(address)
                         || address.Equals(AppConfig.usb_printer_type, StringComparison.OrdinalIgnoreCase)
                         || (address.StartsWith("USB", StringComparison.OrdinalIgnoreCase)
                             && address.Length > 3 && address[3..].All(char.IsDigit))
            ? installed.Concat(detected)
            : installed
                .Concat(detected)
                .Where(p => p.Equals(address, StringComparison.OrdinalIgnoreCase)
                            || p.Contains(address, StringComparison.OrdinalIgnoreCase)
                            || address.Contains(p, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(p => p.Equals(address, StringComparison.OrdinalIgnoreCase))
                .Append(address);

        string? resolved = null;
        // Blank names are skipped, and names differing only in case are tried once.
        foreach (var name in namesToTry.Where(p => !string.IsNullOrWhiteSpace(p))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // This probe is also the real send of page 1, which is why the loop below starts at
            // index 1.
            var sent = await Task.Run(() => RawPrinterHelper.SendBytesToPrinter(name, payloads[0], out _));
            if (!sent)
                continue;

            resolved = name;
            break;
        }

        if (resolved is null)
            throw new ShippingDocumentOutputException(
                $"Không gửi được lệnh in tới máy in tem USB {address}. Kiểm tra cáp USB và driver máy in.");

        for (var i = 1; i < payloads.Count; i++)
        {
            if (waitEach > 0)
                await Task.Delay(waitEach);

            var err = 0;
            // The error code reaches err through the lambda's out argument. A failure here aborts
            // the job after earlier pages were printed.
            var ok = await Task.Run(() => RawPrinterHelper.SendBytesToPrinter(resolved, payloads[i], out err));
            if (!ok)
                throw new ShippingDocumentOutputException(
                    $"Máy in tem USB {resolved} ngừng nhận lệnh ở trang {i + 1} (mã lỗi {err}).");
        }
    }
    
    private static async Task SendTcpAsync(string address, string? port, List<byte[]> payloads, int waitEach, int waitBeforeClosed)
    {
        // The port falls back to 9100 when missing, non-numeric or not positive.
        var portValue = int.TryParse(port, out var parsed) && parsed > 0 ? parsed : 9100;
        var host = address
            .Replace("http://", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("https://", string.Empty, StringComparison.OrdinalIgnoreCase)
            .TrimEnd('/');

        // The configured port comes first, with duplicates removed: port "9101" gives [9101,
        // 9100], and a blank port gives [9100, 9101].
        var portsToTry = new[] { portValue, 9100, 9101 }.Distinct().ToList();
        string? lastError = null;

        foreach (var tryPort in portsToTry)
        {
            // Each port attempt uses a new client, disposed by the using block whether it
            // connects, fails or throws.
            var client = new System.Net.Sockets.TcpClient { SendTimeout = 15000 };
            using (client)
            {
                try
                {
                    // Each connect is limited to 5 seconds. A timeout is recorded as a readable
                    // message and the next port is tried.
                    using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    await client.ConnectAsync(host, tryPort, connectCts.Token);
                }
                catch (Exception connectEx)
                {
                    lastError = connectEx is OperationCanceledException ? "quá thời gian kết nối" : connectEx.Message;
                    continue;
                }

                // Once connected, no other port is tried: a write failure throws at once, so a
                // partly printed job is never resent elsewhere.
                try
                {
                    using var stream = client.GetStream();
                    for (var i = 0; i < payloads.Count; i++)
                    {
                        if (i > 0 && waitEach > 0)
                            await Task.Delay(waitEach);

                        await stream.WriteAsync(payloads[i]);
                        await stream.FlushAsync();
                    }

                    // Keeps the socket open at least 300 ms, or longer if configured, after the
                    // last flush before disposing it.
                    await Task.Delay(Math.Max(waitBeforeClosed, 300));
                    return;
                }
                catch (Exception ex)
                {
                    throw new ShippingDocumentOutputException(
                        $"Mất kết nối máy in tem {host}:{tryPort} khi đang in. ({ex.Message})");
                }
            }
        }

        // Reached only when no port accepted a connection. The message lists the ports tried and
        // the last connect error.
        throw new ShippingDocumentOutputException(
            $"Không kết nối được máy in tem {host} (cổng {string.Join(", ", portsToTry)}). ({lastError})");
    }
}
