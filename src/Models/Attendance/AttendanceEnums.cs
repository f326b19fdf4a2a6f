/*
 * Attendance record states and correction-request outcomes, each numbered explicitly starting from
 * zero.
 */
namespace Ralvelia.Models.Attendance
{
    public enum AttendanceRecordStatus
    {
        NORMAL = 0,
        MISSING_CHECKOUT = 1,
        CORRECTED = 2,
        PENDING_CORRECTION = 3
    }

    public enum CorrectionStatus
    {
        PENDING = 0,
        APPROVED = 1,
        REJECTED = 2
    }
}
