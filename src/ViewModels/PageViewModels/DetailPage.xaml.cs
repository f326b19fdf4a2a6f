/*
 * Runs the detail page's print commands for an order: reprinting edited dishes to chosen bill and
 * label printers, printing a canceled-order bill, and printing labels. Printer choices are read
 * from the GlobalCurrentUserState singleton, which holds a main setting and a list of additional
 * settings for bills and for labels. When more than one printer could be used, a modal is filled
 * with option rows. Handlers are attached to each row's IsChecked changes and kept in a list so
 * they can be detached later. A confirm command then maps the checked rows back to settings by
 * their stored index. IsPrintingOrder and IsPrintingLabel are raised around the awaited print
 * calls, cleared in finally blocks, and double as re-entry guards.
 */
using Ralvelia.Services;
using Ralvelia.Models;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class DetailPageVM : ObservableObject
    {
        /// <summary>
        /// Prints the edited order to every checked printer in the edited-print modal. Bills go
        /// through _printerService.PrintOrder with isPrintOnlyChangeDish set, labels go through
        /// _labelPrinterService.PrintLabel, and all of them are awaited together. If no checked row
        /// maps to a configured printer, a message is shown and the modal stays open.
        /// </summary>
        [RelayCommand]
        private async Task ConfirmPrintEditedAsync()
        {
            // The guard repeats the confirm-enabled state and blocks a second run while any print
            // job is active.
            if (MerchantOrderObj == null || !IsPrintEditedConfirmEnabled || IsAnyPrintJobActive)
            {
                return;
            }

            // Only checked rows matter; an empty selection returns without touching the modal or
            // any flag.
            var selectedRows = PrintEditedModalOptions.Where(r => r.IsChecked).ToList();
            if (selectedRows.Count == 0)
            {
                return;
            }

            GlobalCurrentUserState appState = GlobalCurrentUserState.Instance;
            // One option object is shared by every bill task below. The hidden phone number comes
            // from Helper.IsHidePhoneSettings, using the admin PIN state, user and app settings.
            PrinterOption printOption = new()
            {
                isHidePhoneNumber = Helper.IsHidePhoneSettings(appState.HaveAdminPinCode, appState.VerifiedAdminPinCode, appState.User, appState.AppSetings),
                isPrintOnlyChangeDish = true,
                restoDishConfigurations = appState.RestoDishConfigurations?.ToList() ?? new List<RestoDishConfigurationDto>(),
                restoElectronicInvoiceConfigurationDto = appState.RestoElectronicInvoiceConfigurationDto,
            };

            var billTasks = new List<Task>();
            bool willPrintBill = false;

            // The main bill is printed at most once, however many MainBill rows are checked, and
            // only when the main printer has an ip.
            if (selectedRows.Any(r => r.Kind == DetailPrintEditedOptionKind.MainBill))
            {
                if (!string.IsNullOrEmpty(appState.PrinterSetting?.ip))
                {
                    if (_printerService == null)
                    {
                        ShowSnackbarMessage("Dịch vụ in chưa sẵn sàng");
                        return;
                    }

                    billTasks.Add(_printerService.PrintOrder(appState.PrinterSetting, MerchantOrderObj, printOption, appState.AppSetings, appState.User));
                    willPrintBill = true;
                }
            }

            var additionList = appState.AdditionPrinterSettings;
            // Each checked AdditionBill row maps to AdditionPrinterSettings by its stored index.
            // Out-of-range indexes, null entries and entries without an ip are skipped without a
            // message.
            foreach (var row in selectedRows.Where(r => r.Kind == DetailPrintEditedOptionKind.AdditionBill))
            {
                if (additionList != null && row.AdditionSettingsIndex >= 0 && row.AdditionSettingsIndex < additionList.Count)
                {
                    var add = additionList[row.AdditionSettingsIndex];
                    if (add != null && !string.IsNullOrEmpty(add.ip))
                    {
                        if (_printerService == null)
                        {
                            ShowSnackbarMessage("Dịch vụ in chưa sẵn sàng");
                            return;
                        }

                        billTasks.Add(_printerService.PrintOrder(add.AsPrinterSetting(), MerchantOrderObj, printOption, appState.AppSetings, appState.User));
                        willPrintBill = true;
                    }
                }
            }

            // labelTask keeps its MerchantOrder result type so the result can be read after all
            // tasks finish; a non-null result counts as a printed label.
            Task<MerchantOrder?>? labelTask = null;
            bool willPrintLabel = false;
            if (selectedRows.Any(r => r.Kind == DetailPrintEditedOptionKind.Label))
            {
                if (!string.IsNullOrEmpty(appState.PrinterLabelSetting?.ip))
                {
                    if (_labelPrinterService == null)
                    {
                        ShowSnackbarMessage("Dịch vụ in tem chưa sẵn sàng");
                        return;
                    }

                    labelTask = _labelPrinterService.PrintLabel(
                        appState.PrinterLabelSetting,
                        MerchantOrderObj,
                        appState.AppSetings,
                        appState.User,
                        null,
                        appState.RestoDishConfigurations?.ToList(),
                        true);
                    willPrintLabel = true;
                }
            }

            // Additional label printers follow the same index lookup as additional bill printers,
            // using AdditionPrinterLabelSettings and AsPrinterLabelSetting.
            var additionLabelTasks = new List<Task<MerchantOrder?>>();
            var additionLabelList = appState.AdditionPrinterLabelSettings;
            foreach (var row in selectedRows.Where(r => r.Kind == DetailPrintEditedOptionKind.AdditionLabel))
            {
                if (additionLabelList != null && row.AdditionSettingsIndex >= 0 && row.AdditionSettingsIndex < additionLabelList.Count)
                {
                    var add = additionLabelList[row.AdditionSettingsIndex];
                    if (add != null && !string.IsNullOrEmpty(add.ip))
                    {
                        if (_labelPrinterService == null)
                        {
                            ShowSnackbarMessage("Dịch vụ in tem chưa sẵn sàng");
                            return;
                        }

                        additionLabelTasks.Add(_labelPrinterService.PrintLabel(
                            add.AsPrinterLabelSetting(),
                            MerchantOrderObj,
                            appState.AppSetings,
                            appState.User,
                            null,
                            appState.RestoDishConfigurations?.ToList(),
                            true));
                        willPrintLabel = true;
                    }
                }
            }

            // Reached when every checked row pointed at a printer without an ip. For example, if
            // only the Label row is checked and PrinterLabelSetting.ip is empty, the modal stays
            // open so the choice can be changed.
            if (billTasks.Count == 0 && labelTask == null && additionLabelTasks.Count == 0)
            {
                ShowSnackbarMessage("Không có máy in phù hợp cho lựa chọn đã chọn");
                return;
            }

            // The modal is closed only once at least one print will run.
            ClearPrintEditedOptionHandlers();
            IsPrintEditedModalVisible = false;

            // Each busy flag is raised only for the kind actually printing, and the finally block
            // lowers exactly those, so the other flag is left as it was.
            if (willPrintBill)
            {
                IsPrintingOrder = true;
            }

            if (willPrintLabel)
            {
                IsPrintingLabel = true;
            }

            try
            {
                var allTasks = new List<Task>(billTasks);
                if (labelTask != null)
                {
                    allTasks.Add(labelTask);
                }

                allTasks.AddRange(additionLabelTasks);
                if (allTasks.Count > 0)
                {
                    // There is always at least one task here because of the earlier empty check.
                    // Task.WhenAll throws if any task fails, so one failed printer skips the label
                    // marking below and shows the error message instead.
                    await Task.WhenAll(allTasks);
                }

                bool anyLabelPrinted = false;
                if (labelTask != null)
                {
                    // The tasks have already completed, so these awaits only read their results.
                    var result = await labelTask;
                    if (result != null)
                    {
                        anyLabelPrinted = true;
                    }
                }

                foreach (var t in additionLabelTasks)
                {
                    var result = await t;
                    if (result != null)
                    {
                        anyLabelPrinted = true;
                    }
                }

                // The order is marked label-printed once if any label printer returned an order.
                // The null-forgiving operator holds because a label task is created only after
                // _labelPrinterService was checked for null.
                if (anyLabelPrinted)
                {
                    await _labelPrinterService!.MarkOrderLabelPrintedAsync(MerchantOrderObj, true);
                    RefreshDisplayProperties();
                }
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Lỗi khi in món đã chỉnh sửa");
            }
            finally
            {
                if (willPrintBill)
                {
                    IsPrintingOrder = false;
                }

                if (willPrintLabel)
                {
                    IsPrintingLabel = false;
                }
            }
        }

        /// <summary>
        /// Prints a canceled-order bill. With both a main printer and a usable additional printer,
        /// it opens a selection modal instead. Otherwise it prints directly to the main printer, or
        /// else to the first additional setting that has an ip.
        /// </summary>
        [RelayCommand]
        private async Task PrintCancelOrderAsync()
        {
            if (_printerService == null || MerchantOrderObj == null || IsPrintingOrder)
            {
                return;
            }

            GlobalCurrentUserState appState = GlobalCurrentUserState.Instance;
            PrinterSetting? mainSettings = appState.PrinterSetting;
            var additionList = appState.AdditionPrinterSettings;

            if ((mainSettings == null || string.IsNullOrEmpty(mainSettings.ip))
                && (additionList == null || additionList.Count == 0))
            {
                ShowSnackbarMessage("Vui lòng cài đặt máy in trước");
                return;
            }

            bool hasMainBillPrinter = mainSettings != null && !string.IsNullOrEmpty(mainSettings.ip);
            bool hasAdditionBillPrinter = additionList != null && additionList.Any(s => s != null && !string.IsNullOrEmpty(s.ip));

            // Example: a main ip plus AdditionPrinterSettings holding one entry with an ip makes
            // both flags true, so printers are picked in the modal rather than printed to at once.
            if (hasMainBillPrinter && hasAdditionBillPrinter)
            {
                OpenCancelPrinterModal();
                return;
            }

            // While set, IsPrintingOrder makes the guard at the top return, so a second tap cannot
            // start a parallel cancel print.
            IsPrintingOrder = true;
            try
            {
                // Unlike the edited-dish print, isPrintOnlyChangeDish is left at its default here.
                PrinterOption printOption = new()
                {
                    isHidePhoneNumber = Helper.IsHidePhoneSettings(appState.HaveAdminPinCode, appState.VerifiedAdminPinCode, appState.User, appState.AppSetings),
                    restoDishConfigurations = appState.RestoDishConfigurations?.ToList() ?? new List<RestoDishConfigurationDto>(),
                    restoElectronicInvoiceConfigurationDto = appState.RestoElectronicInvoiceConfigurationDto,
                };

                if (hasMainBillPrinter)
                {
                    await _printerService!.PrintCanceled(
                        mainSettings!,
                        MerchantOrderObj,
                        printOption,
                        appState.AppSetings,
                        appState.User);
                }
                else if (additionList != null && additionList.Count > 0)
                {
                    // Reached only when the main printer has no ip; the first additional setting
                    // with an ip is used and any others are ignored.
                    var firstAdd = additionList.FirstOrDefault(s => s != null && !string.IsNullOrEmpty(s.ip));
                    if (firstAdd != null)
                    {
                        await _printerService!.PrintCanceled(
                            firstAdd.AsPrinterSetting(),
                            MerchantOrderObj,
                            printOption,
                            appState.AppSetings,
                            appState.User);
                    }
                }
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Lỗi khi in đơn hủy");
            }
            finally
            {
                IsPrintingOrder = false;
            }
        }

        /// <summary>
        /// Rebuilds the cancel-printer options from the current settings: one pre-checked row for
        /// the main printer and one per additional setting with an ip. It then subscribes to each
        /// row's IsChecked changes.
        /// </summary>
        private void OpenCancelPrinterModal()
        {
            // Old handlers are detached before the rows are cleared, so reopening never leaves
            // rows with stale or duplicate subscriptions.
            ClearCancelPrinterOptionHandlers();
            CancelPrinterModalOptions.Clear();
            SelectAllCancelPrinters = false;

            GlobalCurrentUserState appState = GlobalCurrentUserState.Instance;
            PrinterSetting? main = appState.PrinterSetting;
            if (main != null && !string.IsNullOrEmpty(main.ip))
            {
                CancelPrinterModalOptions.Add(new DetailPrintEditedOptionRow
                {
                    Kind = DetailPrintEditedOptionKind.MainBill,
                    Title = "In đơn hủy: Máy chính",
                    IsChecked = true
                });
            }

            var list = appState.AdditionPrinterSettings;
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    var s = list[i];
                    if (s == null || string.IsNullOrEmpty(s.ip)) continue;
                    // Unnamed settings are titled by their one-based position in the full list.
                    // For example, index 0 becomes number 1, and skipped entries still use up a
                    // number.
                    string name = string.IsNullOrWhiteSpace(s.name) ? $"Máy in thêm {i + 1}" : s.name!;
                    // AdditionSettingsIndex keeps the position in the unfiltered list so the
                    // confirm command can look the setting up again; for a list [null, X], the row
                    // for X stores 1.
                    CancelPrinterModalOptions.Add(new DetailPrintEditedOptionRow
                    {
                        Kind = DetailPrintEditedOptionKind.AdditionBill,
                        AdditionSettingsIndex = i,
                        Title = "In đơn hủy: " + name,
                        IsChecked = true
                    });
                }
            }

            // With no usable printer the modal is not shown and no handlers are attached.
            if (CancelPrinterModalOptions.Count == 0)
            {
                ShowSnackbarMessage("Vui lòng cài đặt máy in trước");
                return;
            }
            foreach (var optionRow in CancelPrinterModalOptions)
            {
                // Each handler reacts only to IsChecked, refreshing the confirm state and the
                // select-all flag. The row and delegate pair is stored so the same delegate can be
                // unsubscribed later.
                PropertyChangedEventHandler handler = (_, e) =>
                {
                    if (e.PropertyName == nameof(DetailPrintEditedOptionRow.IsChecked))
                    {
                        RefreshCancelPrinterConfirmEnabled();
                        SyncSelectAllCancelPrintersFromOptions();
                    }
                };
                optionRow.PropertyChanged += handler;
                _cancelPrinterOptionHandlers.Add((optionRow, handler));
            }

            // Raised once after building because the rows' initial checked state was set before
            // any handler was attached.
            RefreshCancelPrinterConfirmEnabled();
            IsCancelPrinterModalVisible = true;
        }

        /// <summary>
        /// Only raises a change notification so that bindings re-read
        /// IsCancelPrinterConfirmEnabled.
        /// </summary>
        private void RefreshCancelPrinterConfirmEnabled()
        {
            OnPropertyChanged(nameof(IsCancelPrinterConfirmEnabled));
        }

        /// <summary>Đặt cờ «Chọn tất cả» khớp trạng thái từng dòng (có guard để không lặp vòng với lệnh Chọn tất cả).</summary>
        private void SyncSelectAllCancelPrintersFromOptions()
        {
            if (_isUpdatingSelectAllCancelPrinters)
            {
                return;
            }

            _isUpdatingSelectAllCancelPrinters = true;
            try
            {
                // The Count check keeps the flag false for an empty list, where All alone would
                // return true.
                SelectAllCancelPrinters =
                        CancelPrinterModalOptions.Count > 0 && CancelPrinterModalOptions.All(r => r.IsChecked);
            }
            finally
            {
                _isUpdatingSelectAllCancelPrinters = false;
            }
        }

        private void ClearCancelPrinterOptionHandlers()
        {
            // Unsubscribing needs the exact delegate instances, which is why the pairs were stored
            // when subscribing.
            foreach (var (row, handler) in _cancelPrinterOptionHandlers)
            {
                row.PropertyChanged -= handler;
            }

            _cancelPrinterOptionHandlers.Clear();
        }

        [RelayCommand]
        private void CloseCancelPrinterModal()
        {
            ClearCancelPrinterOptionHandlers();
            IsCancelPrinterModalVisible = false;
        }

        /// <summary>
        /// Prints the canceled-order bill to every checked row's printer in parallel after closing
        /// the modal. A single error message is shown if any print fails.
        /// </summary>
        [RelayCommand]
        private async Task ConfirmCancelPrinterPrintAsync()
        {
            if (MerchantOrderObj == null || !IsCancelPrinterConfirmEnabled || IsPrintingOrder)
            {
                return;
            }

            GlobalCurrentUserState appState = GlobalCurrentUserState.Instance;
            // The checked rows are copied into a list before the modal is closed, so later changes
            // to the options do not affect what is printed.
            var selected = CancelPrinterModalOptions.Where(r => r.IsChecked).ToList();
            if (selected.Count == 0)
            {
                return;
            }

            CloseCancelPrinterModal();
            IsPrintingOrder = true;
            try
            {
                PrinterOption printOption = new()
                {
                    isHidePhoneNumber = Helper.IsHidePhoneSettings(
                        appState.HaveAdminPinCode,
                        appState.VerifiedAdminPinCode,
                        appState.User,
                        appState.AppSetings),
                    restoDishConfigurations = appState.RestoDishConfigurations?.ToList() ?? new List<RestoDishConfigurationDto>(),
                    restoElectronicInvoiceConfigurationDto = appState.RestoElectronicInvoiceConfigurationDto,
                };

                var tasks = new List<Task>();
                if (selected.Any(r => r.Kind == DetailPrintEditedOptionKind.MainBill))
                {
                    var main = appState.PrinterSetting;
                    if (main != null && !string.IsNullOrEmpty(main.ip))
                    {
                        tasks.Add(_printerService!.PrintCanceled(main, MerchantOrderObj, printOption, appState.AppSetings, appState.User));
                    }
                }

                var additionList = appState.AdditionPrinterSettings;
                foreach (var row in selected.Where(r => r.Kind == DetailPrintEditedOptionKind.AdditionBill))
                {
                    // Index and ip are checked again because the settings are read from the shared
                    // state at confirm time, not when the rows were built.
                    if (additionList != null && row.AdditionSettingsIndex >= 0 && row.AdditionSettingsIndex < additionList.Count)
                    {
                        var add = additionList[row.AdditionSettingsIndex];
                        if (add != null && !string.IsNullOrEmpty(add.ip))
                        {
                            tasks.Add(_printerService!.PrintCanceled(add.AsPrinterSetting(), MerchantOrderObj, printOption, appState.AppSetings, appState.User));
                        }
                    }
                }

                if (tasks.Count > 0)
                {
                    await Task.WhenAll(tasks);
                }
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Lỗi khi in đơn hủy");
            }
            finally
            {
                IsPrintingOrder = false;
            }
        }

        [RelayCommand]
        private void OpenLabelSelectModal()
        {
            // Each opening starts with an empty label number marked valid, so a previous invalid
            // entry is not carried over.
            LabelNumberToPrint = string.Empty;
            LabelNumberToPrintValid = true;
            IsLabelSelectModalVisible = true;
        }

        [RelayCommand]
        private void CloseLabelSelectModal()
        {
            IsLabelSelectModalVisible = false;
        }

        /// <summary>
        /// Prints labels directly when exactly one label printer is usable. Otherwise it stores the
        /// requested number in _pendingLabelNumberToPrint, closes the number modal and opens the
        /// printer selection modal. Example: a main ip plus one additional label printer makes two
        /// printers and leads to the modal, while no main and one additional prints straight to
        /// that one.
        /// </summary>
        private async Task TriggerLabelPrintAsync(int? labelNumberToPrint)
        {
            if (_labelPrinterService == null || MerchantOrderObj == null || IsPrintingLabel)
            {
                return;
            }

            GlobalCurrentUserState appState = GlobalCurrentUserState.Instance;
            PrinterLabelSetting? mainLabelSetting = appState.PrinterLabelSetting;
            bool hasMainLabelPrinter = mainLabelSetting != null && !string.IsNullOrEmpty(mainLabelSetting!.ip);

            // Null settings and those without an ip are filtered out first, so the counts below
            // include only usable printers.
            List<AdditionPrinterLabelSetting> additionLabelPrinters =
                appState.AdditionPrinterLabelSettings?
                    .Where(s => s != null && !string.IsNullOrEmpty(s.ip))
                    .ToList() ?? new List<AdditionPrinterLabelSetting>();

            if (!hasMainLabelPrinter && additionLabelPrinters.Count == 0)
            {
                ShowSnackbarMessage("Vui lòng cài đặt máy in tem trước");
                return;
            }

            if ((hasMainLabelPrinter && additionLabelPrinters.Count == 0) ||
                (!hasMainLabelPrinter && additionLabelPrinters.Count == 1))
            {
                IsPrintingLabel = true;
                try
                {
                    // With no main printer this branch is taken only when exactly one additional
                    // printer exists, so index 0 is always present.
                    Task<MerchantOrder?> labelTask = !hasMainLabelPrinter
                        ? _labelPrinterService.PrintLabel(
                            additionLabelPrinters[0].AsPrinterLabelSetting(),
                            MerchantOrderObj,
                            appState.AppSetings,
                            appState.User,
                            labelNumberToPrint,
                            appState.RestoDishConfigurations?.ToList(),
                            false)
                        : _labelPrinterService.PrintLabel(
                            mainLabelSetting!,
                            MerchantOrderObj,
                            appState.AppSetings,
                            appState.User,
                            labelNumberToPrint,
                            appState.RestoDishConfigurations?.ToList(),
                            false);

                    // A null result is treated as nothing printed. With a requested number, an
                    // invalid-number message is shown; without one, nothing is shown. The number
                    // modal closes only on success.
                    if (await labelTask != null)
                    {
                        await _labelPrinterService.MarkOrderLabelPrintedAsync(MerchantOrderObj, true);
                        RefreshDisplayProperties();
                        IsLabelSelectModalVisible = false;
                    }
                    else if (labelNumberToPrint.HasValue)
                    {
                        ShowSnackbarMessage("Số thứ tự tem không hợp lệ");
                    }
                }
                catch (Exception)
                {
                    ShowSnackbarMessage("Lỗi khi in tem");
                }
                finally
                {
                    IsPrintingLabel = false;
                }

                return;
            }

            _pendingLabelNumberToPrint = labelNumberToPrint;
            IsLabelSelectModalVisible = false;
            OpenSelectLabelPrinterModal();
        }

        /// <summary>
        /// Builds the label printer selection the same way as OpenCancelPrinterModal. Here the rows
        /// start unchecked, and unnamed additional printers get a fixed fallback name, while the
        /// title always carries the one-based position.
        /// </summary>
        private void OpenSelectLabelPrinterModal()
        {
            ClearSelectLabelPrinterOptionHandlers();
            SelectLabelPrinterModalOptions.Clear();
            SelectAllLabelPrinters = false;

            GlobalCurrentUserState appState = GlobalCurrentUserState.Instance;
            PrinterLabelSetting? mainLabelSetting = appState.PrinterLabelSetting;
            if (mainLabelSetting != null && !string.IsNullOrEmpty(mainLabelSetting.ip))
            {
                SelectLabelPrinterModalOptions.Add(new DetailPrintEditedOptionRow
                {
                    Kind = DetailPrintEditedOptionKind.Label,
                    Title = "Máy in tem chính",
                    IsChecked = false,
                });
            }

            var additionLabelList = appState.AdditionPrinterLabelSettings;
            if (additionLabelList != null)
            {
                for (int i = 0; i < additionLabelList.Count; i++)
                {
                    var s = additionLabelList[i];
                    if (s == null || string.IsNullOrEmpty(s.ip))
                    {
                        continue;
                    }

                    string name = string.IsNullOrWhiteSpace(s.name) ? "Không tên" : s.name!;
                    // Example: an unnamed setting at index 2 gets a title with position 3 followed
                    // by the fallback name.
                    SelectLabelPrinterModalOptions.Add(new DetailPrintEditedOptionRow
                    {
                        Kind = DetailPrintEditedOptionKind.AdditionLabel,
                        AdditionSettingsIndex = i,
                        Title = $"Máy in tem thêm {i + 1}: {name}",
                        IsChecked = false,
                    });
                }
            }

            if (SelectLabelPrinterModalOptions.Count == 0)
            {
                ShowSnackbarMessage("Vui lòng cài đặt máy in tem trước");
                return;
            }

            // As with the cancel modal, each subscription is stored with its row so
            // ClearSelectLabelPrinterOptionHandlers can remove it before the next rebuild.
            foreach (var optionRow in SelectLabelPrinterModalOptions)
            {
                PropertyChangedEventHandler handler = (_, e) =>
                {
                    if (e.PropertyName == nameof(DetailPrintEditedOptionRow.IsChecked))
                    {
                        RefreshSelectLabelPrinterConfirmEnabled();
                        SyncSelectAllLabelPrintersFromOptions();
                    }
                };
                optionRow.PropertyChanged += handler;
                _selectLabelPrinterOptionHandlers.Add((optionRow, handler));
            }

            RefreshSelectLabelPrinterConfirmEnabled();
            IsSelectLabelPrinterModalVisible = true;
        }

        /// <summary>
        /// Only raises a change notification so that bindings re-read
        /// IsSelectLabelPrinterConfirmEnabled.
        /// </summary>
        private void RefreshSelectLabelPrinterConfirmEnabled()
        {
            OnPropertyChanged(nameof(IsSelectLabelPrinterConfirmEnabled));
        }

        /// <summary>
        /// Uses the same re-entry guard and empty-list rule as
        /// SyncSelectAllCancelPrintersFromOptions, applied to the label printer rows.
        /// </summary>
        private void SyncSelectAllLabelPrintersFromOptions()
        {
            if (_isUpdatingSelectAllLabelPrinters)
            {
                return;
            }

            _isUpdatingSelectAllLabelPrinters = true;
            try
            {
                SelectAllLabelPrinters =
                    SelectLabelPrinterModalOptions.Count > 0 && SelectLabelPrinterModalOptions.All(r => r.IsChecked);
            }
            finally
            {
                _isUpdatingSelectAllLabelPrinters = false;
            }
        }

    }
}
