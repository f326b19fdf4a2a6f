/*
 * Backs the label-printer settings drawer. LoadAsync fetches the saved setting with a bearer token
 * and copies it into observable properties. The save and delete commands build a
 * PrinterLabelSetting from those properties, post it back, then store the server's reply in
 * GlobalCurrentUserActions and raise SaveCompleted. Property-change hooks keep related fields in
 * step: picking a printer type resets the address fields and toggles the search buttons, and
 * picking a label dimension sets width, height and margin presets, with a flag stopping the margin
 * reset while server data is being applied. Bluetooth, USB and LAN discovery fill the address
 * fields, and the Bluetooth and USB paths filter and deduplicate raw results by COM port or by
 * fuzzy name matching before listing them in dialogs.
 */
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Management;
using System.Text.RegularExpressions;
using Ralvelia.Actions;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Services;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.DrawerViewModels
{
    /// <summary>
    /// ViewModel cho drawer Máy in tem - tích hợp flow load/save cài đặt từ server.
    /// </summary>
    public partial class LabelPrinterSettingsVM : ObservableObject
    {
        /// <summary>
        /// Supplies the bearer token; every server call asks for it again just before sending
        /// instead of keeping it.
        /// </summary>
        private readonly IAuthService _authService;

        /// <summary>
        /// True khi đang khởi tạo từ LoadAsync — tắt tự điền để đừng ghi đè giá trị từ server.
        /// </summary>
        private bool _isInitializingFromServer;

        #region Data Models

        /// <summary>
        /// Cleared and refilled on each Bluetooth search with the output of
        /// FilterTsplBluetoothPrinters, for display in the Bluetooth dialog.
        /// </summary>
        public ObservableCollection<JalnoroBluetoothPrinter> BluetoothPrinters { get; } = new();
        /// <summary>
        /// Cleared and refilled on each USB search; installed printers are selectable, while
        /// PnP-only entries without a matching installed printer are not.
        /// </summary>
        public ObservableCollection<UsbPrinterDisplayItem> UsbPrinters { get; } = new();
        /// <summary>
        /// Finds Wifi/LAN printers on this network; picking one fills Ip.
        /// </summary>
        public LanPrinterScanVM LanScan { get; }

        /// <summary>
        /// Each entry pairs a display label with the enum value held in SelectedPrinterLabelType;
        /// the enum name is what is sent to the server and parsed back on load.
        /// </summary>
        public ObservableCollection<LabelPrinterTypeItem> PrinterLabelTypeList { get; } = new()
        {
            new LabelPrinterTypeItem("Máy in tem Xprinter (Wifi, LAN)", PrinterLabelType.ETHERNET_XPRINTER),
            new LabelPrinterTypeItem("Máy in tem Xprinter (Bluetooth)", PrinterLabelType.BLUETOOTH_XPRINTER),
            new LabelPrinterTypeItem("Máy in tem Xprinter (USB)", PrinterLabelType.USB_XPRINTER),
            new LabelPrinterTypeItem("Máy in khác (Wifi, LAN)", PrinterLabelType.OTHER_PRINTER),
        };

        /// <summary>
        /// The Value keys use the "width_height" form and must match the cases in
        /// GetSpacingPresetByDimension, otherwise the AppConfig default margins apply. On load,
        /// server sizes are matched against Width and Height here, so a size missing from this list
        /// leaves no dimension selected.
        /// </summary>
        public ObservableCollection<LabelDimensionItem> LabelDimensionList { get; } = new()
        {
            new LabelDimensionItem("Loại 60x40mm", "60_40", 60, 40),
            new LabelDimensionItem("Loại 58x40mm", "58_40", 58, 40),
            new LabelDimensionItem("Loại 50x40mm", "50_40", 50, 40),
            new LabelDimensionItem("Loại 50x70mm", "50_70", 50, 70),
            new LabelDimensionItem("Loại 50x30mm", "50_30", 50, 30),
            new LabelDimensionItem("Loại 40x40mm", "40_40", 40, 40),
            new LabelDimensionItem("Loại 40x30mm", "40_30", 40, 30),
            new LabelDimensionItem("Loại 37x30mm", "37_30", 37, 30),
        };

        #endregion

        #region Observable Properties

        /// <summary>
        /// -1 means no server record has been loaded; BuildPostData then sends a null id.
        /// </summary>
        [ObservableProperty]
        private int id = -1;

        /// <summary>
        /// Holds an IP for network types, the chosen printer name for USB, and a COM port or MAC
        /// for Bluetooth.
        /// </summary>
        [ObservableProperty]
        private string ip = string.Empty;

        /// <summary>
        /// 9100 is restored whenever a non-USB type is picked, when the server sends an empty port,
        /// and on delete; for Bluetooth this field holds the device name instead.
        /// </summary>
        [ObservableProperty]
        private string port = "9100";

        /// <summary>
        /// Null means no type is chosen, and both save and test print refuse to run until one is
        /// set.
        /// </summary>
        [ObservableProperty]
        private PrinterLabelType? selectedPrinterLabelType;

        [ObservableProperty]
        private bool autoPrint;

        [ObservableProperty]
        private bool autoPrintResto;

        [ObservableProperty]
        private bool hidePriceWhenPrint;

        [ObservableProperty]
        private bool reversePaper;

        [ObservableProperty]
        private int printerWidthMM = AppConfig.default_printer_label_width;

        [ObservableProperty]
        private int printerHeightMM = AppConfig.default_printer_label_height;

        /// <summary>
        /// Margins are kept as text for input binding; BuildPostData parses them, and text that
        /// does not parse is sent as 0.
        /// </summary>
        [ObservableProperty]
        private string spaceLeft = AppConfig.default_printer_label_space_left.ToString();

        [ObservableProperty]
        private string spaceTop = AppConfig.default_printer_label_space_top.ToString();

        [ObservableProperty]
        private int? maxCharsPerLine;

        [ObservableProperty]
        private bool? showPhoneOnLabel;

        [ObservableProperty]
        private int? waitTimeBeforeClosed;

        [ObservableProperty]
        private bool? retryIfFailed;

        [ObservableProperty]
        private int? waitTimeEachLabel;

        [ObservableProperty]
        private int? maxLinesPerLabel;

        [ObservableProperty]
        private string? labelSize;

        [ObservableProperty]
        private string? selectedLabelDimension;

        /// <summary>
        /// Set around every server call and test print and cleared in their finally blocks.
        /// </summary>
        [ObservableProperty]
        private bool isLoading;

        /// <summary>
        /// False only for the USB type, which also drops the address requirement in
        /// ValidateBeforeSave.
        /// </summary>
        [ObservableProperty]
        private bool isIpAndPortEnabled = true;

        [ObservableProperty]
        private string statusMessage = string.Empty;

        [ObservableProperty]
        private bool showStatusMessage;

        [ObservableProperty]
        private bool showDeleteConfirmDialog;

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

        #endregion

        /// <summary>
        /// The LAN scan callback writes the picked address into Ip. The starting dimension is the
        /// list entry matching the AppConfig default size, or "50_30" if none does. Assigning it
        /// runs OnSelectedLabelDimensionChanged, which replaces the width, height and margin
        /// initialisers with that entry's size and preset.
        /// </summary>
        public LabelPrinterSettingsVM(IAuthService authService)
        {
            _authService = authService;
            LanScan = new LanPrinterScanVM(ip => Ip = ip);
            var defaultDim = LabelDimensionList.FirstOrDefault(d => d.Width == AppConfig.default_printer_label_width && d.Height == AppConfig.default_printer_label_height);
            this.SelectedLabelDimension = defaultDim?.Value ?? "50_30";
        }

        /// <summary>
        /// Runs only when the value actually changes. USB writes AppConfig.usb_printer_type into
        /// both Ip and Port; any other type, or null, empties Ip and restores port 9100, so an
        /// address typed for the previous type is discarded. Because of this, InitializeFromSetting
        /// writes Ip and Port only after it sets the type.
        /// </summary>
        partial void OnSelectedPrinterLabelTypeChanged(PrinterLabelType? value)
        {
            UpdateIpPortState(value);
            ShowBluetoothSearchButton = value == PrinterLabelType.BLUETOOTH_XPRINTER;
            ShowUsbSearchButton = value == PrinterLabelType.USB_XPRINTER;

            if (value == PrinterLabelType.USB_XPRINTER)
            {
                Ip = AppConfig.usb_printer_type;
                Port = AppConfig.usb_printer_type;
                return;
            }

            Ip = string.Empty;
            Port = "9100";
        }

        /// <summary>
        /// A null or unknown key changes nothing. Outside server initialisation the margins are
        /// reset to the preset, e.g. choosing "40_30" sets width 40, height 30, SpaceLeft "1" and
        /// SpaceTop "6".
        /// </summary>
        partial void OnSelectedLabelDimensionChanged(string? value)
        {
            var dimension = LabelDimensionList.FirstOrDefault(d => d.Value == value);
            if (dimension != null)
            {
                PrinterWidthMM = dimension.Width;
                PrinterHeightMM = dimension.Height;

                if (!_isInitializingFromServer)
                {
                    var (left, top) = GetSpacingPresetByDimension(value);
                    SpaceLeft = left.ToString();
                    SpaceTop = top.ToString();
                }
            }
        }

        /// <summary>
        /// Gọi từ drawer khi mở ra để load dữ liệu từ server.
        /// </summary>
        public async Task LoadAsync()
        {
            IsLoading = true;
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = new Dictionary<string, string>
                {
                    { "Authorization", $"Bearer {token}" }
                };

                var response = await ApiClient.GetAsync<PrinterLabelSetting>(
                    AppConfig.ServerC2BaseUrl + "/api/v1/printer_label_settings",
                    headers);

                // A successful reply with no data leaves every field as it is and shows no
                // message. A failed reply and an exception both show the same contact-support
                // message.
                if (response.Success && response.Data != null)
                {
                    InitializeFromSetting(response.Data);
                }
                else if (!response.Success)
                {
                    ShowStatus("Không thể tải cài đặt máy in tem, vui lòng liên hệ kỹ thuật.");
                }
            }
            catch (Exception)
            {
                ShowStatus("Không thể tải cài đặt máy in tem, vui lòng liên hệ kỹ thuật.");
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void InitializeFromSetting(PrinterLabelSetting s)
        {
            // Raised so the dimension hook further down keeps the server margins instead of
            // applying a preset; it is lowered again at the end of this method.
            _isInitializingFromServer = true;

            Id = s.id ?? -1;

            // An empty or unrecognised type string leaves the current type unchanged.
            if (!string.IsNullOrEmpty(s.printerLabelType) &&
                Enum.TryParse<PrinterLabelType>(s.printerLabelType, out var type))
            {
                SelectedPrinterLabelType = type;
            }

            // Written after the type because the type's change hook overwrites Ip and Port.
            Ip = s.ip ?? string.Empty;
            Port = string.IsNullOrEmpty(s.port) ? "9100" : s.port;

            AutoPrint = s.autoPrint ?? false;
            AutoPrintResto = s.autoPrintResto ?? false;
            HidePriceWhenPrint = s.hidePriceWhenPrint ?? false;
            ReversePaper = s.reversePaper ?? false;

            // Missing, zero or negative sizes fall back to the AppConfig defaults, e.g. null or -5
            // gives the default width, while 60 stays 60.
            PrinterWidthMM = (s.printerWidthMM ?? 0) <= 0 ? AppConfig.default_printer_label_width : s.printerWidthMM!.Value;
            PrinterHeightMM = (s.printerHeightMM ?? 0) <= 0 ? AppConfig.default_printer_label_height : s.printerHeightMM!.Value;

            var left = s.spaceLeft ?? AppConfig.default_printer_label_space_left;
            var top = s.spaceTop ?? AppConfig.default_printer_label_space_top;

            // A negative or missing margin becomes the AppConfig default, e.g. -3 or null gives
            // the default and 2 gives "2"; zero is kept.
            SpaceLeft = (left < 0 ? AppConfig.default_printer_label_space_left : s.spaceLeft ?? AppConfig.default_printer_label_space_left).ToString();
            SpaceTop = (top < 0 ? AppConfig.default_printer_label_space_top : s.spaceTop ?? AppConfig.default_printer_label_space_top).ToString();

            MaxCharsPerLine = s.maxCharsPerLine;
            ShowPhoneOnLabel = s.showPhoneOnLabel ?? false;
            WaitTimeBeforeClosed = s.waitTimeBeforeClosed;
            RetryIfFailed = s.retryIfFailed;
            WaitTimeEachLabel = s.waitTimeEachLabel;
            MaxLinesPerLabel = s.maxLinesPerLabel;
            LabelSize = s.labelSize;

            // Matches against the raw server sizes, using -1 for missing values. A null size, or a
            // size not in the list, therefore clears SelectedLabelDimension even though width and
            // height fell back to defaults, and saving then asks for a paper size. A match sets
            // width and height again but keeps the loaded margins.
            var matchedDims = LabelDimensionList.FirstOrDefault(d =>
                d.Width == (s.printerWidthMM ?? -1) && d.Height == (s.printerHeightMM ?? -1));
            SelectedLabelDimension = matchedDims?.Value;

            // Repeated here because the type hook does not run when the loaded type equals the
            // current one.
            UpdateIpPortState(SelectedPrinterLabelType);
            ShowBluetoothSearchButton = SelectedPrinterLabelType == PrinterLabelType.BLUETOOTH_XPRINTER;
            ShowUsbSearchButton = SelectedPrinterLabelType == PrinterLabelType.USB_XPRINTER;

            _isInitializingFromServer = false;
        }

        /// <summary>
        /// Margin presets as (left, top) per dimension key; null and any unlisted key use the
        /// AppConfig defaults.
        /// </summary>
        private static (int left, int top) GetSpacingPresetByDimension(string? value) => value switch
        {
            "60_40" => (0, 4),
            "58_40" => (0, 4),
            "50_40" => (0, 5),
            "50_70" => (0, 6),
            "50_30" => (0, 6),
            "40_40" => (1, 6),
            "40_30" => (1, 6),
            "37_30" => (1, 6),
            _ => (AppConfig.default_printer_label_space_left, AppConfig.default_printer_label_space_top)
        };

        private void UpdateIpPortState(PrinterLabelType? type)
        {
            IsIpAndPortEnabled = type != PrinterLabelType.USB_XPRINTER;
        }

        /// <summary>
        /// Snapshot of the current fields, shared by save, delete and test print. The type is sent
        /// both as its enum name (an empty string when none is chosen) and as the enum value
        /// itself.
        /// </summary>
        private PrinterLabelSetting BuildPostData()
        {
            int.TryParse(SpaceLeft, out int leftVal);
            int.TryParse(SpaceTop, out int topVal);

            return new PrinterLabelSetting
            {
                id = Id != -1 ? Id : null,
                ip = Ip,
                port = Port,
                printerLabelType = SelectedPrinterLabelType?.ToString() ?? string.Empty,
                printerLabelTypeEnum = SelectedPrinterLabelType,
                autoPrint = AutoPrint,
                autoPrintResto = AutoPrintResto,
                hidePriceWhenPrint = HidePriceWhenPrint,
                reversePaper = ReversePaper,
                printerWidthMM = PrinterWidthMM,
                printerHeightMM = PrinterHeightMM,
                spaceLeft = leftVal,
                spaceTop = topVal,
                maxCharsPerLine = MaxCharsPerLine,
                showPhoneOnLabel = ShowPhoneOnLabel,
                waitTimeBeforeClosed = WaitTimeBeforeClosed,
                retryIfFailed = RetryIfFailed,
                waitTimeEachLabel = WaitTimeEachLabel,
                maxLinesPerLabel = MaxLinesPerLabel,
                labelSize = LabelSize
            };
        }

        /// <summary>
        /// Checks type, then address, then paper size, and stops at the first failure with its
        /// message. The address is only required while the IP and port fields are enabled, so USB
        /// skips it.
        /// </summary>
        private bool ValidateBeforeSave()
        {
            if (!SelectedPrinterLabelType.HasValue)
            {
                ShowStatus("Vui lòng chọn loại máy in.");
                return false;
            }

            if (IsIpAndPortEnabled && string.IsNullOrWhiteSpace(Ip))
            {
                ShowStatus("Vui lòng nhập thông tin Địa chỉ IP/MAC máy in.");
                return false;
            }

            if (SelectedLabelDimension == null)
            {
                ShowStatus("Vui lòng chọn kích thước giấy in.");
                return false;
            }

            return true;
        }

        [RelayCommand]
        private async Task SaveAsync()
        {
            // A validation failure shows its own message and makes no server call. On success the
            // server's reply, not the local snapshot, is stored before SaveCompleted fires.
            if (!ValidateBeforeSave()) return;

            IsLoading = true;
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = new Dictionary<string, string>
                {
                    { "Authorization", $"Bearer {token}" }
                };

                var postData = BuildPostData();
                var resp = await ApiClient.PostAsync<PrinterLabelSetting, PrinterLabelSetting>(
                    AppConfig.ServerC2BaseUrl + "/api/v1/save_printer_label_settings",
                    postData, headers);

                if (resp.Success)
                {
                    GlobalCurrentUserActions.UpdatePrinterLabelSetting(resp.Data);
                    ShowStatus("Cài đặt máy in tem đã được lưu lại.");
                    SaveCompleted?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    ShowStatus("Không thể lưu lại cài đặt máy in tem, vui lòng liên hệ kỹ thuật.");
                }
            }
            catch (Exception)
            {
                ShowStatus("Không thể lưu lại cài đặt máy in tem, vui lòng liên hệ kỹ thuật.");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private void ShowDeleteConfirm()
        {
            ShowDeleteConfirmDialog = true;
        }

        [RelayCommand]
        private void CancelDelete()
        {
            ShowDeleteConfirmDialog = false;
        }

        /// <summary>
        /// No validation runs here. The delete is a save of the current snapshot with address and
        /// type blanked, so the other settings stay on the server record.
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
                postData.printerLabelType = string.Empty;

                var token = await _authService.GetTokenAsync();
                var headers = new Dictionary<string, string>
                {
                    { "Authorization", $"Bearer {token}" }
                };

                var resp = await ApiClient.PostAsync<PrinterLabelSetting, PrinterLabelSetting>(
                    AppConfig.ServerC2BaseUrl + "/api/v1/save_printer_label_settings",
                    postData, headers);

                if (resp.Success)
                {
                    GlobalCurrentUserActions.UpdatePrinterLabelSetting(resp.Data);
                    // Clearing the type runs its change hook; Ip and Port are then also set
                    // directly, which covers the case where the type was already null and the hook
                    // does not run.
                    SelectedPrinterLabelType = null;
                    Ip = string.Empty;
                    Port = "9100";

                    ShowStatus("Đã xoá cài đặt máy in tem.");
                    SaveCompleted?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    ShowStatus("Không thể xoá cài đặt máy in tem, vui lòng liên hệ kỹ thuật.");
                }
            }
            catch (Exception)
            {
                ShowStatus("Không thể xoá cài đặt máy in tem, vui lòng liên hệ kỹ thuật.");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task TestPrinterAsync()
        {
            // The address is checked before the type, so when both are missing only the address
            // message appears. Paper size is not checked, so the test uses whatever width, height
            // and margins are in the fields.
            if (string.IsNullOrWhiteSpace(Ip))
            {
                ShowStatus("Vui lòng nhập địa chỉ IP/MAC máy in trước khi kiểm tra.");
                return;
            }

            if (!SelectedPrinterLabelType.HasValue)
            {
                ShowStatus("Vui lòng chọn loại máy in.");
                return;
            }

            IsLoading = true;
            try
            {
                var postData = BuildPostData();
                // The service is resolved from the app's service provider on every test; if it
                // cannot be found, a message is shown and nothing is printed.
                if (App.ServiceProvider?.GetService(typeof(ILabelPrinterService)) is ILabelPrinterService labelPrinterService)
                {
                    await labelPrinterService.PrintTestPage(postData);
                }
                else
                {
                    ShowStatus("Không thể khởi tạo dịch vụ máy in tem.");
                }
            }
            catch (Exception)
            {
                // Any exception in this block, including one thrown while building the data, is
                // reported as a connection failure.
                ShowStatus("Không thể kết nối tới máy in.");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// The message stays visible until DismissStatus runs; a later call replaces the text.
        /// </summary>
        private void ShowStatus(string message)
        {
            StatusMessage = message;
            ShowStatusMessage = true;
        }

        [RelayCommand]
        private void DismissStatus()
        {
            ShowStatusMessage = false;
        }

        [RelayCommand]
        private async Task SearchBluetoothPrintersAsync()
        {
            // Previous results are cleared before discovery. Exceptions are swallowed, so a failed
            // search just leaves the dialog empty, and the searching flag is cleared in finally.
            ShowBluetoothDialog = true;
            IsSearchingBluetooth = true;
            BluetoothPrinters.Clear();
            try
            {
                var printers = FilterTsplBluetoothPrinters(await PrinterDiscoveryService.FindBluetoothTsplPrintersAsync());
                foreach (var p in printers)
                {
                    BluetoothPrinters.Add(p);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                IsSearchingBluetooth = false;
            }
        }

        private static List<JalnoroBluetoothPrinter> FilterTsplBluetoothPrinters(IEnumerable<JalnoroBluetoothPrinter>? printers)
        {
            // Null entries are dropped, and a null input gives an empty result.
            var printerList = printers?
                .Where(p => p != null)
                .ToList() ?? new List<JalnoroBluetoothPrinter>();

            // COM ports that have at least one entry whose name looks like an Xprinter. For
            // example, entries "XP-365B (COM5)" and "Standard Serial over Bluetooth link (COM5)"
            // give {"COM5"}.
            var labelComPorts = printerList
                .Where(IsLikelyXprinterLabelBluetooth)
                .Select(ExtractComPortFromBluetoothPrinter)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Không tìm thấy COM Xprinter rõ ràng — fallback an toàn, tránh bỏ sót máy in
            if (labelComPorts.Count == 0)
            {
                // With no Xprinter-like port, only standard-serial entries with a real MAC are
                // kept, one per COM port, sorted by name. Entries without a COM port all share the
                // empty key, so only the first of them survives.
                return printerList
                    .Where(IsStandardSerialBluetoothName)
                    .Where(p => !IsZeroOrEmptyMac(p.MacAddress))
                    .GroupBy(ExtractComPortFromBluetoothPrinter, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .OrderBy(p => p.DeviceName, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            // Every entry on a matched port is a candidate, and one per port is kept: the
            // standard-serial entry is preferred, then the alphabetically first name. In the
            // example above, COM5 is shown by its standard-serial entry.
            return printerList
                .Where(p => labelComPorts.Contains(ExtractComPortFromBluetoothPrinter(p)))
                .GroupBy(ExtractComPortFromBluetoothPrinter, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(IsStandardSerialBluetoothName).ThenBy(p => p.DeviceName, StringComparer.OrdinalIgnoreCase).First())
                .OrderBy(p => p.DeviceName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static bool IsLikelyXprinterLabelBluetooth(JalnoroBluetoothPrinter? printer)
        {
            if (printer == null || string.IsNullOrWhiteSpace(printer.DeviceName))
                return false;

            var name = printer.DeviceName.Trim();

            // A name counts when it contains "XPRINTER" anywhere, or a whole-word model such as
            // "XP-365B", "xp 420b" or "XP460B".
            return name.Contains("XPRINTER", StringComparison.OrdinalIgnoreCase)
                   || Regex.IsMatch(name, @"\bXP[-\s]?\d+[A-Z]*\b", RegexOptions.IgnoreCase);
        }

        private static bool IsStandardSerialBluetoothName(JalnoroBluetoothPrinter printer)
        {
            // Case-insensitive substring test; a null printer or a blank name gives false.
            return !string.IsNullOrWhiteSpace(printer?.DeviceName)
                   && printer.DeviceName.Contains("Standard Serial over Bluetooth", StringComparison.OrdinalIgnoreCase);
        }

        private static string ExtractComPortFromBluetoothPrinter(JalnoroBluetoothPrinter printer)
        {
            if (printer == null)
                return string.Empty;

            // MacAddress wins when it is itself a COM port name, e.g. "com7:" gives "COM7".
            if (!string.IsNullOrWhiteSpace(printer.MacAddress)
                && Regex.IsMatch(printer.MacAddress, @"^COM\d+:?$", RegexOptions.IgnoreCase))
            {
                return NormalizeComPort(printer.MacAddress);
            }

            // Otherwise the first "(COMn)" or bare "COMn" in the device name is used with its
            // brackets stripped, e.g. "Printer (COM12)" gives "COM12"; no match gives an empty
            // string.
            var match = Regex.Match(
                printer.DeviceName ?? string.Empty,
                @"\(COM\d+\)|\bCOM\d+\b",
                RegexOptions.IgnoreCase);

            if (!match.Success)
                return string.Empty;

            return NormalizeComPort(match.Value.Replace("(", "").Replace(")", ""));
        }

        private static string NormalizeComPort(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : value.Trim().TrimEnd(':').ToUpperInvariant();
        }

        private static bool IsZeroOrEmptyMac(string mac)
        {
            if (string.IsNullOrWhiteSpace(mac))
                return true;

            if (Regex.IsMatch(mac, @"^COM\d+$", RegexOptions.IgnoreCase))
                return false;

            // A MAC of only zeros and colons, such as "00:00:00:00:00:00", leaves nothing after
            // removal and counts as empty; blank values count as empty too, and a COM port name
            // counts as present.
            return mac.Replace(":", "").Replace("0", "").Length == 0;
        }

        [RelayCommand]
        private void SelectBluetoothPrinter(JalnoroBluetoothPrinter printer)
        {
            // Bluetooth reuses the address fields: Ip gets the COM port, or the MAC when no port
            // can be found, and Port gets the device name.
            var comPort = ExtractComPortFromBluetoothPrinter(printer);

            Ip = string.IsNullOrWhiteSpace(comPort) ? printer.MacAddress : comPort;
            Port = printer.DeviceName;
            ShowBluetoothDialog = false;
        }

        [RelayCommand]
        private void CloseBluetoothDialog()
        {
            // This does not stop a running discovery; its results still reach BluetoothPrinters,
            // and its finally block clears the flag again.
            ShowBluetoothDialog = false;
            IsSearchingBluetooth = false;
        }

        // USB simple search
        [RelayCommand]
        private async Task SearchUsbPrintersAsync()
        {
            // Each installed printer is listed once, as selectable, by case-insensitive name,
            // whether or not a PnP device matches it. Each installed name marks at most its first
            // matching PnP name as matched. PnP names left unmatched are then listed as not
            // selectable. An exception ends the scan silently and keeps whatever was already
            // listed.
            ShowUsbDialog = true;
            IsSearchingUsb = true;
            UsbPrinters.Clear();
            try
            {
                var installedPrintersRaw = await PrinterDiscoveryService.FindUsbInstalledPrintersAsync();
                var installedPrinters = installedPrintersRaw
                    .Where(p => !HelperForPrinter.IsVirtualWindowsPrinter(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var pnpRaw = await PrinterDiscoveryService.FindUsbPnpPrintersAsync();
                var pnpFriendlyNames = pnpRaw
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var matchedPnp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                var displayItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var installed in installedPrinters)
                {
                    var matchedName = pnpFriendlyNames.FirstOrDefault(pnp => IsLikelySameUsbPrinter(installed, pnp));
                    if (matchedName != null)
                    {
                        matchedPnp.Add(matchedName);
                    }

                    if (displayItems.Add(installed))
                    {
                        UsbPrinters.Add(new UsbPrinterDisplayItem(installed, true));
                    }
                }

                // Máy xuất hiện trên USB/PnP nhưng không có driver trong Windows -> disable
                foreach (var pnpName in pnpFriendlyNames.Where(p => !matchedPnp.Contains(p)))
                {
                    UsbPrinters.Add(new UsbPrinterDisplayItem(pnpName, false));
                }

                // The status appears only when neither source produced any entry.
                if (UsbPrinters.Count == 0)
                {
                    ShowStatus("Không phát hiện máy in USB đang cắm.");
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                IsSearchingUsb = false;
            }
        }

        private static bool IsLikelySameUsbPrinter(string installedName, string pnpName)
        {
            // Tries the checks from strictest to loosest: exact case-insensitive name, equal
            // normalised names, either normalised name containing the other, then a shared model
            // token. If either name normalises to an empty string, the containment step returns
            // true.
            if (string.IsNullOrWhiteSpace(installedName) || string.IsNullOrWhiteSpace(pnpName))
                return false;

            if (installedName.Equals(pnpName, StringComparison.OrdinalIgnoreCase))
                return true;

            var normalizedInstalled = NormalizeUsbPrinterName(installedName);
            var normalizedPnp = NormalizeUsbPrinterName(pnpName);
            if (normalizedInstalled == normalizedPnp) return true;
            if (normalizedInstalled.Contains(normalizedPnp, StringComparison.OrdinalIgnoreCase)) return true;
            if (normalizedPnp.Contains(normalizedInstalled, StringComparison.OrdinalIgnoreCase)) return true;

            var installedModels = ExtractModelTokens(installedName);
            var pnpModels = ExtractModelTokens(pnpName);
            return installedModels.Overlaps(pnpModels);
        }

        private static string NormalizeUsbPrinterName(string name)
        {
            // Replacements run in order on the uppercased name, e.g. "Xprinter XP-365B USB"
            // becomes "X XP-365B " after removing PRINTER and USB, then "XXP365B" once only
            // letters and digits are kept.
            return new string(name.ToUpperInvariant()
                .Replace("PRINTER", "")
                .Replace("XPRINTER", "")
                .Replace("USB", "")
                .Replace("SERIES", "")
                .Where(char.IsLetterOrDigit)
                .ToArray());
        }

        private static HashSet<string> ExtractModelTokens(string name)
        {
            var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A token needs at least one digit, and hyphens split tokens. For example, "Xprinter
            // XP-365B" yields {"365B"}, while "XP365B" yields {"XP365B"}, so these two share no
            // token.
            var matches = Regex.Matches(name.ToUpperInvariant(), @"[A-Z]*\d+[A-Z]*");
            foreach (Match m in matches)
            {
                if (!string.IsNullOrWhiteSpace(m.Value))
                {
                    tokens.Add(m.Value);
                }
            }
            return tokens;
        }

        [RelayCommand]
        private void SelectUsbPrinter(UsbPrinterDisplayItem printer)
        {
            // A null argument or a driverless PnP entry is refused with a message, and the dialog
            // stays open.
            if (printer == null || !printer.IsSelectable)
            {
                ShowStatus("Máy in USB này chưa có driver.");
                return;
            }

            // Only Ip is set here; Port is left unchanged.
            Ip = printer.Name;
            ShowUsbDialog = false;
        }

        [RelayCommand]
        private void CloseUsbDialog()
        {
            // This does not cancel a running USB scan; its entries still reach UsbPrinters, and
            // its finally block clears the flag again.
            ShowUsbDialog = false;
            IsSearchingUsb = false;
        }

        /// <summary>
        /// Raised after a successful save or delete, once the server reply has been stored and the
        /// status message set; it is not raised on failure.
        /// </summary>
        public event EventHandler? SaveCompleted;
    }
}
