/*
 * Debt contract: list debts by request, fetch tracking by order id or by phone, and record a
 * payment; every result type is nullable.
 */
using Ralvelia.Models.Debt;

namespace Ralvelia.Services;

public interface IDebtService
{
    Task<DebtListResponse?> GetDebtListAsync(DebtListRequest request);
    Task<DebtTrackingResponse?> GetDebtTrackingByOrderIdAsync(string orderId);
    Task<DebtTrackingResponse?> GetDebtTrackingByPhoneAsync(string phone);
    Task<DebtPaymentResponse?> RecordDebtPaymentAsync(DebtPaymentRequest request);
}
