/*
 * Lets an admin pick a reporting date range and an accountant email, then sends a request for a
 * tax-format sales report. StartDate and EndDate drive several computed properties that are
 * re-raised together on every change, and the preset buttons set both dates through
 * GetPresetRange. The email is validated on each edit, and the result, together with IsSubmitting,
 * gates the export command. Export then validates again, checks the range, asks for confirmation,
 * builds the DTO and calls ReportService, and always clears IsSubmitting at the end.
 */
using System;
using System.Net.Mail;
using System.Threading.Tasks;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.DrawerViewModels
{
    /// <summary>
    /// ViewModel cho drawer "Sổ doanh thu tờ khai".
    /// Admin chọn khoảng thời gian (tối đa 93 ngày) + email kế toán rồi gửi yêu cầu
    /// xuất báo cáo sổ bán hàng.
    /// </summary>
    public partial class BaoCaoSoDoanhThuVM : AdminPinLockedVMBase
    {
        /// <summary>
        /// The limit is compared against the difference EndDate minus StartDate, not the inclusive
        /// count, so a range of Jan 1 to Apr 4 (difference 93) passes with a DayCount of 94.
        /// </summary>
        private const int MaxDays = 93;

        // button-level preset keys
        public const string PresetThisMonth = "THIS_MONTH";
        public const string PresetLastMonth = "LAST_MONTH";
        public const string PresetThisQuarter = "THIS_QUARTER";
        public const string PresetLastQuarter = "LAST_QUARTER";

        public DateTime MaxSelectableDate => DateTime.Today;

        /// <summary>Preset đang khớp StartDate/EndDate (dùng để highlight nút), rỗng nếu là khoảng tùy chỉnh</summary>
        public string ActivePreset
        {
            get
            {
                // Ranges are recomputed from today on every read, and the first match wins; when
                // today is in January, April, July or October, this month and this quarter give
                // the same range and THIS_MONTH is returned.
                foreach (var key in new[] { PresetThisMonth, PresetLastMonth, PresetThisQuarter, PresetLastQuarter })
                {
                    var (s, e) = GetPresetRange(key);
                    if (s == StartDate.Date && e == EndDate.Date) return key;
                }
                return string.Empty; // none / custom
            }
        }

        [ObservableProperty]
        private DateTime startDate = DateTime.Today;

        [ObservableProperty]
        private DateTime endDate = DateTime.Today;

        /// <summary>
        /// Counts inclusively, so one day selected gives 1; a reversed range is clamped to 0.
        /// </summary>
        public int DayCount => Math.Max((EndDate.Date - StartDate.Date).Days + 1, 0);

        public bool IsRangeInvalid => !IsValidDateRange();

        public string RangeSummaryText
        {
            get
            {
                // Tested before IsRangeInvalid because a reversed range also counts as invalid and
                // would otherwise show "0 days, over the limit".
                if (EndDate.Date < StartDate.Date) return "Ngày kết thúc phải sau ngày bắt đầu";
                if (IsRangeInvalid) return $"{DayCount} ngày, vượt quá giới hạn {MaxDays} ngày";
                return $"{DayCount} ngày";
            }
        }

        partial void OnStartDateChanged(DateTime value) => OnDateRangeChanged();

        partial void OnEndDateChanged(DateTime value) => OnDateRangeChanged();

        /// <summary>
        /// These properties have no backing fields, so their change notifications must be raised by
        /// hand whenever either date changes.
        /// </summary>
        private void OnDateRangeChanged()
        {
            OnPropertyChanged(nameof(ActivePreset));
            OnPropertyChanged(nameof(DayCount));
            OnPropertyChanged(nameof(IsRangeInvalid));
            OnPropertyChanged(nameof(RangeSummaryText));
        }

        private static (DateTime Start, DateTime End) GetPresetRange(string preset)
        {
            var today = DateTime.Today;
            var startOfMonth = new DateTime(today.Year, today.Month, 1);
            // Quarter start for August: (8 - 1) / 3 = 2, and 2 * 3 + 1 = 7, giving July 1.
            var startOfQuarter = new DateTime(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1);

            switch (preset)
            {
                case PresetThisMonth:    return (startOfMonth, today);
                // On March 15 this gives Feb 1 to Feb 28 or 29, because the day before March 1 is
                // used; in January, AddMonths rolls back to the previous December.
                case PresetLastMonth:    return (startOfMonth.AddMonths(-1), startOfMonth.AddDays(-1));
                case PresetThisQuarter:  return (startOfQuarter, today);
                // In May this gives Jan 1 to Mar 31.
                case PresetLastQuarter:  return (startOfQuarter.AddMonths(-3), startOfQuarter.AddDays(-1));
                // An unknown key selects today only.
                default:                 return (today, today);
            }
        }

        [RelayCommand]
        private void ApplyPreset(string preset)
        {
            var (start, end) = GetPresetRange(preset);
            StartDate = start;
            EndDate = end;
        }

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ExportReportCommand))]
        private bool isSubmitting;

        [ObservableProperty]
        private string accountantEmail = GlobalCurrentUserState.Instance.User?.Email ?? string.Empty;

        [ObservableProperty]
        private string emailError = string.Empty;

        private static string ValidateEmail(string email)
        {
            // An empty or whitespace email counts as valid; export then sends an empty email and
            // leaves the email line out of the confirmation.
            if (string.IsNullOrWhiteSpace(email)) return string.Empty;
            try
            {
                var addr = new MailAddress(email.Trim());
                // MailAddress also parses forms such as a display name with an address in angle
                // brackets; requiring Address to equal the trimmed input accepts only a bare
                // address.
                return addr.Address == email.Trim() ? string.Empty : "Email không hợp lệ";
            }
            catch
            {
                return "Email không hợp lệ";
            }
        }

        partial void OnAccountantEmailChanged(string value)
        {
            EmailError = ValidateEmail(value);
            // CanExportReport reads EmailError, so the command must re-query its executable state
            // here.
            ExportReportCommand.NotifyCanExecuteChanged();
        }

        private bool IsValidDateRange()
        {
            if (EndDate.Date < StartDate.Date) return false;
            return (EndDate.Date - StartDate.Date).TotalDays <= MaxDays;
        }

        private bool CanExportReport()
        {
            // The date range is not part of CanExecute; it is checked inside the command and
            // reported in a dialog instead.
            return !IsSubmitting && string.IsNullOrEmpty(EmailError);
        }

        [RelayCommand(CanExecute = nameof(CanExportReport))]
        private async Task ExportReportAsync()
        {
            // Needed because the pre-filled email may never have gone through validation.
            EmailError = ValidateEmail(AccountantEmail);
            if (!string.IsNullOrEmpty(EmailError)) return;

            if (!IsValidDateRange())
            {
                await MaterialDialogHelper.ShowErrorAsync($"Khoảng thời gian không hợp lệ (tối đa {MaxDays} ngày)", "Lỗi");
                return;
            }

            var email = AccountantEmail.Trim();

            var confirmed = await MaterialDialogHelper.ShowConfirmYesNoAsync(
                "Bạn có chắc muốn xuất báo cáo sổ bán hàng không?\n\n" +
                $"Khoảng thời gian: {StartDate:dd/MM/yyyy} — {EndDate:dd/MM/yyyy}" +
                (string.IsNullOrEmpty(email) ? "" : $"\nEmail nhận báo cáo: {email}"),
                "Xác nhận xuất báo cáo",
                "Xác nhận xuất",
                "Hủy");
            // A null result from a dismissed dialog is treated as cancel.
            if (confirmed != true) return;

            IsSubmitting = true;
            try
            {
                var startDateTime = StartDate.Date;
                // Moves the end to 23:59:59.999 of the end day, so the whole last day is included.
                var endDateTime = EndDate.Date.AddDays(1).AddMilliseconds(-1);

                var dto = new ReportInvoiceForUserTaxFormatDto
                {
                    accountantEmail = email,
                    startDate = ReportService.ToJsDateJson(startDateTime),
                    endDate = ReportService.ToJsDateJson(endDateTime),
                };

                var result = await ReportService.SendInvoiceReportTaxFormatAsync(dto);
                if (result)
                {
                    MaterialDialogHelper.ShowSuccessToast("Yêu cầu xuất báo cáo đã được gửi. Hệ thống đang xử lý, vui lòng không gửi lại.", 5000);
                }
                else
                {
                    await MaterialDialogHelper.ShowErrorAsync("Có lỗi xảy ra khi gửi yêu cầu. Vui lòng thử lại sau.", "Lỗi");
                }
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowErrorAsync("Có lỗi xảy ra khi gửi yêu cầu. Vui lòng thử lại sau.", "Lỗi");
            }
            finally
            {
                // Runs even after an exception, so the export button becomes enabled again.
                IsSubmitting = false;
            }
        }
    }
}
