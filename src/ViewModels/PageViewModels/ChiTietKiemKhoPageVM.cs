/*
 * Drives a stock-check detail page. It asks the inventory service for a sales report since the
 * last tracking point, then polls until the server's summary is ready. The summary is split into
 * sold dishes, raw ingredients and conversion ingredients, shown on three tabs. The user enters
 * actual quantities and optional disposals per ingredient. The deduct command then validates,
 * confirms and sends every ingredient row back with the stored report, and replaces the page with
 * a success page on success. LoadAsync has to run first, and Dispose ends polling through a shared
 * flag.
 */
using Ralvelia.Models;
using Ralvelia.Models.Inventory;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class ChiTietKiemKhoPageVM : ObservableObject
    {
        private readonly IInventoryService _inventoryService;
        private readonly IPageNavigationService _nav;

        /// <summary>
        /// The report from GetReportSalesFromLastTrackingAsync; every summary poll sends it, and
        /// the deduction request reuses it unchanged as ReportSalesDto.
        /// </summary>
        private ReportSalesDto _reportSalesDto;
        /// <summary>
        /// Set only once a usable summary arrives; while it is null, the end of loading shows the
        /// error view and hides the config button.
        /// </summary>
        private ReportSummaryResult _reportSummaryResult;
        private System.Timers.Timer _pollingTimer;
        /// <summary>
        /// When true, actual-quantity inputs start blank, and unparsable inputs deduct as 0 instead
        /// of the theoretical after-sale quantity.
        /// </summary>
        private bool _isTurnOffInventorySystemCalculation;
        /// <summary>
        /// Set by Dispose; the polling loop checks it before each attempt and skips the timeout
        /// message once it is set.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Bound to the tabs and refilled in place on each processed summary, so bindings keep the
        /// same collection instances.
        /// </summary>
        public ObservableCollection<SoldDishItem> SoldDishes { get; } = new();
        public ObservableCollection<ReportImpactInventorySummary> RawIngredients { get; } = new();
        public ObservableCollection<ReportImpactInventorySummary> ConversionIngredients { get; } = new();

        /// <summary>
        /// Tab indexes compared with SelectedTabIndex; SelectTab parses the same numbers from a
        /// string command parameter.
        /// </summary>
        public const int TAB_SO_MON_BAN_RA = 0;
        public const int TAB_NL_THO = 1;
        public const int TAB_NL_SO_CHE_CHE_BIEN = 2;

        [ObservableProperty] private int selectedTabIndex;
        [ObservableProperty] private bool isLoading;
        [ObservableProperty] private bool isDeducting;
        /// <summary>
        /// True only when no dish reports a missing inventory configuration; it gates the normal
        /// deduct path and hides the config button.
        /// </summary>
        [ObservableProperty] private bool permitSubtractInventory;
        [ObservableProperty] private bool showDishConfigWarning;
        [ObservableProperty] private string statusText = "Đang tải dữ liệu...";

        /// <summary>
        /// Record whether each ingredient tab was ever opened, so deduction can ask for
        /// confirmation when a non-empty list was never looked at.
        /// </summary>
        private bool _rawTabVisited;
        private bool _conversionTabVisited;

        /// <summary>
        /// The Show* properties are computed, not observable, so each dependent one is raised by
        /// hand when the tab or the loading state changes.
        /// </summary>
        partial void OnSelectedTabIndexChanged(int value)
        {
            // Once set, these flags stay set; switching to another tab does not clear them.
            if (value == TAB_NL_THO) _rawTabVisited = true;
            if (value == TAB_NL_SO_CHE_CHE_BIEN) _conversionTabVisited = true;

            OnPropertyChanged(nameof(ShowSoldDishes));
            OnPropertyChanged(nameof(ShowConversion));
            OnPropertyChanged(nameof(ShowRaw));
            OnPropertyChanged(nameof(ShowEmptySoldDishes));
            OnPropertyChanged(nameof(ShowEmptyRaw));
            OnPropertyChanged(nameof(ShowEmptyConversion));
        }

        partial void OnIsLoadingChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowContent));
            OnPropertyChanged(nameof(ShowError));
            OnPropertyChanged(nameof(ShowConfigButton));
            OnPropertyChanged(nameof(ShowEmptySoldDishes));
            OnPropertyChanged(nameof(ShowEmptyRaw));
            OnPropertyChanged(nameof(ShowEmptyConversion));
        }

        // ===== Computed Properties =====

        public bool ShowSoldDishes => SelectedTabIndex == TAB_SO_MON_BAN_RA;
        public bool ShowConversion => SelectedTabIndex == TAB_NL_SO_CHE_CHE_BIEN;
        public bool ShowRaw => SelectedTabIndex == TAB_NL_THO;

        public bool ShowContent => !IsLoading && _reportSummaryResult != null;
        public bool ShowError => !IsLoading && _reportSummaryResult == null;

        /// <summary>
        /// Empty-state flags also depend on collection counts, which is why ProcessReportData
        /// raises them again after refilling the collections.
        /// </summary>
        public bool ShowEmptySoldDishes => ShowSoldDishes && SoldDishes.Count == 0 && !IsLoading;
        public bool ShowEmptyRaw => ShowRaw && RawIngredients.Count == 0 && !IsLoading;
        public bool ShowEmptyConversion => ShowConversion && ConversionIngredients.Count == 0 && !IsLoading;

        /// <summary>
        /// Refreshed only by the explicit notification in ProcessReportData, after SoldDishes and
        /// the permit flag are set.
        /// </summary>
        public bool CanDeductInventory => PermitSubtractInventory && SoldDishes.Count > 0;
        /// <summary>
        /// Appears when a report loaded but some dish lacks configuration, opening the
        /// ShowDishConfigInfo route that can deduct without the permit check.
        /// </summary>
        public bool ShowConfigButton => !IsLoading && !PermitSubtractInventory && _reportSummaryResult != null;

        // ===== Constructor =====

        public ChiTietKiemKhoPageVM(IInventoryService inventoryService, IPageNavigationService nav)
        {
            _inventoryService = inventoryService;
            _nav = nav;
        }

        // ===== Public methods =====

        public async Task LoadAsync()
        {
            // Invoke runs synchronously on the UI thread, so the loading state is visible before
            // the first awaited service call.
            Application.Current.Dispatcher.Invoke(() =>
            {
                IsLoading = true;
                StatusText = "Đang khởi tạo báo cáo kiểm kê...";
            });

            try
            {
                _reportSalesDto = await _inventoryService.GetReportSalesFromLastTrackingAsync();

                // A null report ends loading here with an error status; _reportSummaryResult stays
                // null, so the error view is shown.
                if (_reportSalesDto == null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        StatusText = "Không thể khởi tạo phiên kiểm kho.";
                        IsLoading = false;
                    });
                    return;
                }

                Application.Current.Dispatcher.Invoke(() =>
                    StatusText = "Đang tính toán tồn kho...");

                // Polling sets IsLoading back to false on every exit path except when the page has
                // been disposed.
                await PollReportSummaryAsync();
            }
            catch
            {
                // Any failure of the initial report call ends loading with a generic error status,
                // and the exception is not rethrown.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    StatusText = "Có lỗi xảy ra khi tải dữ liệu.";
                    IsLoading = false;
                });
            }
        }

        private async Task PollReportSummaryAsync()
        {
            int maxAttempts = 30;
            int attempt = 0;

            // Polls at most 30 times with a 5 second pause after each attempt, so the report gets
            // about two and a half minutes to reach COMPLETED before the timeout message appears.
            // Leaving the page (Dispose) ends the polling.
            while (attempt < maxAttempts && !_disposed)
            {
                try
                {
                    // Each attempt resends the same report DTO; the status in the reply decides
                    // whether polling continues.
                    var result = await _inventoryService.GetReportSummaryWithInventoryAsync(_reportSalesDto);

                    if (result == null)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            StatusText = "Không nhận được dữ liệu từ server.";
                            IsLoading = false;
                        });
                        break;
                    }

                    // Statuses are compared as exact, case-sensitive strings; a missing
                    // ReportSales gives null, which falls into the unknown-status branch.
                    var status = result.ReportSales?.Status;

                    if (status == "COMPLETED")
                    {
                        // Stored before processing so that ShowContent becomes true as soon as
                        // IsLoading turns false.
                        _reportSummaryResult = result;
                        ProcessReportData(result);
                        Application.Current.Dispatcher.Invoke(() => IsLoading = false);
                        break;
                    }

                    // These two statuses mean the summary is still being computed, so the loop
                    // goes on to the delay and the next attempt.
                    if (status == "PREPARING" || status == "CREATED")
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                            StatusText = "Đang tính toán tồn kho...");
                    }
                    else
                    {
                        // For any other status the data is still shown if either list is present;
                        // for example, an unrecognised status with ReportItems filled still fills
                        // the tabs.
                        if (result.ReportItems != null || result.ReportImpactInventorySummary != null)
                        {
                            _reportSummaryResult = result;
                            ProcessReportData(result);
                            Application.Current.Dispatcher.Invoke(() => IsLoading = false);
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                StatusText = "Trạng thái không xác định: " + (status ?? "null");
                                IsLoading = false;
                            });
                        }
                        // Every status other than the two in-progress ones ends polling after a
                        // single handling.
                        break;
                    }
                }
                catch
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        StatusText = "Có lỗi khi tải dữ liệu.";
                        IsLoading = false;
                    });
                    break;
                }

                // A break skips both the counter and the delay, so attempt reaches maxAttempts
                // only when all 30 replies carried an in-progress status.
                attempt++;
                await Task.Delay(5000);
            }

            // A disposed page gets no further status updates, and IsLoading is left as it was.
            if (_disposed) return;

            if (attempt >= maxAttempts)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    StatusText = "Quá thời gian chờ. Vui lòng thử lại.";
                    IsLoading = false;
                });
            }
        }

        /// <summary>
        /// Runs wholly inside one dispatcher call because it clears and refills
        /// ObservableCollections bound to the view, which WPF requires to change on the UI thread.
        /// </summary>
        private void ProcessReportData(ReportSummaryResult result)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Sold Dishes — exclude Phí ship
                SoldDishes.Clear();
                if (result.ReportItems != null)
                {
                    foreach (var item in result.ReportItems)
                    {
                        // Exact name match only; for every other item a null name becomes an empty
                        // string.
                        if (item.ItemName == "Phí ship") continue;
                        SoldDishes.Add(new SoldDishItem
                        {
                            ItemName = item.ItemName ?? "",
                            SellCount = item.SellCount
                        });
                    }
                }

                // PERMIT DISH SKIP TRACKING INVENTORY
                bool hasMissingConfig = result.ReportItems?.Any(item =>
                    item.InventorySummaryItem?.Messages?.Any(msg =>
                        !msg.PossibleToFindInventory && (!string.IsNullOrEmpty(msg.ErrorMessage) || !string.IsNullOrEmpty(msg.WarnMessage))) == true
                ) ?? false;

                // A dish counts as misconfigured when any of its messages says inventory was not
                // found and carries error or warning text; with no ReportItems the result is
                // false, so deduction is permitted.
                PermitSubtractInventory = !hasMissingConfig;
                ShowDishConfigWarning = hasMissingConfig;

                OnPropertyChanged(nameof(CanDeductInventory));
                OnPropertyChanged(nameof(ShowConfigButton));

                // Raw Ingredients (NL thô) — IsRawIngredient && !IsCookConversion && !IsConversion, sorted by inventoryName (Vietnamese order)
                RawIngredients.Clear();
                // Rows flagged raw and also conversion, or neither raw nor conversion, match
                // neither filter, so they show on no tab and are left out of the deduction
                // request; the sort uses a case-sensitive Vietnamese culture comparison.
                var rawIngredients = result.ReportImpactInventorySummary
                    ?.Where(x => x.IsRawIngredient && !x.IsCookConversion && !x.IsConversion)
                    .OrderBy(x => x.InventoryName, StringComparer.Create(new CultureInfo("vi-VN"), false))
                    .ToList() ?? new List<ReportImpactInventorySummary>();

                foreach (var item in rawIngredients)
                {
                    InitIngredientRow(item);
                    RawIngredients.Add(item);
                }

                // Conversion Ingredients (SCCB) — !IsRawIngredient && (IsCookConversion || IsConversion), sorted by inventoryName
                ConversionIngredients.Clear();
                var conversionIngredients = result.ReportImpactInventorySummary
                    ?.Where(x => !x.IsRawIngredient && (x.IsCookConversion || x.IsConversion))
                    .OrderBy(x => x.InventoryName, StringComparer.Create(new CultureInfo("vi-VN"), false))
                    .ToList() ?? new List<ReportImpactInventorySummary>();

                foreach (var item in conversionIngredients)
                {
                    InitIngredientRow(item);
                    ConversionIngredients.Add(item);
                }

                OnPropertyChanged(nameof(ShowEmptySoldDishes));
                OnPropertyChanged(nameof(ShowEmptyRaw));
                OnPropertyChanged(nameof(ShowEmptyConversion));
            });
        }

        /// <summary>
        /// Prepares a row for editing: the input text starts from the server's actual after-sale
        /// quantity, and that number is kept as BaseActualQuantity, the baseline that disposals
        /// subtract from.
        /// </summary>
        private void InitIngredientRow(ReportImpactInventorySummary item)
        {
            item.ActualQuantityInput = _isTurnOffInventorySystemCalculation
                ? ""
                : (item.AfterReducedInventoryQuantityActual?.ToString() ?? "");
            // Null becomes false so later code sees a definite value; a value the server already
            // set is kept.
            item.AllowDiscardRedundantQuantity ??= false;
            item.BaseActualQuantity = InventoryDisposal.ToNumber(item.AfterReducedInventoryQuantityActual);
        }

        // ===== Commands =====

        [RelayCommand]
        private void OpenDisposal(ReportImpactInventorySummary item)
        {
            // The command parameter is the row being edited; null does nothing.
            if (item == null) return;

            var vm = new DialogViewModels.DisposalDialogVM(item, item.BaseActualQuantity);
            var win = new Views.Dialogs.DisposalWindow(vm)
            {
                Owner = Application.Current.MainWindow
            };

            // ShowDialog blocks until the window closes; only an explicit true result applies
            // changes, so cancelling or closing leaves the row untouched.
            var confirmed = win.ShowDialog();
            if (confirmed != true) return;

            ApplyDisposal(item, vm.Mode, vm.ResultDisposeQuantity, vm.ResultReasonType, vm.ResultReason);
        }

        /// <summary>Áp kết quả hủy từ VM vào item.</summary>
        public static void ApplyDisposal(ReportImpactInventorySummary item, DisposalMode mode,
            double? disposeQuantity, string? reasonType, string? reason)
        {
            // Partial mode with a quantity subtracts from the baseline: base 10 and dispose 3 give
            // an input text for 7. BaseActualQuantity stays 10, so reopening the dialog starts
            // from the same base. Any other mode, or Partial without a quantity, clears the
            // disposal and restores the base text.
            var baseQty = item.BaseActualQuantity;

            if (mode == DisposalMode.Partial && disposeQuantity.HasValue)
            {
                var q = disposeQuantity.Value;
                item.AllowDiscardRedundantQuantity = false;
                item.DisposeReasonType = reasonType;
                item.DisposeReason = reason;
                item.DisposeQuantity = q;
                item.ActualQuantityInput = InventoryDisposal.FormatQtyText(baseQty - q);
            }
            else
            {
                item.DisposeQuantity = null;
                item.DisposeReasonType = null;
                item.DisposeReason = null;
                // Set to true only for All mode; Partial and the reset case leave it false.
                item.AllowDiscardRedundantQuantity = (mode == DisposalMode.All);
                item.ActualQuantityInput = InventoryDisposal.FormatQtyText(baseQty);
                item.BaseActualQuantity = baseQty;
            }
        }

        private async Task<bool> ValidateDisposalsAsync()
        {
            // IsDisposeOverActual is computed on the model; any flagged row blocks deduction and
            // is listed by name in the warning.
            var invalid = RawIngredients.Concat(ConversionIngredients)
                .Where(i => i.IsDisposeOverActual)
                .Select(i => i.InventoryName ?? "")
                .ToList();

            if (invalid.Count == 0)
                return true;

            await MaterialDialogHelper.ShowWarningAsync(
                "SL còn (thực tế) sau khi hủy đang âm. Sửa lại phần hủy hoặc SL thực tế của: " + string.Join(", ", invalid),
                "Không thể trừ kho");
            return false;
        }

        [RelayCommand]
        private void SelectTab(string tabIndex)
        {
            // Non-numeric parameters are ignored; numbers are not range-checked against the three
            // tab constants.
            if (int.TryParse(tabIndex, out int index))
            {
                SelectedTabIndex = index;
            }
        }

        [RelayCommand]
        private async Task ShowDishConfigInfo()
        {
            var dishItems = new List<MaterialDialogHelper.DishConfigItem>();
            // Builds one entry per dish name from the same message test that cleared
            // PermitSubtractInventory.
            if (_reportSummaryResult?.ReportItems != null)
            {
                foreach (var item in _reportSummaryResult.ReportItems)
                {
                    if (item.InventorySummaryItem?.Messages != null)
                    {
                        foreach (var msg in item.InventorySummaryItem.Messages)
                        {
                            if (!msg.PossibleToFindInventory && (!string.IsNullOrEmpty(msg.ErrorMessage) || !string.IsNullOrEmpty(msg.WarnMessage)))
                            {
                                var dishName = item.ItemName ?? "";
                                var existing = dishItems.FirstOrDefault(d => d.Name == dishName);
                                if (existing == null)
                                {
                                    dishItems.Add(new MaterialDialogHelper.DishConfigItem
                                    {
                                        Name = dishName,
                                        ErrorText = msg.ErrorMessage,
                                        WarnText = msg.WarnMessage
                                    });
                                }
                                else
                                {
                                    // For a repeated dish the first non-null error and warning
                                    // texts win; later messages fill only what is still null.
                                    existing.ErrorText ??= msg.ErrorMessage;
                                    existing.WarnText ??= msg.WarnMessage;
                                }
                            }
                        }
                    }
                }
            }

            // Only a true answer means skip; deduction then runs with the permit check bypassed,
            // while every other validation still applies.
            var skipInventory = await MaterialDialogHelper.ShowDishConfigInfoAsync(dishItems);
            if (skipInventory == true)
            {
                await DeductInventoryInternal(skipPermitCheck: true);
            }
        }

        [RelayCommand]
        private async Task DeductInventory()
        {
            await DeductInventoryInternal(skipPermitCheck: false);
        }

        private async Task DeductInventoryInternal(bool skipPermitCheck)
        {
            // Checks run in this order: permit, disposals over actual, unvisited tabs, missing
            // inputs, final confirmation. Each failure returns before IsDeducting is set.
            if (!skipPermitCheck && !PermitSubtractInventory)
            {
                await MaterialDialogHelper.ShowWarningAsync(
                    "Một số món chưa có công thức nguyên liệu. Vui lòng thiết lập công thức trước khi trừ kho.",
                    "Không thể trừ kho");
                return;
            }

            if (!await ValidateDisposalsAsync())
                return;

            bool hasRaw = RawIngredients.Count > 0;
            bool hasConversion = ConversionIngredients.Count > 0;
            // A tab counts as unchecked only when it has rows; an empty list never triggers the
            // prompt.
            bool missingRaw = hasRaw && !_rawTabVisited;
            bool missingConversion = hasConversion && !_conversionTabVisited;

            if (missingRaw || missingConversion)
            {
                var confirm = await MaterialDialogHelper.ShowConfirmYesNoAsync(
                    "Vui lòng kiểm tra lại danh sách nguyên vật liệu ở mục Nguyên liệu thô và Sơ chế - Chế biến, vẫn tiếp tục Trừ kho?",
                    "Bạn chưa kiểm kê hết các danh mục Nguyên vật liệu",
                    "Có", "Không");
                if (confirm != true) return;
            }

            // Validate that all items have actual quantity
            var allItems = RawIngredients.Concat(ConversionIngredients).ToList();
            bool hasMissing = false;
            foreach (var item in allItems)
            {
                // HasInputError comes from the model. A blank input is replaced by a single space,
                // which still counts as blank on the next attempt.
                if (string.IsNullOrWhiteSpace(item.ActualQuantityInput) || item.HasInputError)
                {
                    if (string.IsNullOrWhiteSpace(item.ActualQuantityInput))
                        item.ActualQuantityInput = " ";  // mark visually as missing
                    hasMissing = true;
                }
            }

            if (hasMissing)
            {
                await MaterialDialogHelper.ShowWarningAsync(
                    "Vui lòng nhập đầy đủ số lượng thực tế hợp lệ cho tất cả nguyên vật liệu.",
                    "Lỗi nhập liệu");
                return;
            }

            var confirmResult = await MaterialDialogHelper.ShowConfirmYesNoAsync(
                "Bạn có chắc chắn muốn thực hiện trừ kho?",
                "Xác nhận trừ kho",
                "Trừ kho",
                "Hủy");
            if (confirmResult != true) return;

            IsDeducting = true;

            try
            {
                // Mutates the ingredient objects themselves, since the request sends these same
                // instances. Commas become dots before parsing, so "2,5" is read as 2.5;
                // unparsable text falls back to the theoretical quantity.
                var impactItems = allItems.Select(item =>
                {
                    var qty = double.TryParse(item.ActualQuantityInput.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
                        ? parsed
                        : (_isTurnOffInventorySystemCalculation
                            ? 0
                            : item.AfterReducedInventoryQuantityTheory);

                    // Force update the actual quantity in the object so it's correct for the payload
                    item.AfterReducedInventoryQuantityActual = qty;

                    // Ensure AllowDiscardRedundantQuantity has a value (cannot be null for the API)
                    item.AllowDiscardRedundantQuantity ??= false;

                    // A zero or missing disposal also clears the reason fields, so the request
                    // carries no half-filled disposal data.
                    if (item.DisposeQuantity == null || item.DisposeQuantity == 0)
                    {
                        item.DisposeQuantity = null;
                        item.DisposeReasonType = null;
                        item.DisposeReason = null;
                    }

                    return item;
                }).ToList();

                var request = new DeductInventoryRequest
                {
                    ReportSalesDto = _reportSalesDto,
                    InventoryImpactSummary = impactItems
                };

                // A null response or Success false shows the server message, or a generic failure
                // text, and the page stays open for another attempt.
                var response = await _inventoryService.DeductInventoryTrackHistoryAsync(request);

                if (response != null && response.Success)
                {
                    // The success page is resolved from the service container; if there is no
                    // provider, nothing navigates.
                    var successPage = App.ServiceProvider?.GetRequiredService<ThanhCongVaDeXuatNhapPage>();
                    if (successPage != null)
                    {
                        successPage.Initialize(_nav);
                        _nav.NavigateReplace(successPage);
                    }
                }
                else
                {
                    var message = response?.Message ?? "Trừ kho thất bại!";
                    await MaterialDialogHelper.ShowWarningAsync(message, "Lỗi");
                }
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowWarningAsync("Trừ kho thất bại!", "Lỗi");
            }
            finally
            {
                // Runs even after an exception, so the busy state is always cleared.
                IsDeducting = false;
            }
        }

        /// <summary>
        /// Only sets the flag; a poll request already in flight still completes, and its result is
        /// still handled before the loop sees the flag.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _pollingTimer?.Stop();
            _pollingTimer?.Dispose();
        }
    }
}
