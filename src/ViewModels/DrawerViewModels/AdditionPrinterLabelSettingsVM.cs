/*
 * Backs a settings drawer for extra label printers. It loads connectors from the server, lets the
 * user pick one and name it, then fills an editable settings panel from that connector's stored
 * setting. Save, clear and disconnect all post to the server, push the returned list into
 * GlobalCurrentUserActions and reload the connectors. The printer type decides which address
 * fields can be edited and which search dialog is offered, and a Bluetooth or USB pick writes into
 * Ip and Port. The _isInitializingFromServer flag lets the change hooks tell server loads apart
 * from user edits, so a load never replaces stored address or spacing with defaults.
 */
using Ralvelia.Actions;
using Ralvelia.Config;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels.DrawerViewModels;

/// <summary>
/// Pairs a display name with a PrinterLabelType for the printer type dropdown list below.
/// </summary>
public class LabelPrinterTypeItem
{
    public string Name { get; }
    public PrinterLabelType Value { get; }

    public LabelPrinterTypeItem(string name, PrinterLabelType value)
    {
        Name = name;
        Value = value;
    }
}

/// <summary>
/// Label paper size entry. Value is the key stored in SelectedLabelDimension and matched by
/// GetSpacingPresetByDimension. Width and Height, in millimetres, are copied into PrinterWidthMM
/// and PrinterHeightMM when the entry is picked.
/// </summary>
public class LabelDimensionItem
{
    public string Name { get; }
    public string Value { get; }
    public int Width { get; }
    public int Height { get; }

    public LabelDimensionItem(string name, string value, int width, int height)
    {
        Name = name;
        Value = value;
        Width = width;
        Height = height;
    }
}

public partial class AdditionPrinterLabelSettingsVM : ObservableObject
{
    private readonly IAuthService _authService;
    /// <summary>
    /// True only while InitializeFromConnector copies values in. The change hooks check it so that
    /// server values are kept instead of being reset to type or size defaults.
    /// </summary>
    private bool _isInitializingFromServer;

    [ObservableProperty]
    private ObservableCollection<AdditionPrinterLabelConnector> connectors = new();

    [ObservableProperty]
    private AdditionPrinterLabelConnector? selectedConnector;

    /// <summary>
    /// Holds connectorId of the selected connector, copied on load and on every selection change.
    /// </summary>
    [ObservableProperty]
    private int? currentIndex;

    [ObservableProperty]
    private string connectorName = string.Empty;

    [ObservableProperty]
    private bool isLoadingConnectors;

    [ObservableProperty]
    private bool showSettingsPanel;

    /// <summary>
    /// -1 marks a setting that has not been stored yet; BuildPostData sends null as id in that
    /// case.
    /// </summary>
    [ObservableProperty]
    private int id = -1;

    /// <summary>
    /// Holds an IP for network types, a COM port or MAC for Bluetooth, or a driver printer name for
    /// USB. Right after USB is chosen by the user it holds AppConfig.usb_printer_type.
    /// </summary>
    [ObservableProperty]
    private string ip = string.Empty;

    /// <summary>
    /// Kept as text because it also holds non-numeric values: the USB type writes
    /// AppConfig.usb_printer_type here, and a picked Bluetooth printer writes its device name.
    /// </summary>
    [ObservableProperty]
    private string port = "9100";

    [ObservableProperty]
    private PrinterLabelType? selectedPrinterLabelType;

    public ObservableCollection<LabelPrinterTypeItem> PrinterLabelTypeList { get; } = new()
    {
        new LabelPrinterTypeItem("Máy in tem Xprinter (Wifi, LAN)", PrinterLabelType.ETHERNET_XPRINTER),
        new LabelPrinterTypeItem("Máy in tem Xprinter (Bluetooth)", PrinterLabelType.BLUETOOTH_XPRINTER),
        new LabelPrinterTypeItem("Máy in tem Xprinter (USB)", PrinterLabelType.USB_XPRINTER),
        new LabelPrinterTypeItem("Máy in khác (Wifi, LAN)", PrinterLabelType.OTHER_PRINTER),
    };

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
    /// Spacing is kept as text for editing. BuildPostData parses it, and text that is not an
    /// integer is sent as 0.
    /// </summary>
    [ObservableProperty]
    private string spaceLeft = AppConfig.default_printer_label_space_left.ToString();

