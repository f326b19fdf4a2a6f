/*
 * Presents a finished shift's cash review from a details object passed in through Load, and offers
 * printing, copying a text summary, and navigating back. Load stores the details, computes the
 * cash difference, and turns a JSON denomination count into sorted display rows. The computed
 * properties are read-only views of Details and RemainAmount, so the change hooks and the explicit
 * notifications at the end of Load keep bound controls current. Printing and sharing read the same
 * Details object and the global user state.
 */
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.State;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.Text.Json;
using System.Globalization;

namespace Ralvelia.ViewModels.PageViewModels;

/// <summary>Màn Review tài quán cuối ca (khi là TAI_QUAN), có nút Trở về và Thoát để về trang chủ tài quán.</summary>
public partial class ReviewTaiQuanEndShiftPageVM : ObservableObject
{
    private readonly IPageNavigationService _nav;
    /// <summary>
    /// Optional; when null, the print command returns without doing anything or showing a message.
    /// </summary>
    private readonly IPrinterService? _printerService;

    [ObservableProperty]
    private RestoShiftDetailsDto? _details;

    [ObservableProperty]
    private double _remainAmount;

    [ObservableProperty]
    private bool _isDenominationExpanded;

    [ObservableProperty]
    private bool _isPrintingReport;

    public bool IsRemainNegative => RemainAmount < 0;
    public string RemainTypeText => IsRemainNegative ? "Thiếu" : "Dư";
    public double TotalShiftRevenue => Details?.GrandTotalNet ?? 0;

    public ObservableCollection<DenominationDisplay> DenominationRows { get; } = new();

    public ReviewTaiQuanEndShiftPageVM(
        IPageNavigationService nav,
        IPrinterService? printerService = null)
    {
        _nav = nav;
        _printerService = printerService;
    }

    public void Load(ReviewTaiQuanEndShiftNavArgs args)
    {
        Details = args.Details;

        // Actual closing cash minus expected cash, with missing values treated as zero. For
        // example, 1,000,000 counted against 1,200,000 expected gives -200,000, which marks the
        // remainder negative and selects the "Thiếu" label.
        RemainAmount = (double)(args.Details.restoShift?.endShiftAmount ?? 0)
                     - (args.Details.totalCashInTheory ?? 0);

        // Rows are cleared before parsing, so reloading never stacks old rows and a missing
        // summary leaves the list empty.
        DenominationRows.Clear();

        if (!string.IsNullOrWhiteSpace(args.Details.closeShiftMoneySummary))
        {
            try
            {
                var dict = JsonSerializer.Deserialize<Dictionary<string, int>>(
                   args.Details.closeShiftMoneySummary);

                if (dict != null)
                {
                    // Keys are decimal strings parsed with the invariant culture and sorted from
                    // largest to smallest. For {"50000":2,"200000":1} this yields 200,000 × 1 with
                    // a subtotal of 200000, then 50,000 × 2 with a subtotal of 100000. Sorting
                    // parses every key before the first row is added, so invalid JSON or a
                    // non-numeric key leaves the list empty.
                    foreach (var kv in dict.OrderByDescending(x => decimal.Parse(x.Key, CultureInfo.InvariantCulture)))
                    {
                        var denom = decimal.Parse(kv.Key, CultureInfo.InvariantCulture);
                        var qty = kv.Value;

                        DenominationRows.Add(new DenominationDisplay
                        {
                            // Hiển thị dạng: "50.000 × 2"
                            Label = $"{FormatVnd(denom)} × {qty}",

                            Subtotal = denom * qty
                        });
                    }
                }
            }
            catch
            {
                // Không throw – tránh crash UI nếu JSON lỗi
            }
        }

        // HasDenominationDetails reads the collection count and has no change hook of its own. The
        // setters above raise their own notifications only when a value actually changes, so these
        // calls refresh the bindings even when the same values are loaded again.
        OnPropertyChanged(nameof(HasDenominationDetails));
        OnPropertyChanged(nameof(TotalShiftRevenue));
        OnPropertyChanged(nameof(IsRemainNegative));
        OnPropertyChanged(nameof(RemainTypeText));
    }
    private static string FormatVnd(decimal amount)
    {
        // Uses the current culture's group separator with no decimals, so the output differs
        // between locales.
        return amount.ToString("N0", CultureInfo.CurrentCulture);
    }
    public bool HasDenominationDetails => DenominationRows.Count > 0;

    /// <summary>Còn lại = Tiền mặt thực tế cuối - Rút về.</summary>
    public string RemainLeftDisplay
    {
        get
        {
            // Shows "0" when there is no shift or no closing amount recorded. A missing take-home
            // amount counts as zero, so 3,000,000 closing cash with 2,500,000 taken home shows
            // 500,000.
            if (Details?.restoShift == null) return "0";
            if (!Details.restoShift.endShiftAmount.HasValue) return "0";
            var endCash = Details.restoShift.endShiftAmount.Value;
            var takeHome = Details.restoShift.takeHomeAmount ?? 0;
            return FormatVnd(endCash - takeHome);
        }
    }

    /// <summary>
    /// RemainLeftDisplay and TotalShiftRevenue are computed from Details, so they are re-announced
    /// whenever Details is replaced.
    /// </summary>
    partial void OnDetailsChanged(RestoShiftDetailsDto? value)
    {
        OnPropertyChanged(nameof(RemainLeftDisplay));
        OnPropertyChanged(nameof(TotalShiftRevenue));
    }

