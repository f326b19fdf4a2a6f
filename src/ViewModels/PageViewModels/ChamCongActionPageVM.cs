/*
 * Backs a page for checking one employee in or out and for browsing and correcting that employee's
 * attendance history one day at a time. The constructor stores the employee detail and passcode
 * and starts a background location fetch; the coordinates, if it succeeds, go with a later check
 * request. Changing SelectedDate raises change notifications for every date-derived property and
 * reloads Records through the attendance service. Submitting uploads a webcam photo when one is
 * required or was taken, then sends a check-in or check-out depending on whether the employee has
 * an open check-in, and on success refreshes the parent page and navigates back. Correction
 * dialogs send correction requests and reload the day's history on success.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Ralvelia.Models.Attendance;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Windows.Devices.Geolocation;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class ChamCongActionPageVM : ObservableObject
    {
        private readonly IAttendanceService _attendanceService;
        private readonly IPageNavigationService _nav;

        /// <summary>
        /// Read from the global user state on every access; a null flag counts as false, so a photo
        /// is then required before a check request is sent.
        /// </summary>
        private static bool IsTurnOffHrmImageCheck =>
            GlobalCurrentUserState.Instance.IsTurnOffHrmImageCheck ?? false;
        /// <summary>
        /// Refreshed after a successful check and handed on to the schedule page.
        /// </summary>
        private readonly ChiTietNhanVienPageVM _parentVM;
        /// <summary>
        /// The PIN verified on the detail page, sent with check-in/out; null when the signed-in
        /// user skipped verification, so no PIN is sent.
        /// </summary>
        private readonly string? _passcode;

        [ObservableProperty]
        private EmployeeDetailDto employeeDetail;

        [ObservableProperty]
        private DateTime selectedDate = DateTime.Today;

        [ObservableProperty]
        private bool isLoadingHistory;

        [ObservableProperty]
        private bool isSubmitting;

        /// <summary>
        /// The attribute makes each assignment also raise HasCapturedImage, which has no backing
        /// field of its own.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasCapturedImage))]
        private byte[] capturedImageBytes;

        [ObservableProperty]
        private ImageSource capturedImagePreview;

        [ObservableProperty]
        private string note = "";

        /// <summary>
        /// Written only by PrefetchCoordsAsync and read at submit time. It stays null if access is
        /// denied, the fetch fails or it has not finished yet, and the request then carries no
        /// location.
        /// </summary>
        private (double lat, double lng)? _coords;

        public ObservableCollection<AttendanceRecordDto> Records { get; } = new();

        /// <summary>
        /// Number of days back from today, inclusive, that can still be corrected.
        /// </summary>
        private const int CORRECTION_WINDOW_DAYS = 7;

        public bool HasCapturedImage => CapturedImageBytes != null;

        public string EmployeeName => EmployeeDetail?.Name ?? "";
        /// <summary>
        /// Takes the first character of the name in upper case, or "?" when there is no detail or
        /// the name is empty.
        /// </summary>
        public string AvatarInitial => !string.IsNullOrEmpty(EmployeeName) ? EmployeeName[0].ToString().ToUpper() : "?";
        public string AvatarUrl => EmployeeDetail?.AvatarPresignedUrl;

        /// <summary>
        /// An open check-in means the next action is a check-out; a missing detail or status falls
        /// back to check-in. SubmitCheck reads this once before any await.
        /// </summary>
        public bool IsCheckOut => EmployeeDetail?.AttendanceStatus?.HasOpenCheckIn ?? false;

        public string ActionButtonText => IsCheckOut ? "Check-out" : "Check-in";

        public string ActionDescription => IsCheckOut
            ? "Kết thúc ca làm cho nhân viên"
            : "Bắt đầu ca làm cho nhân viên";

        public string StatusText
        {
            get
            {
                var a = EmployeeDetail?.AttendanceStatus;
                if (a == null) return "";

                // An open check-in whose time is empty falls through to the not-yet-checked-in
                // text.
                if (a.HasOpenCheckIn && !string.IsNullOrEmpty(a.CheckInTime))
                {
                    var t = AttendanceTimeUtils.FmtClockWithDate(a.CheckInTime);
                    return $"Đang trong ca · vào lúc {t}";
                }
                return "Chưa vào ca hôm nay";
            }
        }

        public string TodayShiftText
        {
            get
            {
                if (EmployeeDetail == null) return "";
                // Only shifts marked as working count; if several remain, only the first is shown,
                // with a default label when its name is null.
                var shifts = EmployeeDetail.GetTodayShifts()
                    .Where(s => s.IsWorkingToday)
                    .ToList();

                if (shifts.Count == 0) return "Hôm nay là ngày nghỉ";

                var primary = shifts[0];
                return $"{primary.ShiftName ?? "Ca làm"}: {primary.StartTime} – {primary.EndTime}";
            }
        }

        // Date navigation properties
        public bool IsToday => SelectedDate.Date == DateTime.Today;
        /// <summary>
        /// Strictly earlier than today, so NextDay can never move the date past today.
        /// </summary>
        public bool CanGoNext => SelectedDate.Date < DateTime.Today;

        public bool CanEditRecords
        {
            get
            {
                // Days from the selected date up to today. If the selected day is 7 days ago,
                // diffDays is 7 and editing is allowed; at 8 days it is false. A future date gives
                // a negative value and is also false, and today gives 0 and is true.
                var diffDays = (DateTime.Today - SelectedDate.Date).TotalDays;
                return diffDays >= 0 && diffDays <= CORRECTION_WINDOW_DAYS;
            }
        }

        /// <summary>
        /// Limits makeup records to past days inside the window, from yesterday back to 7 days ago.
        /// </summary>
        public bool CanCreateMakeup => !IsToday && CanEditRecords;

        // Makeup button visibility (show when in correction window)
        public bool ShowMakeupButton => CanCreateMakeup && !IsLoadingHistory;

        // Formatted date text
        public string SelectedDateText
        {
            get
            {
                // Takes the weekday name from the vi-VN culture and uppercases its first
                // character; the numeric date comes from a separate format string.
                var culture = new CultureInfo("vi-VN");
                var dayOfWeek = SelectedDate.ToString("dddd", culture);
                dayOfWeek = char.ToUpper(dayOfWeek[0]) + dayOfWeek.Substring(1);
                var dateStr = SelectedDate.ToString("dd/MM/yyyy");
                return $"{dayOfWeek}, {dateStr}";
            }
        }

        // Empty state (show "Chưa có lịch sử" ONLY when loaded but no records)
        public bool ShowEmpty => !IsLoadingHistory && Records.Count == 0;

        public ChamCongActionPageVM(
            IAttendanceService attendanceService,
            IPageNavigationService nav,
            EmployeeDetailDto employeeDetail,
            string passcode,
            ChiTietNhanVienPageVM parentVM)
        {
            _attendanceService = attendanceService;
            _nav = nav;
            _parentVM = parentVM;
            // The sentinel passcode means verification was skipped, so it becomes null and no PIN
            // is sent.
            _passcode = passcode == ChiTietNhanVienPageVM.AutoVerifiedPasscode ? null : passcode;
            EmployeeDetail = employeeDetail;
            // Not awaited; the method catches its own exceptions, so a failure only leaves _coords
            // null.
            _ = PrefetchCoordsAsync();
        }

        private async Task PrefetchCoordsAsync()
        {
            try
            {
                var geoStatus = await Geolocator.RequestAccessAsync();
                if (geoStatus != GeolocationAccessStatus.Allowed) return;

                // A cached position up to a day old is accepted, and the fetch gives up after 8
                // seconds.
                var locator = new Geolocator { DesiredAccuracy = PositionAccuracy.Default };
                var position = await locator.GetGeopositionAsync(
                    maximumAge: TimeSpan.FromDays(1),
                    timeout: TimeSpan.FromSeconds(8)).AsTask();

                var pos = position.Coordinate.Point.Position;
                _coords = (pos.Latitude, pos.Longitude);
            }
            catch { /* GPS optional — fail silently */ }
        }

        /// <summary>
        /// Called on every date change without cancellation, so overlapping loads can finish out of
        /// order. A load whose date is no longer the selected one is not shown, so Records always
        /// holds the selected day.
        /// </summary>
        public async Task LoadHistoryAsync()
        {
            IsLoadingHistory = true;
            try
            {
                int employeeId = EmployeeDetail.GetEmployeeIdInt();
                // The date is captured before the await so it can be compared with SelectedDate
                // after the response arrives.
                var date = SelectedDate;
                var response = await _attendanceService.GetAttendanceHistoryAsync(
                    employeeId,
                    date);

                if (date != SelectedDate) return;
                ShowRecords(response);
            }
            catch (Exception)
            {
                // Load failed - keep loading state false
            }
            finally
            {
                IsLoadingHistory = false;
            }
        }

        private void ShowRecords(AttendanceHistoryResponse? response)
        {
            // Runs on the UI thread because the view is bound to Records. ShowEmpty is raised by
            // hand since changes to Records.Count do not notify it.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Records.Clear();
                if (response?.Records != null)
                {
                    foreach (var r in response.Records)
                    {
                        Records.Add(r);
                    }
                }
                OnPropertyChanged(nameof(ShowEmpty));
            });
        }

        // Date navigation commands
        [RelayCommand]
        private void PrevDay()
        {
            // No lower bound. Each change goes through OnSelectedDateChanged, which reloads
            // history.
            SelectedDate = SelectedDate.AddDays(-1);
        }

        [RelayCommand]
        private void NextDay()
        {
            // Same check as CanGoNext, so calling the command on today does nothing.
            if (CanGoNext)
                SelectedDate = SelectedDate.AddDays(1);
        }

        [RelayCommand]
        private void GoToday()
        {
            SelectedDate = DateTime.Today;
        }

        // Trigger history reload when date changes
        partial void OnSelectedDateChanged(DateTime value)
        {
            // These properties are computed from SelectedDate and have no fields, so the view only
            // sees their new values through these calls. The reload is then started without
            // awaiting.
            OnPropertyChanged(nameof(IsToday));
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(CanEditRecords));
            OnPropertyChanged(nameof(CanCreateMakeup));
            OnPropertyChanged(nameof(ShowMakeupButton));
            OnPropertyChanged(nameof(SelectedDateText));
            _ = LoadHistoryAsync();
        }

        // Notify ShowMakeupButton when IsLoadingHistory changes
        partial void OnIsLoadingHistoryChanged(bool value)
        {
            // Both properties read IsLoadingHistory, so they must be re-raised whenever it flips.
            OnPropertyChanged(nameof(ShowMakeupButton));
            OnPropertyChanged(nameof(ShowEmpty));
        }

        /// <summary>
        /// ShowDialog is modal, so this returns after the window closes. It yields bytes only when
        /// the dialog result is true, and null on cancel or on an exception, after showing the
        /// camera error.
        /// </summary>
        private static async Task<byte[]> OpenWebcamDialogAsync()
        {
            try
            {
                var dialog = new Views.Dialogs.WebcamCaptureWindow
                {
                    Owner = Application.Current.MainWindow
                };
                bool? result = dialog.ShowDialog();
                return result == true ? dialog.CapturedImageBytes : null;
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowErrorAsync("Không thể mở camera. Vui lòng kiểm tra lại.", "Lỗi camera");
                return null;
            }
        }

        [RelayCommand]
        private async Task CapturePhoto()
        {
            // IsSubmitting acts as the shared busy flag; a capture during a submit is ignored.
            if (IsSubmitting) return;

            byte[] bytes = await OpenWebcamDialogAsync();
            if (bytes == null) return;

            // Build preview image from raw bytes
            var preview = new System.Windows.Media.Imaging.BitmapImage();
            // OnLoad decodes the whole image at EndInit, so the MemoryStream need not stay open.
            // Freeze makes the bitmap immutable so it can be shared with the view.
            preview.BeginInit();
            preview.StreamSource = new MemoryStream(bytes);
            preview.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            preview.EndInit();
            preview.Freeze();

            CapturedImageBytes = bytes; // triggers HasCapturedImage = true via [NotifyPropertyChangedFor]
            CapturedImagePreview = preview;
        }

        [RelayCommand]
        private async Task SubmitCheck()
        {
            if (IsSubmitting) return;

            // A photo already taken is reused. With none, the webcam opens only when the image
            // check is on, and cancelling it returns before IsSubmitting is set. With the check
            // off and no photo, bytes stays null and imageKey stays empty.
            byte[] bytes = CapturedImageBytes;
            if (bytes == null && !IsTurnOffHrmImageCheck)
            {
                bytes = await OpenWebcamDialogAsync();
                if (bytes == null) return;
            }

            IsSubmitting = true;
            bool isCheckOut = IsCheckOut;
            // Set on success so the finally block leaves IsSubmitting true while the page is being
            // left, keeping the buttons disabled.
            bool navigatingBack = false;

            try
            {
                string imageKey = "";
                if (bytes != null)
                {
                    var uploadedKey = await _attendanceService.UploadCheckinImageAsync(bytes, EmployeeDetail.GetEmployeeIdInt());
                    // A null key is treated as a failed upload; no check request is sent, and the
                    // finally block clears IsSubmitting.
                    if (uploadedKey == null)
                    {
                        await MaterialDialogHelper.ShowErrorAsync("Không thể hoàn tất. Thử lại.", "Lỗi");
                        return;
                    }
                    imageKey = uploadedKey;
                }

                var body = new CheckInDto
                {
                    EmployeeId = EmployeeDetail.GetEmployeeIdInt(),
                    Passcode = _passcode,
                    ImageKey = imageKey,
                };

                // The property pattern matches only when the nullable tuple has a value and binds
                // it to c.
                if (_coords is { } c)
                {
                    body.Latitude = c.lat;
                    body.Longitude = c.lng;
                }

                bool ok;
                int statusCode;

                if (isCheckOut)
                {
                    (ok, statusCode) = await _attendanceService.CheckOutAsync(body);
                }
                else
                {
                    (ok, statusCode) = await _attendanceService.CheckInAsync(body);
                }

                if (ok)
                {
                    MaterialDialogHelper.ShowSuccessToast(
                        isCheckOut ? "Check-out thành công" : "Check-in thành công", 5000);

                    navigatingBack = true;
                    // Waits 1.2 seconds after the toast before refreshing the parent and going
                    // back.
                    await Task.Delay(1200);
                    _parentVM.RefreshDetailAsync();
                    // If there is no page to go back to, navigatingBack is cleared so the finally
                    // block re-enables the page.
                    if (_nav.CanGoBack)
                        _nav.GoBack();
                    else
                        navigatingBack = false; // nowhere to go back to, reset state
                    return;
                }

                // Domain-specific error messages
                string msg;
                // Maps the service's status code to a message. For example, a 409 gives the
                // already-checked-in message, while any code not listed, such as 500, gives the
                // generic retry message.
                switch (statusCode)
                {
                    case 401:
                        msg = "Mã passcode không đúng. Vui lòng nhập lại.";
                        break;
                    case 409:
                        msg = "Bạn đã check-in rồi. Hãy check-out trước.";
                        break;
                    case 400:
                        msg = "Chưa có check-in hôm nay.";
                        break;
                    case 403:
                        msg = "Không có quyền thao tác.";
                        break;
                    default:
                        msg = "Không thể hoàn tất. Thử lại.";
                        break;
                }

                await MaterialDialogHelper.ShowErrorAsync(msg, "Lỗi");
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowErrorAsync("Không thể hoàn tất. Thử lại.", "Lỗi");
            }
            finally
            {
                if (!navigatingBack)
                    IsSubmitting = false;
            }
        }

        [RelayCommand]
        private async Task RequestCorrection(AttendanceRecordDto record)
        {
            // A null record is ignored here; CreateMakeup passes null deliberately to ask for a
            // new record instead.
            if (record == null) return;
            await OpenCorrectionDialogAsync(record);
        }

        [RelayCommand]
        private async Task CreateMakeup()
        {
            // Ensure button is disabled when not in window
            if (!CanCreateMakeup) return;
            // Null tells the dialog and the request that this creates a record rather than
            // correcting one.
            await OpenCorrectionDialogAsync(null);
        }

        private async Task OpenCorrectionDialogAsync(AttendanceRecordDto record)
        {
            // The dialog gets the record (null for makeup), the selected day and the day's current
            // records.
            var dlg = new Views.Dialogs.CorrectionInputWindow(record, SelectedDate, Records)
            {
                Owner = Application.Current.MainWindow
            };

            bool? result = dlg.ShowDialog();
            // Anything but an explicit true, including closing the window, sends nothing.
            if (result != true) return;

            IsSubmitting = true;

            // Read once, so the request flag and the success toast text always match.
            bool skipApproval = Helper.CanSkipEmployeeApproval();

            try
            {
                var correctionDto = new AttendanceCorrectionRequestDto
                {
                    AttendanceRecordId = record?.Id?.ToString(),
                    EmployeeId = EmployeeDetail.GetEmployeeIdInt().ToString(),
                    CorrectedCheckInTime = dlg.CorrectedCheckIn,
                    CorrectedCheckOutTime = dlg.CorrectedCheckOut,
                    Reason = dlg.Reason,
                    SkipApproval = skipApproval,
                };

                bool success = await _attendanceService.SubmitAttendanceCorrectionAsync(correctionDto);

                if (success)
                {
                    MaterialDialogHelper.ShowSuccessToast(skipApproval ? "Đã cập nhật chấm công" : "Đã gửi yêu cầu · chờ quản lý duyệt", 5000);
                    // Reloads the selected day so Records shows the result of the correction.
                    await LoadHistoryAsync();
                }
                else
                {
                    await MaterialDialogHelper.ShowErrorAsync("Không thể gửi yêu cầu. Thử lại.", "Lỗi");
                }
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowErrorAsync("Không thể gửi yêu cầu. Thử lại.", "Lỗi");
            }
            finally
            {
                IsSubmitting = false;
            }
        }

        [RelayCommand]
        private void NavigateToLichLamViec()
        {
            // With no service provider, nothing happens; GetRequiredService itself throws if the
            // page is not registered.
            var page = App.ServiceProvider?.GetRequiredService<Views.Pages.LichLamViecPage>();
            if (page != null)
            {
                page.Initialize(EmployeeDetail, _parentVM);
                _nav.NavigateTo(page);
            }
        }

        [RelayCommand]
        private void NavigateToLichSuChinhSua()
        {
            var page = App.ServiceProvider?.GetRequiredService<Views.Pages.LichSuChinhSuaChamCongPage>();
            if (page != null)
            {
                // This page is given the navigation service, while the schedule page above gets
                // the parent view model instead.
                page.Initialize(_nav, EmployeeDetail);
                _nav.NavigateTo(page);
            }
        }
    }
}
