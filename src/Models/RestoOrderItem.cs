/*
 * Plain data shapes for restaurant orders, payments, shifts, stores, tables, surcharges, sales
 * programs, sign-up and connector set-up steps, mostly read from and written to JSON with
 * lower-case property names that match the wire keys. Most classes only carry values. The few with
 * logic derive values from their own fields: RestoShiftDetailsDto folds per-channel totals into
 * net figures, RestoSurcharge decides whether it applies to a table, and TableMapItem and
 * TableMapOrderRowUi precompute what a table-map card shows so that bindings read plain properties
 * instead of re-running checks. String properties that default to string.Empty start non-null,
 * while the others start as null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Ralvelia.Utils.JsonConverters;

namespace Ralvelia.Models
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using Ralvelia.Utils.JsonConverters;
    /// <summary>
    /// One option or size line under an order item; amount is stored as its own value and is not
    /// computed here from quantity and unitPrice.
    /// </summary>
    public class RestoOrderOptionItem
    {
        public string name { get; set; } = string.Empty;
        public double quantity { get; set; }
        public decimal unitPrice { get; set; }
        public string unit { get; set; } = string.Empty;
        public decimal amount { get; set; }
        public bool isSize { get; set; }

        /// <summary>
        /// groupId is read through TolerantNullableLongConverter instead of the default long
        /// handling; the other nullable ids in this class use the default reader.
        /// </summary>
        [JsonConverter(typeof(TolerantNullableLongConverter))]
        public long? groupId { get; set; }
        public decimal? vatRate { get; set; }
        public long? linkedDishId { get; set; }
    }

    public class RestoOrderPaymentMethod
    {
        public long? id { get; set; }
        public string restoPaymentMethod { get; set; } = string.Empty;
        public double amount { get; set; }
    }

    public class MerchantOrderPaymentMethod
    {
        public string paymentMethod { get; set; }
        public double amount { get; set; }
    }

    public class RestoOrderPrepaidRequest
    {
        public string orderId { get; set; } = string.Empty;
        public decimal amount { get; set; }
        public string restoPaymentType { get; set; } = string.Empty;
    }

    public class RestoOrderReadyRequest
    {
        public string orderId { get; set; } = string.Empty;
        public bool ready { get; set; }
    }

    /// <summary>
    /// Surcharge line as attached to one order; sortIndex sets its place among the order's other
    /// surcharge lines.
    /// </summary>
    public class RestoOrderSurcharge
    {
        public string name { get; set; } = string.Empty;
        public decimal? amount { get; set; }
        public string surchargeType { get; set; } = string.Empty;
        public int sortIndex { get; set; }
        public long relatedSurchargeId { get; set; }
    }
    /// <summary>
    /// Sales program definition in which nearly every rule field is nullable, so callers must
    /// null-check a limit, flag or list before using it; the date and time bounds stay strings and
    /// are not parsed in this class.
    /// </summary>
    public class RestoSalesProgram
    {
        public long? id { get; set; }
        public string name { get; set; } = string.Empty;
        public string restoSalesProgramType { get; set; } = string.Empty;
        public decimal? amount { get; set; }
        public decimal? maxAmount { get; set; }
        public decimal? minTotalAmount { get; set; }
        public string restoDiscountType { get; set; }
        public bool? hideOnWebsite { get; set; }
        public string fromDate { get; set; }
        public string expiredDate { get; set; }
        public string fromTime { get; set; }
        public string toTime { get; set; }
        public List<string> specificDaysOfWeek { get; set; }
        public int? numberOfUsage { get; set; }
        public int? usedCount { get; set; }
        public int? sortIndex { get; set; }
        public bool? active { get; set; }
        public List<long> specificDishIds { get; set; }
        public List<long> specificContactBookIds { get; set; }
        public List<long> specificBuyDishIds { get; set; }
        public List<RestoDish> specificDishes { get; set; }
        public List<RestoDish> specificBuyDishes { get; set; }
        public bool? allowMultipleSameOrder { get; set; }
        public int? maxDishCountPerOrder { get; set; }
    }
    /// <summary>
    /// Shift record whose times, amounts, staff and counters are all nullable, so arithmetic on
    /// them needs a default such as ?? 0 first.
    /// </summary>
    public class RestoShift
    {
        public long? id { get; set; }
        public DateTime? startShift { get; set; }
        public DateTime? endShift { get; set; }
        public decimal? startShiftAmount { get; set; }
        public decimal? endShiftAmount { get; set; }
        public decimal? takeHomeAmount { get; set; }
        public string startShiftStaff { get; set; }
        public string endShiftStaff { get; set; }
        public string restoShiftStatus { get; set; }
        public int? totalCancelledOrders { get; set; }
        public int? totalEditedOrders { get; set; }
    }

    /// <summary>
    /// Per-channel In, Out and InTheory totals for one shift, each nullable; the JsonIgnore members
    /// below are computed on every read and are never written to or read from JSON.
    /// </summary>
    public class RestoShiftDetailsDto
    {
        public RestoShift restoShift { get; set; }
        public double? totalCashIn { get; set; }
        public double? totalCashTopup { get; set; }
        public double? totalCashOut { get; set; }
        public double? totalCashInTheory { get; set; }
        public double? totalBankIn { get; set; }
        public double? totalBankOut { get; set; }
        public double? totalBankInTheory { get; set; }
        public double? totalVnPayIn { get; set; }
        public double? totalVnPayOut { get; set; }
        public double? totalVnPayInTheory { get; set; }
        public double? totalZaloPayIn { get; set; }
        public double? totalZaloPayOut { get; set; }
        public double? totalZaloPayInTheory { get; set; }
        public double? totalMomoIn { get; set; }
        public double? totalMomoOut { get; set; }
        public double? totalMomoInTheory { get; set; }
        public double? totalCardScanningIn { get; set; }
        public double? totalCardScanningOut { get; set; }
        public double? totalCardScanningInTheory { get; set; }
        public double? totalGrabVoucherIn { get; set; }
        public double? totalGrabVoucherOut { get; set; }
        public double? totalGrabVoucherInTheory { get; set; }
        public string closeShiftMoneySummary { get; set; }

        /// <summary>
        /// Each Net value adds the channel's In and Out totals exactly as stored, counting a null
        /// as 0: with totalCashIn 500 and totalCashOut null, NetCash is 500. The InTheory totals
        /// take no part in any Net value.
        /// </summary>
        [JsonIgnore]
        public double NetCash => (totalCashIn ?? 0) + (totalCashOut ?? 0);
        [JsonIgnore]
        public double NetBank => (totalBankIn ?? 0) + (totalBankOut ?? 0);
        [JsonIgnore]
        public double NetZaloPay => (totalZaloPayIn ?? 0) + (totalZaloPayOut ?? 0);
        [JsonIgnore]
        public double NetVnPay => (totalVnPayIn ?? 0) + (totalVnPayOut ?? 0);
        [JsonIgnore]
        public double NetMomo => (totalMomoIn ?? 0) + (totalMomoOut ?? 0);
        [JsonIgnore]
        public double NetCardScanning => (totalCardScanningIn ?? 0) + (totalCardScanningOut ?? 0);
        [JsonIgnore]
        public double NetGrabVoucher => (totalGrabVoucherIn ?? 0) + (totalGrabVoucherOut ?? 0);

        // Grand total net = cộng net của MỌI kênh (kể cả kênh 0).
        [JsonIgnore]
        public double GrandTotalNet =>
            NetCash + NetBank + NetZaloPay + NetVnPay + NetMomo + NetCardScanning + NetGrabVoucher;

        // True nếu ca có Grab Voucher IN/OUT.
        [JsonIgnore]
        public bool HasGrabVoucher => (totalGrabVoucherIn ?? 0) != 0 || (totalGrabVoucherOut ?? 0) != 0;
    }

    /// <summary>
    /// deviceInfo starts as a new DeviceInfoDto, so the request carries an object instead of null
    /// unless a caller replaces it.
    /// </summary>
    public class RestoStartShiftRequest
    {
        public string startShiftStaff { get; set; } = string.Empty;
        public decimal? startShiftAmount { get; set; }
        public DeviceInfoDto deviceInfo { get; set; } = new DeviceInfoDto();
    }

    /// <summary>
    /// Store profile; the nullable flags let an unsent setting (null) differ from an explicit
    /// false, so reads need ?? with a chosen default.
    /// </summary>
    public class RestoStore
    {
        public long id { get; set; }
        public string name { get; set; } = string.Empty;
        public string phoneNumber { get; set; } = string.Empty;
        public string bankInfo { get; set; } = string.Empty;
        public string companyInfo { get; set; }
        public string defaultShippingNote { get; set; } = string.Empty;
        public string address { get; set; } = string.Empty;
        public double? addressLat { get; set; }
        public double? addressLong { get; set; }
        public bool? autoLoadDonTaiQuan { get; set; }
        public bool? hideTemporaryOrderHistory { get; set; }
        public string nameOnlineStore { get; set; } = string.Empty;
        public string customWebsiteUrl { get; set; } = string.Empty;
        public bool? allowCashPayment { get; set; }
        public bool? allowOnlinePayment { get; set; }
        public bool? allowCustomerBookShip { get; set; }
        public bool? isMerchantTemporaryOff { get; set; }
        public DateTime? temporaryOffFromTime { get; set; }
        public DateTime? temporaryOffToTime { get; set; }
        public bool? allowOrderChargeByUsage { get; set; }
    }

    /// <summary>
    /// fromDate and toDate are non-nullable, so a key missing from the JSON leaves them at
    /// DateTime.MinValue rather than null.
    /// </summary>
    public class RestoSurcharge
    {
        public long? id { get; set; }
        public string name { get; set; } = string.Empty;
        public decimal amount { get; set; }
        public string surchargeType { get; set; } = string.Empty;
        public bool? alsoForWebsite { get; set; }
        public DateTime fromDate { get; set; }
        public DateTime toDate { get; set; }
        public List<long> specificRestoTableIds { get; set; }

        /// <summary>
        /// Check if this surcharge applies to a given table.
        /// If specificRestoTableIds is empty/null => applies to all tables.
        /// If specificRestoTableIds has entries => only applies if the table's ID is in the list.
        /// </summary>
        public bool IsApplicableForTable(long? restoTableId)
        {
            if (specificRestoTableIds == null || specificRestoTableIds.Count == 0)
                return true; // Applies to all tables
            // A non-empty list only matches a positive table id: with specificRestoTableIds [3,
            // 7], id 7 returns true, id 5 returns false, and null or 0 returns false.
            if (restoTableId != null && restoTableId > 0)
                return specificRestoTableIds.Contains(restoTableId.Value);
            return false; // Not a dine-in table order
        }
    }

    /// <summary>
    /// restoTableDishLinks starts as an empty list so it can be iterated before any data arrives,
    /// but a JSON null for that key would still set it to null.
    /// </summary>
    public class RestoTable
    {
        public long id { get; set; }
        public string name { get; set; } = string.Empty;
        public long? storeId { get; set; }
        public bool? availabe { get; set; }
        public int? sortIndex { get; set; }
        public List<RestoTableDishLink> restoTableDishLinks { get; set; } = new List<RestoTableDishLink>();
    }

    public class RestoTableDishLink
    {
        public long dishId { get; set; }
        public string dishName { get; set; } = string.Empty;
        public bool? mandatory { get; set; }
        public decimal? dishPrice { get; set; }
        public decimal? dishDiscountPrice { get; set; }
        public string dishImageUrl { get; set; }
        public bool? dishAvailable { get; set; }
        public string dishDescription { get; set; }
        public string dishUnit { get; set; }
    }

    /// <summary>
    /// Property names are snake_case with no JsonPropertyName, so they must match the JSON keys
    /// exactly.
    /// </summary>
    public class SFRestaurantOfficial
    {
        public long restaurant_id { get; set; }
        public string name { get; set; }
        public string address { get; set; }
        public string city { get; set; }
        public string foody_service { get; set; }
    }

    public class SignUpDto
    {
        public string username { get; set; } = string.Empty;
        public string email { get; set; } = string.Empty;
        public string password { get; set; } = string.Empty;
        public string name { get; set; } = string.Empty;
        public string referredBy { get; set; } = string.Empty;
        public DeviceInfoDto deviceInfo { get; set; } = new DeviceInfoDto();
    }

    /// <summary>
    /// Connector set-up payload; connector starts as a new MerchantConnector while the credential
    /// and merchant fields start as null.
    /// </summary>
    public class SpfConnectDto
    {
        public MerchantConnector connector { get; set; } = new MerchantConnector();
        public string password { get; set; }
        public string username { get; set; }
        public string accountPassword { get; set; }
        public long? merchantId { get; set; }
        public string merchantName { get; set; }
    }

    /// <summary>
    /// Snake_case names match the JSON keys of the response that starts a connection flow; the ints
    /// are used as sent and have no unit conversion here.
    /// </summary>
    public class SpfConnectInitiateData
    {
        public int poll_interval { get; set; }
        public string session_ref { get; set; } = string.Empty;
        public int ttl { get; set; }
        public string auth_url { get; set; } = string.Empty;
        public string auth_pin { get; set; } = string.Empty;
    }

    public class SpfOfficialInfo
    {
        public bool connected { get; set; }
        public string merchantName { get; set; }
        public string restaurantId { get; set; }
        public List<SFRestaurantOfficial> restaurants { get; set; }
        public bool? reauthorizeRequired { get; set; }
    }

    public class SpfSelectRestaurantRequest
    {
        public string connectorIdx { get; set; } = string.Empty;
        public string restaurantId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Signed-in account data held in PascalCase properties, unlike the other classes here, and
    /// including the password and token as plain strings.
    /// </summary>
    public class StoredUserData
    {
        public int AccountId { get; set; }
        public string BgColorAvatar { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
    }

    /// <summary>
    /// One card on the table map. IsOccupied and the Show flags are set by whoever builds the grid;
    /// the computed members read Orders on every access and raise no change notices, so a card has
    /// to be rebuilt to show new values.
    /// </summary>
    public class TableMapItem
    {
        public long IdTable { get; set; }
        public string NameTable { get; set; } = string.Empty;
        public bool IsOccupied { get; set; }
        public List<MerchantOrder> Orders { get; set; } = new List<MerchantOrder>();
        /// <summary>
        /// FirstOrder is null when Orders is empty, so bindings through it must allow null.
        /// </summary>
        public int OrderCount => Orders.Count;
        public MerchantOrder FirstOrder => Orders.FirstOrDefault();

        /// <summary>
        /// The status text and the three colour strings all switch on IsOccupied alone, so they
        /// always change together.
        /// </summary>
        public string StatusText => IsOccupied ? "Có khách" : "Còn trống";
        public string StatusColor => IsOccupied ? "#FF5252" : "#4CAF50";
        public string BackgroundColor => IsOccupied ? "#FFF5F5" : "#EBFBEF";
        public string BorderColor => IsOccupied ? "#FF5252" : "#4CAF50";

        public string TotalDisplay
        {
            get
            {
                // Adds totalDisplay over every order and formats the sum with N0, giving
                // culture-based digit grouping and no decimals; an empty Orders list shows "0".
                var total = Orders.Sum(o => o.totalDisplay);
                return $"{total:N0}";
            }
        }

        public string OrderTimeDisplay
        {
            get
            {
                // A time shows only when the table has exactly one order; zero orders or two or
                // more orders both give the placeholder.
                if (Orders.Count == 1)
                {
                    var order = Orders[0];
                    // Falls back to jalnoroReceiveTime when orderTime is null, and shows "--:--"
                    // when both are null.
                    var time = order.orderTime ?? order.jalnoroReceiveTime;
                    return time?.ToString("HH:mm") ?? "--:--";
                }
                return "--:--";
            }
        }

        /// <summary>True when the "view all" button should show for this table.</summary>
        public bool ShowViewAllButton { get; set; }

        /// <summary>True when the paid banner should show.</summary>
        public bool ShowPaidBanner { get; set; }

        /// <summary>True when the single-order toolbar should show.</summary>
        public bool ShowSingleOrderToolbar { get; set; }

        /// <summary>Toolbar: view / edit — pre-computed visibility map.</summary>
        public bool ShowMapViewButton { get; set; }
        public bool ShowMapEditButton { get; set; }

        /// <summary>Toolbar: delivery — pre-computed visibility map.</summary>
        public bool ShowMapDeliveryButton { get; set; }

        /// <summary>Toolbar: payment — pre-computed visibility map.</summary>
        public bool ShowMapPaymentButton { get; set; }

        /// <summary>True when occupied card footer row should render.</summary>
        public bool ShowFooterRow => IsOccupied && (ShowViewAllButton || ShowPaidBanner || ShowSingleOrderToolbar);
    }

    /// <summary>
    /// Précalculé một lần khi build TableMap Grid — tránh evaluate lại logic cho mỗi mỗi binding trong card.
    /// </summary>
    public sealed class TableMapOrderRowUi
    {
        /// <summary>
        /// The checks run in a fixed order and stop at the first match, so exactly one of
        /// ShowPaidOnly, ShowNoActions and ShowToolbar ends up true. A finished order gets only the
        /// paid flag even when the toolbar check would pass, and ShowEdit and ShowDelivery are
        /// worked out only on the toolbar path, so they stay false otherwise. Every property is
        /// get-only and fixed once the constructor returns.
        /// </summary>
        public TableMapOrderRowUi(MerchantOrder order, Ralvelia.State.UserModel user)
        {
            Order = order;
            if (Ralvelia.Utils.Helper.IsHoanThanhStatus(order.orderStatus))
            {
                ShowPaidOnly = true;
                return;
            }

            if (!Ralvelia.Utils.Helper.TableMapShowSingleOrderToolbar(order))
            {
                ShowNoActions = true;
                return;
            }

            ShowToolbar = true;
            ShowEdit = Ralvelia.Utils.Helper.TableMapShowEditButton(order);
            // The user is consulted only for the delivery button; the edit check depends on the
            // order alone.
            ShowDelivery = Ralvelia.Utils.Helper.TableMapShowDeliveryButton(order, user);
        }

        public MerchantOrder Order { get; }
        public bool ShowToolbar { get; }
        public bool ShowEdit { get; }
        public bool ShowDelivery { get; }
        public bool ShowPaidOnly { get; }
        public bool ShowNoActions { get; }
    }

    public class TiktokShopConnectInitiateResult
    {
        public string auth_url { get; set; } = string.Empty;
        public int ttl { get; set; }
    }

    /// <summary>
    /// Outcome of a token exchange: status and errorMessage are plain strings, and restaurants
    /// lists the choices offered afterwards.
    /// </summary>
    public class TokenExchangeResult
    {
        public string status { get; set; }
        public string errorMessage { get; set; }
        public List<SFRestaurantOfficial> restaurants { get; set; }
    }

    public class VerifyEmailDto
    {
        public string email { get; set; } = string.Empty;
        public string emailVerifyCode { get; set; } = string.Empty;
    }

    public class ShopeeConnectInitiateResult
    {
        public string auth_url { get; set; } = string.Empty;
        public int ttl { get; set; }
    }

    public class VietQrConfigurationDTO
    {
        public string accountNo { get; set; } = string.Empty;
        public string accountName { get; set; } = string.Empty;
        public string bankName { get; set; } = string.Empty;
    }

    /// <summary>
    /// First of two phone steps for a connector: Step1 sends phone_number, while Step2 sends phone
    /// and otp, each name matching its own JSON key.
    /// </summary>
    public class XanhConnectStep1Dto
    {
        public string phone_number { get; set; } = string.Empty;
        public MerchantConnector connector { get; set; } = new MerchantConnector();
    }

    public class XanhConnectStep1Result
    {
        public bool success { get; set; }
        public string action { get; set; }
        public int remaining { get; set; }
        public MerchantConnector connector { get; set; } = new MerchantConnector();
    }

    public class XanhConnectStep2Dto
    {
        public string phone { get; set; } = string.Empty;
        public string otp { get; set; } = string.Empty;
        public MerchantConnector connector { get; set; } = new MerchantConnector();
    }

    public class ConfirmIdentityParameter
    {
        public string Email { get; set; } = string.Empty;
    }
}
