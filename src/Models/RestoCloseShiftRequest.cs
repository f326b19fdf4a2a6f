/*
 * Carries closing-shift details: staff, amounts, an optional money summary, and device info that
 * starts as a new object rather than null.
 */
namespace Ralvelia.Models
{
    public class RestoCloseShiftRequest
    {
        public string closeShiftStaff { get; set; } = string.Empty;
        public double closeShiftAmount { get; set; }
        public double takeHomeAmount { get; set; }
        public string? closeShiftMoneySummary { get; set; }
        public DeviceInfoDto deviceInfo { get; set; } = new DeviceInfoDto();
    }
}
