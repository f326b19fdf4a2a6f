/*
 * Declares the asynchronous contract for order work: loading accepted, future, just-canceled and
 * past orders, moving orders through ready, complete, canceled, prepaid and payment-change states,
 * delivery quotes and bookings, address lookup, QR payment codes, and kitchen and food-app
 * readiness updates. Every member returns a Task, so callers await each result. Many results are
 * nullable, so callers must handle a missing order, DTO or store. Several queries come as a plain
 * form and a WithPrefetch form that also takes a prefetch request object.
 */
using Ralvelia.Models;

namespace Ralvelia.Services;

public interface IOrderService
{
    /// <summary>
    /// forcingSfLoad is optional and false when omitted. GetFutureOrdersAsync takes the same flag.
    /// </summary>
    Task<List<MerchantOrder>> GetAcceptedOrdersAsync(bool forcingSfLoad = false);
    Task<List<MerchantOrder>> GetAcceptedOrdersWithPrefetchAsync(MerchantFutureRequest prefetchSpfOrder);
    Task<MerchantFutureOrderDto?> GetFutureOrdersAsync(bool forcingSfLoad = false);

    /// <summary>
    /// The prefetch request is nullable here, while GetAcceptedOrdersWithPrefetchAsync requires
    /// one.
    /// </summary>
    Task<MerchantFutureOrderDto?> GetFutureOrdersWithPrefetchAsync(
        MerchantFutureRequest? prefetchSpfOrder
    );

    Task<List<MerchantOrder>> GetJustCanceledOrdersAsync();
    Task<bool> MarkOrderReadyAsync(MerchantOrder order);
    Task<bool> MarkCanceledNotifiedAsync(string orderId);
    Task<bool> ApproveWebOrderAsync(string orderId);
    /// <summary>
    /// Takes the connector index as an int plus an explicit orderSource, while the three per-source
    /// lookups below take the connector index as a string.
    /// </summary>
    Task<MerchantOrder?> GetOrderDetailsAsync(string orderId, string orderSource,int connectorIdx);
    Task<MerchantOrder?> GetSpfOrderDetailsAsMerchantOrderAsync(string orderKey, string connectorIdx);
    Task<MerchantOrder?> GetShopeeOrderDetailsAsMerchantOrderAsync(string orderKey, string connectorIdx);
    Task<MerchantOrder?> GetTiktokOrderDetailsAsMerchantOrderAsync(string orderKey, string connectorIdx);
    /// <summary>
    /// selectedDate is optional and null when omitted. The implementation decides which date a null
    /// stands for.
    /// </summary>
    Task<MerchantOrderHistoryDto?> GetOrderHistoryWithPrefetchAsync(
        MerchantPrefetchOrder prefetchOrder,
        DateTime? selectedDate = null
    );

    Task<MerchantOrderHistoryDto?> GetOrderHistoryAsync(DateTime? selectedDate = null);
    Task<RestoMarkOrderCompleteResponse?> MarkOrderCompleteAsync(RestoOrderCompleteRequest request);
    Task<bool> RestoMarkCompleteAsync(RestoOrderCompleteRequest request);
    Task<bool> CancelRestoOrderAsync(string orderId, string cancelReason);
    Task<bool> CancelCompletedRestoOrderAsync(string orderId, string cancelReason);
    Task<bool> ChangeRestoPaymentMethodAsync(string orderId, RestoOrderChangePaymentTypeDto request);
    Task<RestoMarkOrderCompleteResponse?> MoveCompleteOrderToHistoryAsync(string orderId);
    Task<string> GenerateVietQrCodeAsync(string orderId, decimal amount, bool isHoTroAccount);

    Task<string> GenerateDynamicQrCodeAsync(
        RestoOrderCompleteRequest request
    );

    Task<MerchantOrder?> GetOrderPaymentStatusAsync(string orderId);
    Task<MerchantOrder?> MarkPrepaidAsync(RestoOrderPrepaidRequest request);
    /// <summary>
    /// This is the only member returning a MerchantOrder whose result is declared non-nullable.
    /// </summary>
    Task<MerchantOrder> CancelDeliveryPartnerAsync(MerchantOrder order);
    Task<MerchantOrder?> KDeliveryChangeStatusAsync(string orderId, int statusCode,string connectorIdx);
    Task<MerchantOrder?> KDeliveryCancelAsync(string orderId, string connectorIdx);
    Task<RestoOrderDeliveryInfo?> GetRestoOrderDeliveryInfoAsync(MerchantOrder order);
    Task<List<DeliveryPartnerDiscountDto>> GetDeliveryDiscountsAsync();
    /// <summary>
    /// The same GrabExpressQuoteRequest type is also taken by CreateDeliveryAsync and
    /// CreateOnlineOrderDeliveryAsync.
    /// </summary>
    Task<GrabExpressQuoteResponse> GetDeliveryQuoteAsync(GrabExpressQuoteRequest request);
    Task<MerchantOrder?> CreateDeliveryAsync(
        string restoOrderId,
        GrabExpressQuoteRequest request
    );

    /// <summary>
    /// The online-order variants identify the order by sourceWithOrderId and return only the
    /// delivery partner record. CreateDeliveryAsync and UpdateDeliveryAsync take a resto order id
    /// and return the whole order.
    /// </summary>
    Task<MerchantOrderDeliveryPartner?> CreateOnlineOrderDeliveryAsync(
        string sourceWithOrderId,
        GrabExpressQuoteRequest request
    );

    Task<RestoStore?> GetRestoStoreAsync();

    Task<MerchantOrder?> UpdateDeliveryAsync(string orderId, string deliveryId);

    Task<MerchantOrderDeliveryPartner?> UpdateOnlineOrderDeliveryAsync(
        string sourceWithOrderId,
        string deliveryId
    );

    /// <summary>
    /// The result may be null as well as an empty list. GetAddressDetailsAsync takes an AddressPoi,
    /// the same type this list holds.
    /// </summary>
    Task<List<AddressPoi>?> FindAddressAsync(string keyword);
    Task<AddressPoi?> GetAddressDetailsAsync(AddressPoi poi);
    Task<bool> UpdateCustomerInfoAsync(string orderId, string customerName, string customerPhone, string orderSource);
    Task<List<RestoFormulaDishDto>?> QueryDishFormulaAsync(RestoFormulaDishRequest request);
    Task<MerchantOrder?> CombineOrdersV2Async(CombineRestoOrderV2Dto request);
    Task<RestoMarkOrderCompleteResponse?> RestoMarkDishesReadyAsync(RestoOrderDishReadyRequest request);
    Task<RestoMarkOrderCompleteResponse?> KitchenRestoMarkOrderReadyAsync(RestoOrderReadyRequest request);
    Task<RestoMarkOrderCompleteResponse?> FoodAppMarkDishesReadyAsync(FoodAppOrderDishReadyRequest request);
    Task<MerchantOrder?> FoodAppMarkOrderReadyAsync(FoodAppExternalOrderReadyRequest request);
    Task<MerchantOrder?> FoodAppMarkKitchenAcceptAsync(FoodAppExternalOrderKitchenAcceptRequest request);
    Task<MerchantOrder?> GrabAdjustOptAsync(GrabAdjustOptDto request);
    Task<MerchantOrder?> CalculateFinalOrderAmountAsync(RestoOrderInfoDto request);
    Task<MerchantOrder?> ChangeOrderTimeAsync(RestoOrderChangeTimeRequest request);
    Task<bool> RequestPrintOrderAsync(string orderId);
    Task<MerchantOrder?> ReOrderAsync(RenewRestoOrderFromMerchantOrderRequest request);
}
