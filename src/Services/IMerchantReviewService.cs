/*
 * Merchant-written reviews of drivers and of customers, with a parallel set of calls for each.
 * Each set has a search by DTO returning a list, a save returning a nullable review, a delete by
 * string id returning a bool, and a search-all call returning a nullable wrapper DTO.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Ralvelia.Models;

namespace Ralvelia.Services;

public interface IMerchantReviewService
{
    Task<List<DriverReviewFromMerchant>> SearchDriverReviewsAsync(SearchDriverReviewFromMerchantDto dto);
    Task<DriverReviewFromMerchant?> SaveDriverReviewAsync(DriverReviewFromMerchant review);
    Task<bool> DeleteDriverReviewAsync(string reviewId);
    Task<List<CustomerReviewFromMerchant>> SearchCustomerReviewsAsync(SearchCustomerReviewFromMerchantDto dto);
    Task<CustomerReviewFromMerchant?> SaveCustomerReviewAsync(CustomerReviewFromMerchant review);
    Task<bool> DeleteCustomerReviewAsync(string reviewId);
    Task<AllDriverReviewFromMerchantDto?> SearchAllDriverReviewsAsync(SearchAllDriverReviewFromMerchantDto dto);
    Task<AllCustomerReviewFromMerchantDto?> SearchAllCustomerReviewsAsync(SearchAllCustomerReviewFromMerchantDto dto);
}
