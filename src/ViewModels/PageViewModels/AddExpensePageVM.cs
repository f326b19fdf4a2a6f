using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.ViewModels.DialogViewModels;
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

namespace Ralvelia.ViewModels.PageViewModels;

/// <summary>
/// VM trang "Thêm khoản chi" — tạo một đơn hàng chi phí nội bộ trên quán
/// (RestoExpense type) rồi đánh dấu Hoàn thành.
/// </summary>
public partial class AddExpensePageVM : ObservableObject
{
    /// <summary>
    /// Mệnh giá nhanh (chạm để ghép vào ô số tiền).
    /// </summary>
    public IReadOnlyList<string> QuickSuffixes => Helper.QuickNumberSuffixes;

    private readonly IDineInService _dineInService;
    private readonly IOrderService _orderService;
    private readonly IPageNavigationService _nav;
    private readonly TaiQuanPageVM _host;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private ObservableCollection<RestoExpense> _expenses = new();

    [ObservableProperty]
    private RestoExpense? _selectedExpense;

    /// <summary>
    /// Tên khoản chi — mặc định lấy từ tên loại khoản chi đang chọn, có thể đổi
    /// thành tên chi tiết hơn.
    /// </summary>
    [ObservableProperty]
    private string _expenseNameText = string.Empty;

    /// <summary>
    /// Số tiền giữ ở dạng chuỗi dương tuyệt đối — chiều trừ được áp ở
    /// <see cref="SubmitAsync"/> trước khi ghi vào order để preview/validate
    /// không phải parse dấu trừ.
    /// </summary>
    [ObservableProperty]
    private string _expenseAmount = string.Empty;

    /// <summary>
    /// Danh sách mệnh giá gợi ý — cập nhật theo <see cref="ExpenseAmount"/>. Nếu
    /// người dùng đã nhập gì đó thì gợi ý từ chính nó, khỏi reset thành 10k.
    /// </summary>
    public ObservableCollection<decimal> SuggestedAmounts { get; } = new();

    [ObservableProperty]
    private string _note = string.Empty;

    /// <summary>
    /// 0 = Tiền mặt (mặc định, mở két),
    /// 1 = Chuyển khoản.
    /// </summary>
    [ObservableProperty]
    private string _paymentType = "0";

    [ObservableProperty]
    private bool _isExpenseAmountValid = true;

    [ObservableProperty]
    private bool _isExpenseNameValid = true;

    public bool HasExpenseTypes => Expenses.Count > 0;

    public AddExpensePageVM(
        IDineInService dineInService,
        IOrderService orderService,
        IPageNavigationService nav,
        TaiQuanPageVM host)
    {
        _dineInService = dineInService;
        _orderService = orderService;
        _nav = nav;
        _host = host;
    }

