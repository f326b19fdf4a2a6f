using System.Collections.Generic;
using System.Threading.Tasks;
using Ralvelia.Models;

namespace Ralvelia.Services
{
    /// <summary>
    /// Service for CRM Management APIs
    /// </summary>
    public interface ICrmManagementService
    {
        /// <summary>List customers that ordered within a date range (spec §6.6).</summary>
        Task<CrmResult<List<CrmCustomerReportItem>>> ReportCustomersAsync(
            System.DateTime from, System.DateTime to, string phone, int offset,
            int? fromOrderCount, int? toOrderCount);

        /// <summary>List customers that have not ordered recently (spec §6.5).</summary>
        Task<CrmResult<List<CrmCustomerReportItem>>> ReportInactiveCustomersAsync(
            int daysNotOrdered, string phone, int offset,
            int? fromOrderCount, int? toOrderCount);

        /// <summary>New vs returning customer counts in a date range (spec §6.8).</summary>
        Task<CrmResult<CrmCustomerCountSummary>> ReportCustomerCountAsync(System.DateTime from, System.DateTime to);

        /// <summary>Current ZaloOA debt of the merchant (spec §6.1).</summary>
        Task<CrmResult<UserAccountCredit>> GetCurrentCreditAsync();

        /// <summary>ZaloOA debt transaction history (spec §6.2) — Spring Data page.</summary>
        Task<CrmResult<CrmSpringPage<UserAccountCreditTransaction>>> GetCreditTransactionsAsync(
            System.DateTime from, System.DateTime to, int page);

        /// <summary>ZaloOA SMS history (spec §6.12) — Spring Data page.</summary>
        Task<CrmResult<CrmSpringPage<CrmZaloOaMessage>>> GetZaloMessagesAsync(
            System.DateTime from, System.DateTime to, int page);

        /// <summary>Loyalty tier rules for the merchant (spec §6.19).</summary>
        Task<CrmResult<CrmLoyaltyPointConfiguration>> GetLoyaltyConfigurationAsync();

        /// <summary>Save the loyalty tier rules (spec §6.20).</summary>
        Task<CrmResult<bool>> SaveLoyaltyConfigurationAsync(CrmLoyaltyPointConfiguration config);

        /// <summary>Find a customer's loyalty wallet by phone (spec §6.15).</summary>
        Task<CrmResult<CrmLoyaltyPointWallet>> FindLoyaltyWalletAsync(string phone);

        /// <summary>A customer's loyalty point transaction history (spec §6.14).</summary>
        Task<CrmResult<CrmLoyaltyPointTransactionsPage>> GetLoyaltyTransactionsAsync(string phone, int page);

        /// <summary>Point-exchange programs of the merchant (spec §6.16).</summary>
        Task<CrmResult<List<CrmLoyaltyPointExchangeDishDto>>> GetExchangeProgramsAsync();

        /// <summary>Show/hide a program in the resto cart (spec §6.17).</summary>
        Task<CrmResult<bool>> MarkExchangeProgramAvailableAsync(long id, bool available);

        /// <summary>Create a program (id == null) or update one (spec §6.18).</summary>
        Task<CrmResult<bool>> SaveExchangeProgramAsync(CrmSaveExchangeProgramRequest request);

        /// <summary>Delete a program (spec §6.21).</summary>
        Task<CrmResult<bool>> DeleteExchangeProgramAsync(long id);

        /// <summary>The menu a program can pay with: resto categories (service code 10) that are enabled and hold at least one active menu-order dish (spec §6.17).
        /// This is the desktop app's "loai hang hoa" (price-class) list.</summary>
        Task<CrmResult<List<RestoCategoryDishes>>> GetMenuAsync();
    }
}
