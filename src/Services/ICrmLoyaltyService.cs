using Ralvelia.Models;

namespace Ralvelia.Services;

/// <summary>
/// CRM loyalty REST (same bearer token as Refund/OOS via <see cref="IApiCallerService"/> singleton).
/// Paths match Refund/OOS proxy: /v1/crm/merchant/*, /v1/crm/merchant/loyalty-point-*.
/// </summary>
public interface ICrmLoyaltyService
{
    Task<List<CrmLoyaltyPointExchangeDishDto>> GetLoyaltyPointExchangeDishesAvailableAsync();

    /// <summary>
    /// The phone number is the lookup key for both the wallet and its transaction pages.
    /// </summary>
    Task<CrmLoyaltyPointWallet?> FindLoyaltyWalletAsync(string phoneNumber);

    /// <summary>
    /// Results are paged by page number and size.
    /// </summary>
    Task<CrmLoyaltyPointTransactionsPage?> GetLoyaltyPointTransactionsAsync(string phoneNumber, int page, int size);

    /// <summary>Callers must provide idempotency + merchantOrderCode.</summary>
    Task<CrmExchangePointResult> ExchangeLoyaltyPointDishAsync(CrmExchangePointRequest request);
}