    [ObservableProperty]
    private string spaceTop = AppConfig.default_printer_label_space_top.ToString();

    /// <summary>
    /// These nullable tuning values are copied from the server setting as they are and sent back
    /// unchanged; null means nothing was stored.
    /// </summary>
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

    // Label dimension dropdown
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

    /// <summary>
    /// Holds a LabelDimensionItem.Value key, not the item. Null means the stored width and height
    /// match no listed size, and ValidateBeforeSave then refuses to save.
    /// </summary>
    [ObservableProperty]
    private string? selectedLabelDimension;

    [ObservableProperty]
    private bool isLoading;

    /// <summary>
    /// False only for the USB type, as set by UpdateIpPortState. It also decides whether
    /// ValidateBeforeSave requires Ip.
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
    private bool showDeleteConnectorConfirmDialog;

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
    /// Refilled by SearchBluetoothPrintersAsync after FilterTsplBluetoothPrinters keeps one entry
    /// per COM port.
    /// </summary>
    public ObservableCollection<JalnoroBluetoothPrinter> BluetoothPrinters { get; } = new();
    /// <summary>
    /// Refilled by SearchUsbPrintersAsync. Installed printers are built with true as the second
    /// constructor argument and PnP-only devices with false; SelectUsbPrinter rejects items whose
    /// IsSelectable is false.
    /// </summary>
    public ObservableCollection<UsbPrinterDisplayItem> UsbPrinters { get; } = new();
    /// <summary>
    /// Finds Wifi/LAN printers on this network; picking one fills Ip.
    /// </summary>
    public LanPrinterScanVM LanScan { get; }

    // Raised after the settings have been saved or deleted on the server
    public event EventHandler? SaveCompleted;

    /// <summary>
    /// LanScan gets a callback that writes the chosen address into Ip, which raises Ip's change
    /// notification like a typed value.
    /// </summary>
    public AdditionPrinterLabelSettingsVM(IAuthService authService)
    {
        _authService = authService;
        LanScan = new LanPrinterScanVM(ip => Ip = ip);
    }