    /// <summary>
    /// Gọi từ View on Loaded — tải loại khoản chi của quán, chọn sẵn cái đầu
    /// tiên để setup mặc định hiển thị liền cho tiện chỉnh.
    /// </summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var list = await _dineInService.GetRestoExpensesAsync();
            Expenses = new ObservableCollection<RestoExpense>(list);
            if (Expenses.Count > 0)
            {
                // Selecting the first type also fires OnSelectedExpenseChanged, which sets the
                // same name, so the next line is redundant but harmless.
                SelectedExpense = Expenses[0];
                ExpenseNameText = SelectedExpense.name ?? string.Empty;
            }
            // HasExpenseTypes is computed, so it must be raised by hand after Expenses is
            // replaced.
            OnPropertyChanged(nameof(HasExpenseTypes));
        }
        finally
        {
            IsLoading = false;
        }
        // Runs after loading clears, even when the load throws; the exception still propagates,
        // and the suggestions are then built from any amount already typed.
        RefreshSuggestedAmounts();
    }

    /// <summary>
    /// Xem trước tiền đang nhập theo kiểu VND có chấm phân cách.
    /// </summary>
    public string AmountPreview
    {
        get
        {
            // Unparsable or empty input previews as "0" rather than showing an error.
            if (!decimal.TryParse(ExpenseAmount.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var amount))
                return "0";
            return amount.ToString("N0", CultureInfo.GetCultureInfo("vi-VN"));
        }
    }

    [RelayCommand]
    private void ClearAmount() => ExpenseAmount = string.Empty;

    [RelayCommand]
    private void SetPaymentType(string t)
    {
        // Only "0" (cash) and "1" (transfer) are accepted; any other value leaves the current
        // choice unchanged.
        if (t == "0" || t == "1") PaymentType = t;
    }

    partial void OnSelectedExpenseChanged(RestoExpense? value)
    {
        if (value != null)
            ExpenseNameText = value.name ?? string.Empty;
    }

    /// <summary>
    /// Cập nhật danh sách mệnh giá gợi ý dựa trên giá trị đang nhập — dùng helper
    /// dùng chung <see cref="Helper.SuggestAmounts"/> rồi cũng cập nhật
    /// <see cref="AmountPreview"/> vì phụ thuộc chung vào <see cref="ExpenseAmount"/>.
    /// </summary>
    partial void OnExpenseAmountChanged(string value)
    {
        RefreshSuggestedAmounts();
        OnPropertyChanged(nameof(AmountPreview));
    }

    private void RefreshSuggestedAmounts()
    {
        SuggestedAmounts.Clear();
        // When the field is empty or unparsable, suggestions start from 10000.
        var baseAmount = 10000m;
        if (decimal.TryParse(ExpenseAmount.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
            baseAmount = parsed;

        foreach (var suggestion in Helper.SuggestAmounts(baseAmount))
            SuggestedAmounts.Add(suggestion);
    }

    [RelayCommand]
    private void SelectSuggestedAmount(decimal amount)
    {
        // Written without separators in invariant form, so it parses back to the same value in the
        // preview and on submit.
        ExpenseAmount = amount.ToString("0", CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    private void AppendAmountDigit(string suffix)
    {
        // Appends the suffix as raw text, so a suffix like "000" multiplies whatever is already
        // typed.
        if (suffix == null) return;
        ExpenseAmount += suffix;
    }

    /// <summary>
    /// Nhập số tiền mặt — dùng <see cref="CashTopupDialogVM"/> +
    /// <see cref="Views.Dialogs.CashTopupDialog"/>. Khi lưu thành công thì
    /// <see cref="OnCashTopupSuccessAsync"/> reload shift + quay lại màn hình cũ.
    /// </summary>
    [RelayCommand]
    private async Task OpenCashTopupDialogAsync()
    {
        var dialogVm = new CashTopupDialogVM(_dineInService, OnCashTopupSuccessAsync);
        var dialog = new Views.Dialogs.CashTopupDialog { DataContext = dialogVm };
        await dialogVm.LoadDefaultsAsync();
        // The drawer opens before the dialog is awaited, because DialogHost.Show only returns once
        // the dialog closes.
        OpenCashDrawerIfAvailable();
        await MaterialDesignThemes.Wpf.DialogHost.Show(dialog, "RootDialog");
    }

    private static void OpenCashDrawerIfAvailable()
    {
        var setting = GlobalCurrentUserState.Instance;
        // Returns without doing anything unless some configured printer allows opening the drawer,
        // or when no printer service is registered.
        if (!HelperForPrinter.ExistAllowOpenCashDrawer(setting.PrinterSetting, setting.AdditionPrinterSettings))
            return;
        var printerService = App.ServiceProvider?.GetService<IPrinterService>();
        if (printerService == null) return;
        // The drawer opens in the background and any error is swallowed, so a printer problem
        // never blocks saving or the dialog.
        _ = Task.Run(async () =>
        {
            try
            {
                await printerService.OpenCashDrawerOnlyAsync(setting.PrinterSetting, setting.AdditionPrinterSettings);
            }
            catch (Exception)
            {
            }
        });
    }

    private async Task OnCashTopupSuccessAsync()
    {
        await _host.RefreshAfterCashTopupAsync();

        // The argument tells the previous page to reload shift details; the add-expense path calls
        // GoBack without it.
        _nav.GoBack("reloadShiftDetails");
    }

    /// <summary>
    /// Tạo order kiểu "phí" trên quán (dựng <see cref="RestoOrderDish"/> âm giá)
    /// rồi đánh dấu hoàn thành.
    /// </summary>
    [RelayCommand]
    private async Task SubmitAsync()
    {
        // The amount is parsed with the invariant culture and any number style, so "50,000" reads
        // as fifty thousand (comma as group separator) while "50.000" reads as fifty; a negative
        // amount is rejected because the price below is negated.
        var isAmountValid = decimal.TryParse(ExpenseAmount.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var amountAbs) && amountAbs >= 0;
        IsExpenseAmountValid = isAmountValid;
        IsExpenseNameValid = !string.IsNullOrWhiteSpace(ExpenseNameText);
        if (!IsExpenseAmountValid || !IsExpenseNameValid)
        {
            MessageBox.Show("Vui lòng nhập đủ loại khoản chi và số tiền hợp lệ.", "Thêm khoản chi", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Checked after the field validation so that both field flags are refreshed first, even
        // when no type is selected.
        if (SelectedExpense == null)
        {
            MessageBox.Show("Bạn phải chọn loại khoản chi cần thêm.", "Thêm khoản chi", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // This name is rejected case-insensitively after trimming, because the system already uses
        // it; the name flag is set false so the field shows as invalid.
        if (string.Equals(ExpenseNameText.Trim(), "Phí ship", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("Vui lòng chọn tên khoản chi khác — \"Phí ship\" đã được dùng bởi hệ thống.", "Thêm khoản chi", MessageBoxButton.OK, MessageBoxImage.Warning);
            IsExpenseNameValid = false;
            return;
        }

        IsLoading = true;
        try
        {
            var order = BuildExpenseOrder(ExpenseNameText, amountAbs, Note, SelectedExpense);

            var createResult = await _dineInService.SaveRestoOrderV3Async(order);
            // A null result or an empty order id both count as failure; nothing is completed and
            // the page stays open so the entry can be retried.
            if (createResult == null || string.IsNullOrEmpty(createResult.orderId))
            {
                MessageBox.Show("Không thể tạo khoản chi tại quán, vui lòng kiểm tra lại thông tin.", "Thêm khoản chi", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var staffName = GlobalCurrentUserState.Instance.StaffName ?? string.Empty;
            var completeRequest = new RestoOrderCompleteRequest
            {
                orderId = createResult.orderId,
                restoPaymentType = PaymentType,
                customerGivingAmount = PaymentType == "0" ? (float?)amountAbs : null,
                completeMerchantStaff = staffName,
                generateQRForShipper = false,
                forceRenewSubscriptions = false,
            };
            // If completion fails the order created above stays saved but not completed; the page
            // stays open.
            var completed = await _orderService.RestoMarkCompleteAsync(completeRequest);
            if (!completed)
            {
                MessageBox.Show("Không thể đánh dấu đơn này đã hoàn thành.", "Thêm khoản chi", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The drawer opens only after completion succeeds, and only for cash.
            if (PaymentType == "0")
                OpenCashDrawerIfAvailable();

            // Xong — refresh số tiền trong két + trang Tài quán, rồi quay lại trang cũ.
            await _host.RefreshAfterAddExpenseAsync();
            _nav.GoBack();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Lỗi: {ex.Message}", "Thêm khoản chi", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Dựng order "phí" của một khoản chi: một món âm giá trên bàn -1, gắn nhân viên đang đăng nhập.
    /// </summary>
    public static RestoOrder BuildExpenseOrder(string expenseName, decimal amountAbs, string? note, RestoExpense expenseType)
    {
        // The expense is stored as a single dish of quantity 1 whose price and unit price are
        // the negated amount, e.g. 50000 entered becomes -50000, so the order total comes out
        // negative.
        var request = new RestoOrderDish
        {
            name = expenseName.Trim(),
            quantity = 1,
            price = -amountAbs,
            unitPrice = -amountAbs,
            discountPrice = null,
            unitDiscountPrice = null,
            comment = note ?? string.Empty
        };

        // Table id -1 means the order belongs to no table; the expense type name goes into the
        // table name slot, while the editable text becomes the dish name.
        var order = new RestoOrder
        {
            temporaryOrder = false,
            restoTableId = -1,
            restoTableName = expenseType.name ?? string.Empty,
            comment = string.Empty,
            deviceInfo = Helper.GetCurrentDeviceInfo()
        };
        order.restoOrderDishes.Add(request);
        var merchantStaffId = GlobalCurrentUserState.Instance.MerchantStaffId;
        if (merchantStaffId.HasValue)
            order.merchantStaffId = merchantStaffId;
        return order;
    }
}
