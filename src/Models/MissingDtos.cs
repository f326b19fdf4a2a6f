/*
 * Data shapes for CRM results, loyalty and credit data, messaging, delivery-partner connections,
 * devices, contacts and password change, plus a debt-list request in a second namespace.
 * CrmResult<T> is the only type with logic: its Ok and Fail factories build either a success that
 * carries Data or a failure that carries Error. Types with JsonPropertyName attributes fix their
 * JSON keys. The lower-case properties rely on their own spelling, so under default serializer
 * options renaming one changes the key on the wire.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralvelia.Models
{
    /// <summary>Outcome of a CRM call: Data when Success, else the message to show in Error.</summary>
    public class CrmResult<T>
    {
        public bool Success { get; set; }
        public T? Data { get; set; }
        public string? Error { get; set; }

        /// <summary>
        /// Ok sets only Success and Data, so Error stays null. Ok(null) is still a success, just
        /// with no data.
        /// </summary>
        public static CrmResult<T> Ok(T? data) => new() { Success = true, Data = data };

        /// <summary>
        /// Fail leaves Data at default(T), which is not null for a value type T, so Success is the
        /// field to test.
        /// </summary>
        public static CrmResult<T> Fail(string message) => new() { Success = false, Error = message };
    }

    public class CrmExchangePointResult
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("discountCode")]
        public string? DiscountCode { get; set; }
    }

    public class CrmLoyaltyPointTransactionsRequest
    {
        [JsonPropertyName("phoneNumber")]
        public string? PhoneNumber { get; set; }

        [JsonPropertyName("page")]
        public int Page { get; set; }

        [JsonPropertyName("size")]
        public int Size { get; set; }
    }

    public class CrmMarkDishesAvailableRequest
    {
        /// <summary>
        /// Starts empty, so a request built without ids serialises as an empty list, not null.
        /// </summary>
        [JsonPropertyName("dishIds")]
        public List<long> DishIds { get; set; } = new();

        [JsonPropertyName("available")]
        public bool Available { get; set; }
    }

    public class UserAccountCredit
    {
        [JsonPropertyName("id")]
        public long? Id { get; set; }

        [JsonPropertyName("balanceAmount")]
        public decimal BalanceAmount { get; set; }
    }

    public class UserAccountCreditTransaction
    {
        [JsonPropertyName("transactionAmount")]
        public int TransactionAmount { get; set; }

        [JsonPropertyName("transactionType")]
        public string? TransactionType { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        /// <summary>
        /// Kept as a raw JsonElement so that a date sent as a string or as a number is accepted
        /// either way and left to the reader to interpret. It is null when the key is absent or
        /// null.
        /// </summary>
        [JsonPropertyName("createdDate")]
        public JsonElement? CreatedDate { get; set; }
    }

    public class CrmZaloOaMessage
    {
        [JsonPropertyName("receiverPhone")]
        public string? ReceiverPhone { get; set; }

        [JsonPropertyName("templateId")]
        public long? TemplateId { get; set; }

        [JsonPropertyName("content")]
        public string? Content { get; set; }

        [JsonPropertyName("response")]
        public string? Response { get; set; }

        /// <summary>
        /// Same raw form as CreatedDate above, for the same reason. CreateTime below follows it
        /// too.
        /// </summary>
        [JsonPropertyName("sentTime")]
        public JsonElement? SentTime { get; set; }

        [JsonPropertyName("createTime")]
        public JsonElement? CreateTime { get; set; }
    }

    public class DeliveryPartnerDiscountDto
    {
        /// <summary>
        /// The lower-case property names are the JSON keys themselves under default options.
        /// </summary>
        public string code { get; set; } = string.Empty;
    }

    public class GrabExpressContact
    {
        public string firstName { get; set; } = string.Empty;
        public string phone { get; set; } = string.Empty;
        public string email { get; set; } = string.Empty;
        public string instruction { get; set; } = string.Empty;
    }

    public class GrabExpressPackage
    {
        public string name { get; set; } = string.Empty;
        public string description { get; set; } = string.Empty;
        public double quantity { get; set; }
        public decimal price { get; set; }
        /// <summary>
        /// Starts as a new object, so a package always has a dimensions instance to fill before it
        /// is sent.
        /// </summary>
        public GrabExpressDimensions dimensions { get; set; } = new();
    }

    public class GrabConnectDto
    {
        public string username { get; set; } = string.Empty;
        public string password { get; set; } = string.Empty;
        public string? cookie { get; set; }
        public bool rememberAccount { get; set; }
        public string? merchantId { get; set; }
        public string? merchantName { get; set; }
        public MerchantConnector? connector { get; set; }
    }

    public class BefoodConnectDto
    {
        public string username { get; set; } = string.Empty;
        public string password { get; set; } = string.Empty;
        /// <summary>
        /// Here the store is keyed by a numeric id, while the Grab shape uses a string merchantId.
        /// </summary>
        public long storeId { get; set; }
        public string? storeName { get; set; }
        public MerchantConnector? connector { get; set; }
    }

    /// <summary>A store offered by a partner account, for the store picker.</summary>
    public class GrabStoreListItem
    {
        public string Label { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }

    public class DeviceToken
    {
        public string pushToken { get; set; } = string.Empty;
        public string deviceId { get; set; } = string.Empty;
        public string deviceName { get; set; } = string.Empty;
        public string deviceModel { get; set; } = string.Empty;
        public string deviceType { get; set; } = string.Empty;
    }

    public class ChangePasswordDto
    {
        public string? email { get; set; }
        /// <summary>
        /// The three password fields default to empty strings, so an unset field serialises as ""
        /// rather than null. Only email may be null.
        /// </summary>
        public string currentPassword { get; set; } = string.Empty;
        public string newPassword { get; set; } = string.Empty;
        public string confirmNewPassword { get; set; } = string.Empty;
    }

    public class ContactBookPageResponse
    {
        /// <summary>
        /// Starts empty, so a page without content enumerates as zero contacts.
        /// </summary>
        public List<ContactBook> content { get; set; } = new();
    }
}

namespace Ralvelia.Models.Debt
{
    public class DebtListRequest
    {
        /// <summary>
        /// Dates travel as plain strings in the server's format. page and limit are 0 when the
        /// caller leaves them unset.
        /// </summary>
        public string? startDate { get; set; }
        public string? endDate { get; set; }
        public int page { get; set; }
        public int limit { get; set; }
    }
}