    /// <summary>
    /// Fetches connectors with a bearer token and replaces the whole collection. When the list is
    /// non-empty the first connector becomes selected, so after a save or delete the selection
    /// returns to the first entry. A thrown error shows a status; an unsuccessful response silently
    /// keeps the old list.
    /// </summary>
    public async Task LoadConnectorsAsync()
    {
        IsLoadingConnectors = true;
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
            var response = await ApiClient.GetAsync<List<AdditionPrinterLabelConnector>>(
                $"{AppConfig.ServerC2BaseUrl}/api/partner/v2/addition_printer_label_connectors", headers);
            if (response.Success && response.Data != null)
            {
                Connectors = new ObservableCollection<AdditionPrinterLabelConnector>(response.Data);
                if (Connectors.Count > 0)
                {
                    SelectedConnector = Connectors[0];
                    // Repeats what OnSelectedConnectorChanged does, so the name and index are set
                    // even when the selection setter raises no change.
                    ConnectorName = Connectors[0].connectorName ?? string.Empty;
                    CurrentIndex = Connectors[0].connectorId;
                }
            }
        }
        catch (Exception)
        {
            ShowStatus("Không thể kết nối hệ thống để lấy thông tin các máy in tem cần kết nối.");
        }
        finally
        {
            IsLoadingConnectors = false;
        }
    }

    /// <summary>
    /// Requires a selected connector and a non-blank name. The typed name is written onto the
    /// connector object itself before its setting is copied into the panel.
    /// </summary>
    [RelayCommand]
    private void OpenSettings()
    {
        if (SelectedConnector == null)
        {
            ShowStatus("Bạn phải chọn một quán cần kết nối.");
            return;
        }
        if (string.IsNullOrWhiteSpace(ConnectorName))
        {
            ShowStatus("Vui lòng nhập tên gợi nhớ.");
            return;
        }

        // Mutates the shared connector instance, so the entry in Connectors shows the new name
        // too, even before anything is saved.
        SelectedConnector.connectorName = ConnectorName;
        InitializeFromConnector(SelectedConnector);
        ShowSettingsPanel = true;
    }

    [RelayCommand]
    private void BackToSelection()
    {
        ShowSettingsPanel = false;
    }

    /// <summary>
    /// Copies a connector's stored setting into the panel properties, or resets them all to
    /// defaults when it has none. The flag is set first so the change hooks keep Ip, Port and
    /// spacing while values arrive. It must be cleared on both exits.
    /// </summary>
    private void InitializeFromConnector(AdditionPrinterLabelConnector connector)
    {
        _isInitializingFromServer = true;
        var setting = connector.additionPrinterLabelSetting;
        if (setting == null)
        {
            Id = -1;
            SelectedPrinterLabelType = null;
            Ip = string.Empty;
            Port = "9100";
            AutoPrint = false;
            AutoPrintResto = false;
            HidePriceWhenPrint = false;
            ReversePaper = false;
            PrinterWidthMM = AppConfig.default_printer_label_width;
            PrinterHeightMM = AppConfig.default_printer_label_height;
            SpaceLeft = AppConfig.default_printer_label_space_left.ToString();
            SpaceTop = AppConfig.default_printer_label_space_top.ToString();
            MaxCharsPerLine = null;
            ShowPhoneOnLabel = false;
            WaitTimeBeforeClosed = null;
            RetryIfFailed = null;
            WaitTimeEachLabel = null;
            MaxLinesPerLabel = null;
            LabelSize = null;
            // Picks the entry matching the default width and height, falling back to "50_30". The
            // flag is still set, so the hook copies only that entry's size and leaves spacing at
            // the defaults set above.
            var defaultDim = LabelDimensionList.FirstOrDefault(d => d.Width == AppConfig.default_printer_label_width && d.Height == AppConfig.default_printer_label_height);
            SelectedLabelDimension = defaultDim?.Value ?? "50_30";
            UpdateIpPortState(SelectedPrinterLabelType);
            ShowBluetoothSearchButton = false;
            ShowUsbSearchButton = false;
            _isInitializingFromServer = false;
            return;
        }

        Id = setting.id ?? -1;
        // A missing or unknown type name leaves the type unset, which blocks saving until one is
        // chosen.
        if (!string.IsNullOrEmpty(setting.printerLabelType) && Enum.TryParse<PrinterLabelType>(setting.printerLabelType, out var plt))
            SelectedPrinterLabelType = plt;
        else
            SelectedPrinterLabelType = null;

        Ip = setting.ip ?? string.Empty;
        Port = string.IsNullOrEmpty(setting.port) ? "9100" : setting.port;
        AutoPrint = setting.autoPrint ?? false;
        AutoPrintResto = setting.autoPrintResto ?? false;
        HidePriceWhenPrint = setting.hidePriceWhenPrint ?? false;
        ReversePaper = setting.reversePaper ?? false;
        // Zero, negative or missing sizes fall back to defaults. For example, printerWidthMM 0
        // gives the default width, while 58 stays 58.
        PrinterWidthMM = (setting.printerWidthMM ?? 0) <= 0 ? AppConfig.default_printer_label_width : setting.printerWidthMM!.Value;
        PrinterHeightMM = (setting.printerHeightMM ?? 0) <= 0 ? AppConfig.default_printer_label_height : setting.printerHeightMM!.Value;
        // Spacing falls back only when missing or negative, so 0 is kept. For example, null or -2
        // gives the default, while 3 gives "3".
        SpaceLeft = (setting.spaceLeft ?? AppConfig.default_printer_label_space_left) < 0 ? $"{AppConfig.default_printer_label_space_left}" : $"{setting.spaceLeft ?? AppConfig.default_printer_label_space_left}";
        SpaceTop = (setting.spaceTop ?? AppConfig.default_printer_label_space_top) < 0 ? $"{AppConfig.default_printer_label_space_top}" : $"{setting.spaceTop ?? AppConfig.default_printer_label_space_top}";
        MaxCharsPerLine = setting.maxCharsPerLine;
        ShowPhoneOnLabel = setting.showPhoneOnLabel ?? false;
        WaitTimeBeforeClosed = setting.waitTimeBeforeClosed;
        RetryIfFailed = setting.retryIfFailed;
        WaitTimeEachLabel = setting.waitTimeEachLabel;
        MaxLinesPerLabel = setting.maxLinesPerLabel;
        LabelSize = setting.labelSize;
        // If the stored size is not in the list, SelectedLabelDimension becomes null and the hook
        // leaves the stored width and height alone. For example, a stored 80x50 gives null, and
        // saving then asks for a paper size.
        var selectedDim = LabelDimensionList.FirstOrDefault(d => d.Width == PrinterWidthMM && d.Height == PrinterHeightMM);
        SelectedLabelDimension = selectedDim?.Value;
        UpdateIpPortState(SelectedPrinterLabelType);
        // This repeats the type hook's work because assigning the same type value as before raises
        // no change, and then the hook does not run.
        ShowBluetoothSearchButton = SelectedPrinterLabelType == PrinterLabelType.BLUETOOTH_XPRINTER;
        ShowUsbSearchButton = SelectedPrinterLabelType == PrinterLabelType.USB_XPRINTER;
        _isInitializingFromServer = false;
    }

    /// <summary>
    /// Returns the spacing as (left, top), applied when the user picks a paper size. An unknown key
    /// or null returns the configured defaults. For example, "40_30" gives left 1, top 6.
    /// </summary>
    private static (int spaceLeft, int spaceTop) GetSpacingPresetByDimension(string? dimensionValue)
    {
        return dimensionValue switch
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
    }

    /// <summary>
    /// Keeps the name box and CurrentIndex in step with the picked connector; a null selection
    /// keeps the last values.
    /// </summary>
    partial void OnSelectedConnectorChanged(AdditionPrinterLabelConnector? value)
    {
        if (value != null)
        {
            ConnectorName = value.connectorName ?? string.Empty;
            CurrentIndex = value.connectorId;
        }
    }

    /// <summary>
    /// Runs on every type change: it toggles the address fields and search buttons, then resets the
    /// address for user changes only. USB puts AppConfig.usb_printer_type into both Ip and Port,
    /// while any other type, or none, clears Ip and sets port 9100. During a server load the stored
    /// address is kept.
    /// </summary>
    partial void OnSelectedPrinterLabelTypeChanged(PrinterLabelType? value)
    {
        UpdateIpPortState(value);
        ShowBluetoothSearchButton = value == PrinterLabelType.BLUETOOTH_XPRINTER;
        ShowUsbSearchButton = value == PrinterLabelType.USB_XPRINTER;
        if (!_isInitializingFromServer && value == PrinterLabelType.USB_XPRINTER)
        {
            Ip = AppConfig.usb_printer_type;
            Port = AppConfig.usb_printer_type;
        }
        else if (!_isInitializingFromServer)
        {
            Ip = string.Empty;
            Port = "9100";
        }
    }

    /// <summary>
    /// Copies the width and height of the picked size. Spacing presets apply only to user picks, so
    /// stored spacing survives loading. A key that is not in the list changes nothing.
    /// </summary>
    partial void OnSelectedLabelDimensionChanged(string? value)
    {
        var selected = LabelDimensionList.FirstOrDefault(d => d.Value == value);
        if (selected != null)
        {
            PrinterWidthMM = selected.Width;
            PrinterHeightMM = selected.Height;
            if (!_isInitializingFromServer)
            {
                var spacing = GetSpacingPresetByDimension(value);
                SpaceLeft = spacing.spaceLeft.ToString();
                SpaceTop = spacing.spaceTop.ToString();
            }
        }
    }

    private void UpdateIpPortState(PrinterLabelType? type)
    {
        // IP và Port được áp dụng cho tất cả loại (Ethernet, WiFi, LAN, Bluetooth)
        IsIpAndPortEnabled = type != PrinterLabelType.USB_XPRINTER;
    }

    /// <summary>
    /// Assembles the payload from panel state for saving, clearing and test printing alike.
    /// connectorIdx falls back to 0 without a selected connector, and the type is sent both as its
    /// enum name and as the enum.
    /// </summary>
    private AdditionPrinterLabelSetting BuildPostData()
    {
        // The TryParse results are ignored, so text that does not parse leaves 0; "abc" is sent as
        // 0.
        int.TryParse(SpaceLeft, out var sl);
        int.TryParse(SpaceTop, out var st);

        return new AdditionPrinterLabelSetting
        {
            id = Id != -1 ? Id : null,
            connectorIdx = SelectedConnector?.connectorId ?? 0,
            name = ConnectorName,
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
            spaceLeft = sl,
            spaceTop = st,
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
    /// Checks in a fixed order and stops at the first failure with a single status: type first,
    /// then Ip unless the type is USB, then paper size.
    /// </summary>
    private bool ValidateBeforeSave()
    {
        if (SelectedPrinterLabelType == null)
        {
            ShowStatus("Vui lòng chọn loại máy in.");
            return false;
        }
        // Ethernet, Bluetooth, Other (WiFi/LAN): bắt buộc IP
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

    /// <summary>
    /// Validates, then posts the payload. On success it updates the global settings, closes the
    /// panel and reloads connectors before raising SaveCompleted, so listeners see the refreshed
    /// list. Any failure, including a thrown exception, shows the same message and leaves the panel
    /// open.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {

        if (!ValidateBeforeSave()) return;
        IsLoading = true;
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
            var postData = BuildPostData();
            var response = await ApiClient.PostAsync<AdditionPrinterLabelSetting, ObservableCollection<AdditionPrinterLabelSetting>>(
                $"{AppConfig.ServerC2BaseUrl}/api/v1/save_addition_printer_label_settings", postData, headers);
            if (response.Success && response.Data != null)
            {
                GlobalCurrentUserActions.UpdateAdditionPrinterLabelSetting(response.Data);
                ShowStatus("Cài đặt máy in tem đã được lưu lại.");
                ShowSettingsPanel = false;
                await LoadConnectorsAsync();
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
    private void ShowDeleteConfirm() => ShowDeleteConfirmDialog = true;
    [RelayCommand]
    private void CancelDelete() => ShowDeleteConfirmDialog = false;

    /// <summary>
    /// Clears a setting by posting the current payload with the address emptied, port reset and
    /// type name blanked. The id and connector stay, so the server updates the same record, and
    /// printerLabelTypeEnum is still taken from the current selection.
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
            var headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
            var response = await ApiClient.PostAsync<AdditionPrinterLabelSetting, ObservableCollection<AdditionPrinterLabelSetting>>(
                $"{AppConfig.ServerC2BaseUrl}/api/v1/save_addition_printer_label_settings", postData, headers);
            if (response.Success && response.Data != null)
            {
                GlobalCurrentUserActions.UpdateAdditionPrinterLabelSetting(response.Data);
                // Setting the type to null runs the type hook outside a load, which resets Ip and
                // Port as well; the next two lines set the same values explicitly.
                SelectedPrinterLabelType = null;
                Ip = string.Empty;
                Port = "9100";
                ShowStatus("Đã xoá cài đặt máy in tem.");
                ShowSettingsPanel = false;
                await LoadConnectorsAsync();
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

    [RelayCommand] private void ShowDeleteConnectorConfirm() => ShowDeleteConnectorConfirmDialog = true;
    [RelayCommand] private void CancelDeleteConnector() => ShowDeleteConnectorConfirmDialog = false;

    /// <summary>
    /// Sends the whole selected connector to the disconnect endpoint. On success the global
    /// settings are updated and the list reloaded, but the panel stays as is and SaveCompleted is
    /// not raised. The dialog closes before the null check, so a missing selection still dismisses
    /// it.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmDeleteConnectorAsync()
    {
        ShowDeleteConnectorConfirmDialog = false;
        if (SelectedConnector == null) return;
        IsLoading = true;
        try
        {
            var token = await _authService.GetTokenAsync();
            var headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
            var response = await ApiClient.PostAsync<AdditionPrinterLabelConnector, ObservableCollection<AdditionPrinterLabelSetting>>(
                $"{AppConfig.ServerC2BaseUrl}/api/partner/v2/disconnect_addition_printer_label_by_connector", SelectedConnector, headers);
            if (response.Success && response.Data != null)
            {
                GlobalCurrentUserActions.UpdateAdditionPrinterLabelSetting(response.Data);
                ShowStatus("Đã xoá cài đặt máy in tem.");
                await LoadConnectorsAsync();
            }
            else
            {
                ShowStatus("Không thể ngắt kết nối với cài đặt máy in tem, xin vui lòng thử lại sau.");
            }
        }
        catch (Exception)
        {
            ShowStatus("Không thể ngắt kết nối với máy in tem, xin vui lòng thử lại sau.");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Prints a test page from unsaved panel values and sends nothing to the server. It checks Ip
    /// before the type, unlike saving. ILabelPrinterService is resolved from App.ServiceProvider at
    /// call time, and any thrown error gives one connection message.
    /// </summary>
    [RelayCommand]
    private async Task TestPrinterAsync()
    {
        if (string.IsNullOrWhiteSpace(Ip))
        {
            ShowStatus("Vui lòng nhập địa chỉ IP/MAC máy in trước khi kiểm tra.");
            return;
        }
        if (SelectedPrinterLabelType == null)
        {
            ShowStatus("Vui lòng chọn loại máy in.");
            return;
        }
        IsLoading = true;
        try
        {
            var previewSetting = BuildPostData().AsPrinterLabelSetting();
            var printerService = App.ServiceProvider?.GetService(typeof(ILabelPrinterService)) as ILabelPrinterService;
            if (printerService is not null)
            {
                await printerService.PrintTestPage(previewSetting);
            }
            else
            {
                ShowStatus("Không thể khởi tạo dịch vụ máy in tem.");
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

    /// <summary>
    /// All user feedback goes through this single message. A newer status replaces an older one,
    /// and the message stays until DismissStatus.
    /// </summary>
    private void ShowStatus(string message)
    {
        StatusMessage = message;
        ShowStatusMessage = true;
    }

    [RelayCommand]
    private void DismissStatus() => ShowStatusMessage = false;

    /// <summary>
    /// Opens the dialog first so the busy state shows while discovery runs. The list is cleared
    /// before each search so results never mix; a thrown error leaves it empty.
    /// </summary>
    [RelayCommand]
    private async Task SearchBluetoothPrintersAsync()
    {
        ShowBluetoothDialog = true;
        IsSearchingBluetooth = true;
        BluetoothPrinters.Clear();
        try
        {
            var discovered = FilterTsplBluetoothPrinters(await PrinterDiscoveryService.FindBluetoothTsplPrintersAsync());
            foreach (var printer in discovered)
                BluetoothPrinters.Add(printer);
        }
        catch (Exception)
        {
        }
        finally
        {
            IsSearchingBluetooth = false;
        }
    }

    /// <summary>
    /// Reduces discovery results to one entry per COM port, sorted by device name. If any result
    /// looks like an Xprinter, only ports carrying such a result are kept, and each port prefers
    /// its "Standard Serial over Bluetooth" entry. Otherwise only Standard Serial entries with a
    /// usable MAC remain, the first per port. For example, "XP-365B (COM6)" and "Standard Serial
    /// over Bluetooth link (COM6)" yield the Standard Serial entry alone.
    /// </summary>
    private static List<JalnoroBluetoothPrinter> FilterTsplBluetoothPrinters(IEnumerable<JalnoroBluetoothPrinter>? printers)
    {
        var source = printers?
                         .Where(p => p != null)
                         .ToList()
                     ?? new List<JalnoroBluetoothPrinter>();

        // Standard Serial emits multiple PnP endpoints; keep one paired endpoint per COM for setup dial.
        var labelComPorts = source
            .Where(IsLikelyXprinterLabelBluetooth)
            .Select(ExtractComPortFromBluetoothPrinter)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (labelComPorts.Count == 0)
        {
            // Entries with no COM port all get the empty key here, so only one of them survives
            // the grouping.
            return source
                .Where(IsStandardSerialBluetoothName)
                .Where(p => !IsZeroOrEmptyMac(p.MacAddress))
                .GroupBy(ExtractComPortFromBluetoothPrinter, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(p => p.DeviceName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        return source
            .Where(p => labelComPorts.Contains(ExtractComPortFromBluetoothPrinter(p)))
            .GroupBy(p => ExtractComPortFromBluetoothPrinter(p), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(IsStandardSerialBluetoothName)
                .ThenBy(p => p.DeviceName, StringComparer.OrdinalIgnoreCase)
                .First())
            .OrderBy(p => p.DeviceName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// True for names containing XPRINTER or an XP model token such as "XP-365B", "XP 420B" or
    /// "xp58". "XPS" fails because digits are required.
    /// </summary>
    private static bool IsLikelyXprinterLabelBluetooth(JalnoroBluetoothPrinter? printer)
    {
        if (printer is null || string.IsNullOrWhiteSpace(printer.DeviceName))
            return false;
        var name = printer.DeviceName.Trim();
        return name.Contains("XPRINTER", StringComparison.OrdinalIgnoreCase)
               || Regex.IsMatch(name, @"\bXP[-\s]?\d+[A-Z]*\b", RegexOptions.IgnoreCase);
    }

    private static bool IsStandardSerialBluetoothName(JalnoroBluetoothPrinter? printer)
    {
        return !string.IsNullOrWhiteSpace(printer?.DeviceName)
               && printer.DeviceName.Contains("Standard Serial over Bluetooth", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefers a MacAddress that is itself a COM port, such as "COM6:". Otherwise it takes "(COM4)"
    /// or a bare "COM4" from the device name. The result is upper case without a colon, or empty
    /// when neither holds.
    /// </summary>
    private static string ExtractComPortFromBluetoothPrinter(JalnoroBluetoothPrinter? printer)
    {
        if (printer == null)
            return string.Empty;

        // Ưu tiên lấy từ cổng COM thực tế của service hiện tại; tránh'COM6' -> 'COM4' bị nhận nhầm từ địa chỉ khác A2:83... .
        if (!string.IsNullOrWhiteSpace(printer.MacAddress) &&
            Regex.IsMatch(printer.MacAddress, @"^COM\d+:?$", RegexOptions.IgnoreCase))
        {
            return NormalizeComPort(printer.MacAddress);
        }

        var match = Regex.Match(printer.DeviceName ?? string.Empty, @"\(COM\d+\)|\bCOM\d+\b", RegexOptions.IgnoreCase);
        if (!match.Success)
            return string.Empty;

        return NormalizeComPort(match.Value.Replace("(", "").Replace(")", ""));
    }

    /// <summary>
    /// For example, " com6: " becomes "COM6".
    /// </summary>
    private static string NormalizeComPort(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().TrimEnd(':').ToUpperInvariant();
    }

    /// <summary>
    /// A blank value, or one made only of zeros and colons, counts as unusable. A bare COM port
    /// value is accepted.
    /// </summary>
    private static bool IsZeroOrEmptyMac(string? mac)
    {
        if (string.IsNullOrWhiteSpace(mac))
            return true;
        if (Regex.IsMatch(mac, @"^COM\d+$", RegexOptions.IgnoreCase))
            return false;
        return mac.Replace(":", "").Replace("0", "").Length == 0;
    }

    /// <summary>
    /// Stores the COM port in Ip when one can be found, else the MAC. The device name goes into
    /// Port, and the dialog closes.
    /// </summary>
    [RelayCommand]
    private void SelectBluetoothPrinter(JalnoroBluetoothPrinter? printer)
    {
        var comPort = ExtractComPortFromBluetoothPrinter(printer);
        Ip = string.IsNullOrWhiteSpace(comPort) ? printer!.MacAddress : comPort;
        Port = printer!.DeviceName;
        ShowBluetoothDialog = false;
    }

    /// <summary>
    /// Clearing the flag only hides the busy state. A search still running adds its results when it
    /// finishes.
    /// </summary>
    [RelayCommand]
    private void CloseBluetoothDialog()
    {
        ShowBluetoothDialog = false;
        IsSearchingBluetooth = false;
    }

    /// <summary>
    /// Lists installed printers first, skipping virtual Windows printers, then adds PnP devices
    /// that no installed printer matched, as non-selectable items. Each installed name claims the
    /// first PnP name that IsLikelySameUsbPrinter accepts. For example, installed "XP-365B" and PnP
    /// "XP-365B" appear once, as the installed entry. An empty result shows a status.
    /// </summary>
    [RelayCommand]
    private async Task SearchUsbPrintersAsync()
    {
        ShowUsbDialog = true;
        IsSearchingUsb = true;
        UsbPrinters.Clear();
        try
        {
            var installedPrinters = (await PrinterDiscoveryService.FindUsbInstalledPrintersAsync())
                .Where(p => !HelperForPrinter.IsVirtualWindowsPrinter(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var pnpPrinters = (await PrinterDiscoveryService.FindUsbPnpPrintersAsync())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var matchedPnp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var installed in installedPrinters)
            {
                var pnpMatch = pnpPrinters.FirstOrDefault(pnp => IsLikelySameUsbPrinter(installed, pnp));
                if (pnpMatch != null)
                    matchedPnp.Add(pnpMatch);

                if (seen.Add(installed))
                    UsbPrinters.Add(new UsbPrinterDisplayItem(installed, true));
            }

            foreach (var pnp in pnpPrinters.Where(p => !matchedPnp.Contains(p)))
                UsbPrinters.Add(new UsbPrinterDisplayItem(pnp, false));

            if (UsbPrinters.Count == 0)
                ShowStatus("Không phát hiện máy in USB đang cắm.");
        }
        catch (Exception)
        {
        }
        finally
        {
            IsSearchingUsb = false;
        }
    }

    /// <summary>
    /// Tries looser tests in order: exact match ignoring case, equal normalized names, one
    /// normalized name inside the other, then any shared model token. For example, "Xprinter
    /// XP-365B" and "XP-365B USB Printing Support" fail the first three tests but share the token
    /// "365B", so they match.
    /// </summary>
    private static bool IsLikelySameUsbPrinter(string? installedName, string? pnpName)
    {
        if (string.IsNullOrWhiteSpace(installedName) || string.IsNullOrWhiteSpace(pnpName))
            return false;

        if (installedName.Equals(pnpName, StringComparison.OrdinalIgnoreCase))
            return true;

        var installedNormalized = NormalizeUsbPrinterName(installedName);
        var pnpNormalized = NormalizeUsbPrinterName(pnpName);
        if (installedNormalized == pnpNormalized)
            return true;

        if (installedNormalized.Contains(pnpNormalized, StringComparison.OrdinalIgnoreCase) ||
            pnpNormalized.Contains(installedNormalized, StringComparison.OrdinalIgnoreCase))
            return true;

        var installedTokens = ExtractModelTokens(installedName);
        var pnpTokens = ExtractModelTokens(pnpName);
        return installedTokens.Overlaps(pnpTokens);
    }

    /// <summary>
    /// Upper-cases the name, removes the words PRINTER, XPRINTER, USB and SERIES, then keeps only
    /// letters and digits. For example, "XP-58 Series" becomes "XP58".
    /// </summary>
    private static string NormalizeUsbPrinterName(string name)
    {
        var value = name.ToUpperInvariant()
            .Replace("PRINTER", "")
            .Replace("XPRINTER", "")
            .Replace("USB", "")
            .Replace("SERIES", "");

        return new string(value.Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// Collects runs of letters, digits, letters in upper case; a hyphen splits them. For example,
    /// "XP-365B" gives "365B" and "TSC TE200" gives "TE200".
    /// </summary>
    private static HashSet<string> ExtractModelTokens(string name)
    {
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in Regex.Matches(name.ToUpperInvariant(), @"[A-Z]*\d+[A-Z]*"))
        {
            if (!string.IsNullOrWhiteSpace(match.Value))
                tokens.Add(match.Value);
        }
        return tokens;
    }

    /// <summary>
    /// Rejects null and non-selectable items with a status. Otherwise the printer name goes into
    /// Ip, Port is left unchanged and the dialog closes.
    /// </summary>
    [RelayCommand]
    private void SelectUsbPrinter(UsbPrinterDisplayItem? printer)
    {
        if (printer == null || !printer.IsSelectable)
        {
            ShowStatus("Máy in USB này chưa có driver.");
            return;
        }

        Ip = printer.Name;
        ShowUsbDialog = false;
    }

    [RelayCommand]
    private void CloseUsbDialog()
    {
        ShowUsbDialog = false;
        IsSearchingUsb = false;
    }
}
