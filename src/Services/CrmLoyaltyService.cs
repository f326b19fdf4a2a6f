/*
 * Calls the CRM loyalty endpoints: dishes available for point exchange, wallet lookup by phone
 * number, paged point transactions, and exchanging points for a dish. Each call asks IAuthService
 * for a bearer token and sends its request through ApiClient. The URL is built from the trimmed C2
 * base, a fixed path and a fresh Helper.getEncryptedPlaintext segment. Any failure comes back as
 * null, including a blank phone number, an unsuccessful response, or an exception such as the
 * missing-token error AuthServiceImpl throws.
 */
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Utils;

namespace Ralvelia.Services
{
    /// <summary>
    /// Merchant-initiated CRM loyalty API.
    /// </summary>
    public class CrmLoyaltyService : ICrmLoyaltyService
    {
        private readonly IAuthService _authService;
        private readonly string _baseC2;

        public CrmLoyaltyService(IAuthService authService)
        {
            _authService = authService;
            // A trailing slash on the configured base is removed, so joining with "/crm_mgnt/..."
            // leaves a single slash.
            _baseC2 = AppConfig.ServerC2BaseUrl.TrimEnd('/');
        }

        /// <summary>
        /// A new header map is built per request, carrying only the bearer token.
        /// </summary>
        private static Dictionary<string, string> AuthHeaders(string token)
        {
            return new Dictionary<string, string>
            {
                { "Authorization", $"Bearer {token}" }
            };
        }

        public async Task<List<CrmLoyaltyPointExchangeDishDto>?> GetLoyaltyPointExchangeDishesAvailableAsync()
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                var encryptedPlaintext = Helper.getEncryptedPlaintext();
                var url = $"{_baseC2}/crm_mgnt/v1/crm_loyalty_point_exchange_dishes_available/{encryptedPlaintext}";
                var api = await ApiClient.GetAsync<List<CrmLoyaltyPointExchangeDishDto>>(url, AuthHeaders(token));
                // Null covers unsuccessful responses and exceptions alike, and a successful
                // response may still carry null Data, so null alone does not tell these cases
                // apart.
                return api.Success ? api.Data : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<CrmLoyaltyPointWallet?> FindLoyaltyWalletAsync(string phoneNumber)
        {
            try
            {
                // A blank phone number returns null before any token is requested or any request
                // is sent.
                if (string.IsNullOrWhiteSpace(phoneNumber))
                {
                    return null;
                }

                var token = await _authService.GetTokenAsync();
                var encryptedPlaintext = Helper.getEncryptedPlaintext();
                var url = $"{_baseC2}/crm_mgnt/v1/find_loyalty_wallet/{encryptedPlaintext}";
                var body = new CrmLoyaltyPointWalletRequest { PhoneNumber = phoneNumber };
                var api = await ApiClient.PostAsync<CrmLoyaltyPointWalletRequest, CrmLoyaltyPointWallet>(url, body, AuthHeaders(token));
                return api.Success ? api.Data : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<CrmLoyaltyPointTransactionsPage?> GetLoyaltyPointTransactionsAsync(string phoneNumber, int page, int size)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(phoneNumber))
                {
                    return null;
                }

                var token = await _authService.GetTokenAsync();
                var encryptedPlaintext = Helper.getEncryptedPlaintext();
                var url = $"{_baseC2}/crm_mgnt/v1/loyalty_point_transactions/{encryptedPlaintext}";
                // Page and size are passed to the server unchanged, with no range check here.
                var body = new CrmLoyaltyPointTransactionsRequest
                {
                    PhoneNumber = phoneNumber,
                    Page = page,
                    Size = size
                };
                var api = await ApiClient.PostAsync<CrmLoyaltyPointTransactionsRequest, CrmLoyaltyPointTransactionsPage>(url, body, AuthHeaders(token));
                return api.Success ? api.Data : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<CrmExchangePointResult?> ExchangeLoyaltyPointDishAsync(CrmExchangePointRequest request)
        {
            try
            {
                var token = await _authService.GetTokenAsync();
                var encryptedPlaintext = Helper.getEncryptedPlaintext();
                var url = $"{_baseC2}/crm_mgnt/v1/exchange_loyalty_point_dish/{encryptedPlaintext}";
                // The request object is posted as given, with no checks on its fields before
                // sending.
                var api = await ApiClient.PostAsync<CrmExchangePointRequest, CrmExchangePointResult>(url, request, AuthHeaders(token));
                return api.Success ? api.Data : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
