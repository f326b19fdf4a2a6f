/*
 * Declares the same attendance operations with non-nullable lookup results. Here, check-in and
 * check-out report a status code instead of a record id.
 */
using Ralvelia.Models.Attendance;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ralvelia.Services
{
    public interface IAttendanceService
    {
        Task<ActiveEmployeePage> GetActiveEmployeesAsync(int page, int pageSize = 20);
        Task<bool> VerifyPasscodeAsync(VerifyPasscodeDto dto);
        Task<EmployeeDetailDto> GetEmployeeDetailAsync(int employeeId);
        Task<AttendanceHistoryResponse> GetAttendanceHistoryAsync(int employeeId, DateTime selectedDate);
        /// <summary>
        /// The second tuple item is a status code, not a record id.
        /// </summary>
        Task<(bool Success, int StatusCode)> CheckInAsync(CheckInDto dto);
        Task<(bool Success, int StatusCode)> CheckOutAsync(CheckInDto dto);
        Task<bool> SubmitAttendanceCorrectionAsync(AttendanceCorrectionRequestDto dto);
        Task<AttendanceCorrectionHistoryResponse> GetAttendanceCorrectionsAsync(object employeeId, string status, int page, int limit = 20);
        /// <summary>
        /// Leave submission also returns a nullable raw error JSON string.
        /// </summary>
        Task<(bool Success, int StatusCode, string? RawErrorJson)> SubmitLeaveRequestAsync(SubmitLeaveRequestDto dto);
        Task<string?> UploadCheckinImageAsync(byte[] imageBytes, int employeeId);
        Task<LeaveRequestHistoryResponse> GetLeaveRequestsAsync(object employeeId, int page, int limit = 20);
        Task<List<EmployeeScheduleDto>> GetEmployeeSchedulesAsync(int employeeId, int month, int year);
        Task<List<EmployeeShiftDto>> GetEmployeeShiftsAsync(int employeeId);
        /// <summary>
        /// Schedule save reports failure through a nullable Error string rather than a message.
        /// </summary>
        Task<(bool Success, string? Error)> SaveEmployeeScheduleAsync(SaveEmployeeScheduleDto dto);
        Task<bool> DeleteEmployeeScheduleAsync(long scheduleId, int employeeId);
    }
}
