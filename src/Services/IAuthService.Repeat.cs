/*
 * Exposes one async method that yields an authentication token string.
 */
using Ralvelia.Navigation;

namespace Ralvelia.Services;

public interface IAuthService
{
    Task<string> GetTokenAsync();
}
