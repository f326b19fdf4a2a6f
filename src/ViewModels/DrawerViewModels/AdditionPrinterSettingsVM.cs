/*
 * Drives the screen for configuring an extra printer attached to a connector: it loads the
 * connector list from the server, copies the chosen connector's stored setting into bindable
 * properties, and posts those properties back as one AdditionPrinterSetting to save or clear them.
 * The printer type steers the form, since its change handler rewrites Ip and Port and toggles
 * which inputs and search buttons appear, and validation and test printing read those same
 * properties. The LAN scan and the Bluetooth and USB searches fill their own lists, and picking an
 * entry writes into Ip (and into Port for Bluetooth). After a successful save, clear or
 * disconnect, the connector list is reloaded, which selects the first connector again when any are
 * returned.
 */
using Ralvelia.Actions;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Services;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace Ralvelia.ViewModels.DrawerViewModels
{
    public partial class AdditionPrinterSettingsVM : ObservableObject
    {
        /// <summary>
        /// Supplies the bearer token that goes into the Authorization header of every server call
        /// made here.
        /// </summary>
        private readonly IAuthService _authService;

        /// <summary>
        /// Replaced with a new collection on each successful load rather than edited in place, so
        /// bound views follow the property change.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<AdditionPrinterConnector> connectors = new();

        /// <summary>
        /// Setting this runs OnSelectedConnectorChanged, which copies the connector's name and id
        /// into ConnectorName and CurrentIndex; OpenSettings and the disconnect command both stop
        /// when it is null.
        /// </summary>
        [ObservableProperty]
        private AdditionPrinterConnector? selectedConnector;

        /// <summary>
        /// Holds the selected connector's connectorId, not its position in Connectors.
        /// </summary>
        [ObservableProperty]
        private int? currentIndex;

        /// <summary>
        /// Edited name for the selected connector; OpenSettings writes it back onto the connector
        /// object, and BuildPostData sends it as the setting's name.
        /// </summary>
        [ObservableProperty]
        private string connectorName = string.Empty;

        [ObservableProperty]
        private bool isLoadingConnectors;

        [ObservableProperty]
        private bool showSettingsPanel;

        [ObservableProperty]
        private bool showDeleteConnectorConfirmDialog;

        /// <summary>
        /// -1 marks a setting the server has not stored yet; BuildPostData turns -1 into a null id.
        /// </summary>
        [ObservableProperty]
        private int id = -1;

        [ObservableProperty]
        private string ip = string.Empty;

        /// <summary>
        /// Kept as text because built-in, USB and Bluetooth modes store words here, such as a
        /// device name, instead of a port number.
        /// </summary>
        [ObservableProperty]
        private string port = "9100";

        /// <summary>
        /// Null means no type has been chosen; ValidateBeforeSave refuses to save until one is set.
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
        /// Left null when there is no value; BuildPostData passes null through unchanged.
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
        private bool printCancelBillFoodApp;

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

        /// <summary>
        /// Filled with a fixed template text when the server sends none, so the form never starts
        /// with an empty header.
        /// </summary>
        [ObservableProperty]
        private string billHeader = string.Empty;

        /// <summary>
        /// Paper width in millimetres; the values offered are those in PrinterWidthList.
        /// </summary>
        [ObservableProperty]
        private int printerWidthMM = PrinterSettingsVM.DefaultPrinterWidth;

        /// <summary>
        /// Parsed value of NumberPrintedBillsText; the code here only ever assigns it 1 or more,
        /// falling back to 1 on bad input.
        /// </summary>
        [ObservableProperty]
        private int numberPrintedBills = 1;

        /// <summary>
        /// Raw text bound to the input; each change is reparsed into NumberPrintedBills and
        /// IsNumberPrintedBillsValid.
        /// </summary>
        [ObservableProperty]
        private string numberPrintedBillsText = "1";

        [ObservableProperty]
        private bool isLoading;

        /// <summary>
        /// False for built-in and USB types, whose Ip and Port hold fixed words; UpdateIpPortState
        /// recomputes it when the type changes or a connector is loaded.
        /// </summary>
        [ObservableProperty]
        private bool isIpAndPortEnabled = true;

        [ObservableProperty]
        private string statusMessage = string.Empty;

        /// <summary>
        /// ShowStatus sets this together with StatusMessage, while DismissStatus clears only this
        /// flag and leaves the text.
        /// </summary>
        [ObservableProperty]
        private bool showStatusMessage;

        [ObservableProperty]
        private bool showDeleteConfirmDialog;

        /// <summary>
        /// Checked by ValidateBeforeSave; it stays false after bad input even though
        /// NumberPrintedBills has already fallen back to 1, so that fallback is not saved silently.
        /// </summary>
        [ObservableProperty]
        private bool isNumberPrintedBillsValid = true;

        // ── Bluetooth ───────────────────────────────
        public ObservableCollection<JalnoroBluetoothPrinter> BluetoothPrinters { get; } = new();

        /// <summary>
        /// True only for the two Bluetooth types, as decided by IsBluetoothPrinter.
        /// </summary>
        [ObservableProperty]
        private bool showBluetoothSearchButton;

        [ObservableProperty]
        private bool showBluetoothDialog;

        [ObservableProperty]
        private bool isSearchingBluetooth;

        // ── USB ──────────────────────────────────────
        public ObservableCollection<UsbPrinterDisplayItem> UsbPrinters { get; } = new();
        /// <summary>
        /// Finds Wifi/LAN printers on this network; picking one fills Ip.
        /// </summary>
        public LanPrinterScanVM LanScan { get; }

        /// <summary>
        /// True only for USB_XPRINTER.
        /// </summary>
        [ObservableProperty]
        private bool showUsbSearchButton;

        [ObservableProperty]
        private bool showUsbDialog;

        [ObservableProperty]
        private bool isSearchingUsb;

        // ── Dropdown data ───────────────────────────
        public ObservableCollection<PrinterTypeItem> PrinterTypeList { get; } = new()
        {
            new PrinterTypeItem("Máy in hoá đơn Epson (Wifi, LAN)",            PrinterType.EPSON_PRINTER),
            new PrinterTypeItem("Máy in hoá đơn XPrinter (Wifi, LAN)",         PrinterType.XPRINTER),
            new PrinterTypeItem("Máy in hoá đơn Epson (Bluetooth)",            PrinterType.BLUETOOH_EPSON),
            new PrinterTypeItem("Máy in hoá đơn XPrinter (Bluetooth)",         PrinterType.BLUETOOH_PRINTER),
            new PrinterTypeItem("Máy in hoá đơn XPrinter (USB)",                PrinterType.USB_XPRINTER),
            new PrinterTypeItem("Máy in tích hợp Sunmi (Bluetooth)",           PrinterType.POS_BUILT_IN_PRINTER),
            new PrinterTypeItem("Máy in tích hợp iMin (Bluetooth)",            PrinterType.POS_IMIN_BUILT_IN_PRINTER),
            new PrinterTypeItem("Máy in tích hợp NF (Bluetooth)",              PrinterType.POS_LCPRINTER_BUILT_IN_PRINTER),
            new PrinterTypeItem("Máy in khác (Wifi, LAN)",                     PrinterType.A4_PRINTER),
        };

        /// <summary>
        /// Both widths come from constants on PrinterSettingsVM, the same source as the
        /// PrinterWidthMM field default.
        /// </summary>
        public ObservableCollection<PrinterWidthItem> PrinterWidthList { get; } = new()
        {
            new PrinterWidthItem("Loại 80mm", PrinterSettingsVM.DefaultPrinterWidth),
            new PrinterWidthItem("Loại 58mm", PrinterSettingsVM.SmallerPrinterWidth),
        };

        // ── Events ──────────────────────────────────
        public event EventHandler? SaveCompleted;

        // ── Constructor ─────────────────────────────
        public AdditionPrinterSettingsVM(IAuthService authService)
        {
            _authService = authService;
            // The scan callback assigns through the Ip property, so a chosen LAN address raises
            // change notifications just as typing would.
            LanScan = new LanPrinterScanVM(ip => Ip = ip);
        }

        // ── Load connectors ─────────────────────────
        public async Task LoadConnectorsAsync()
        {
            // Raised first and cleared in finally, so the flag drops even when the request throws.
            IsLoadingConnectors = true;
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
                // State changes only on Success with non-null Data; a failed response that throws
                // nothing leaves the old list in place and shows no message.
                var response = await ApiClient.GetAsync<List<AdditionPrinterConnector>>(
                    AppConfig.ServerC2BaseUrl + "/api/partner/v2/addition_printer_connectors", headers);
                if (response.Success && response.Data != null)
                {
                    Connectors = new ObservableCollection<AdditionPrinterConnector>(response.Data);
                    // With an empty list nothing is selected here, so SelectedConnector,
                    // ConnectorName and CurrentIndex keep their previous values.
                    if (Connectors.Count > 0)
                    {
                        // The change handler also copies the name and id, but it runs only when
                        // the selected value actually changes; the explicit assignments below keep
                        // ConnectorName and CurrentIndex in step either way.
                        SelectedConnector = Connectors[0];
                        ConnectorName = Connectors[0].connectorName ?? string.Empty;
                        CurrentIndex = Connectors[0].connectorId;
                    }
                }
            }
            catch (Exception)
            {
                // Only exceptions reach this message, including one thrown while fetching the
                // token.
                ShowStatus("Không thể kết nối hệ thống để lấy thông tin các máy in cần kết nối.");
            }
            finally
            {
                IsLoadingConnectors = false;
            }
        }

        // ── Commands ────────────────────────────────
        [RelayCommand]
        private void OpenSettings()
        {
            // Both checks return before any form state changes, so a rejected attempt leaves the
            // panel hidden and the form untouched.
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

            // The edited name is written onto the connector object itself, the same instance held
            // in Connectors, before anything is saved.
            SelectedConnector.connectorName = ConnectorName;
            // The form is reloaded from the connector each time the panel opens, which discards
            // unsaved edits from an earlier visit.
            InitializeFromConnector(SelectedConnector);
            ShowSettingsPanel = true;
        }

        [RelayCommand]
        private void BackToSelection()
        {
            // Only hides the panel; the form values stay until the next OpenSettings reloads them.
            ShowSettingsPanel = false;
        }

        /// <summary>
        /// Copies one connector's stored setting into the form and substitutes defaults for null or
        /// empty values. SelectedPrinterType is assigned before Ip and Port because its change
        /// handler overwrites them, and assigning the stored values afterwards keeps them.
        /// </summary>
        private void InitializeFromConnector(AdditionPrinterConnector connector)
        {
            var settings = connector.additionPrinterSetting;

            // A connector without settings gets the defaults.
            if (settings == null)
            {
                // New connector with no settings yet - apply defaults
                Id = -1;
                Ip = string.Empty;
                Port = "9100";
                // If the previous type was non-null, this triggers the change handler, which sets
                // Ip and Port to the same values just assigned; if it was already null, nothing
                // more runs.
                SelectedPrinterType = null;
                AutoPrint = false;
                AutoPrintResto = false;
                HidePriceWhenPrint = false;
                HidePriceWhenPrintResto = false;
                HideHeaderWhenPrint = false;
                HideDiscountInfoWhenPrint = false;
                AllowPrintOrderIdFooter = false;
                AllowPrintBillWithAccent = false;
                AllowPrintingTimeAsOrderTime = false;
                ReceiptImageWidth = null;
                WaitTimeBetweenBills = null;
                WaitTimeBeforeClosed = null;
                RetryIfFailed = false;
                AllowOpenCashDrawer = false;
                PrintCancelBillFoodApp = false;
                PrintBillAfterDetailPayment = false;
                AllowPrintReviewQrCode = false;
                AllowPrintLoyaltyQrCode = false;
                DisallowPrintPaymentQrCode = false;
                DisallowPrintInvoiceQrCode = false;
                BillHeader = "Cảm ơn Quý khách đã ủng hộ quán. Mọi vấn đề xin liên hệ: ...... để được hỗ trợ sớm nhất. ";
                PrinterWidthMM = PrinterSettingsVM.DefaultPrinterWidth;
                NumberPrintedBills = 1;
                NumberPrintedBillsText = "1";
                // Called directly because the type may not have changed, and in that case the
                // handler that normally refreshes these flags does not run.
                UpdateIpPortState(SelectedPrinterType);
                ShowBluetoothSearchButton = false;
                ShowUsbSearchButton = false;
                return;
            }

            // A null id from the server maps to -1, the marker that BuildPostData later sends as
            // null.
            Id = settings.id ?? -1;

            if (!string.IsNullOrEmpty(settings.printerType))
            {
                // The type is parsed when the server sends a non-empty value. Otherwise no type is
                // selected.
                SelectedPrinterType = Helper.GetEnumValueFromString<PrinterType>(settings.printerType);
            }
            else
            {
                SelectedPrinterType = null;
            }

            // Assigned after SelectedPrinterType so the stored values overwrite the handler's
            // reset; for example, a stored USB setting gets its saved printer name back instead of
            // the word USB.
            Ip = settings.ip ?? string.Empty;
            // An empty stored port falls back to the default text, the same as a missing one.
            Port = !string.IsNullOrEmpty(settings.port) ? settings.port : "9100";

            // Every null flag from the server reads as false.
            AutoPrint = settings.autoPrint ?? false;
            AutoPrintResto = settings.autoPrintResto ?? false;
            HidePriceWhenPrint = settings.hidePriceWhenPrint ?? false;
            HidePriceWhenPrintResto = settings.hidePriceWhenPrintResto ?? false;
            HideHeaderWhenPrint = settings.hideHeaderWhenPrint ?? false;
            HideDiscountInfoWhenPrint = settings.hideDiscountInfoWhenPrint ?? false;
            AllowPrintOrderIdFooter = settings.allowPrintOrderIdFooter ?? false;
            AllowPrintBillWithAccent = settings.allowPrintBillWithAccent ?? false;
            AllowPrintingTimeAsOrderTime = settings.allowPrintingTimeAsOrderTime ?? false;
            // These three nullable values are copied as they come, with no default applied.
            ReceiptImageWidth = settings.receiptImageWidth;
            WaitTimeBetweenBills = settings.waitTimeBetweenBills;
            WaitTimeBeforeClosed = settings.waitTimeBeforeClosed;
            RetryIfFailed = settings.retryIfFailed ?? false;
            AllowOpenCashDrawer = settings.allowOpenCashDrawer ?? false;
            PrintCancelBillFoodApp = settings.printCancelBillFoodApp ?? false;
            PrintBillAfterDetailPayment = settings.printBillAfterDetailPayment ?? false;
            AllowPrintReviewQrCode = settings.allowPrintReviewQrCode ?? false;
            AllowPrintLoyaltyQrCode = settings.allowPrintLoyaltyQrCode ?? false;
            DisallowPrintPaymentQrCode = settings.disallowPrintPaymentQrCode ?? false;
            DisallowPrintInvoiceQrCode = settings.disallowPrintInvoiceQrCode ?? false;

            BillHeader = !string.IsNullOrEmpty(settings.billHeader)
                ? settings.billHeader
                : "Cảm ơn Quý khách đã ủng hộ quán. Mọi vấn đề xin liên hệ: ...... để được hỗ trợ sớm nhất. ";

            // Falls back to AppConfig.default_printer_width here, whereas the branch with no
            // settings uses PrinterSettingsVM.DefaultPrinterWidth.
            PrinterWidthMM = settings.printerWidthMM ?? AppConfig.default_printer_width;
            // Zero or negative counts are replaced with 1; for example, a stored 0 loads as 1.
            NumberPrintedBills = settings.numberPrintedBills.HasValue && settings.numberPrintedBills.Value > 0
                ? settings.numberPrintedBills.Value
                : 1;
            // Setting the text fires its change handler only when it differs from the current
            // text; the handler reparses it and marks the count valid.
            NumberPrintedBillsText = NumberPrintedBills.ToString();
            // These three refreshes cover the case where the loaded type equals the current one,
            // so OnSelectedPrinterTypeChanged does not fire.
            UpdateIpPortState(SelectedPrinterType);
            ShowBluetoothSearchButton = IsBluetoothPrinter(SelectedPrinterType);
            ShowUsbSearchButton = SelectedPrinterType == PrinterType.USB_XPRINTER;
        }

        /// <summary>
        /// Fires only when the selection actually changes; a null selection leaves ConnectorName
        /// and CurrentIndex as they were.
        /// </summary>
        partial void OnSelectedConnectorChanged(AdditionPrinterConnector? value)
        {
            if (value != null)
            {
                ConnectorName = value.connectorName ?? string.Empty;
                CurrentIndex = value.connectorId;
            }
        }

        /// <summary>
        /// Runs on every change of the type, whether from the picker, InitializeFromConnector or
        /// ConfirmDeleteAsync, and rewrites Ip and Port each time, so an address typed under the
        /// previous type is lost.
        /// </summary>
        partial void OnSelectedPrinterTypeChanged(PrinterType? value)
        {
            UpdateIpPortState(value);
            ShowBluetoothSearchButton = IsBluetoothPrinter(value);
            ShowUsbSearchButton = value == PrinterType.USB_XPRINTER;

            // - Built-in printer uses hidden "InnerPrinter" configuration.
            // - USB mode stores literal "USB" in both Ip and Port.
            // - All other network printers reset to default RawPrint port.
            if (IsBuiltInPrinter(value))
            {
                Ip = "InnerPrinter";
                Port = "InnerPrinter";
            }
            else if (value == PrinterType.USB_XPRINTER)
            {
                Ip = "USB";
                Port = "USB";
            }
            else
            {
                Ip = string.Empty;
                Port = "9100";
            }
        }

        partial void OnNumberPrintedBillsTextChanged(string value)
        {
            // Delegates to the public method, so the same parsing runs whether the text comes from
            // binding or from another caller.
            HandleNumberPrintedBillsTextChanged(value);
        }

        /// <summary>
        /// Bluetooth types keep the inputs enabled, because their Ip and Port hold the chosen MAC
        /// address and device name.
        /// </summary>
        private void UpdateIpPortState(PrinterType? type)
            => IsIpAndPortEnabled = !IsBuiltInPrinter(type) && type != PrinterType.USB_XPRINTER;

        // POS built-in printer types (POS_BUILT_IN_PRINTER, POS_IMIN_BUILT_IN_PRINTER, POS_LCPRINTER_BUILT_IN_PRINTER)
        private static bool IsBuiltInPrinter(PrinterType? type)
            => type is PrinterType.POS_BUILT_IN_PRINTER
                or PrinterType.POS_IMIN_BUILT_IN_PRINTER
                or PrinterType.POS_LCPRINTER_BUILT_IN_PRINTER;

        /// <summary>
        /// Both Bluetooth types require an address in ValidateBeforeSave and show the Bluetooth
        /// search button.
        /// </summary>
        private static bool IsBluetoothPrinter(PrinterType? type)
            => type is PrinterType.BLUETOOH_PRINTER or PrinterType.BLUETOOH_EPSON;

        // --- Number of printed bills validation (digits only) ---
        // Validation result is stored in IsNumberPrintedBillsValid.
        public void HandleNumberPrintedBillsTextChanged(string text)
        {
            // Non-digits are dropped before parsing, so "3x" gives "3" and then 3, which is valid.
            // "0" parses but fails the >0 test, while "" and digit strings too large for int make
            // TryParse fail; in these cases the count is set to 1 and marked invalid.
            var digitsOnly = new string(System.Linq.Enumerable.Where(text, char.IsDigit).ToArray());
            if (int.TryParse(digitsOnly, out int val) && val > 0)
            {
                NumberPrintedBills = val;
                IsNumberPrintedBillsValid = true;
            }
            else
            {
                NumberPrintedBills = 1;
                IsNumberPrintedBillsValid = false;
            }
        }

        /// <summary>
        /// Maps the form onto the request object used by save, clear and test printing. The type
        /// goes out as its enum name, the same text InitializeFromConnector parses back, an Id of
        /// -1 goes out as null, and with no selected connector connectorIdx is 0.
        /// </summary>
        private AdditionPrinterSetting BuildPostData() => new AdditionPrinterSetting
        {
            id = Id != -1 ? Id : null,
            connectorIdx = SelectedConnector?.connectorId ?? 0,
            name = ConnectorName,
            ip = Ip,
            port = Port,
            printerType = SelectedPrinterType?.ToString() ?? string.Empty,
            autoPrint = AutoPrint,
            autoPrintResto = AutoPrintResto,
            hidePriceWhenPrint = HidePriceWhenPrint,
            hidePriceWhenPrintResto = HidePriceWhenPrintResto,
            hideHeaderWhenPrint = HideHeaderWhenPrint,
            hideDiscountInfoWhenPrint = HideDiscountInfoWhenPrint,
            allowPrintOrderIdFooter = AllowPrintOrderIdFooter,
            allowPrintBillWithAccent = AllowPrintBillWithAccent,
            allowPrintingTimeAsOrderTime = AllowPrintingTimeAsOrderTime,
            receiptImageWidth = ReceiptImageWidth,
            waitTimeBetweenBills = WaitTimeBetweenBills,
            waitTimeBeforeClosed = WaitTimeBeforeClosed,
            retryIfFailed = RetryIfFailed,
            allowOpenCashDrawer = AllowOpenCashDrawer,
            printCancelBillFoodApp = PrintCancelBillFoodApp,
            printBillAfterDetailPayment = PrintBillAfterDetailPayment,
            allowPrintReviewQrCode = AllowPrintReviewQrCode,
            allowPrintLoyaltyQrCode = AllowPrintLoyaltyQrCode,
            disallowPrintPaymentQrCode = DisallowPrintPaymentQrCode,
            disallowPrintInvoiceQrCode = DisallowPrintInvoiceQrCode,
            billHeader = BillHeader,
            printerWidthMM = PrinterWidthMM,
            numberPrintedBills = NumberPrintedBills
        };

        // --- Validate before save ---
        private bool ValidateBeforeSave()
        {
            // The checks run in order and stop at the first failure, so only one message is shown.
            if (SelectedPrinterType == null)
            {
                ShowStatus("Vui lòng chọn loại máy in.");
                return false;
            }
            // Wifi and LAN printers need an IP address; built-in printers don't.
            // USB printers also don't require manual MAC/IP entry (USB port is fixed).
            // Bluetooth printers DO require a MAC address just like network IP.
            if (IsBluetoothPrinter(SelectedPrinterType) && string.IsNullOrWhiteSpace(Ip))
            {
                ShowStatus("Vui lòng nhập địa chỉ MAC máy in bluetooth.");
                return false;
            }
            // Bluetooth types also pass IsIpAndPortEnabled, so the check above must come first for
            // them to get the MAC-specific message; built-in and USB types skip this check because
            // IsIpAndPortEnabled is false for them.
            if (IsIpAndPortEnabled && string.IsNullOrWhiteSpace(Ip))
            {
                ShowStatus("Vui lòng nhập thông tin Địa chỉ IP/MAC máy in.");
                return false;
            }
            // The text's validity is checked rather than NumberPrintedBills, which would always
            // look acceptable because it falls back to 1.
            if (!IsNumberPrintedBillsValid)
            {
                ShowStatus("Số lượng hoá đơn in không hợp lệ.");
                return false;
            }
            return true;
        }

        [RelayCommand]
        private async Task SaveAsync()
        {
            // A validation failure sends nothing and leaves IsLoading untouched.
            if (!ValidateBeforeSave())
            {
                return;
            }
            IsLoading = true;

            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
                var postData = BuildPostData();
                // The server answers with a collection of settings, which is passed straight to
                // GlobalCurrentUserActions.
                var response = await ApiClient.PostAsync<AdditionPrinterSetting, ObservableCollection<AdditionPrinterSetting>>(
                    AppConfig.ServerC2BaseUrl + "/api/v1/save_addition_printer_settings", postData, headers);
                if (response.Success && response.Data != null)
                {
                    GlobalCurrentUserActions.UpdateAdditionPrinterSetting(response.Data);
                    ShowStatus("Cài đặt máy in đã được lưu lại.");
                    ShowSettingsPanel = false;
                    // Reload connectors to pick up updated printer settings on the card list
                    await LoadConnectorsAsync();
                    // LoadConnectorsAsync handles its own errors, so this event is raised even
                    // when the reload failed, and in that case the reload's message replaces the
                    // success message.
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
        private void ShowDeleteConfirm()
        {
            ShowDeleteConfirmDialog = true;
        }

        [RelayCommand]
        private void CancelDelete()
        {
            ShowDeleteConfirmDialog = false;
        }

        [RelayCommand]
        private async Task ConfirmDeleteAsync()
        {
            ShowDeleteConfirmDialog = false;
            IsLoading = true;

            try
            {
                // Clearing reuses the save endpoint: the current form, including Id and every
                // flag, is sent with ip, port and printerType blanked.
                var postData = BuildPostData();
                postData.ip = string.Empty;
                postData.port = "9100";
                postData.printerType = string.Empty;
                var token = await _authService.GetTokenAsync();
                var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };

                var response = await ApiClient.PostAsync<AdditionPrinterSetting, ObservableCollection<AdditionPrinterSetting>>(
                    AppConfig.ServerC2BaseUrl + "/api/v1/save_addition_printer_settings", postData, headers);
                if (response.Success && response.Data != null)
                {
                    GlobalCurrentUserActions.UpdateAdditionPrinterSetting(response.Data);
                    // Nulling the type runs its change handler, which already resets Ip and Port;
                    // the next two lines then set the same values explicitly.
                    SelectedPrinterType = null;
                    Ip = string.Empty;
                    Port = "9100";
                    ShowStatus("Đã xoá cài đặt máy in.");
                    ShowSettingsPanel = false;
                    await LoadConnectorsAsync();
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
        private void ShowDeleteConnectorConfirm()
        {
            ShowDeleteConnectorConfirmDialog = true;
        }

        [RelayCommand]
        private void CancelDeleteConnector()
        {
            ShowDeleteConnectorConfirmDialog = false;
        }

        [RelayCommand]
        private async Task ConfirmDeleteConnectorAsync()
        {
            ShowDeleteConnectorConfirmDialog = false;

            // The confirm dialog is already closed at this point, so a missing selection simply
            // ends the command with no message.
            if (SelectedConnector == null) return;

            IsLoading = true;

            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };

                // Sends the whole connector object, not a setting built from the form.
                var response = await ApiClient.PostAsync<AdditionPrinterConnector, ObservableCollection<AdditionPrinterSetting>>(
                    AppConfig.ServerC2BaseUrl + "/api/partner/v2/disconnect_addition_printer_by_connector", SelectedConnector, headers);
                if (response.Success && response.Data != null)
                {
                    // Unlike save and clear, this path leaves ShowSettingsPanel as it is and does
                    // not raise SaveCompleted.
                    GlobalCurrentUserActions.UpdateAdditionPrinterSetting(response.Data);
                    ShowStatus("Đã xoá cài đặt máy in.");
                    await LoadConnectorsAsync();
                }
                else
                {
                    ShowStatus("Không thể ngắt kết nối với cài đặt máy in, xin vui lòng thử lại sau.");
                }
            }
            catch (Exception)
            {
                ShowStatus("Không thể ngắt kết nối với máy in, xin vui lòng thử lại sau.");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task TestPrinterAsync()
        {
            // Only Ip is required here; for built-in and USB types it already holds a fixed word,
            // so the check passes with no user input.
            if (string.IsNullOrWhiteSpace(Ip))
            {
                ShowStatus("Vui lòng nhập địa chỉ IP/MAC máy in trước khi kiểm tra.");
                return;
            }

            // When no type is selected, GetValueOrDefault passes the enum's default member, so the
            // support check always receives a value.
            if (HelperForPrinter.NotSupportPrintForDesktopApp(SelectedPrinterType.GetValueOrDefault()))
            {
                ShowStatus("Thiết bị hiện tại không hỗ trợ loại máy in này. Chỉ hỗ trợ: XPrinter (Wifi/LAN), XPrinter (Bluetooth), XPrinter (USB).");
                return;
            }
            IsLoading = true;

            try
            {
                // Use a temporary PrinterSetting that carries all the form values
                var testSetting = BuildPostData().AsPrinterSetting();

                // The printer service is resolved at call time; a missing provider or registration
                // shows a message instead of printing.
                var printerService = App.ServiceProvider?.GetService(typeof(IPrinterService)) as IPrinterService;
                if (printerService != null)
                {
                    // The test prints unsaved form values and passes an empty dictionary and a
                    // DummyImageCreator as the remaining arguments.
                    await printerService.PrintTestPage(testSetting, new Dictionary<string, string>(), new DummyImageCreator());
                }
                else
                {
                    ShowStatus("Không thể khởi tạo dịch vụ máy in.");
                }
            }
            catch (Exception)
            {
                // Any exception, whether from building the setting or from printing, ends up here.
                ShowStatus("Không thể kết nối tới máy in.");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private void DismissStatus()
        {
            ShowStatusMessage = false;
        }

        private void ShowStatus(string message)
        {
            // Each call replaces the previous message, so only the latest one is visible.
            StatusMessage = message;
            ShowStatusMessage = true;
        }

        // ── Bluetooth commands ──────────────────────

        /// <summary>
        /// Searches for Bluetooth ESC/POS printers,
        /// populates the list, and shows the selection dialog.
        /// </summary>
        [RelayCommand]
        private async Task SearchBluetoothPrintersAsync()
        {
            // The dialog opens before discovery starts, so the searching state is shown while the
            // list is still empty.
            ShowBluetoothDialog = true;
            IsSearchingBluetooth = true;
            // Cleared on every search so results from different searches never mix.
            BluetoothPrinters.Clear();
            try
            {
                var discovered = await PrinterDiscoveryService.FindBluetoothEscPosPrintersAsync();
                foreach (var p in discovered)
                {
                    BluetoothPrinters.Add(p);
                }
            }
            catch (Exception)
            {
                // Non-blocking: dialog will still open but show empty list;
                // user can close and try again.
            }
            finally
            {
                IsSearchingBluetooth = false;
            }
        }

        /// <summary>
        /// No type change happens here, so the Ip and Port written below survive; changing the type
        /// afterwards would overwrite them.
        /// </summary>
        [RelayCommand]
        private void SelectBluetoothPrinter(JalnoroBluetoothPrinter printer)
        {
            // Store MAC and device name in existing fields
            Ip = printer.MacAddress;
            Port = printer.DeviceName;
            ShowBluetoothDialog = false;
        }

        [RelayCommand]
        private void CloseBluetoothDialog()
        {
            ShowBluetoothDialog = false;
            // Clearing the searching flag here lets the dialog stop its busy state early, but a
            // search still running will add its results to BluetoothPrinters when it finishes.
            IsSearchingBluetooth = false;
        }

        // ── USB commands ────────────────────────────

        /// <summary>
        /// Searches for USB printer devices,
        /// populates the list, and shows the selection dialog.
        /// </summary>
        [RelayCommand]
        private async Task SearchUsbPrintersAsync()
        {
            ShowUsbDialog = true;
            IsSearchingUsb = true;
            UsbPrinters.Clear();

            try
            {
                // Installed names, minus those that HelperForPrinter.IsVirtualWindowsPrinter
                // flags, are deduplicated ignoring case, and the PnP device names below are
                // deduplicated the same way.
                var installedPrinters = (await PrinterDiscoveryService.FindUsbInstalledPrintersAsync())
                    .Where(p => !HelperForPrinter.IsVirtualWindowsPrinter(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var pnpPrinters = (await PrinterDiscoveryService.FindUsbPnpPrintersAsync())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // matchedPnp collects PnP names already accounted for; whatever is left at the end
                // is listed as not selectable.
                var matchedPnp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var displayNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Each installed printer is listed as selectable, and the first PnP name that
                // IsLikelySameUsbPrinter pairs with it is marked matched; for example, installed
                // "XP-80C" and PnP "XP-80C USB" both normalize to XP80C.
                foreach (var installed in installedPrinters)
                {
                    var pnpMatch = pnpPrinters.FirstOrDefault(pnp => IsLikelySameUsbPrinter(installed, pnp));
                    if (pnpMatch != null)
                    {
                        matchedPnp.Add(pnpMatch);
                    }

                    if (displayNames.Add(installed))
                    {
                        UsbPrinters.Add(new UsbPrinterDisplayItem(installed, IsSelectable: true));
                    }
                }

                // For disconnected USB printers, try to resolve driver via OEM printer map.
                foreach (var pnp in pnpPrinters.Where(p => !matchedPnp.Contains(p)))
                {
                    // A PnP name that matched no installed printer still counts as matched when
                    // OemPrinterMap maps it to a driver name that is installed, so it is not
                    // listed again as a driverless entry.
                    var mappedDriver = OemPrinterMap.FindDriverName(pnp);
                    if (mappedDriver != null &&
                        installedPrinters.Any(i => i.Equals(mappedDriver, StringComparison.OrdinalIgnoreCase)))
                    {
                        matchedPnp.Add(pnp);
                        displayNames.Add(mappedDriver);
                    }
                }

                // Remaining PnP devices are present but not yet have installed driver.
                foreach (var pnp in pnpPrinters.Where(p => !matchedPnp.Contains(p)))
                {
                    // Listed with IsSelectable false, so SelectUsbPrinter refuses these entries.
                    UsbPrinters.Add(new UsbPrinterDisplayItem(pnp, IsSelectable: false));
                }

                // The count is zero only when both lists are empty, because every installed name
                // and every leftover PnP name adds an entry.
                if (UsbPrinters.Count == 0)
                {
                    ShowStatus("Không phát hiện máy in USB đang cắm.");
                }
            }
            catch (Exception)
            {
                // Non-blocking
            }
            finally
            {
                IsSearchingUsb = false;
            }
        }

        /// <summary>
        /// Applies progressively looser tests: exact case-insensitive equality, equal normalized
        /// names, one normalized name containing the other, and finally any shared model token.
        /// </summary>
        private static bool IsLikelySameUsbPrinter(string installedName, string pnpName)
        {
            // Blank names never match anything.
            if (string.IsNullOrWhiteSpace(installedName) || string.IsNullOrWhiteSpace(pnpName))
            {
                return false;
            }

            if (installedName.Equals(pnpName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var normalizedInstalled = NormalizeUsbPrinterName(installedName);
            var normalizedPnp = NormalizeUsbPrinterName(pnpName);

            if (normalizedInstalled == normalizedPnp)
            {
                return true;
            }

            // An empty normalized name is contained in every string, so a name made only of the
            // stripped words, such as "USB Printer", pairs with any device here.
            if (normalizedInstalled.Contains(normalizedPnp, StringComparison.OrdinalIgnoreCase) ||
                normalizedPnp.Contains(normalizedInstalled, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Tokens come from the raw names, not the normalized ones; "Printer 80mm" and "POS
            // 80MM" both yield 80MM and therefore match.
            var installedTokens = ExtractModelTokens(installedName);
            var pnpTokens = ExtractModelTokens(pnpName);
            return installedTokens.Overlaps(pnpTokens);
        }

        /// <summary>
        /// Uppercases the name, removes PRINTER, XPRINTER, USB and SERIES in that order, then keeps
        /// only letters and digits. Because PRINTER goes first, "XPRINTER XP-58" becomes "X XP-58"
        /// and finally XXP58.
        /// </summary>
        private static string NormalizeUsbPrinterName(string name)
        {
            var upper = name.ToUpperInvariant()
                .Replace("PRINTER", "")
                .Replace("XPRINTER", "")
                .Replace("USB", "")
                .Replace("SERIES", "");
            return new string(upper.Where(char.IsLetterOrDigit).ToArray());
        }

        private static HashSet<string> ExtractModelTokens(string name)
        {
            var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each match is a run of digits together with any letters directly before and after
            // it; "XP-80C" yields only 80C, because the hyphen separates XP from the digits.
            foreach (Match match in Regex.Matches(name.ToUpperInvariant(), @"[A-Z]*\d+[A-Z]*"))
            {
                if (!string.IsNullOrWhiteSpace(match.Value))
                {
                    tokens.Add(match.Value);
                }
            }

            return tokens;
        }

        [RelayCommand]
        private void SelectUsbPrinter(UsbPrinterDisplayItem printer)
        {
            // A null item and a driverless PnP entry get the same no-driver message.
            if (printer == null || !printer.IsSelectable)
            {
                ShowStatus("Máy in USB này chưa có driver.");
                return;
            }

            // Store USB identifier in Ip.
            Ip = printer.Name;
            // Port keeps the value set by the type change, while Ip now holds the chosen printer
            // name instead of the word USB.
            ShowUsbDialog = false;
        }

        [RelayCommand]
        private void CloseUsbDialog()
        {
            ShowUsbDialog = false;
            // As with Bluetooth, closing the dialog also clears the searching flag while any
            // search in progress continues in the background.
            IsSearchingUsb = false;
        }
    }
}
