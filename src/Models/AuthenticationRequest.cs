/*
 * Login payload carrying credentials and device identity; every field starts as an empty string
 * rather than null.
 */
namespace Ralvelia.Models
{
    public class AuthenticationRequest
    {
        public string username { get; set; } = string.Empty;
        public string password { get; set; } = string.Empty;

        public string deviceId { get; set; } = string.Empty;
        public string deviceName { get; set; } = string.Empty;
        public string deviceModel { get; set; } = string.Empty;
        public string deviceType { get; set; } = string.Empty;
    }
}
