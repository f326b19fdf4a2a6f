/*
 * Attendance and HR operations for employees, all asynchronous: listing, passcode check, check-in
 * and check-out, corrections, leave, image upload and schedule edits. Lookups here may return
 * null, and write results come back as tuples.
 */
using Ralvelia.Models.Attendance;

namespace Ralvelia.Services
{
    public interface IAttendanceService
    {
        // ── Employee list ──────────────────────────────────────────────
        Task<ActiveEmployeePage> GetActiveEmployeesAsync(int page, int pageSize = 20);

        // ── Passcode verify ────────────────────────────────────────────
        Task<bool> VerifyPasscodeAsync(VerifyPasscodeDto dto);
        Task<EmployeeDetailDto?> GetEmployeeDetailAsync(int employeeId);

        // ── Attendance ─────────────────────────────────────────────────
        Task<AttendanceHistoryResponse?> GetAttendanceHistoryAsync(int employeeId, DateTime selectedDate);
        /// <summary>
        /// Check-out takes the same CheckInDto type as check-in; both return a success flag
        /// together with a record id.
        /// </summary>
        Task<(bool success, int recordId)> CheckInAsync(CheckInDto dto);
        Task<(bool success, int recordId)> CheckOutAsync(CheckInDto dto);
        Task<bool> SubmitAttendanceCorrectionAsync(AttendanceCorrectionRequestDto dto);
        /// <summary>
        /// The employee id is typed object, and the status filter may be null.
        /// </summary>
        Task<AttendanceCorrectionHistoryResponse?> GetAttendanceCorrectionsAsync(object employeeId, string? status, int page, int limit = 20);

        // ── Leave ──────────────────────────────────────────────────────
        Task<(bool success, int requestId, string message)> SubmitLeaveRequestAsync(SubmitLeaveRequestDto dto);

        // ── Images ─────────────────────────────────────────────────────
        Task<string?> UploadCheckinImageAsync(byte[] imageBytes, int employeeId);
        /// <summary>
        /// Paging uses page and limit here, while GetActiveEmployeesAsync uses page and pageSize;
        /// both default the size to 20.
        /// </summary>
        Task<LeaveRequestHistoryResponse?> GetLeaveRequestsAsync(object employeeId, int page, int limit = 20);
        Task<List<EmployeeScheduleDto>?> GetEmployeeSchedulesAsync(int employeeId, int month, int year);
        Task<List<EmployeeShiftDto>?> GetEmployeeShiftsAsync(int employeeId);
        // ── Schedule CRUD ──────────────────────────────────────────────
        Task<(bool success, string message)> SaveEmployeeScheduleAsync(SaveEmployeeScheduleDto dto);
        /// <summary>
        /// Deletion needs the schedule id as a long together with the owning employee id.
        /// </summary>
        Task<bool> DeleteEmployeeScheduleAsync(long scheduleId, int employeeId);
    }
}
