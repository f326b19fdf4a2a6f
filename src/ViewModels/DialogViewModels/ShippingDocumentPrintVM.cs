using System.Collections.ObjectModel;
using Ralvelia.Models;
using Ralvelia.Models.ShippingDocuments;
using Ralvelia.Services;
using Ralvelia.Services.ShippingDocuments;
using Ralvelia.State;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvelia.ViewModels.DialogViewModels;

/// <summary>
/// VM dialog "In phiếu vận đơn": chọn tùy chọn bản in, máy in tem và khổ giấy,
/// rồi in ra máy in tem hoặc mở file PDF, sau đó hiển thị kết quả.
/// </summary>
public partial class ShippingDocumentPrintVM : ObservableObject
{
    private const string GroupShopeeType = "shopeeType";
    private const string GroupTiktokType = "tiktokType";
    private const string GroupTiktokSize = "tiktokSize";
    private const string GroupPrinter = "printer";
    private const string GroupPaper = "paper";

    /// <summary>Nhãn khổ giấy theo phiếu, khi không chọn khổ giấy riêng.</summary>
    private const string ByDocumentLabel = "Theo khổ phiếu";

    /// <summary>Chip tùy chọn giữ mặc định của API.</summary>
    private const string DefaultLabel = "Mặc định";

    /// <summary>Lỗi "nên đợi": đơn vừa xác nhận, sàn chưa tạo xong vận đơn.</summary>
    private static readonly HashSet<string> NotReadyErrors = new()
    {
        "ORDER_NOT_ARRANGED",
        "DOCUMENT_NOT_READY",
    };

    /// <summary>
    /// Printer key of the last printer the operator chose, session-wide.
    /// </summary>
    private static string? _lastPrinterKey;

    /// <summary>
    /// Last-used dialog options, session-wide defaults.
    /// </summary>
    private static ShippingDocumentOptions _lastOptions = ShippingDocumentOptions.Default;

    private readonly string _dialogIdentifier;

    /// <summary>
    /// Sau lần lấy phiếu đầu trả lỗi chưa sẵn sàng, đợi ngần này (ms) rồi lấy lại một lần nữa.
    /// </summary>
    private readonly int? _retryNotReadyAfterMs;
    private readonly ShippingDocumentOrderRef _ref;

    /// <summary>Danh sách máy in tem nhãn đã cài.</summary>
    private readonly List<ShippingLabelPrinterChoice> _printers;

    /// <summary>Khổ giấy lưu trên cài đặt máy in đang chọn (null = theo khổ phiếu).</summary>
    private string? _printerPaper;

    private ShippingDocumentOptions _options;

    public ShippingDocumentPrintVM(MerchantOrder order, string dialogIdentifier, int? retryNotReadyAfterMs = null)
    {
        _dialogIdentifier = dialogIdentifier;
        _retryNotReadyAfterMs = retryNotReadyAfterMs;
        _ref = ShippingDocumentApi.ToOrderRef(order);
        // Options start from the session-wide last choice, not from fixed defaults.
        _options = _lastOptions;
        // Any source other than SHOPEE, including unknown ones, gets the TikTok option chips.
        IsShopee = _ref.Source == "SHOPEE";
        (MarketplaceName, MarketplaceColor) = _ref.Source switch
        {
            "SHOPEE" => ("Shopee", "#EE4D2D"),
            "TIKTOK" => ("TikTok Shop", "#111111"),
            // Nguồn lạ: màu trung tính, hiện nguyên mã sàn ở tiêu đề.
            _ => (_ref.Source, "#666666"),
        };
        OrderIdText = "#" + _ref.OrderId;

        GlobalCurrentUserState userState = GlobalCurrentUserState.Instance;
        // The printer list is read once, when the dialog opens. Printers installed later appear
        // only in a new dialog.
        _printers = ShippingDocumentPrinter.GetLabelPrinters(userState.PrinterLabelSetting, userState.AdditionPrinterLabelSettings);

        // Mỗi sàn chỉ hiển thị nhóm chip tùy chọn của sàn đó.
        if (IsShopee)
        {
            AddChips(ShopeeTypeChips, GroupShopeeType, ShippingDocumentApi.ShopeeDocumentTypeOptions, _options.ShopeeDocumentType);
        }
        else
        {
            AddChips(TiktokTypeChips, GroupTiktokType, ShippingDocumentApi.TiktokDocumentTypeOptions, _options.TiktokDocumentType);
            AddChips(TiktokSizeChips, GroupTiktokSize, ShippingDocumentApi.TiktokDocumentSizeOptions, _options.TiktokDocumentSize);
        }

        // The printer remembered from the session is used only if it is still installed. Otherwise
        // the first printer is used, or none when the list is empty.
        string? selectedPrinter = _printers.Any(p => p.Key == _lastPrinterKey) ? _lastPrinterKey : _printers.FirstOrDefault()?.Key;
        foreach (ShippingLabelPrinterChoice printer in _printers)
        {
            PrinterChips.Add(new ShippingDocumentChip(GroupPrinter, printer.Key, printer.Name) { IsSelected = printer.Key == selectedPrinter });
        }
        LoadPrinterPaper();
        RefreshInfo();
    }

