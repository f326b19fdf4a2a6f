/*
 * CRM management contract in which every result is wrapped in CrmResult. It covers customer
 * reports, account credit, Zalo OA messages, the loyalty configuration and wallets, exchange
 * programs, and the menu.
 */
using Ralvelia.Models;

namespace Ralvelia.Services;

public interface ICrmManagementService
{
    /// <summary>
    /// Filters by phone and by an order-count range whose bounds are each optional, and pages by an
    /// offset rather than a page number.
    /// </summary>
    Task<CrmResult<List<CrmCustomerReportItem>>> ReportCustomersAsync(DateTime from, DateTime to, string phone, int offset, int? fromOrderCount, int? toOrderCount);
    /// <summary>
    /// Takes the same filters as the date-range report, but takes a day count without orders in
    /// place of the from and to dates.
    /// </summary>
    Task<CrmResult<List<CrmCustomerReportItem>>> ReportInactiveCustomersAsync(int daysNotOrdered, string phone, int offset, int? fromOrderCount, int? toOrderCount);
    Task<CrmResult<CrmCustomerCountSummary>> ReportCustomerCountAsync(DateTime from, DateTime to);
    Task<CrmResult<UserAccountCredit>> GetCurrentCreditAsync();
    /// <summary>
    /// Credit transactions and Zalo messages return CrmSpringPage results addressed by page number,
    /// unlike the offset used by the reports.
    /// </summary>
    Task<CrmResult<CrmSpringPage<UserAccountCreditTransaction>>> GetCreditTransactionsAsync(DateTime from, DateTime to, int page);
    Task<CrmResult<CrmSpringPage<CrmZaloOaMessage>>> GetZaloMessagesAsync(DateTime from, DateTime to, int page);
    Task<CrmResult<CrmLoyaltyPointConfiguration>> GetLoyaltyConfigurationAsync();
    Task<CrmResult<bool>> SaveLoyaltyConfigurationAsync(CrmLoyaltyPointConfiguration config);
    Task<CrmResult<CrmLoyaltyPointWallet>> FindLoyaltyWalletAsync(string phone);
    /// <summary>
    /// Takes a page but no size, whereas ICrmLoyaltyService.GetLoyaltyPointTransactionsAsync takes
    /// both.
    /// </summary>
    Task<CrmResult<CrmLoyaltyPointTransactionsPage>> GetLoyaltyTransactionsAsync(string phone, int page);
    Task<CrmResult<List<CrmLoyaltyPointExchangeDishDto>>> GetExchangeProgramsAsync();
    Task<CrmResult<bool>> MarkExchangeProgramAvailableAsync(long id, bool available);
    Task<CrmResult<bool>> SaveExchangeProgramAsync(CrmSaveExchangeProgramRequest request);
    Task<CrmResult<bool>> DeleteExchangeProgramAsync(long id);
    Task<CrmResult<List<RestoCategoryDishes>>> GetMenuAsync();
}
