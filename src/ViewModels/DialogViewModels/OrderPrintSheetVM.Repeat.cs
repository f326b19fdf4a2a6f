/*
 * Runs a print dialog for one order: the menu step picks bill or label, and that kind is then
 * printed at once when only one printer is set up, or a picker step lists the main printer and the
 * extra printers with checkboxes. Printer settings are read again from the shared
 * GlobalCurrentUserState on each use. LoadingKind marks a print in progress; while it is set, the
 * commands return early and the dialog's closing handler cancels closing. Each print run clears
 * LoadingKind and closes the dialog, then shows a warning if printing threw. Checkbox changes on
 * the rows keep SelectAll and CanConfirm in step through PrinterRow_PropertyChanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.Views.Dialogs;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System;

namespace Ralvelia.ViewModels.DialogViewModels
{
    /// <summary>
    /// Picker in đơn hoặc tem. Chỉ có một máy in thì in ngay; có nhiều máy in
    /// thì hiện danh sách để chọn máy in rồi bấm nút "In đơn"/"In tem".
    /// </summary>
    public partial class OrderPrintSheetVM : ObservableObject
    {
        private readonly MerchantOrder _order;
        /// <summary>
        /// Used to close only this DialogHost instance, both after printing and when no printer is
        /// set up.
        /// </summary>
        private readonly string _dialogIdentifier;
        private readonly Action<MerchantOrder>? _onPrinted;
        /// <summary>
        /// Resolved from App.ServiceProvider and may be null; the matching run method then returns
        /// at once, without printing, closing the dialog or showing a message.
        /// </summary>
        private readonly IPrinterService? _printerService;
        private readonly ILabelPrinterService? _labelPrinterService;
        /// <summary>
        /// Set while SelectAll is written from the rows, so OnSelectAllChanged does not push that
        /// value back onto every row.
        /// </summary>
        private bool _isSyncingSelectAll;

        /// <summary>
        /// Menu is the first screen; Bill and Label mean the picker is showing printers of that
        /// kind.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsMenuStep), nameof(IsPickerStep), nameof(PickerTitle), nameof(ConfirmText))]
        private OrderPrintSheetStep step;

        /// <summary>
        /// Null when idle. Otherwise it reuses the step enum to say which kind of print is running,
        /// which drives IsBusy and the loading flags.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsBusy), nameof(IsBillLoading), nameof(IsLabelLoading), nameof(CanConfirm), nameof(ConfirmText))]
        private OrderPrintSheetStep? loadingKind;

        [ObservableProperty]
        private string billStatusText = string.Empty;

        [ObservableProperty]
        private string labelStatusText = string.Empty;

        [ObservableProperty]
        private bool selectAll;

        public ObservableCollection<OrderPrintSheetPrinterRow> PrinterRows { get; } = new();

        public OrderPrintSheetVM(MerchantOrder order, string dialogIdentifier, Action<MerchantOrder>? onPrinted)
        {
            _order = order;
            _dialogIdentifier = dialogIdentifier;
            _onPrinted = onPrinted;
            _printerService = App.ServiceProvider?.GetService<IPrinterService>();
            _labelPrinterService = App.ServiceProvider?.GetService<ILabelPrinterService>();
            // For example, if the helper returns "A" and displayOrderId is "12", the title is
            // "A-12", or "A 12" for resto or website orders.
            OrderTitle = Helper.DisplayOrderSource(order) + (!Helper.IsOrderAtRestoOrWebsite(order.orderSource) ? "-" : " ") + (order.displayOrderId ?? string.Empty);
            RefreshStatusTexts();
        }

        public static async Task ShowAsync(MerchantOrder order, string dialogIdentifier, Action<MerchantOrder>? onPrinted)
        {
            // A null order returns without showing anything.
            if (order == null) return;

            var vm = new OrderPrintSheetVM(order, dialogIdentifier, onPrinted);
            var content = new OrderPrintSheetDialog { DataContext = vm };
            try
            {
                // Closing is cancelled while a print runs, so the dialog cannot be dismissed
                // mid-print.
                await DialogHost.Show(content, dialogIdentifier, (_, args) =>
                {
                    if (vm.IsBusy) args.Cancel();
                });
            }
            catch (Exception)
            {
            }
        }

        public string OrderTitle { get; }
        public bool IsMenuStep => Step == OrderPrintSheetStep.Menu;
        public bool IsPickerStep => Step != OrderPrintSheetStep.Menu;
        public bool IsBusy => LoadingKind.HasValue;
        public bool IsBillLoading => LoadingKind == OrderPrintSheetStep.Bill;
        public bool IsLabelLoading => LoadingKind == OrderPrintSheetStep.Label;
        public bool HasLabelPrinter => HasIp(GlobalCurrentUserState.Instance.PrinterLabelSetting?.ip) || LabelExtras.Count > 0;

        public string PickerTitle => Step == OrderPrintSheetStep.Label ? "Chọn máy in tem" : "Chọn máy in đơn";

        public string ConfirmText => IsBusy
            ? "Đang in..."
            : (Step == OrderPrintSheetStep.Label ? "In tem" : "In đơn");

        /// <summary>
        /// Requires at least one checked row, so an empty picker can never confirm.
        /// </summary>
        public bool CanConfirm => !IsBusy && PrinterRows.Any(r => r.IsChecked);

        /// <summary>
        /// Rebuilt on every access, keeping only non-null entries with a non-blank ip. The
        /// numbering in the picker titles counts only these entries.
        /// </summary>
        private static System.Collections.Generic.List<AdditionPrinterSetting> BillExtras =>
            GlobalCurrentUserState.Instance.AdditionPrinterSettings?.Where(s => s != null && HasIp(s.ip)).ToList()
            ?? new System.Collections.Generic.List<AdditionPrinterSetting>();

        private static System.Collections.Generic.List<AdditionPrinterLabelSetting> LabelExtras =>
            GlobalCurrentUserState.Instance.AdditionPrinterLabelSettings?.Where(s => s != null && HasIp(s.ip)).ToList()
            ?? new System.Collections.Generic.List<AdditionPrinterLabelSetting>();

        private static bool HasIp(string? ip) => !string.IsNullOrWhiteSpace(ip);

        /// <summary>
        /// Called only from the constructor, so the texts reflect the order as it was when the
        /// dialog opened.
        /// </summary>
        private void RefreshStatusTexts()
        {
            var state = GlobalCurrentUserState.Instance;
            var isOnCounter = Helper.IsTurnOnPrintedCount(state.User, state.AppSetings);
            BillStatusText = $"Đơn {Helper.TranslatePrint(_order.printStatus, _order.printBillCount, isOnCounter)}";
            LabelStatusText = $"Tem {Helper.TranslatePrint(_order.printLabelStatus, _order.printLabelCount, isOnCounter)}";
        }

        [RelayCommand]
        private async Task ChooseKindAsync(string? kind)
        {
            if (IsBusy) return;
            var isLabel = string.Equals(kind, "label", StringComparison.OrdinalIgnoreCase);

            var state = GlobalCurrentUserState.Instance;
            // Whether the main printer of the chosen kind has a usable ip. Any kind other than
            // "label", including null, means bill.
            var hasMain = HasIp(isLabel ? state.PrinterLabelSetting?.ip : state.PrinterSetting?.ip);
            var extraCount = isLabel ? LabelExtras.Count : BillExtras.Count;

            // The dialog is closed before the warning is shown, so the two dialogs do not stack.
            if (!hasMain && extraCount == 0)
            {
                CloseDialog();
                await MaterialDialogHelper.ShowWarningAsync(
                    isLabel ? "Vui lòng cài đặt máy in tem trước" : "Vui lòng cài đặt máy in trước",
                    "Thông báo");
                return;
            }

            // Main only with no extras prints to the main printer, and no main with one extra
            // prints to that extra. Main plus one extra, or two or more extras, opens the picker
            // instead.
            var singlePrinter = (hasMain && extraCount == 0) || (!hasMain && extraCount == 1);
            if (singlePrinter)
            {
                // When hasMain is false, the list passed here holds exactly the one extra printer.
                if (isLabel)
                    await RunPrintLabelAsync(hasMain, LabelExtras);
                else
                    await RunPrintBillAsync(hasMain, BillExtras);
                return;
            }

            // The rows are built before Step changes, so the picker has its rows when it appears.
            BuildPrinterRows(isLabel);
            Step = isLabel ? OrderPrintSheetStep.Label : OrderPrintSheetStep.Bill;
        }

        private void BuildPrinterRows(bool isLabel)
        {
            // Handlers are detached before clearing, so discarded rows no longer update SelectAll
            // or CanConfirm.
            foreach (var row in PrinterRows) row.PropertyChanged -= PrinterRow_PropertyChanged;
            PrinterRows.Clear();

            var state = GlobalCurrentUserState.Instance;
            var mainIp = isLabel ? state.PrinterLabelSetting?.ip : state.PrinterSetting?.ip;
            // The main row comes first and carries no setting object; ConfirmAsync recognises it
            // only by IsMain.
            if (HasIp(mainIp))
            {
                PrinterRows.Add(new OrderPrintSheetPrinterRow
                {
                    IsMain = true,
                    Title = isLabel ? "Máy in tem chính" : "Máy in chính",
                    Description = mainIp
                });
            }

            if (isLabel)
            {
                var extras = LabelExtras;
                // Row titles are numbered from 1, and a blank name is shown as "Không tên".
                for (var i = 0; i < extras.Count; i++)
                {
                    PrinterRows.Add(new OrderPrintSheetPrinterRow
                    {
                        LabelSetting = extras[i],
                        Title = $"Máy in tem thêm {i + 1}: {(string.IsNullOrWhiteSpace(extras[i].name) ? "Không tên" : extras[i].name)}",
                        Description = extras[i].ip
                    });
                }
            }
            else
            {
                var extras = BillExtras;
                for (var i = 0; i < extras.Count; i++)
                {
                    PrinterRows.Add(new OrderPrintSheetPrinterRow
                    {
                        BillSetting = extras[i],
                        Title = $"Máy in đơn thêm {i + 1}: {(string.IsNullOrWhiteSpace(extras[i].name) ? "Không tên" : extras[i].name)}",
                        Description = extras[i].ip
                    });
                }
            }

            // Handlers are attached only after every row is added, and then SelectAll and
            // CanConfirm are updated once for the new rows.
            foreach (var row in PrinterRows) row.PropertyChanged += PrinterRow_PropertyChanged;
            SyncSelectAllFromRows();
            OnPropertyChanged(nameof(CanConfirm));
        }

        private void PrinterRow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only checkbox changes matter here; other row property changes are ignored.
            if (e.PropertyName != nameof(OrderPrintSheetPrinterRow.IsChecked)) return;
            SyncSelectAllFromRows();
            OnPropertyChanged(nameof(CanConfirm));
        }

        private void SyncSelectAllFromRows()
        {
            _isSyncingSelectAll = true;
            try
            {
                // True only when there are rows and all of them are checked. For example,
                // unchecking one of three rows sets it to false without unchecking the other two.
                SelectAll = PrinterRows.Count > 0 && PrinterRows.All(r => r.IsChecked);
            }
            finally
            {
                _isSyncingSelectAll = false;
            }
        }

        partial void OnSelectAllChanged(bool value)
        {
            if (_isSyncingSelectAll) return;
            // A toggle made by the user sets every row. Each row change then calls
            // SyncSelectAllFromRows, which leaves SelectAll at the same value.
            foreach (var row in PrinterRows) row.IsChecked = value;
        }

        [RelayCommand]
        private void BackToMenu()
        {
            if (IsBusy) return;
            // The rows are left in place and are rebuilt the next time a kind is chosen.
            Step = OrderPrintSheetStep.Menu;
        }

        [RelayCommand]
        private async Task ConfirmAsync()
        {
            // CanConfirm already rejects a busy state and a selection with no checked rows.
            if (Step == OrderPrintSheetStep.Menu || !CanConfirm) return;

            // A checked main row sets printMain. Checked extra rows pass on their own setting
            // objects, filtered by the kind of the current step.
            var selected = PrinterRows.Where(r => r.IsChecked).ToList();
            var printMain = selected.Any(r => r.IsMain);
            if (Step == OrderPrintSheetStep.Label)
                await RunPrintLabelAsync(printMain, selected.Where(r => r.LabelSetting != null).Select(r => r.LabelSetting!).ToList());
            else
                await RunPrintBillAsync(printMain, selected.Where(r => r.BillSetting != null).Select(r => r.BillSetting!).ToList());
        }

        [RelayCommand]
        private void Close()
        {
            if (IsBusy) return;
            CloseDialog();
        }

        private void CloseDialog()
        {
            try
            {
                // Checking first avoids closing a dialog that has already closed, for example when
                // the print path is reached from the no-printer branch.
                if (DialogHost.IsDialogOpen(_dialogIdentifier))
                    DialogHost.Close(_dialogIdentifier);
            }
            catch (Exception)
            {
            }
        }

        private async Task RunPrintBillAsync(bool printMain, System.Collections.Generic.IReadOnlyList<AdditionPrinterSetting> extras)
        {
            // The run does nothing, and leaves the dialog open, when no printer service was
            // resolved.
            if (_printerService == null) return;

            var state = GlobalCurrentUserState.Instance;
            var mainPrinter = state.PrinterSetting;
            string? errorMessage = null;

            // Set before the try block so the finally block always clears it.
            LoadingKind = OrderPrintSheetStep.Bill;
            try
            {
                // One option object is built and shared by the main printer and every extra
                // printer.
                var printerOption = new PrinterOption
                {
                    isHidePhoneNumber = Helper.IsHidePhoneSettings(state.HaveAdminPinCode, state.VerifiedAdminPinCode, state.User, state.AppSetings),
                    restoDishConfigurations = state.RestoDishConfigurations?.ToList() ?? new System.Collections.Generic.List<RestoDishConfigurationDto>(),
                    restoElectronicInvoiceConfigurationDto = state.RestoElectronicInvoiceConfigurationDto
                };

                var isMainPrinterPrinted = false;

                if (printMain && mainPrinter != null && HasIp(mainPrinter.ip))
                {
                    // The main printer counts as printed only when PrintOrder returns a non-null
                    // result.
                    var printedOrder = await _printerService.PrintOrder(mainPrinter, _order, printerOption, state.AppSetings, state.User);
                    isMainPrinterPrinted = printedOrder != null;
                }

                if (extras.Count > 0)
                {
                    // The extra printers are sent the order in parallel and their results are
                    // ignored. An exception from any of them goes to the catch block.
                    await Task.WhenAll(extras.Select(setting => _printerService!.PrintOrder(setting.AsPrinterSetting(), _order, printerOption, state.AppSetings, state.User)));
                }

                // The order is marked printed and the callback runs only when the main printer
                // printed; prints on the extra printers alone do not mark the order.
                if (isMainPrinterPrinted)
                {
                    await _printerService.MarkOrderPrintedAsync(_order);
                    _onPrinted?.Invoke(_order);
                }
            }
            catch (Exception)
            {
                errorMessage = "Có lỗi xảy ra khi in đơn. Vui lòng thử lại.";
            }
            finally
            {
                // Busy is cleared before closing, because the closing handler cancels the close
                // while IsBusy is true.
                LoadingKind = null;
                CloseDialog();
            }

            // The warning is shown after the sheet has closed, and only when printing threw.
            if (errorMessage != null)
            {
                await MaterialDialogHelper.ShowWarningAsync(errorMessage, "Thông báo");
            }
        }

        private async Task RunPrintLabelAsync(bool printMain, System.Collections.Generic.IReadOnlyList<AdditionPrinterLabelSetting> extras)
        {
            if (_labelPrinterService == null) return;

            var state = GlobalCurrentUserState.Instance;
            var mainLabelPrinter = state.PrinterLabelSetting;
            string? errorMessage = null;

            LoadingKind = OrderPrintSheetStep.Label;
            try
            {
                // Null when the state has no dish configurations; otherwise a copy of them.
                var dishConfigs = state.RestoDishConfigurations?.ToList();
                var anyPrinted = false;

                if (printMain && mainLabelPrinter != null && HasIp(mainLabelPrinter.ip))
                {
                    var result = await _labelPrinterService.PrintLabel(mainLabelPrinter, _order, state.AppSetings, state.User, dishConfigs: dishConfigs);
                    // The result is ORed in, so the flag stays true once any single printer has
                    // returned a result.
                    anyPrinted |= result != null;
                }

                // Unlike bill printing, each extra label printer is awaited in turn, so an
                // exception stops the printers after it.
                foreach (var setting in extras)
                {
                    var result = await _labelPrinterService.PrintLabel(setting.AsPrinterLabelSetting(), _order, state.AppSetings, state.User, dishConfigs: dishConfigs);
                    anyPrinted |= result != null;
                }

                // A success on any printer, main or extra, marks the label printed and runs the
                // callback.
                if (anyPrinted)
                {
                    await _labelPrinterService.MarkOrderLabelPrintedAsync(_order, true);
                    _onPrinted?.Invoke(_order);
                }
            }
            catch (Exception)
            {
                errorMessage = "Có lỗi xảy ra khi in tem. Vui lòng thử lại.";
            }
            finally
            {
                // As with bills, busy is cleared first so that CloseDialog is not cancelled by the
                // closing handler.
                LoadingKind = null;
                CloseDialog();
            }

            if (errorMessage != null)
            {
                await MaterialDialogHelper.ShowWarningAsync(errorMessage, "Thông báo");
            }
        }
    }
}