    /// <summary>
    /// Mở dialog qua <see cref="DialogHost"/>. Lỗi mở thì bỏ qua, không chặn thao tác chính.
    /// </summary>
    public static async Task ShowAsync(MerchantOrder order, string dialogIdentifier, int? retryNotReadyAfterMs = null)
    {
        // Orders that cannot be printed return without showing anything.
        if (!ShippingDocumentApi.IsPrintable(order))
        {
            return;
        }
        var vm = new ShippingDocumentPrintVM(order, dialogIdentifier, retryNotReadyAfterMs);
        var dialog = new Ralvelia.Views.Dialogs.ShippingDocumentPrintDialog { DataContext = vm };
        try
        {
            await DialogHost.Show(dialog, dialogIdentifier, (_, args) =>
            {
                // Đang in/đang tải thì không cho đóng.
                if (vm.IsLoading)
                {
                    // Blocks closing during the fetch, the retry wait and printing.
                    args.Cancel();
                }
            });
        }
        catch (Exception)
        {
            // Không có DialogHost tương ứng: bỏ qua.
        }
    }

    public bool IsShopee { get; }
    public bool IsTiktok => !IsShopee;

    /// <summary>Tên sàn của đơn và màu nhấn tương ứng.</summary>
    public string MarketplaceName { get; }
    public string MarketplaceColor { get; }

    /// <summary>Mã đơn, có dấu "#" phía trước.</summary>
    public string OrderIdText { get; }

    /// <summary>
    /// A single printer needs no choice, so its chip row is hidden.
    /// </summary>
    public bool ShowPrinterChips => PrinterChips.Count > 1;
    public bool IsOptionsPhase => Phase == ShippingDocumentPrintPhase.Options;
    public bool IsLoading => Phase == ShippingDocumentPrintPhase.Loading;
    public bool IsDonePhase => Phase == ShippingDocumentPrintPhase.Done;

    public ObservableCollection<ShippingDocumentChip> ShopeeTypeChips { get; } = new();
    public ObservableCollection<ShippingDocumentChip> TiktokTypeChips { get; } = new();
    public ObservableCollection<ShippingDocumentChip> TiktokSizeChips { get; } = new();
    public ObservableCollection<ShippingDocumentChip> PrinterChips { get; } = new();
    public ObservableCollection<ShippingDocumentChip> PaperChips { get; } = new();

