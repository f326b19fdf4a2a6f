/*
 * A dialog view model that lets the user print an order as a bill, a label or a kitchen ticket, to
 * a main printer and to any configured extra printers. ShowAsync builds the view model and the
 * dialog, and refuses to let the dialog close while a print is running. ChooseKindAsync picks the
 * path: with no printer it closes and warns, with exactly one target it prints at once, and with
 * several targets it fills PrinterRows and moves Step to a picker, where ConfirmAsync prints to
 * the checked rows. Each Run*Async sets LoadingKind as the busy flag, prints, may mark the order
 * printed and invoke the callback, then clears the flag and closes the dialog. Printer settings
 * are read from GlobalCurrentUserState.Instance each time they are needed, so changes to them are
 * seen on the next call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvelia.ViewModels.DialogViewModels
{
    /// <summary>
    /// Menu is the kind chooser; the other values name both the picker step in Step and the print
    /// that is running in LoadingKind.
    /// </summary>
    public enum OrderPrintSheetStep
    {
        Menu,
        Bill,
        Label,
        Kitchen
    }

    public partial class OrderPrintSheetVM : ObservableObject
    {
        private readonly MerchantOrder _order;
        private readonly string _dialogIdentifier;
        private readonly Action<MerchantOrder> _onPrinted;
        /// <summary>
        /// Both services come from App.ServiceProvider and are null when the provider or the
        /// registration is missing; the bill and label paths then return without printing, closing
        /// or warning.
        /// </summary>
        private readonly IPrinterService? _printerService;
        private readonly ILabelPrinterService? _labelPrinterService;
        /// <summary>
        /// Set while SelectAll is being derived from the rows, so that OnSelectAllChanged does not
        /// push the value back; without it, unchecking one row would turn SelectAll off and then
        /// uncheck every row.
        /// </summary>
        private bool _isSyncingSelectAll;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsMenuStep), nameof(IsPickerStep), nameof(PickerTitle), nameof(ConfirmText))]
        private OrderPrintSheetStep step = OrderPrintSheetStep.Menu;

        /// <summary>
        /// Null means idle; any value makes IsBusy true, which blocks ChooseKind, BackToMenu, Close
        /// and the dialog's own closing.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsBusy), nameof(IsBillLoading), nameof(IsLabelLoading), nameof(IsKitchenLoading), nameof(CanConfirm), nameof(ConfirmText))]
        private OrderPrintSheetStep? loadingKind = null;

        [ObservableProperty]
        private bool selectAll;

        [ObservableProperty]
        private string billStatusText = string.Empty;

        [ObservableProperty]
        private string labelStatusText = string.Empty;

        /// <summary>
        /// Rebuilt by BuildPrinterRows each time a picker step is entered; the dialog binds to it
        /// directly.
        /// </summary>
        public ObservableCollection<OrderPrintSheetPrinterRow> PrinterRows { get; } = new();

        // MARK: - Init

        public OrderPrintSheetVM(MerchantOrder order, string dialogIdentifier, Action<MerchantOrder> onPrinted)
        {
            _order = order;
            _dialogIdentifier = dialogIdentifier;
            _onPrinted = onPrinted;
            _printerService = App.ServiceProvider?.GetService<IPrinterService>();
            _labelPrinterService = App.ServiceProvider?.GetService<ILabelPrinterService>();

            // Resto or website orders join the source and the display id with a space, all others
            // with a hyphen; a null display id adds nothing.
            OrderTitle = Helper.DisplayOrderSource(order) + (Helper.IsOrderAtRestoOrWebsite(order.orderSource) ? " " : "-") + (order.displayOrderId ?? string.Empty);
            // Computed once here; the status texts are not refreshed after a print, because the
            // dialog closes at that point.
            RefreshStatusTexts();
        }

        public static async Task ShowAsync(MerchantOrder? order, string dialogIdentifier, Action<MerchantOrder> onPrinted)
        {
            // A null order opens no dialog.
            if (order == null) return;

            var vm = new OrderPrintSheetVM(order, dialogIdentifier, onPrinted);
            var dialog = new Views.Dialogs.OrderPrintSheetDialog
            {
                DataContext = vm
            };

            try
            {
                // The closing handler cancels any close while a print runs; the Run methods clear
                // LoadingKind before calling CloseDialog so that their own close goes through.
                await DialogHost.Show(dialog, dialogIdentifier, (sender, args) =>
                {
                    if (vm.IsBusy)
                    {
                        args.Cancel();
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        public string OrderTitle { get; }
        public bool IsMenuStep => Step == OrderPrintSheetStep.Menu;
        public bool IsPickerStep => Step != OrderPrintSheetStep.Menu;
        public bool IsBusy => LoadingKind != null;
        public bool IsBillLoading => LoadingKind == OrderPrintSheetStep.Bill;
        public bool IsLabelLoading => LoadingKind == OrderPrintSheetStep.Label;
        public bool IsKitchenLoading => LoadingKind == OrderPrintSheetStep.Kitchen;
        public bool CanPrintKitchen => !Helper.IsCancelOrder(_order.orderStatus);
        /// <summary>
        /// True with a main label printer IP or with at least one extra label printer that has an
        /// IP.
        /// </summary>
        public bool HasLabelPrinter =>
            HasIp(GlobalCurrentUserState.Instance.PrinterLabelSetting?.ip) ||
            LabelExtras.Count > 0;
        public string PickerTitle => Step switch
        {
            OrderPrintSheetStep.Label => "Chọn máy in tem",
            OrderPrintSheetStep.Kitchen => "Chọn máy in bếp",
            _ => "Chọn máy in đơn"
        };
        public string ConfirmText => IsBusy
            ? "Đang in..."
            : Step switch
            {
                OrderPrintSheetStep.Label => "In tem",
                OrderPrintSheetStep.Kitchen => "In bếp",
                _ => "In đơn"
            };
        /// <summary>
        /// Computed from the collection, so BuildPrinterRows and PrinterRow_PropertyChanged raise
        /// its change by hand.
        /// </summary>
        public bool CanConfirm => !IsBusy && PrinterRows.Any(r => r.IsChecked);

        /// <summary>
        /// Recomputed on every access, dropping null entries and entries with a blank IP; an absent
        /// list gives an empty one. Both the bill and the kitchen paths use these printers.
        /// </summary>
        private static List<AdditionPrinterSetting> BillExtras
            => GlobalCurrentUserState.Instance.AdditionPrinterSettings?
                .Where(s => s != null && HasIp(s.ip)).ToList() ?? [];

        private static List<AdditionPrinterLabelSetting> LabelExtras
            => GlobalCurrentUserState.Instance.AdditionPrinterLabelSettings?
                .Where(s => s != null && HasIp(s.ip)).ToList() ?? [];

        // MARK: - Helpers

        private static bool HasIp(string? ip) => !string.IsNullOrWhiteSpace(ip);

        private void RefreshStatusTexts()
        {
            var state = GlobalCurrentUserState.Instance;
            var counted = Helper.IsTurnOnPrintedCount(state.User, state.AppSetings);
            // TranslatePrint gets the status, the count and whether print counting is on for this
            // user and these settings.
            BillStatusText = "Đơn " + Helper.TranslatePrint(_order.printStatus, _order.printBillCount, counted);
            LabelStatusText = "Tem " + Helper.TranslatePrint(_order.printLabelStatus, _order.printLabelCount, counted);
        }

        // MARK: - Commands

        [RelayCommand]
        private async Task ChooseKindAsync(string? kind)
        {
            if (IsBusy) return;
            // Matching ignores case; any other kind, null included, is treated as a bill.
            var isLabel = string.Equals(kind, "label", StringComparison.OrdinalIgnoreCase);
            var isKitchen = string.Equals(kind, "kitchen", StringComparison.OrdinalIgnoreCase);
            var state = GlobalCurrentUserState.Instance;

            // The kitchen path checks the bill's main printer, since kitchen tickets go to the
            // same printers as bills.
            var hasMainPrinter = HasIp(isLabel ? state.PrinterLabelSetting?.ip : state.PrinterSetting?.ip);
            var extraCount = isLabel ? LabelExtras.Count : BillExtras.Count;

            if (!hasMainPrinter && extraCount == 0)
            {
                CloseDialog();
                await MaterialDialogHelper.ShowWarningAsync(isLabel ? "Vui lòng cài đặt máy in tem trước" : "Vui lòng cài đặt máy in trước", "Thông báo");
                return;
            }

            // Exactly one target prints at once: a main printer with no extras prints to the main
            // printer only, and no main printer with one extra prints to that extra. The extras
            // list passed holds zero or one item here.
            if (hasMainPrinter && extraCount == 0 || (!hasMainPrinter && extraCount == 1))
            {
                if (isLabel)
                {
                    await RunPrintLabelAsync(hasMainPrinter, LabelExtras);
                }
                else if (isKitchen)
                {
                    await RunPrintKitchenAsync(hasMainPrinter, BillExtras);
                }
                else
                {
                    await RunPrintBillAsync(hasMainPrinter, BillExtras);
                }
                return;
            }

            // Two or more targets, for example a main printer plus one extra, open the picker
            // instead.
            BuildPrinterRows(isLabel);
            Step = isLabel ? OrderPrintSheetStep.Label : isKitchen ? OrderPrintSheetStep.Kitchen : OrderPrintSheetStep.Bill;
        }

        private void BuildPrinterRows(bool isLabel)
        {
            // Handlers are detached before clearing so that the discarded rows stop calling back
            // into this view model.
            foreach (var row in PrinterRows) row.PropertyChanged -= PrinterRow_PropertyChanged;
            PrinterRows.Clear();

            var state = GlobalCurrentUserState.Instance;
            var mainIp = isLabel ? state.PrinterLabelSetting?.ip : state.PrinterSetting?.ip;
            if (HasIp(mainIp))
            {
                // The main printer row comes first and carries no setting; it is recognised by
                // IsMain only.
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
                // Extras are numbered from 1 in the title, with a fallback text when the name is
                // blank.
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

            // Handlers are attached only after every row is added, then SelectAll and CanConfirm
            // are brought in line with the new rows.
            foreach (var row in PrinterRows) row.PropertyChanged += PrinterRow_PropertyChanged;
            SyncSelectAllFromRows();
            OnPropertyChanged(nameof(CanConfirm));
        }

        private void PrinterRow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(OrderPrintSheetPrinterRow.IsChecked)) return;
            SyncSelectAllFromRows();
            OnPropertyChanged(nameof(CanConfirm));
        }

        private void SyncSelectAllFromRows()
        {
            _isSyncingSelectAll = true;
            try
            {
                // An empty list gives false, because All over no rows would return true.
                SelectAll = PrinterRows.Count > 0 && PrinterRows.All(r => r.IsChecked);
            }
            finally
            {
                _isSyncingSelectAll = false;
            }
        }

        /// <summary>
        /// Called by the generated SelectAll setter; a user toggle sets every row, and each row
        /// change then re-syncs SelectAll under the guard.
        /// </summary>
        partial void OnSelectAllChanged(bool value)
        {
            if (_isSyncingSelectAll) return;
            foreach (var row in PrinterRows) row.IsChecked = value;
        }

        [RelayCommand]
        private void BackToMenu()
        {
            if (IsBusy) return;
            Step = OrderPrintSheetStep.Menu;
        }

        [RelayCommand]
        private async Task ConfirmAsync()
        {
            // Does nothing on the menu step or when no row is checked; CanConfirm is also false
            // while busy.
            if (Step == OrderPrintSheetStep.Menu || !CanConfirm) return;
            var selected = PrinterRows.Where(r => r.IsChecked).ToList();
            // The main row has no setting, so it is passed as a flag, while extras are passed as
            // the settings held by their rows.
            var includeMain = selected.Any(r => r.IsMain);

            if (Step == OrderPrintSheetStep.Label)
            {
                await RunPrintLabelAsync(includeMain, selected.Where(r => r.LabelSetting != null).Select(r => r.LabelSetting!).ToList());
            }
            else if (Step == OrderPrintSheetStep.Kitchen)
            {
                await RunPrintKitchenAsync(includeMain, selected.Where(r => r.BillSetting != null).Select(r => r.BillSetting!).ToList());
            }
            else
            {
                await RunPrintBillAsync(includeMain, selected.Where(r => r.BillSetting != null).Select(r => r.BillSetting!).ToList());
            }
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
                // Closes only an open dialog; any exception from DialogHost is ignored.
                if (DialogHost.IsDialogOpen(_dialogIdentifier))
                {
                    DialogHost.Close(_dialogIdentifier);
                }
            }
            catch
            {
            }
        }

        private async Task RunPrintBillAsync(bool printMain, IReadOnlyList<AdditionPrinterSetting> extras)
        {
            if (_printerService == null) return;
            var state = GlobalCurrentUserState.Instance;
            var mainSetting = state.PrinterSetting;
            string? errorMessage = null;

            // Set before the try so the finally always returns the view model to idle.
            LoadingKind = OrderPrintSheetStep.Bill;
            try
            {
                var printerOption = new PrinterOption
                {
                    isHidePhoneNumber = Helper.IsHidePhoneSettings(state.HaveAdminPinCode, state.VerifiedAdminPinCode, state.User, state.AppSetings),
                    restoDishConfigurations = state.RestoDishConfigurations?.ToList() ?? new(),
                    restoElectronicInvoiceConfigurationDto = state.RestoElectronicInvoiceConfigurationDto
                };

                var isMainPrinterPrinted = false;
                // MARK: Main print
                if (printMain && mainSetting != null && HasIp(mainSetting.ip))
                {
                    var main = await _printerService.PrintOrder(mainSetting, _order, printerOption, state.AppSetings, state.User);
                    // A non-null result counts as a successful print; only this main result
                    // decides whether the bill is marked printed.
                    isMainPrinterPrinted = main != null;
                }

                // MARK: Addition print
                if (extras.Count > 0)
                {
                    // Extras print in parallel and their results are ignored; if one throws, the
                    // awaited task faults, the warning is shown and the marking below is skipped.
                    await Task.WhenAll(extras.Select(setting =>
                        _printerService.PrintOrder(setting.AsPrinterSetting(), _order, printerOption, state.AppSetings, state.User)));
                }

                // MARK: Mark printed
                if (isMainPrinterPrinted)
                {
                    // With no main print, for example one extra chosen alone, the bill prints but
                    // is not marked and the callback does not run.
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
                // Busy is cleared before CloseDialog, since the closing handler cancels every
                // close while busy.
                LoadingKind = null;
                CloseDialog();
            }

            // The warning is shown after the sheet has closed, outside the try.
            if (errorMessage != null)
            {
                await MaterialDialogHelper.ShowWarningAsync(errorMessage, "Thông báo");
            }
        }

        /// <summary>
        /// Needs no printer service to print, because KitchenPrinter does the printing; the service
        /// is used only to mark the ticket printed.
        /// </summary>
        private async Task RunPrintKitchenAsync(bool printMain, IReadOnlyList<AdditionPrinterSetting> extras)
        {
            var state = GlobalCurrentUserState.Instance;
            var mainSetting = state.PrinterSetting;
            string? errorMessage = null;

            LoadingKind = OrderPrintSheetStep.Kitchen;
            try
            {
                var printerOption = new PrinterOption
                {
                    isHidePhoneNumber = Helper.IsHidePhoneSettings(state.HaveAdminPinCode, state.VerifiedAdminPinCode, state.User, state.AppSetings),
                    restoDishConfigurations = state.RestoDishConfigurations?.ToList() ?? new(),
                    restoElectronicInvoiceConfigurationDto = state.RestoElectronicInvoiceConfigurationDto
                };

                var anyPrinted = false;
                if (printMain && mainSetting != null && HasIp(mainSetting.ip))
                {
                    // A success on any kitchen printer, main or extra, marks the kitchen ticket
                    // printed below.
                    anyPrinted |= await KitchenPrinter.PrintAsync(mainSetting, _order, printerOption, isAdditionPrinter: false, showConnectionError: true);
                }

                foreach (var setting in extras)
                {
                    // Extras print one after another; an exception stops the remaining ones and
                    // skips the marking.
                    anyPrinted |= await KitchenPrinter.PrintAsync(setting.AsPrinterSetting(), _order, printerOption, isAdditionPrinter: true, showConnectionError: true);
                }

                // MARK: Mark printed
                if (anyPrinted && _printerService != null && await _printerService.MarkOrderKitchenPrintedAsync(_order))
                {
                    _onPrinted?.Invoke(_order);
                }
            }
            catch (Exception)
            {
                errorMessage = "Có lỗi xảy ra khi in phiếu chế biến. Vui lòng thử lại.";
            }
            finally
            {
                LoadingKind = null;
                CloseDialog();
            }

            if (errorMessage != null)
            {
                await MaterialDialogHelper.ShowWarningAsync(errorMessage, "Thông báo");
            }
        }

        private async Task RunPrintLabelAsync(bool printMain, IReadOnlyList<AdditionPrinterLabelSetting> extras)
        {
            // A missing label service returns without printing, closing the dialog or warning.
            if (_labelPrinterService == null) return;
            var state = GlobalCurrentUserState.Instance;
            var mainSetting = state.PrinterLabelSetting;
            string? errorMessage = null;

            LoadingKind = OrderPrintSheetStep.Label;
            try
            {
                // Unlike the bill path, this list may stay null when the state holds no dish
                // configurations.
                var dishConfigs = state.RestoDishConfigurations?.ToList();

                var anyPrinted = false;
                // MARK: Main print
                if (printMain && mainSetting != null && HasIp(mainSetting.ip))
                {
                    var main = await _labelPrinterService.PrintLabel(mainSetting, _order, state.AppSetings, state.User, restoDishConfigurations: dishConfigs);
                    // Unlike the bill path, a success on any label printer, main or extra, leads
                    // to marking.
                    anyPrinted |= main != null;
                }

                // MARK: Addition print
                foreach (var setting in extras)
                {
                    // Extras print one after another; an exception stops the remaining ones and
                    // skips the marking.
                    var item = await _labelPrinterService.PrintLabel(setting.AsPrinterLabelSetting(), _order, state.AppSetings, state.User, restoDishConfigurations: dishConfigs);
                    anyPrinted |= item != null;
                }

                // MARK: Mark printed
                if (anyPrinted)
                {
                    // Passes isLastLabelToPrint as true, since this sheet prints every label in
                    // one run.
                    await _labelPrinterService.MarkOrderLabelPrintedAsync(_order, isLastLabelToPrint: true);
                    _onPrinted?.Invoke(_order);
                }
            }
            catch (Exception)
            {
                errorMessage = "Có lỗi xảy ra khi in tem. Vui lòng thử lại.";
            }
            finally
            {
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
