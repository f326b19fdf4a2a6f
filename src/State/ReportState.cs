/*
 * Holds the app-wide state of one sales report request as observable properties for binding: the
 * chosen type and date range, time estimates, the loading flag and the latest summary.
 * StartReportAsync asks ReportService to create the report, then polls its summary once a second
 * until the report completes or has no status. A newer start or Reset cancels the running poll
 * through the shared token source. Each run checks its own source, so a superseded run stops
 * writing state.
 */
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralvelia.State
{
    public partial class ReportState : ObservableObject
    {
        public static ReportState Instance { get; } = new();

        private const int PollingIntervalMs = 1000;
        private CancellationTokenSource? _pollingCts;

        [ObservableProperty]
        private SalesReportSummaryResult? reportSalesSummary;

        [ObservableProperty]
        private string? loaiBaoCao;

        [ObservableProperty]
        private DateTime? fromDate;

        [ObservableProperty]
        private DateTime? toDate;

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private int startEstimateMinute = 1;

        [ObservableProperty]
        private int endEstimateMinute = 2;

        public async Task StartReportAsync(ReportTypeOption option)
        {
            // Cancelling the previous source stops its poll loop. The local cts is kept so that
            // this run's checks refer to its own source even after _pollingCts is replaced.
            _pollingCts?.Cancel();
            var cts = new CancellationTokenSource();
            _pollingCts = cts;

            var (from, to) = option.GetDateRange();
            LoaiBaoCao = option.Value;
            FromDate = from;
            ToDate = to;
            StartEstimateMinute = option.StartEstimateMinute;
            EndEstimateMinute = option.EndEstimateMinute;
            ReportSalesSummary = null;
            IsLoading = true;

            try
            {
                var reportSales = await ReportService.CreateReportSalesAsync(from, to);
                // A start or Reset during creation has cancelled this source, so the result is
                // dropped and the newer run owns IsLoading.
                if (cts.IsCancellationRequested) return;

                if (reportSales is null)
                {
                    IsLoading = false;
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Không thể tạo báo cáo. Vui lòng thử lại sau.", "Lỗi");
                    return;
                }

                await PollUntilCompletedAsync(reportSales, cts.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                // A cancelled run leaves IsLoading to whichever run replaced it; the cancellation
                // thrown by Task.Delay is swallowed above.
                if (!cts.IsCancellationRequested)
                    IsLoading = false;
            }
        }

        private async Task PollUntilCompletedAsync(ReportSales reportSales, CancellationToken token)
        {
            var current = reportSales;

            while (!token.IsCancellationRequested)
            {
                if (current.IsCompleted)
                {
                    IsLoading = false;
                    return;
                }

                // Without a status there is nothing to poll, so the loop clears IsLoading
                // and returns.
                if (!current.HasStatus)
                {
                    IsLoading = false;
                    return;
                }

                await Task.Delay(PollingIntervalMs, token);

                var result = await ReportService.GetReportSummaryAsync(current);
                if (token.IsCancellationRequested) return;

                // A null summary keeps the previous report, and the loop simply polls again after
                // another second.
                if (result is not null)
                {
                    ReportSalesSummary = result;
                    if (result.reportSales is not null)
                        current = result.reportSales;
                }
            }
        }

        public void Reset()
        {
            // StartEstimateMinute and EndEstimateMinute keep their last values after a reset.
            _pollingCts?.Cancel();
            _pollingCts = null;
            ReportSalesSummary = null;
            LoaiBaoCao = null;
            FromDate = null;
            ToDate = null;
            IsLoading = false;
        }
    }
}