    partial void OnRemainAmountChanged(double value)
    {
        OnPropertyChanged(nameof(IsRemainNegative));
        OnPropertyChanged(nameof(RemainTypeText));
    }

    [RelayCommand]
    private void GoHome() => _nav.GoBack();

    [RelayCommand]
    private void ToggleDenominationExpanded() => IsDenominationExpanded = !IsDenominationExpanded;

    [RelayCommand]
    private async Task PrintEndShiftReportAsync()
    {
        // The IsPrintingReport check keeps a second click from starting another print while one is
        // in progress.
        if (_printerService is null || Details is null || IsPrintingReport)
            return;

        var state = GlobalCurrentUserState.Instance;
        var printerSetting = state.PrinterSetting;
        if (printerSetting is null || string.IsNullOrWhiteSpace(printerSetting.ip))
        {
            MessageBox.Show("Vui lòng cài đặt máy in trước", "In báo cáo",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Set before the await and cleared in finally, so the flag resets whether printing
        // succeeds or throws.
        IsPrintingReport = true;
        try
        {
            await _printerService.PrintEndShiftReport(
                printerSetting,
                Details,
                state.AppSetings,
                state.User);
        }
        catch (Exception)
        {
            MessageBox.Show("Lỗi khi in báo cáo kết ca.", "In báo cáo",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsPrintingReport = false;
        }
    }

    [RelayCommand]
    private void ShareSummary()
    {
        if (Details is null)
            return;
        // Builds a plain-text copy of the shift figures. Nullable totals print as 0, and the
        // voucher line is included only when the details report it.
        var sb = new StringBuilder();
        sb.AppendLine("Chi tiết ca");
        sb.AppendLine("Trạng thái: " + ((Details.restoShift?.restoShiftStatus == "OPEN") ? "Đã mở" : "Đã đóng"));
        sb.AppendLine("Đầu ca — NV: " + (Details.restoShift?.startShiftStaff ?? "-"));
        sb.AppendLine("Cuối ca — NV: " + (Details.restoShift?.endShiftStaff ?? "-"));
        sb.AppendLine("Tiền mặt thực tế cuối ca: " + FormatVnd(Details.restoShift?.endShiftAmount ?? 0));
        sb.AppendLine("Rút về: " + FormatVnd(Details.restoShift?.takeHomeAmount ?? 0));
        sb.AppendLine("Còn lại: " + FormatRemainLeft(Details));
        sb.AppendLine("Tổng tiền mặt — Thu: " + FormatVndDouble(Details.totalCashIn) + " / Nạp thêm: " + FormatVndDouble(Details.totalCashTopup) + " / Chi: " + FormatVndDouble(Details.totalCashOut));
        sb.AppendLine("Dự kiến: " + FormatVndDouble(Details.totalCashInTheory) + " / Thực tế: " + FormatVnd(Details.restoShift?.endShiftAmount ?? 0));
        sb.AppendLine("Chênh lệch: " + FormatVndDouble(RemainAmount));
        sb.AppendLine("Tổng MoMo — Thu: " + FormatVndDouble(Details.totalMomoIn) + " / Chi: " + FormatVndDouble(Details.totalMomoOut) + " / Dự kiến: " + FormatVndDouble(Details.totalMomoInTheory));
        sb.AppendLine("Tổng quẹt thẻ — Thu: " + FormatVndDouble(Details.totalCardScanningIn) + " / Chi: " + FormatVndDouble(Details.totalCardScanningOut) + " / Dự kiến: " + FormatVndDouble(Details.totalCardScanningInTheory));
        if (Details.HasGrabVoucher)
            sb.AppendLine("Tổng Voucher Grab — Thu: " + FormatVndDouble(Details.totalGrabVoucherIn) + " / Chi: " + FormatVndDouble(Details.totalGrabVoucherOut) + " / Dự kiến: " + FormatVndDouble(Details.totalGrabVoucherInTheory));

        try
        {
            // Clipboard access can fail at runtime, so the failure message is shown to the user
            // instead of being thrown.
            Clipboard.SetText(sb.ToString());
            MessageBox.Show("Đã sao chép nội dung chi tiết ca vào clipboard. Bạn có thể dán vào Zalo, email hoặc ghi chú.",
                "Chia sẻ", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Không thể sao chép: " + ex.Message, "Chia sẻ", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Follows the same rules as RemainLeftDisplay but works on any details object passed in, so
    /// the shared text does not depend on property bindings.
    /// </summary>
    private static string FormatRemainLeft(RestoShiftDetailsDto d)
    {
        var endCash = d.restoShift?.endShiftAmount ?? 0;
        var takeHome = d.restoShift?.takeHomeAmount ?? 0;
        if (d.restoShift?.endShiftAmount is null) return "0";
        return FormatVnd(endCash - takeHome);
    }

    private static string FormatVndDouble(double? v)
    {
        // A null total becomes 0, and the value is converted to decimal so it uses the same N0
        // format as FormatVnd.
        return ((decimal)(v ?? 0)).ToString("N0", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// One immutable display row: the formatted "denomination × count" text and the matching
    /// amount.
    /// </summary>
    public sealed class DenominationDisplay
    {
        public required string Label { get; init; }
        public decimal Subtotal { get; init; }
    }
}
