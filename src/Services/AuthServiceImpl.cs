using Ralvelia.Actions;
using Ralvelia.State;

namespace Ralvelia.Services
{
    /// <summary>
    /// Implementation of IAuthService that provides token management
    /// </summary>
    public class AuthServiceImpl : IAuthService
    {
        /// <summary>
        /// Get the current authentication token
        /// </summary>
        /// <returns>The authentication token</returns>
        /// <exception cref="InvalidOperationException">Thrown when user is not authenticated or token is missing</exception>
        public Task<string> GetTokenAsync()
        {
            // This throws instead of returning an empty token, so callers such as
            // CrmLoyaltyService must catch the exception.
            var token = GlobalCurrentUserState.Instance.User?.JwtToken;
            if (string.IsNullOrEmpty(token))
            {
                throw new InvalidOperationException("User is not authenticated. Token is missing.");
            }
            return Task.FromResult(token);
        }
    }
}
