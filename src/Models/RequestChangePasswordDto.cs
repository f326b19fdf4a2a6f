/*
 * Carries the email for a password change request, empty by default.
 */
namespace Ralvelia.Models
{
    public class RequestChangePasswordDto
    {
        public string email { get; set; } = string.Empty;
    }
}
