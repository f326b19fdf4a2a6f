/*
 * Holds admin PIN payloads: one PIN for verifying, and current password, current PIN and new PIN
 * for a change.
 */
namespace Ralvelia.Models
{
    public class VerifyAdminPinCodeDto
    {
        public string adminPinCode { get; set; } = string.Empty;
    }

    public class ChangeAdminPinCodeDto
    {
        public string currentPassword { get; set; } = string.Empty;
        public string currentAdminPinCode { get; set; } = string.Empty;
        public string newAdminPinCode { get; set; } = string.Empty;
    }
}
