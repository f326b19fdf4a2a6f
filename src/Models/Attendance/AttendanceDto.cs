/*
 * Status values for attendance records and for their correction requests.
 */
namespace Ralvelia.Models.Attendance;
public enum AttendanceRecordStatus
{
    NORMAL,
    MISSING_CHECKOUT,
    CORRECTED,
    PENDING_CORRECTION
}

public enum CorrectionStatus
{
    PENDING,
    APPROVED,
    REJECTED
}
