/*
 * Loyalty-point contract keyed by phone number: list exchangeable dishes, look up a wallet, page
 * through its transactions by page and size, and submit an exchange request.
 */
using Ralvelia.Models;

namespace Ralvelia.Services;

public interface ICrmLoyaltyService
{
    Task<List<CrmLoyaltyPointExchangeDishDto>> GetLoyaltyPointExchangeDishesAvailableAsync();
    Task<CrmLoyaltyPointWallet> FindLoyaltyWalletAsync(string phoneNumber);
    Task<CrmLoyaltyPointTransactionsPage> GetLoyaltyPointTransactionsAsync(string phoneNumber, int page, int size);
    Task<CrmExchangePointResult> ExchangeLoyaltyPointDishAsync(CrmExchangePointRequest request);
}
