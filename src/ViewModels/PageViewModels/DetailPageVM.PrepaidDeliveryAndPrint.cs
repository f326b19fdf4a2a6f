/*
 * Adds the detail page's commands for taking a prepaid payment on the current order, opening the
 * delivery and dish formula pages, moving a KDelivery order to its next status or cancelling it,
 * and printing the order. All of them work on the shared MerchantOrderObj. When a service returns
 * an updated order, it replaces MerchantOrderObj and RefreshDisplayProperties is called so bound
 * values follow. The async commands set a busy flag before awaiting and clear it in finally, and
 * the entry guards read those flags to block overlapping runs. The printer checklist modals
 * subscribe to each row's IsChecked changes and keep each row with its handler, so the handlers
 * can be detached when the modal closes or is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class DetailPageVM : ObservableObject
    {
        #region TRẢ TRƯỚC

        /// <summary>
        /// Validates the typed amount, asks the order service for a VietQR payload for that amount
        /// and renders it as an image. Example: totalDisplay 500000 with prepaidAmount 200000
        /// leaves 300000, so 300000 is accepted and 300001 is rejected.
        /// </summary>
        [RelayCommand]
        private async Task GeneratePrepaidVietQrAsync()
        {
            if (MerchantOrderObj == null)
                return;

            // Only a blank entry or the exact text "0" after trimming is caught here, and any
            // other text goes on to the parse below.
            if (string.IsNullOrWhiteSpace(PrepaidPaymentAmount) || PrepaidPaymentAmount.Trim() == "0")
            {
                ShowSnackbarMessage("Số tiền thanh toán không được để trống");
                return;
            }

            // decimal.TryParse without a format provider reads the text with the current culture's
            // number format.
            if (!decimal.TryParse(PrepaidPaymentAmount, out decimal amount))
            {
                ShowSnackbarMessage("Số tiền không hợp lệ");
                return;
            }

            // A null prepaidAmount counts as nothing paid yet, so the whole total remains.
            var remaining = MerchantOrderObj.totalDisplay - (MerchantOrderObj.prepaidAmount ?? 0m);
            if (amount > remaining)
            {
                ShowSnackbarMessage($"Số tiền phải nhỏ hơn {FormatMoney(remaining)}");
                return;
            }

            IsPrepaidGeneratingQr = true;
            try
            {
                var isHoTroAccount = Helper.IsHoTroAccount(GlobalCurrentUserState.Instance.User);
                var vietQrCode = await _orderService.GenerateVietQrCodeAsync(
                    MerchantOrderObj.displayOrderId,
                    amount,
                    isHoTroAccount
                );

                // An empty payload counts as failure, and the earlier HasPrepaidVietQrCode and
                // image are left as they were.
                if (!string.IsNullOrEmpty(vietQrCode))
                {
                    HasPrepaidVietQrCode = true;
                    PrepaidVietQrCodeImage = GenerateQrBitmapImage(vietQrCode);
                }
                else
                {
                    ShowSnackbarMessage("Không thể tạo mã thanh toán QR");
                }
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Không thể xử lý tạo mã thanh toán QR");
            }
            finally
            {
                // The validation returns above happen before the flag is set, so only this path
                // needs to reset it.
                IsPrepaidGeneratingQr = false;
            }
        }

        /// <summary>
        /// Repeats the QR command's amount checks but reports them inline through
        /// IsPrepaidAmountValid and PrepaidErrorMessage instead of a snackbar. Only after the
        /// amount passes is the order source checked and the prepayment sent.
        /// </summary>
        [RelayCommand]
        private async Task ConfirmPrepaidPaymentAsync()
        {
            if (MerchantOrderObj == null)
                return;

            var remaining = MerchantOrderObj.totalDisplay - (MerchantOrderObj.prepaidAmount ?? 0m);
            if (string.IsNullOrWhiteSpace(PrepaidPaymentAmount) || PrepaidPaymentAmount.Trim() == "0")
            {
                IsPrepaidAmountValid = false;
                PrepaidErrorMessage = "Số tiền thanh toán không được để trống";
                return;
            }

            if (!decimal.TryParse(PrepaidPaymentAmount, out decimal amount))
            {
                IsPrepaidAmountValid = false;
                PrepaidErrorMessage = "Số tiền không hợp lệ";
                return;
            }

            if (amount > remaining)
            {
                IsPrepaidAmountValid = false;
                PrepaidErrorMessage = $"Số tiền phải nhỏ hơn {FormatMoney(remaining)}";
                return;
            }

            // Because this check comes after the amount checks, an unsupported order with a bad
            // amount shows the inline amount error first.
            if (!Helper.IsOrderAtRestoOrWebsite(MerchantOrderObj.orderSource))
            {
                ShowSnackbarMessage("Đơn hàng không hỗ trợ thanh toán trả trước");
                return;
            }

            IsMarkingPrepaid = true;
            try
            {
                var request = new RestoOrderPrepaidRequest
                {
                    orderId = MerchantOrderObj.orderId,
                    restoPaymentType = PrepaidSelectedPaymentType,
                    amount = amount
                };
                // A non-null result is taken as the updated order, and only then does the modal
                // close. On a null result or an exception the modal stays open so the user can
                // retry.
                var result = await _orderService.MarkPrepaidAsync(request);
                if (result != null)
                {
                    MerchantOrderObj = result;
                    IsPrepaidModalVisible = false;
                    RefreshDisplayProperties();
                    ShowSnackbarMessage("Đã tạo trả trước thành công");
                }
                else
                {
                    ShowSnackbarMessage("Thanh toán không thành công");
                }
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Thanh toán không thành công");
            }
            finally
            {
                IsMarkingPrepaid = false;
            }
        }

        #endregion

        /// <summary>
        /// Loads delivery info for the order and opens the delivery page with it. The
        /// IsLoadingDelivery guard drops repeated taps while a load is running, and orders from
        /// unsupported sources are ignored without a message.
        /// </summary>
        [RelayCommand]
        private async Task HandleDeliveryAsync()
        {
            if (MerchantOrderObj == null || IsLoadingDelivery) return;

            if (!Helper.IsSupportedOrderDelivery(MerchantOrderObj.orderSource))
            {
                return;
            }

            IsLoadingDelivery = true;
            try
            {
                var info = await _orderService.GetRestoOrderDeliveryInfoAsync(MerchantOrderObj);
                if (info == null)
                {
                    ShowSnackbarMessage("Không thể tải thông tin giao hàng");
                    return;
                }

                // Without store info the delivery page is not opened and the user is asked to set
                // the store up first.
                if (info.restoStore == null)
                {
                    ShowSnackbarMessage("Bạn phải thiết lập thông tin quán trước để giao hàng");
                    return;
                }

                var navigationParam = new OrderDeliveryNavigationParameter
                {
                    SourcePage = "Detail",
                    MerchantOrder = MerchantOrderObj,
                    IsFoodAppOrder = Helper.IsFoodAppOrder(MerchantOrderObj.orderSource),
                    RestoOrderDeliveryInfo = info
                };

                // With no navigation service nothing happens and no message is shown, because of
                // the null-conditional call.
                _navigationService?.NavigateTo<OrderDeliveryPage, OrderDeliveryNavigationParameter>(navigationParam);
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Không thể tải thông tin giao hàng");
            }
            finally
            {
                IsLoadingDelivery = false;
            }
        }


        /// <summary>
        /// Opens the dish formula page only when the user's settings turn the feature on. It passes
        /// this page's own SourcePage through, whereas the delivery page always gets "Detail".
        /// </summary>
        [RelayCommand]
        private void OpenDishFormula()
        {
            if (MerchantOrderObj == null) return;
            var state = GlobalCurrentUserState.Instance;
            if (!Helper.IsTurnOnShowingDishFormulaForUser(state.User, state.AppSetings))
            {
                ShowSnackbarMessage("Tính năng công thức món chưa được bật cho tài khoản này");
                return;
            }

            _navigationService?.NavigateTo<DishFormulaPage, DishFormulaNavigationParameter>(new DishFormulaNavigationParameter
            {
                SourcePage = SourcePage,
                MerchantOrder = MerchantOrderObj
            });
        }

        /// <summary>
        /// Sends the current status code, with null sent as 0, together with the connector index.
        /// The new status is taken from the returned order, and a null result leaves the order
        /// unchanged without any message.
        /// </summary>
        [RelayCommand]
        private async Task KDeliveryChangeNextStatusAsync()
        {
            if (MerchantOrderObj == null || IsKDeliveryActionLoading) return;

            IsKDeliveryActionLoading = true;
            try
            {
                var updatedOrder = await _orderService.KDeliveryChangeStatusAsync(
                    MerchantOrderObj.orderId,
                    MerchantOrderObj.statusCode ?? 0,
                    MerchantOrderObj.connectorIdx);

                if (updatedOrder != null)
                {
                    MerchantOrderObj = updatedOrder;
                    RefreshDisplayProperties();
                }
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Không thể cập nhật trạng thái đơn");
            }
            finally
            {
                IsKDeliveryActionLoading = false;
            }
        }

        [RelayCommand]
        private void OpenKDeliveryCancelConfirmModal()
        {
            // The confirm modal cannot be opened while a cancel request is still running.
            if (MerchantOrderObj == null || IsCanceling) return;
            IsConfirmKDeliveryCancelModalVisible = true;
        }

        [RelayCommand]
        private void CloseKDeliveryCancelConfirmModal()
        {
            IsConfirmKDeliveryCancelModalVisible = false;
        }

        [RelayCommand]
        private async Task KDeliveryCancelOrderAsync()
        {
            if (MerchantOrderObj == null)
            {
                return;
            }

            IsCanceling = true;

            try
            {
                // The modal is hidden before the request so it is not shown while the cancel runs,
                // and IsCanceling stays true until finally, which blocks reopening it.
                IsConfirmKDeliveryCancelModalVisible = false;

                var updatedOrder = await _orderService.KDeliveryCancelAsync(
                    MerchantOrderObj.orderId,
                    MerchantOrderObj.connectorIdx);

                if (updatedOrder != null)
                {
                    MerchantOrderObj = updatedOrder;
                    RefreshDisplayProperties();
                    ShowSnackbarMessage("Đã hủy đơn thành công");
                }
                else
                {
                    ShowSnackbarMessage("Không thể hủy đơn này");
                }
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Không thể hủy đơn này");
            }
            finally
            {
                IsCanceling = false;
            }
        }

        /// <summary>
        /// Prints straight away when exactly one bill printer is usable and otherwise opens a modal
        /// to choose printers. The IsPrintingOrder guard drops taps while a print is running.
        /// </summary>
        [RelayCommand]
        private async Task PrintOrderAsync()
        {
            if (_printerService == null || MerchantOrderObj == null || IsPrintingOrder)
                return;

            var state = GlobalCurrentUserState.Instance;
            var primarySetting = state.PrinterSetting;
            var extraSettings = state.AdditionPrinterSettings;

            // The primary printer counts as configured only with a non-empty ip. Additional
            // settings count by list size alone, whatever their ip.
            if ((primarySetting == null || string.IsNullOrEmpty(primarySetting.ip))
                && (extraSettings == null || extraSettings.Count == 0))
            {
                ShowSnackbarMessage("Vui lòng cài đặt máy in trước");
                return;
            }

            // Chỉ có 1 đầu máy in đơn (1 máy chính hoặc 1 máy đơn thêm): in thẳng, không mở modal
            bool singlePrinterOnly =
                (primarySetting != null && !string.IsNullOrEmpty(primarySetting.ip) && (extraSettings == null || extraSettings.Count == 0))
                || ((primarySetting == null || string.IsNullOrEmpty(primarySetting.ip))
                    && extraSettings != null
                    && extraSettings.Count == 1);

            // Example: a primary ip and no extras gives printMain true and null extras. No primary
            // ip and one extra gives printMain false and that one-item list. A primary printer
            // plus one extra falls through to the modal.
            if (singlePrinterOnly)
            {
                await RunPrintOrderCoreAsync(
                    printMain: !string.IsNullOrEmpty(primarySetting?.ip),
                    string.IsNullOrEmpty(primarySetting?.ip) ? extraSettings : null);
                return;
            }

            OpenSelectBillPrinterModal();
        }

        /// <summary>
        /// Rebuilds the printer checklist from the current settings with every row unchecked,
        /// detaching the previous rows' handlers first so old rows stop calling back. Extras with a
        /// null entry or empty ip are skipped, but each row keeps its original list index. Example:
        /// extras [A, null, C] give rows "1: A" with index 0 and "3: C" with index 2.
        /// </summary>
        private void OpenSelectBillPrinterModal()
        {
            ClearSelectBillPrinterOptionHandlers();
            SelectBillPrinterModalOptions.Clear();
            SelectAllBillPrinters = false;

            var state = GlobalCurrentUserState.Instance;
            var main = state.PrinterSetting;
            if (main != null && !string.IsNullOrEmpty(main.ip))
            {
                SelectBillPrinterModalOptions.Add(new DetailPrintEditedOptionRow
                {
                    Kind = DetailPrintEditedOptionKind.MainBill,
                    Title = "Máy in chính",
                    IsChecked = false
                });
            }

            var extras = state.AdditionPrinterSettings;
            if (extras != null)
            {
                for (var i = 0; i < extras.Count; i++)
                {
                    var item = extras[i];
                    if (item == null || string.IsNullOrEmpty(item.ip))
                    {
                        continue;
                    }

                    var name = !string.IsNullOrWhiteSpace(item.name) ? item.name : "Không tên";
                    SelectBillPrinterModalOptions.Add(new DetailPrintEditedOptionRow
                    {
                        Kind = DetailPrintEditedOptionKind.AdditionBill,
                        AdditionSettingsIndex = i,
                        Title = $"Máy in đơn thêm {i + 1}: {name}",
                        IsChecked = false
                    });
                }
            }

            // This can happen even though PrintOrderAsync passed its check, for example when two
            // additional settings both lack an ip.
            if (SelectBillPrinterModalOptions.Count == 0)
            {
                ShowSnackbarMessage("Vui lòng cài đặt máy in trước");
                return;
            }

            foreach (var row in SelectBillPrinterModalOptions)
            {
                // A change to any row's IsChecked re-queries the confirm button and recomputes the
                // select-all box.
                PropertyChangedEventHandler handler = (_, e) =>
                {
                    if (e.PropertyName == nameof(DetailPrintEditedOptionRow.IsChecked))
                    {
                        RefreshSelectBillPrinterConfirmEnabled();
                        SyncSelectAllBillPrintersFromOptions();
                    }
                };
                row.PropertyChanged += handler;
                _selectBillPrinterOptionHandlers.Add((row, handler));
            }

            RefreshSelectBillPrinterConfirmEnabled();
            IsSelectBillPrinterModalVisible = true;
        }

        /// <summary>
        /// Raising the change notification makes bindings read IsSelectBillPrinterConfirmEnabled
        /// again, since its value is computed elsewhere.
        /// </summary>
        private void RefreshSelectBillPrinterConfirmEnabled()
        {
            OnPropertyChanged(nameof(IsSelectBillPrinterConfirmEnabled));
        }

        private void SyncSelectAllBillPrintersFromOptions()
        {
            // While the flag is set, nested calls return at once, so assigning
            // SelectAllBillPrinters here cannot lead back into this method recursively.
            if (_isUpdatingSelectAllBillPrinters)
            {
                return;
            }

            _isUpdatingSelectAllBillPrinters = true;
            try
            {
                // The Count check is needed because All on an empty list returns true, which would
                // otherwise tick select-all with no rows.
                SelectAllBillPrinters = SelectBillPrinterModalOptions.Count > 0
                                        && SelectBillPrinterModalOptions.All(r => r.IsChecked);
            }
            finally
            {
                _isUpdatingSelectAllBillPrinters = false;
            }
        }

        /// <summary>
        /// Unsubscribes every stored handler so that rebuilt or discarded rows do not keep firing
        /// into this view model or add duplicate handlers on reopen.
        /// </summary>
        private void ClearSelectBillPrinterOptionHandlers()
        {
            foreach (var (row, handler) in _selectBillPrinterOptionHandlers)
            {
                row.PropertyChanged -= handler;
            }

            _selectBillPrinterOptionHandlers.Clear();
        }

        [RelayCommand]
        private void CloseSelectBillPrinterModal()
        {
            ClearSelectBillPrinterOptionHandlers();
            IsSelectBillPrinterModalVisible = false;
        }

        /// <summary>
        /// Turns the ticked rows into a primary flag and a list of additional settings, closes the
        /// modal and prints.
        /// </summary>
        [RelayCommand]
        private async Task ConfirmSelectBillPrinterPrintAsync()
        {
            if (MerchantOrderObj == null || !IsSelectBillPrinterConfirmEnabled || IsPrintingOrder)
            {
                return;
            }

            var state = GlobalCurrentUserState.Instance;
            var selectedRows = SelectBillPrinterModalOptions.Where(r => r.IsChecked).ToList();
            if (selectedRows.Count == 0)
            {
                return;
            }

            bool printMain;
            List<AdditionPrinterSetting> extras;
            // With select-all on, the printers are re-read from the current settings rather than
            // from the rows, keeping only entries with an ip.
            if (SelectAllBillPrinters)
            {
                printMain = !string.IsNullOrEmpty(state.PrinterSetting?.ip);
                extras = state.AdditionPrinterSettings?
                             .Where(s => s != null && !string.IsNullOrEmpty(s.ip))
                             .ToList() ?? new List<AdditionPrinterSetting>();
            }
            else
            {
                printMain = selectedRows.Any(r => r.Kind == DetailPrintEditedOptionKind.MainBill);
                extras = new List<AdditionPrinterSetting>();
                var allExtras = state.AdditionPrinterSettings;
                foreach (var row in selectedRows.Where(r => r.Kind == DetailPrintEditedOptionKind.AdditionBill))
                {
                    // The stored index is bounds-checked because the settings list is read again
                    // here and may have changed since the modal was built.
                    if (allExtras != null
                        && row.AdditionSettingsIndex >= 0
                        && row.AdditionSettingsIndex < allExtras.Count)
                    {
                        var item = allExtras[row.AdditionSettingsIndex];
                        if (item != null && !string.IsNullOrEmpty(item.ip))
                        {
                            extras.Add(item);
                        }
                    }
                }
            }

            CloseSelectBillPrinterModal();
            // An empty extras list is passed as null, so the core skips the additional printers.
            await RunPrintOrderCoreAsync(printMain, extras.Count > 0 ? extras : null);
        }

        /// <summary>
        /// Builds one PrinterOption shared by every printer. It prints on the primary printer first
        /// and waits for it, then prints on all additional printers at once. Only a primary print
        /// that returns an order replaces MerchantOrderObj and leads to MarkOrderPrintedAsync. An
        /// exception from any printer jumps to the single error message, so an additional-printer
        /// failure also skips the mark after a successful primary print.
        /// </summary>
        private async Task RunPrintOrderCoreAsync(bool printMain, IReadOnlyList<AdditionPrinterSetting>? extraPrinterSettings)
        {
            if (_printerService == null || MerchantOrderObj == null || IsPrintingOrder)
                return;

            var state = GlobalCurrentUserState.Instance;
            var primarySetting = state.PrinterSetting;

            IsPrintingOrder = true;
            try
            {
                var isMainPrinterPrinted = false;
                var printerOption = new PrinterOption
                {
                    isHidePhoneNumber = Helper.IsHidePhoneSettings(
                        state.HaveAdminPinCode,
                        state.VerifiedAdminPinCode,
                        state.User,
                        state.AppSetings),
                    restoDishConfigurations = state.RestoDishConfigurations?.ToList() ?? new List<RestoDishConfigurationDto>(),
                    restoElectronicInvoiceConfigurationDto = state.RestoElectronicInvoiceConfigurationDto
                };

                if (printMain && primarySetting != null && !string.IsNullOrEmpty(primarySetting.ip))
                {
                    var printedOrder = await _printerService.PrintOrder(
                        primarySetting,
                        MerchantOrderObj,
                        printerOption,
                        state.AppSetings,
                        state.User);

                    if (printedOrder != null)
                    {
                        isMainPrinterPrinted = true;
                        MerchantOrderObj = printedOrder;
                        RefreshDisplayProperties();
                    }
                }

                if (extraPrinterSettings != null && extraPrinterSettings.Count > 0)
                {
                    // The additional printers receive MerchantOrderObj as updated by the primary
                    // print, and their returned orders are not used.
                    var tasks = extraPrinterSettings.Select(setting =>
                    {
                        var printer = setting.AsPrinterSetting();
                        return _printerService.PrintOrder(
                            printer,
                            MerchantOrderObj,
                            printerOption,
                            state.AppSetings,
                            state.User);
                    });
                    // WhenAll enumerates the lazy Select, which starts every print before waiting
                    // for all of them.
                    await Task.WhenAll(tasks);
                }

                if (isMainPrinterPrinted)
                {
                    await _printerService.MarkOrderPrintedAsync(MerchantOrderObj);
                    RefreshDisplayProperties();
                }
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Lỗi khi in đơn");
            }
            finally
            {
                IsPrintingOrder = false;
            }
        }

        /// <summary>
        /// Builds the edited-order print checklist, but only for orders with orderEdited set to
        /// true. It holds rows for the primary bill, additional bills, the primary label and
        /// additional labels, each added only when it has an ip. The primary rows start ticked, and
        /// additional rows start from autoPrintResto, where null counts as off.
        /// </summary>
        [RelayCommand]
        private void OpenPrintEditedModal()
        {
            if (MerchantOrderObj?.orderEdited != true)
            {
                return;
            }

            ClearPrintEditedOptionHandlers();
            PrintEditedModalOptions.Clear();

            var state = GlobalCurrentUserState.Instance;
            var main = state.PrinterSetting;
            if (main != null && !string.IsNullOrEmpty(main.ip))
            {
                PrintEditedModalOptions.Add(new DetailPrintEditedOptionRow
                {
                    Kind = DetailPrintEditedOptionKind.MainBill,
                    Title = "In đơn: Máy chính",
                    IsChecked = true
                });
            }

            var extras = state.AdditionPrinterSettings;
            if (extras != null)
            {
                for (var i = 0; i < extras.Count; i++)
                {
                    var item = extras[i];
                    if (item == null || string.IsNullOrEmpty(item.ip))
                    {
                        continue;
                    }

                    var defaultOn = item.autoPrintResto.GetValueOrDefault();
                    // When a printer has no name, it falls back to a name numbered by its list
                    // position, so gaps stay visible.
                    var name = !string.IsNullOrWhiteSpace(item.name) ? item.name : $"Máy in thêm {i + 1}";
                    PrintEditedModalOptions.Add(new DetailPrintEditedOptionRow
                    {
                        Kind = DetailPrintEditedOptionKind.AdditionBill,
                        AdditionSettingsIndex = i,
                        Title = $"In đơn: {name}",
                        IsChecked = defaultOn
                    });
                }
            }

            // Tem
            var mainLabel = state.PrinterLabelSetting;
            if (mainLabel != null && !string.IsNullOrEmpty(mainLabel.ip))
            {
                PrintEditedModalOptions.Add(new DetailPrintEditedOptionRow
                {
                    Kind = DetailPrintEditedOptionKind.Label,
                    Title = "In tem",
                    IsChecked = true
                });
            }

            var extraLabels = state.AdditionPrinterLabelSettings;
            if (extraLabels != null)
            {
                for (var i = 0; i < extraLabels.Count; i++)
                {
                    var item = extraLabels[i];
                    if (item == null || string.IsNullOrEmpty(item.ip))
                    {
                        continue;
                    }

                    var defaultOn = item.autoPrintResto.GetValueOrDefault();
                    var name = !string.IsNullOrWhiteSpace(item.name) ? item.name : $"Máy in tem thêm {i + 1}";
                    PrintEditedModalOptions.Add(new DetailPrintEditedOptionRow
                    {
                        Kind = DetailPrintEditedOptionKind.AdditionLabel,
                        AdditionSettingsIndex = i,
                        Title = $"In tem: {name}",
                        IsChecked = defaultOn
                    });
                }
            }

            // No configured bill or label printer means nothing to choose, so the modal is not
            // shown.
            if (PrintEditedModalOptions.Count == 0)
            {
                ShowSnackbarMessage("Chưa có máy in đơn/tem được cấu hình IP");
                return;
            }

            // Unlike the bill printer modal, these handlers only re-query the confirm button,
            // because this modal has no select-all box.
            foreach (var row in PrintEditedModalOptions)
            {
                PropertyChangedEventHandler handler = (_, e) =>
                {
                    if (e.PropertyName == nameof(DetailPrintEditedOptionRow.IsChecked))
                    {
                        RefreshPrintEditedConfirmEnabled();
                    }
                };
                row.PropertyChanged += handler;
                _printEditedOptionHandlers.Add((row, handler));
            }

            RefreshPrintEditedConfirmEnabled();
            IsPrintEditedModalVisible = true;
        }

        private void RefreshPrintEditedConfirmEnabled()
        {
            OnPropertyChanged(nameof(IsPrintEditedConfirmEnabled));
        }

        private void ClearPrintEditedOptionHandlers()
        {
            foreach (var (row, handler) in _printEditedOptionHandlers)
            {
                row.PropertyChanged -= handler;
            }

            _printEditedOptionHandlers.Clear();
        }

        [RelayCommand]
        private void ClosePrintEditedModal()
        {
            // The handlers are detached before hiding so the rows stop calling back until the
            // modal is rebuilt.
            ClearPrintEditedOptionHandlers();
            IsPrintEditedModalVisible = false;
        }

    }
}
