/*
 * An abstract base for sales report view models that sit behind the admin PIN lock. It mirrors the
 * shared ReportState singleton into bindable properties. The constructor sets the initial report
 * type from the type the state already holds. It then subscribes to every property change on that
 * state, re-raises the derived properties and, when the summary changes, calls the subclass hook
 * OnSummaryChanged. Its commands start a report through the state, email a finished report through
 * the subclass API, open the detail URL, and show the notice text. Subclasses supply the URL, the
 * email call and the summary handling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Ralvelia.Models;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.DrawerViewModels
{
    public abstract partial class SalesReportVMBase : AdminPinLockedVMBase
    {
        public const string RevenueReportEmptyMessage =
            "Lưu ý quan trọng: Vui lòng mở mục Lịch sử trong app Jalnoro để tải thông tin chi tiết đơn hàng trước, sau đó bắt đầu chạy báo cáo doanh thu mỗi ngày hoặc tuần, để hệ thống lưu trữ thông tin đầy đủ. Nếu bỏ qua bước này, thông số sẽ không được ghi nhận đầy đủ và không thể xem lại chính xác trong tương lai.";

        [ObservableProperty] private ReportTypeOption selectedReportType;
        [ObservableProperty] private bool isPeriodMenuOpen;
        /// <summary>
        /// Changing this flag re-queries SendReportEmailCommand, so the command is disabled while a
        /// send is in flight.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SendReportEmailCommand))]
        private bool isSendingReportEmail;

        /// <summary>
        /// A fixed culture makes FormatNumber use comma thousands separators whatever the machine
        /// culture is.
        /// </summary>
        protected static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");

        protected abstract string DetailReportUrl { get; }

        protected Ralvelia.State.ReportState Report =>
            Ralvelia.State.ReportState.Instance;

        public List<ReportTypeOption> ReportTypeOptions { get; }

        public string SelectedReportLabel =>
            SelectedReportType?.Label ?? "Chọn loại báo cáo";

        public bool IsLoading => Report.IsLoading;

        /// <summary>
        /// These two properties depend on both the lock and the loading flag, which is why
        /// OnUnlocked raises them as well.
        /// </summary>
        public bool IsReady => IsUnlocked && !Report.IsLoading;

        public bool IsLoadingVisible => IsUnlocked && Report.IsLoading;

        public bool HasSummary => Report.ReportSalesSummary != null;

        public bool HasNoSummary => !HasSummary;

        public string LoadingText =>
            "Jalnoro đang tổng hợp thông tin báo cáo, xin vui lòng quay lại sau ít phút. Ước tính thời gian lấy báo cáo từ " +
            $"{Report.StartEstimateMinute} đến {Report.EndEstimateMinute} phút.";

        public string DateRangeText =>
            "Từ " + FormatDay(Report.FromDate) + " đến " + FormatDay(Report.ToDate);

        /// <summary>
        /// A null date renders as "-".
        /// </summary>
        protected static string FormatDay(DateTime? date) =>
            date?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "-";

        public string EmptyMessage => RevenueReportEmptyMessage;

        protected SalesReportVMBase(List<ReportTypeOption> reportTypeOptions)
        {
            ReportTypeOptions = reportTypeOptions;

            // When the state already holds a report type, the option with the same Value is
            // chosen, or null if none matches. Otherwise the first option is chosen, or null for
            // an empty list. A null choice makes the label fall back.
            SelectedReportType = Report.LoaiBaoCao != null
                ? ReportTypeOptions.FirstOrDefault(o => o.Value == Report.LoaiBaoCao)
                : ReportTypeOptions.FirstOrDefault();

            // The weak event manager with string.Empty listens to every property, and the
            // singleton's event does not keep this view model alive.
            System.ComponentModel.PropertyChangedEventManager.AddHandler(
                Report,
                OnReportStateChanged,
                string.Empty);
        }

        private void OnReportStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Property names are not mapped to their dependents, so any state change re-raises all
            // derived properties.
            OnPropertyChanged(nameof(IsLoading));
            OnPropertyChanged(nameof(IsReady));
            OnPropertyChanged(nameof(IsLoadingVisible));
            OnPropertyChanged(nameof(HasSummary));
            OnPropertyChanged(nameof(HasNoSummary));
            OnPropertyChanged(nameof(LoadingText));
            OnPropertyChanged(nameof(DateRangeText));

            // Only summary changes reach the subclass hook.
            if (e.PropertyName == nameof(Report.ReportSalesSummary))
                OnSummaryChanged();
        }

        protected override void OnUnlocked()
        {
            OnPropertyChanged(nameof(IsReady));
            OnPropertyChanged(nameof(IsLoadingVisible));
        }

        [RelayCommand]
        private async Task StartReportAsync()
        {
            if (SelectedReportType == null)
            {
                await MaterialDialogHelper.ShowWarningAsync("Bạn hãy chọn 1 loại báo cáo cần thực hiện.", "Cảnh báo");
                return;
            }

            await Report.StartReportAsync(SelectedReportType);
        }

        private bool CanSendReportEmail() => !IsSendingReportEmail;

        [RelayCommand(CanExecute = nameof(CanSendReportEmail))]
        private async Task SendReportEmailAsync()
        {
            // The two checks separate having no summary at all from having a summary whose report
            // is missing or not yet completed.
            var reportSales = Report.ReportSalesSummary?.reportSales;

            if (Report.ReportSalesSummary == null)
            {
                await MaterialDialogHelper.ShowWarningAsync("Bạn cần chọn báo cáo trước khi gửi", "Cảnh báo");
                return;
            }

            if (reportSales == null || !reportSales.IsCompleted)
            {
                await MaterialDialogHelper.ShowWarningAsync("Bạn cần chờ báo cáo hoàn tất trước khi gửi", "Cảnh báo");
                return;
            }

            // This is set before the await so the command stays disabled during the call. The
            // finally block resets it even on failure. Exceptions are swallowed, and a false
            // result shows no toast.
            IsSendingReportEmail = true;

            try
            {
                var success = await SendReportEmailApiAsync(reportSales);

                if (success)
                    MaterialDialogHelper.ShowSuccessToast("Báo cáo đã được gửi tới email của bạn.", 5000);
            }
            catch (Exception)
            {
            }
            finally
            {
                IsSendingReportEmail = false;
            }
        }

        protected abstract Task<bool> SendReportEmailApiAsync(ReportSales reportSales);

        [RelayCommand]
        private void OpenDetailReport()
        {
            try
            {
                // UseShellExecute lets the URL open in the system's default handler. Launch
                // failures are ignored.
                Process.Start(new ProcessStartInfo(DetailReportUrl) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        [RelayCommand]
        private async Task ShowReportInfoAsync()
        {
            await MaterialDialogHelper.ShowWarningAsync(RevenueReportEmptyMessage, "Lưu ý");
        }

        /// <summary>
        /// Null formats as 0. For example, 1234567.8 becomes "1,234,568", because #,##0 rounds to a
        /// whole number.
        /// </summary>
        protected static string FormatNumber(decimal? value) =>
            (value ?? 0).ToString("#,##0", EnUs);

        protected abstract void OnSummaryChanged();

        partial void OnSelectedReportTypeChanged(ReportTypeOption value)
        {
            OnPropertyChanged(nameof(SelectedReportLabel));
            // Picking a type refreshes the computed label and closes the period menu.
            IsPeriodMenuOpen = false;
        }
    }
}
