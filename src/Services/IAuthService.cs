/*
 * Supplies an access token string asynchronously.
 */
namespace Ralvelia.Services
{
    public interface IAuthService
    {
        
        Task<string> GetTokenAsync();
    }
}
