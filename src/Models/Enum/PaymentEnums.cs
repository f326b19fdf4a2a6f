/*
 * Payment choices. OtherPaymentSubOption has no converter and serializes as a number by default,
 * while RestoPaymentMethod and RestoPaymentType use member-name strings.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models.Enum
{
    public enum OtherPaymentSubOption
    {
        Momo = 0,
        CardScanning = 1,
        GrabVoucher = 2,
        PayLater = 3
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum RestoPaymentMethod
    {
        /// <summary>
        /// Explicit numbers keep each value fixed even if members are reordered.
        /// </summary>
        VNPAY = 0,
        ZALOPAY = 1,
        CASH = 2,
        TRANSFER = 3,
        MOMO = 4,
        CARD_SCANNING = 5,
        PAY_LATER = 6,
        GRAB_VOUCHER = 7,
        MULTIPLE_METHOD = 8
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum RestoPaymentType
    {
        RESTO_CASH = 0,
        RESTO_CARD = 1
    }
}
