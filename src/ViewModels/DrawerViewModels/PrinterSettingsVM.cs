/*
 * Edits the signed-in account's receipt-printer settings. LoadAsync fetches the stored record with
 * a bearer token and copies it into observable properties, and the save and delete commands turn
 * those properties back into a record through BuildPostData and post it. Changing the printer type
 * rewrites Ip and Port and decides which address inputs and device-search buttons are active.
 * Bluetooth, USB and LAN discovery fill Ip from a device the user picks. A successful save or
 * delete pushes the server's reply into GlobalCurrentUserActions and raises SaveCompleted, and
 * user-facing messages go through ShowStatus.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using Ralvelia.Actions;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Services;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace Ralvelia.ViewModels.DrawerViewModels;

public partial class PrinterSettingsVM : ObservableObject
{
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Supplies the token placed in the Authorization header of every load, save and delete
    /// request.
    /// </summary>
    private readonly IAuthService _authService;

    /// <summary>
    /// Paper widths in millimetres. They are the values offered by PrinterWidthList and the
    /// starting PrinterWidthMM before a load.
    /// </summary>
    public const int DefaultPrinterWidth = 80;
    public const int SmallerPrinterWidth = 58;

    // ── Observable Properties ─────────────────────────────────────────────

    [ObservableProperty]
    private int id = -1;

    /// <summary>
    /// Holds different things depending on the type: a network address, a Bluetooth MAC, a Windows
    /// printer name for USB, or the fixed markers "InnerPrinter" and "USB" written by
    /// OnSelectedPrinterTypeChanged.
    /// </summary>
    [ObservableProperty]
    private string ip = string.Empty;

    /// <summary>
    /// For Bluetooth this carries the device name rather than a port number, and for built-in and
    /// USB types it carries the same marker as Ip.
    /// </summary>
    [ObservableProperty]
    private string port = string.Empty;

    /// <summary>
    /// Null until the user picks a type or a load supplies one. ValidateBeforeSave refuses to save
    /// while it is null.
    /// </summary>
    [ObservableProperty]
    private PrinterType? selectedPrinterType;

    [ObservableProperty]
    private bool autoPrint;

    [ObservableProperty]
    private bool autoPrintResto;

    [ObservableProperty]
    private bool hidePriceWhenPrint;

    [ObservableProperty]
    private bool hidePriceWhenPrintResto;

    [ObservableProperty]
    private bool hideHeaderWhenPrint;

    [ObservableProperty]
    private bool hideDiscountInfoWhenPrint;

    [ObservableProperty]
    private bool allowPrintOrderIdFooter;

    [ObservableProperty]
    private bool allowPrintBillWithAccent;

    [ObservableProperty]
    private bool allowPrintingTimeAsOrderTime;

    /// <summary>
    /// These three nullable values are copied through load and save unchanged, so a null from the
    /// server stays null in the posted record.
    /// </summary>
    [ObservableProperty]
    private int? receiptImageWidth;

    [ObservableProperty]
    private int? waitTimeBetweenBills;

    [ObservableProperty]
    private int? waitTimeBeforeClosed;

    [ObservableProperty]
    private bool retryIfFailed;

    [ObservableProperty]
    private bool allowOpenCashDrawer;

    [ObservableProperty]
    private bool printBillAfterDetailPayment;

    [ObservableProperty]
    private bool allowPrintReviewQrCode;

    [ObservableProperty]
    private bool allowPrintLoyaltyQrCode;

    [ObservableProperty]
    private bool disallowPrintPaymentQrCode;

    [ObservableProperty]
    private bool disallowPrintInvoiceQrCode;

    [ObservableProperty]
    private string billHeader = string.Empty;

    /// <summary>
    /// Starts at 80 mm. On load, a missing server value falls back to
    /// AppConfig.default_printer_width instead of this constant.
    /// </summary>
    [ObservableProperty]
    private int printerWidthMM = DefaultPrinterWidth;

    /// <summary>
    /// NumberPrintedBills is the value that is posted. NumberPrintedBillsText is the editable text,
    /// and each change to it re-derives the count and IsNumberPrintedBillsValid.
    /// </summary>
    [ObservableProperty]
    private int numberPrintedBills = 1;

    [ObservableProperty]
    private string numberPrintedBillsText = "1";

    [ObservableProperty]
    private bool isLoading;

    /// <summary>
    /// False for built-in and USB types, whose address is a fixed marker. ValidateBeforeSave only
    /// demands an Ip while this is true.
    /// </summary>
    [ObservableProperty]
    private bool isIpAndPortEnabled = true;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private bool showStatusMessage;

    [ObservableProperty]
    private bool showDeleteConfirmDialog;

    /// <summary>
    /// Set by HandleNumberPrintedBillsTextChanged. While it is false, saving is blocked even though
    /// NumberPrintedBills has already been reset to 1.
    /// </summary>
    [ObservableProperty]
    private bool isNumberPrintedBillsValid = true;

    [ObservableProperty]
    private bool showBluetoothSearchButton;

    [ObservableProperty]
    private bool showUsbSearchButton;

    [ObservableProperty]
    private bool showBluetoothDialog;

    [ObservableProperty]
    private bool showUsbDialog;

    [ObservableProperty]
    private bool isSearchingBluetooth;

    [ObservableProperty]
    private bool isSearchingUsb;

    /// <summary>
    /// Both lists are cleared at the start of each search and refilled from its results. The USB
    /// list also marks which entries can be picked.
    /// </summary>
    public ObservableCollection<JalnoroBluetoothPrinter> BluetoothPrinters { get; } = new();

    public ObservableCollection<UsbPrinterDisplayItem> UsbPrinters { get; } = new();

    /// <summary>
    /// Finds Wifi/LAN printers on this network; picking one fills Ip.
    /// </summary>
    public LanPrinterScanVM LanScan { get; }

    /// <summary>
    /// Raised only after a save or delete that the server accepted, never on validation or request
    /// failure.
    /// </summary>
    public event EventHandler? SaveCompleted;

    // ── Collections ───────────────────────────────────────────────────────

    public ObservableCollection<PrinterTypeItem> PrinterTypeList { get; } = new()
    {
        new PrinterTypeItem("Máy in hoá đơn Epson (Wifi, LAN)",           PrinterType.EPSON_PRINTER),
        new PrinterTypeItem("Máy in hoá đơn XPrinter (Wifi, LAN)",        PrinterType.XPRINTER),
        new PrinterTypeItem("Máy in hoá đơn Epson (Bluetooth)",           PrinterType.BLUETOOH_EPSON),
        new PrinterTypeItem("Máy in hoá đơn XPrinter (Bluetooth)",        PrinterType.BLUETOOH_PRINTER),
        new PrinterTypeItem("Máy in hoá đơn XPrinter (USB)",              PrinterType.USB_XPRINTER),
        new PrinterTypeItem("Máy in tích hợp Sunmi (Bluetooth)",          PrinterType.POS_BUILT_IN_PRINTER),
        new PrinterTypeItem("Máy in tích hợp iMin (Bluetooth)",           PrinterType.POS_IMIN_BUILT_IN_PRINTER),
        new PrinterTypeItem("Máy in tích hợp NF (Bluetooth)",             PrinterType.POS_LCPRINTER_BUILT_IN_PRINTER),
        new PrinterTypeItem("Máy in khác (Wifi, LAN)",                    PrinterType.A4_PRINTER),
    };

    /// <summary>
    /// Each entry pairs a label with a width in millimetres that is bound to PrinterWidthMM.
    /// </summary>
    public ObservableCollection<PrinterWidthItem> PrinterWidthList { get; } = new()
    {
        new PrinterWidthItem("Loại 80mm", DefaultPrinterWidth),
        new PrinterWidthItem("Loại 58mm", SmallerPrinterWidth),
    };

    // ── Constructor ───────────────────────────────────────────────────────

    public PrinterSettingsVM(ISettingsService settingsService, IAuthService authService)
    {
        _settingsService = settingsService;
        _authService = authService;
        // The LAN scanner receives a callback so that choosing a discovered printer writes
        // straight into Ip.
        LanScan = new LanPrinterScanVM(ip => Ip = ip);
    }

    // ── Load ──────────────────────────────────────────────────────────────

    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };

            var result = await ApiClient.GetAsync<PrinterSetting>(
                AppConfig.ServerC2BaseUrl + "/api/v1/printer_settings",
                headers);

            // A successful reply with no data leaves the form as it was and shows no message. Only
            // a failed reply or a thrown exception reports an error.
            if (result.Success && result.Data != null)
            {
                InitializeFromSetting(result.Data);
            }
            else if (!result.Success)
            {
                ShowStatus("Không thể tải cài đặt máy in, vui lòng liên hệ kỹ thuật.");
            }
        }
        catch (Exception)
        {
            ShowStatus("Không thể tải cài đặt máy in, vui lòng liên hệ kỹ thuật.");
        }
        finally
        {
            // Runs on every path, so the loading indicator is cleared even after an exception.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Copies a server record into the properties, replacing each missing flag with false and each
    /// missing count with its default.
    /// </summary>
    private void InitializeFromSetting(PrinterSetting s)
    {
        Id                         = s.id ?? -1;
        // The type is assigned before Ip and Port on purpose. Its change handler overwrites both
        // with defaults, and the next two lines then restore the stored values.
        SelectedPrinterType        = s.printerType;
        Ip                         = s.ip ?? string.Empty;
        Port                       = s.port ?? string.Empty;
        AutoPrint                  = s.autoPrint ?? false;
        AutoPrintResto             = s.autoPrintResto ?? false;
        HidePriceWhenPrint         = s.hidePriceWhenPrint ?? false;
        HidePriceWhenPrintResto    = s.hidePriceWhenPrintResto ?? false;
        HideHeaderWhenPrint        = s.hideHeaderWhenPrint ?? false;
        HideDiscountInfoWhenPrint  = s.hideDiscountInfoWhenPrint ?? false;
        AllowPrintOrderIdFooter    = s.allowPrintOrderIdFooter ?? false;
        AllowPrintBillWithAccent   = s.allowPrintBillWithAccent ?? false;
        AllowPrintingTimeAsOrderTime = s.allowPrintingTimeAsOrderTime ?? false;
        ReceiptImageWidth          = s.receiptImageWidth;
        WaitTimeBetweenBills       = s.waitTimeBetweenBills;
        WaitTimeBeforeClosed       = s.waitTimeBeforeClosed;
        RetryIfFailed              = s.retryIfFailed ?? false;
        AllowOpenCashDrawer        = s.allowOpenCashDrawer ?? false;
        PrintBillAfterDetailPayment = s.printBillAfterDetailPayment ?? false;
        AllowPrintReviewQrCode     = s.allowPrintReviewQrCode ?? false;
        AllowPrintLoyaltyQrCode    = s.allowPrintLoyaltyQrCode ?? false;
        DisallowPrintPaymentQrCode = s.disallowPrintPaymentQrCode ?? false;
        DisallowPrintInvoiceQrCode = s.disallowPrintInvoiceQrCode ?? false;
        BillHeader                 = s.billHeader ?? "Cảm ơn Quý khách đã ủng hộ quán. Mọi vấn đề xin liên hệ: ...... để được hỗ trợ sớm nhất. ";
        PrinterWidthMM             = s.printerWidthMM ?? AppConfig.default_printer_width;
        NumberPrintedBills         = s.numberPrintedBills ?? 1;
        // Setting the text fires the text-change handler, which parses it again and refreshes
        // IsNumberPrintedBillsValid. The handler only fires when the text actually differs from
        // the current text.
        NumberPrintedBillsText     = (s.numberPrintedBills ?? 1).ToString();

        // These three lines repeat the type handler's visibility work, because that handler does
        // not run when the loaded type equals the current one.
        UpdateIpPortState(SelectedPrinterType);
        ShowBluetoothSearchButton = IsBluetoothPrinter(SelectedPrinterType);
        ShowUsbSearchButton = SelectedPrinterType == PrinterType.USB_XPRINTER;
    }

    // ── Partial change handlers ───────────────────────────────────────────

    partial void OnSelectedPrinterTypeChanged(PrinterType? value)
    {
        // The IP/port inputs are disabled for built-in and USB printers because their address is a
        // fixed marker rather than user input.
        UpdateIpPortState(value);

        ShowBluetoothSearchButton = IsBluetoothPrinter(value);
        ShowUsbSearchButton = value == PrinterType.USB_XPRINTER;

        // Any type change discards the previous address. Built-in and USB types get fixed markers,
        // and every other type, including null, gets an empty Ip and port 9100.
        if (IsBuiltInPrinter(value))
        {
            Ip   = "InnerPrinter";
            Port = "InnerPrinter";
        }
        else if (value == PrinterType.USB_XPRINTER)
        {
            Ip   = "USB";
            Port = "USB";
        }
        else
        {
            Ip   = string.Empty;
            Port = "9100";
        }
    }

    partial void OnNumberPrintedBillsTextChanged(string value)
    {
        HandleNumberPrintedBillsTextChanged(value);
    }

    private void UpdateIpPortState(PrinterType? type)
    {
        // For example, POS_IMIN_BUILT_IN_PRINTER gives false, while BLUETOOH_EPSON or a null type
        // gives true.
        IsIpAndPortEnabled = !IsBuiltInPrinter(type) && type != PrinterType.USB_XPRINTER;
    }

    private static bool IsBuiltInPrinter(PrinterType? type) =>
        type is PrinterType.POS_BUILT_IN_PRINTER
             or PrinterType.POS_LCPRINTER_BUILT_IN_PRINTER
             or PrinterType.POS_IMIN_BUILT_IN_PRINTER;

    private static bool IsBluetoothPrinter(PrinterType? type) =>
        type is PrinterType.BLUETOOH_PRINTER or PrinterType.BLUETOOH_EPSON;

    /// <summary>
    /// Keeps only the digits, so "a3b" becomes 3 and "1 2" becomes 12. Empty text, "0", or a number
    /// too large for int fails the check, which resets the count to 1 and marks it invalid.
    /// </summary>
    public void HandleNumberPrintedBillsTextChanged(string text)
    {
        var digits = new string(text.Where(char.IsDigit).ToArray());

        if (int.TryParse(digits, out var value) && value > 0)
        {
            NumberPrintedBills = value;
            IsNumberPrintedBillsValid = true;
        }
        else
        {
            NumberPrintedBills = 1;
            IsNumberPrintedBillsValid = false;
        }
    }

    // ── Commands ──────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Nothing is sent if validation fails, and ValidateBeforeSave has already shown the
        // reason.
        if (!ValidateBeforeSave()) return;

        IsLoading = true;
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };

            var postData = BuildPostData();
            var result = await ApiClient.PostAsync<PrinterSetting, PrinterSetting>(
                AppConfig.ServerC2BaseUrl + "/api/v1/save_printer_settings",
                postData,
                headers);

            if (result.Success)
            {
                // The server's returned record, not the posted one, becomes the global printer
                // setting.
                GlobalCurrentUserActions.UpdatePrinterSetting(result.Data);
                ShowStatus("Cài đặt máy in đã được lưu lại.");
                SaveCompleted?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                ShowStatus("Không thể lưu lại cài đặt máy in, vui lòng liên hệ kỹ thuật.");
            }
        }
        catch (Exception)
        {
            ShowStatus("Không thể lưu lại cài đặt máy in, vui lòng liên hệ kỹ thuật.");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ShowDeleteConfirm() => ShowDeleteConfirmDialog = true;

    [RelayCommand]
    private void CancelDelete() => ShowDeleteConfirmDialog = false;

    /// <summary>
    /// Deleting posts the current form with the address cleared, port 9100 and type EPSON_PRINTER.
    /// All other flags and counts are saved as they stand.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        ShowDeleteConfirmDialog = false;
        IsLoading = true;
        try
        {
            var postData = BuildPostData();
            postData.ip = string.Empty;
            postData.port = "9100";
            postData.printerType = PrinterType.EPSON_PRINTER;

            var token = await _authService.GetTokenAsync();
            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };

            var result = await ApiClient.PostAsync<PrinterSetting, PrinterSetting>(
                AppConfig.ServerC2BaseUrl + "/api/v1/save_printer_settings",
                postData,
                headers);

            if (result.Success)
            {
                GlobalCurrentUserActions.UpdatePrinterSetting(result.Data);
                // When the type actually changes, its handler already clears Ip, sets port 9100
                // and enables the inputs. The explicit lines below cover the case where the type
                // was already EPSON_PRINTER and the handler does not run.
                SelectedPrinterType = PrinterType.EPSON_PRINTER;
                Ip   = string.Empty;
                Port = "9100";
                IsIpAndPortEnabled = true;
                ShowStatus("Đã xoá cài đặt máy in.");
                SaveCompleted?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                ShowStatus("Không thể xoá cài đặt máy in, vui lòng liên hệ kỹ thuật.");
            }
        }
        catch (Exception)
        {
            ShowStatus("Không thể xoá cài đặt máy in, vui lòng liên hệ kỹ thuật.");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task TestPrinterAsync()
    {
        // A test needs some address in Ip. For built-in and USB types the markers or the chosen
        // printer name satisfy this check.
        if (string.IsNullOrWhiteSpace(Ip))
        {
            ShowStatus("Vui lòng nhập địa chỉ IP/MAC máy in trước khi kiểm tra.");
            return;
        }

        // A null type is passed as the enum's default value.
        if (HelperForPrinter.NotSupportPrintForDesktopApp(SelectedPrinterType.GetValueOrDefault()))
        {
            ShowStatus("Thiết bị hiện tại không hỗ trợ loại máy in này. Chỉ hỗ trợ: XPrinter (Wifi/LAN), XPrinter (Bluetooth), XPrinter (USB).");
            return;
        }

        IsLoading = true;
        try
        {
            // The test uses the unsaved form values, so the printer can be checked before saving.
            var printerSetting = BuildPostData();

            // The printer service is resolved at call time from the application's service
            // provider. A missing service is reported instead of thrown, and a successful test
            // shows no message.
            var printerService = App.ServiceProvider?.GetService(typeof(IPrinterService)) as IPrinterService;
            if (printerService != null)
            {
                var emptyData = new Dictionary<string, string>();
                var emptyReverseTask = new EmptyReverseTask();
                await printerService.PrintTestPage(printerSetting, emptyData, emptyReverseTask);
            }
            else
            {
                ShowStatus("Không thể khởi tạo dịch vụ máy in.");
            }
        }
        catch (Exception)
        {
            ShowStatus("Không thể kết nối tới máy in.");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void DismissStatus() => ShowStatusMessage = false;

    [RelayCommand]
    private async Task SearchBluetoothPrintersAsync()
    {
        // The dialog opens and clears its list before discovery starts, so the user sees an empty
        // searching state. Discovery exceptions are swallowed and leave the list empty.
        ShowBluetoothDialog = true;
        IsSearchingBluetooth = true;
        BluetoothPrinters.Clear();

        try
        {
            var printers = await PrinterDiscoveryService.FindBluetoothEscPosPrintersAsync();
            foreach (var printer in printers)
            {
                BluetoothPrinters.Add(printer);
            }
        }
        catch (Exception) { }
        finally
        {
            IsSearchingBluetooth = false;
        }
    }

    [RelayCommand]
    private void SelectBluetoothPrinter(JalnoroBluetoothPrinter printer)
    {
        // A Bluetooth selection stores the MAC address in Ip and the device name in Port. The
        // device name is what BuildPostData posts as port.
        Ip   = printer.MacAddress;
        Port = printer.DeviceName;
        ShowBluetoothDialog = false;
    }

    [RelayCommand]
    private void CloseBluetoothDialog()
    {
        ShowBluetoothDialog  = false;
        // Closing resets the searching flag immediately. A search that is still running can add
        // printers afterwards and clears the flag again when it finishes.
        IsSearchingBluetooth = false;
    }

    [RelayCommand]
    private async Task SearchUsbPrintersAsync()
    {
        ShowUsbDialog = true;
        IsSearchingUsb = true;
        UsbPrinters.Clear();

        try
        {
            // Virtual Windows printers are removed, and names are deduplicated without regard to
            // case, before matching.
            var installedPrinters = (await PrinterDiscoveryService.FindUsbInstalledPrintersAsync())
                .Where(p => !HelperForPrinter.IsVirtualWindowsPrinter(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var pnpPrinters = (await PrinterDiscoveryService.FindUsbPnpPrintersAsync())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // matchedPnp collects Plug-and-Play names already covered by an installed printer.
            // Those names must not appear again as unselectable entries.
            var matchedPnp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var addedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Every installed printer is listed as selectable. Only the first Plug-and-Play name
            // that IsLikelySameUsbPrinter accepts is marked as covered by it.
            foreach (var installed in installedPrinters)
            {
                var matchedPnpName = pnpPrinters.FirstOrDefault(pnp => IsLikelySameUsbPrinter(installed, pnp));
                if (matchedPnpName != null)
                {
                    matchedPnp.Add(matchedPnpName);
                }

                if (addedNames.Add(installed))
                {
                    UsbPrinters.Add(new UsbPrinterDisplayItem(installed, IsSelectable: true));
                }
            }

            // A second pass catches Plug-and-Play names that name matching missed, when
            // OemPrinterMap maps them to a driver name that is among the installed printers.
            foreach (var pnpName in pnpPrinters.Where(p => !matchedPnp.Contains(p)))
            {
                var mappedDriver = OemPrinterMap.FindDriverName(pnpName);
                if (mappedDriver != null
                    && installedPrinters.Any(i => i.Equals(mappedDriver, StringComparison.OrdinalIgnoreCase)))
                {
                    matchedPnp.Add(pnpName);
                    addedNames.Add(mappedDriver);
                }
            }

            // Whatever is still uncovered is a connected device with no usable Windows printer, so
            // it is shown but cannot be chosen.
            foreach (var pnpName in pnpPrinters.Where(p => !matchedPnp.Contains(p)))
            {
                UsbPrinters.Add(new UsbPrinterDisplayItem(pnpName, IsSelectable: false));
            }

            // The no-printer message appears only when both passes found nothing. An exception
            // during discovery ends the search silently.
            if (UsbPrinters.Count == 0)
            {
                ShowStatus("Không phát hiện máy in USB đang cắm.");
            }
        }
        catch (Exception) { }
        finally
        {
            IsSearchingUsb = false;
        }
    }

    [RelayCommand]
    private void SelectUsbPrinter(UsbPrinterDisplayItem? printer)
    {
        // Entries without a Windows driver only produce a message. Picking a selectable one sets
        // Ip to its Windows printer name.
        if (printer == null) return;

        if (!printer.IsSelectable)
        {
            ShowStatus("Máy in USB này chưa có driver Windows, chưa thể chọn để in.");
            return;
        }

        Ip = printer.Name;
        ShowUsbDialog = false;
    }

    [RelayCommand]
    private void CloseUsbDialog()
    {
        ShowUsbDialog   = false;
        IsSearchingUsb  = false;
    }

    /// <summary>
    /// Accepts a pair when any of these succeeds: an exact match ignoring case, equal normalized
    /// names, one normalized name containing the other, or a shared model token.
    /// </summary>
    private static bool IsLikelySameUsbPrinter(string installedName, string pnpName)
    {
        if (string.IsNullOrWhiteSpace(installedName) || string.IsNullOrWhiteSpace(pnpName))
        {
            return false;
        }

        if (installedName.Equals(pnpName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // For example, "POS-80 Printer" and "USB POS80" both normalize to "POS80" and match here.
        var normalizedInstalled = NormalizeUsbPrinterName(installedName);
        var normalizedPnp = NormalizeUsbPrinterName(pnpName);

        if (normalizedInstalled == normalizedPnp)
        {
            return true;
        }

        if (normalizedInstalled.Contains(normalizedPnp, StringComparison.OrdinalIgnoreCase)
            || normalizedPnp.Contains(normalizedInstalled, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Match on model token intersection (e.g. 80N, 200H)
        var installedTokens = ExtractModelTokens(installedName);
        // For example, "XP-80N Thermal" and "POS 80N" normalize to "XP80NTHERMAL" and "POS80N",
        // which fail the earlier checks. Both yield the token "80N", so they match. Any single
        // shared token is enough.
        var pnpTokens = ExtractModelTokens(pnpName);

        return installedTokens.Overlaps(pnpTokens);
    }

    /// <summary>
    /// Upper-cases the name, deletes the listed words in order, and keeps only letters and digits.
    /// "PRINTER" is removed first, so "XPRINTER XP-80C" becomes "XXP80C".
    /// </summary>
    private static string NormalizeUsbPrinterName(string name)
    {
        var upper = name.ToUpperInvariant();
        return new string(upper.Replace("PRINTER", "")
            .Replace("XPRINTER", "")
            .Replace("USB", "")
            .Replace("SERIES", "")
            .Where(char.IsLetterOrDigit)
            .ToArray());
    }

    /// <summary>
    /// Each token is a run of digits with any letters attached on either side. "XP-80N USB" yields
    /// only "80N", because the hyphen separates "XP" from the digits.
    /// </summary>
    private static HashSet<string> ExtractModelTokens(string name)
    {
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var matches = Regex.Matches(name.ToUpperInvariant(), @"[A-Z]*\d+[A-Z]*");

        foreach (Match match in matches)
        {
            if (!string.IsNullOrWhiteSpace(match.Value))
            {
                tokens.Add(match.Value);
            }
        }

        return tokens;
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    private PrinterSetting BuildPostData() => new PrinterSetting
    {
        id                      = Id == -1 ? null : Id,
        ip                      = Ip,
        port                    = Port,
        printerType             = SelectedPrinterType.GetValueOrDefault(),
        autoPrint               = AutoPrint,
        autoPrintResto          = AutoPrintResto,
        hidePriceWhenPrint      = HidePriceWhenPrint,
        hidePriceWhenPrintResto = HidePriceWhenPrintResto,
        hideHeaderWhenPrint     = HideHeaderWhenPrint,
        hideDiscountInfoWhenPrint = HideDiscountInfoWhenPrint,
        allowPrintOrderIdFooter = AllowPrintOrderIdFooter,
        allowPrintBillWithAccent = AllowPrintBillWithAccent,
        allowPrintingTimeAsOrderTime = AllowPrintingTimeAsOrderTime,
        receiptImageWidth       = ReceiptImageWidth,
        waitTimeBetweenBills    = WaitTimeBetweenBills,
        waitTimeBeforeClosed    = WaitTimeBeforeClosed,
        retryIfFailed           = RetryIfFailed,
        allowOpenCashDrawer     = AllowOpenCashDrawer,
        printBillAfterDetailPayment = PrintBillAfterDetailPayment,
        allowPrintReviewQrCode  = AllowPrintReviewQrCode,
        allowPrintLoyaltyQrCode = AllowPrintLoyaltyQrCode,
        disallowPrintPaymentQrCode = DisallowPrintPaymentQrCode,
        disallowPrintInvoiceQrCode = DisallowPrintInvoiceQrCode,
        billHeader              = BillHeader,
        printerWidthMM          = PrinterWidthMM,
        numberPrintedBills      = NumberPrintedBills,
    };

    /// <summary>
    /// The checks run in order and stop at the first failure. The Bluetooth check comes before the
    /// general address check so that Bluetooth types get the MAC-specific message.
    /// </summary>
    private bool ValidateBeforeSave()
    {
        if (SelectedPrinterType == null)
        {
            ShowStatus("Vui lòng chọn loại máy in.");
            return false;
        }

        if (IsBluetoothPrinter(SelectedPrinterType) && string.IsNullOrWhiteSpace(Ip))
        {
            ShowStatus("Vui lòng nhập địa chỉ MAC máy in bluetooth.");
            return false;
        }

        if (IsIpAndPortEnabled && string.IsNullOrWhiteSpace(Ip))
        {
            ShowStatus("Vui lòng nhập thông tin Địa chỉ IP/MAC máy in.");
            return false;
        }

        if (!IsNumberPrintedBillsValid)
        {
            ShowStatus("Số lượng hoá đơn in không hợp lệ.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// The message stays visible until DismissStatus hides it. The next call replaces the text.
    /// </summary>
    private void ShowStatus(string message)
    {
        StatusMessage     = message;
        ShowStatusMessage = true;
    }

}