    /// <summary>Dòng thông tin máy in đã chọn.</summary>
    [ObservableProperty]
    private string printerText = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PrintCommand))]
    private bool hasPrinter;

    /// <summary>Dòng thông tin khổ giấy in đã chọn.</summary>
    [ObservableProperty]
    private string paperText = string.Empty;

    /// <summary>Bước đang chạy trong lúc tải.</summary>
    [ObservableProperty]
    private string stepText = string.Empty;

    /// <summary>Tiêu đề kết quả sau khi in/mở phiếu.</summary>
    [ObservableProperty]
    private string resultTitle = string.Empty;

    [ObservableProperty]
    private bool resultHasError;

    public ObservableCollection<string> ResultMessages { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOptionsPhase))]
    [NotifyPropertyChangedFor(nameof(IsLoading))]
    [NotifyPropertyChangedFor(nameof(IsDonePhase))]
    private ShippingDocumentPrintPhase phase;

    /// <summary>
    /// Falls back to the first printer when no chip matches. It is null only when no label printer
    /// is installed.
    /// </summary>
    private ShippingLabelPrinterChoice? SelectedPrinter =>
        _printers.FirstOrDefault(p => p.Key == PrinterChips.FirstOrDefault(c => c.IsSelected)?.Value)
        ?? _printers.FirstOrDefault();

    private static void AddChips(ObservableCollection<ShippingDocumentChip> target, string group,
        IEnumerable<ShippingDocumentChoice> choices, string? selected)
    {
        // The null-valued chip means the API default and is selected when nothing is stored. If
        // the stored value matches no choice, no chip is selected.
        target.Add(new ShippingDocumentChip(group, null, DefaultLabel) { IsSelected = selected == null });
        foreach (ShippingDocumentChoice choice in choices)
        {
            target.Add(new ShippingDocumentChip(group, choice.Value, choice.Label) { IsSelected = choice.Value == selected });
        }
    }

    /// <summary>
    /// Chip khổ giấy của máy in đang chọn — đọc cài đặt của máy đó.
    /// </summary>
    private void LoadPrinterPaper()
    {
        ShippingLabelPrinterChoice? printer = SelectedPrinter;
        _printerPaper = printer == null ? null : ShippingDocumentPrinter.LoadPrinterPaper(printer.Setting);
        PaperChips.Clear();
        if (printer == null)
        {
            return;
        }
        // No paper chips are built without a printer.
        PaperChips.Add(new ShippingDocumentChip(GroupPaper, null, ByDocumentLabel) { IsSelected = _printerPaper == null });
        foreach (ShippingDocumentChoice paper in ShippingDocumentPrinter.PaperOptions)
        {
            PaperChips.Add(new ShippingDocumentChip(GroupPaper, paper.Value, paper.Label) { IsSelected = paper.Value == _printerPaper });
        }
    }

    /// <summary>Khổ giấy cho một phiếu: khổ đã chọn trên máy in, nếu không có thì theo khổ phiếu.</summary>
    private ShippingLabelSize GetPaper(string source, ShippingDocumentOptions options) =>
        _printerPaper != null && ShippingDocumentPrinter.PaperSizes.TryGetValue(_printerPaper, out ShippingLabelSize size)
            ? size
            : ShippingDocumentPrinter.GetLabelSize(source, options);

    private void RefreshInfo()
    {
        ShippingLabelPrinterChoice? printer = SelectedPrinter;
        HasPrinter = printer != null;
        PrinterText = printer == null
            ? "Chưa cài máy in tem nhãn"
            : printer.Name + " · " + printer.Description;
        // If the printer's saved paper key is not in PaperSizes, the size falls back to the
        // document's size, but the "(by document)" suffix is not added.
        ShippingLabelSize size = GetPaper(_ref.Source, _options);
        PaperText = $"Khổ giấy in: {size.Width} × {size.Height} mm" + (_printerPaper == null ? " (theo khổ phiếu)" : string.Empty);
    }

    [RelayCommand]
    private void SelectChip(ShippingDocumentChip? chip)
    {
        if (chip == null || IsLoading)
        {
            return;
        }
        // Any unknown group is treated as the printer group.
        ObservableCollection<ShippingDocumentChip> groupChips = chip.Group switch
        {
            GroupShopeeType => ShopeeTypeChips,
            GroupTiktokType => TiktokTypeChips,
            GroupTiktokSize => TiktokSizeChips,
            GroupPaper => PaperChips,
            _ => PrinterChips,
        };
        foreach (ShippingDocumentChip other in groupChips)
        {
            // Single selection within a group. Chips are compared by reference because several can
            // carry the same Value, such as the null default.
            other.IsSelected = ReferenceEquals(other, chip);
        }
        switch (chip.Group)
        {
            case GroupShopeeType:
                _options = _options with { ShopeeDocumentType = chip.Value };
                break;
            case GroupTiktokType:
                _options = _options with { TiktokDocumentType = chip.Value };
                break;
            case GroupTiktokSize:
                _options = _options with { TiktokDocumentSize = chip.Value };
                break;
            case GroupPrinter:
                // The printer choice is static and shared by later dialogs. LoadPrinterPaper must
                // run after the chip flags are set, because SelectedPrinter reads them.
                _lastPrinterKey = chip.Value;
                LoadPrinterPaper();
                break;
            case GroupPaper:
                _printerPaper = chip.Value;
                // Nhớ khổ giấy theo máy in, ghi lên cài đặt máy.
                ShippingLabelPrinterChoice? printer = SelectedPrinter;
                if (printer != null)
                {
                    // The paper choice is written to the selected printer's settings, so each
                    // printer keeps its own paper.
                    ShippingDocumentPrinter.SavePrinterPaper(printer.Setting, _printerPaper);
                }
                break;
        }
        // Runs on every chip click, so later dialogs open with the current options.
        _lastOptions = _options;
        RefreshInfo();
    }

    /// <summary>
    /// Printing needs a printer. Opening the PDF does not.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasPrinter))]
    private Task PrintAsync() => RunAsync(toPrinter: true);

    [RelayCommand]
    private Task OpenPdfAsync() => RunAsync(toPrinter: false);

    /// <summary>
    /// Only returns to the options; the user must press print again.
    /// </summary>
    [RelayCommand]
    private void Retry() => Phase = ShippingDocumentPrintPhase.Options;

    [RelayCommand]
    private void Close()
    {
        if (IsLoading)
        {
            return;
        }
        try
        {
            DialogHost.Close(_dialogIdentifier);
        }
        catch (Exception)
        {
            // Không tìm thấy DialogHost: bỏ qua.
        }
    }

    /// <summary>
    /// Lấy phiếu rồi in tem hoặc mở PDF. Phiếu PDF lỗi được gom vào danh sách thất bại;
    /// lỗi gửi tới máy in/mở file dừng vòng lặp và hiển thị trong kết quả, không ném ngoại lệ.
    /// </summary>
    private async Task RunAsync(bool toPrinter)
    {
        // Guards against a second run starting while one is loading.
        if (IsLoading)
        {
            return;
        }
        Phase = ShippingDocumentPrintPhase.Loading;
        StepText = "Đang lấy phiếu vận đơn từ sàn…";
        // Options and printer are read once here. SelectChip is ignored while loading, so they
        // cannot change during a run.
        var options = _options;
        ShippingLabelPrinterChoice? printer = SelectedPrinter;

        ShippingDocumentFetchResult fetched;
        try
        {
            // IAuthService đăng ký qua DI; không có thì dùng token rỗng.
            IAuthService? auth = App.ServiceProvider?.GetService<IAuthService>();
            // Without a registered auth service, the request is sent with an empty token.
            string token = auth != null ? await auth.GetTokenAsync() : string.Empty;
            fetched = await ShippingDocumentApi.FetchAsync([_ref], options, token);

            // Retry runs at most once, and only when nothing was fetched and at least one failure
            // is a not-ready error. A null, zero or negative delay turns it off. After the wait,
            // the second result replaces the first.
            if (_retryNotReadyAfterMs is > 0 && fetched.Documents.Count == 0
                && fetched.Failures.Any(f => NotReadyErrors.Contains(f.Error)))
            {
                StepText = "Sàn đang tạo vận đơn cho đơn vừa xác nhận, thử lại sau ít giây…";
                await Task.Delay(_retryNotReadyAfterMs.Value);
                StepText = "Đang lấy phiếu vận đơn từ sàn…";
                fetched = await ShippingDocumentApi.FetchAsync([_ref], options, token);
            }
        }
        catch (Exception)
        {
            // Any exception from the token lookup, the first fetch, the delay or the retry
            // discards what was fetched. It becomes a single NETWORK_ERROR failure for this order.
            fetched = new ShippingDocumentFetchResult(new List<ShippingDocument>(),
                new List<ShippingDocumentFailure>
                {
                    new() { Source = _ref.Source, ConnectorIdx = _ref.ConnectorIdx, OrderId = _ref.OrderId, Error = "NETWORK_ERROR" },
                });
        }

        int pageCount = 0;
        var sendFailures = new List<ShippingDocumentFailure>();
        string? outputError = null;
        if (fetched.Documents.Count > 0)
        {
            StepText = toPrinter ? "Đang gửi tới máy in tem…" : "Đang mở file PDF…";
            foreach (ShippingDocument document in fetched.Documents)
            {
                try
                {
                    if (toPrinter)
                    {
                        // Paper is resolved per document from the document's own source. Print
                        // cannot run without a printer, so the null check here only matters for
                        // the type system.
                        pageCount += await ShippingDocumentPrinter.PrintToLabelPrinterAsync(document, printer?.Setting, GetPaper(document.Source, options));
                    }
                    else
                    {
                        await ShippingDocumentPrinter.OpenPdfAsync(document);
                    }
                }
                catch (ShippingDocumentPdfException)
                {
                    // An unreadable PDF skips only this document and adds one failure per order it
                    // covers. The loop then goes on to the next document.
                    sendFailures.AddRange(document.OrderIds.Select(orderId => new ShippingDocumentFailure
                    {
                        Source = document.Source, ConnectorIdx = document.ConnectorIdx, OrderId = orderId, Error = "PDF_INVALID",
                    }));
                }
                catch (Exception exception)
                {
                    // Other output errors stop the loop, so later documents are not sent. Pages
                    // already sent stay counted in pageCount.
                    outputError = exception is ShippingDocumentOutputException
                        ? exception.Message : "Không in được ra máy in tem. (" + exception.Message + ")";
                    break;
                }
            }
        }

        // Fetch failures and send failures are merged into one list before messages are built.
        List<ShippingDocumentFailure> failures = ShippingDocumentApi.DedupeFailures(fetched.Failures.Concat(sendFailures));
        ShowResult(toPrinter, fetched.Documents.Count, pageCount, failures, outputError);
    }

    private void ShowResult(bool toPrinter, int documentCount, int pageCount,
        List<ShippingDocumentFailure> failures, string? outputError)
    {
        // Any failure marks the result as an error, even when some pages were printed. With zero
        // documents, the title says nothing was fetched, whatever else happened.
        ResultHasError = documentCount == 0 || outputError != null || failures.Count > 0;
        ResultTitle = documentCount == 0
            ? "Không lấy được phiếu vận đơn"
            : toPrinter
                ? (pageCount > 0 ? $"Đã gửi {pageCount} trang tới máy in tem" : "Chưa in được phiếu vận đơn")
                : (outputError != null ? "Chưa mở được file PDF" : "Đã mở phiếu vận đơn (PDF)");
        var messages = new List<string>();
        if (outputError != null)
        {
            messages.Add(outputError);
        }
        messages.AddRange(failures.Select(f => ShippingDocumentApi.GetErrorMessage(f.Error, f.Message)));
        ResultMessages.Clear();
        foreach (string message in messages)
        {
            // A bullet is added only when there is more than one message.
            ResultMessages.Add(messages.Count > 1 ? "• " + message : message);
        }
        Phase = ShippingDocumentPrintPhase.Done;
    }
}
