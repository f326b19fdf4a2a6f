/*
 * Resto order contract covering the menu, orders, discounts, sales programs, dish and option-group
 * saving, contacts, shifts, expenses and cash top-ups. Most calls return nullable results, and the
 * three save calls return a bool.
 */
using Ralvelia.Models;

namespace Ralvelia.Services;

public interface IDineInService
{
    Task<RestoMenu?> GetMenuAsync();
    Task<RestoOrder?> GetRestoOrderAsync(string orderId);
    /// <summary>
    /// Of the three order saves, V3 returns a MerchantOrder, V3CreateQr returns a RestoOrder, and
    /// V4WithQr returns a MerchantOrder.
    /// </summary>
    Task<MerchantOrder?> SaveRestoOrderV3Async(RestoOrder order);
    Task<RestoOrder?> SaveRestoOrderV3CreateQrAsync(RestoOrder order);
    Task<MerchantOrder?> SaveRestoOrderV4WithQrAsync(RestoOrder order);
    Task<List<MerchantOrder>?> GetDonHangTaiQuanAsync();
    Task<List<MerchantOrder>?> GetKitchenAcceptedOrdersV3Async(bool showReadyOrder, string? sortType = null);
    /// <summary>
    /// Returns a nullable response and a nullable error message together; totalForMinimum and
    /// restoOrderForCheck may be passed as null.
    /// </summary>
    Task<(RestoDiscountCheckResponse? Response, string? ErrorMessage)> CheckDiscountAsync(string discountCode, decimal totalAmount, decimal? totalForMinimum, RestoOrder? restoOrderForCheck);
    Task<List<RestoDiscount>?> GetDiscountsAvailableForPhoneAsync(string phoneNumber);
    Task<bool> SaveRestoDishAsync(RestoDish dish);
    Task<bool> SaveRestoOptionGroupAsync(RestoOptionGroup group);
    Task<List<RestoSalesProgram>?> GetSalesProgramsForOrderAsync(RestoOrder order);
    Task<List<ContactBook>?> QueryContactBooksAsync(string keyword, int page, int size);
    Task<RestoShiftDetailsDto?> GetShiftDetailsAsync();
    Task<RestoShift?> StartShiftAsync(RestoStartShiftRequest request);
    /// <summary>
    /// Closing takes a request and returns the same RestoShiftDetailsDto type that
    /// GetShiftDetailsAsync returns.
    /// </summary>
    Task<RestoShiftDetailsDto?> CloseShiftWithDetailsAsync(RestoCloseShiftRequest request);
    Task<List<RestoExpense>?> GetRestoExpensesAsync();
    Task<bool> SaveRestoCashTopupAsync(RestoCashTopup topup);
}
