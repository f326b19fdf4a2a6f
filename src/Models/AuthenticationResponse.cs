/*
 * Holds the sign-in result that the client deserializes from JSON. It carries the account and
 * staff identity, the access token, printer, QR, invoice and dish settings, subscription and trial
 * dates, help links, connector counts and a set of feature switches. RestoStoreInfo is nested in
 * it as restoStore. Property names are mixed in case, so payload keys must match each spelling as
 * written unless the serializer options say otherwise.
 */
using Ralvelia.Models.Enum.Converter;
using Ralvelia.Utils.JsonConverters;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace Ralvelia.Models
{
    public class AuthenticationResponse
    {
        public int userid { get; set; }
        public string name { get; set; } = string.Empty;
        public string email { get; set; } = string.Empty;
        /// <summary>
        /// Declared non-nullable but defaulted to null through the null-forgiving operator, so it
        /// stays null until a payload supplies it and readers must not assume a value; the same
        /// holds for every other member set to null!.
        /// </summary>
        public string phone { get; set; } = null!;
        public string myReferralCode { get; set; } = string.Empty;
        public string accessToken { get; set; } = string.Empty;
        public PrinterSetting printerSetting { get; set; } = null!;
        /// <summary>
        /// The printer collections start empty rather than null, so a payload without these keys
        /// still leaves something to bind or iterate. Being ObservableCollection, they raise
        /// collection-changed notifications when modified.
        /// </summary>
        public ObservableCollection<AdditionPrinterSetting> additionPrinterSettings { get; set; } = new ObservableCollection<AdditionPrinterSetting>();
        public PrinterLabelSetting printerLabelSetting { get; set; } = null!;
        public ObservableCollection<AdditionPrinterLabelSetting> additionPrinterLabelSettings { get; set; } = new ObservableCollection<AdditionPrinterLabelSetting>();
        public VietQrConfigurationDTO vietQrConfiguration { get; set; } = null!;
        public RestoElectronicInvoiceConfigurationDto restoElectronicInvoiceConfigurationDto { get; set; } = null!;
        public ObservableCollection<RestoDishConfigurationDto> restoDishConfigurations { get; set; } = new ObservableCollection<RestoDishConfigurationDto>();
        public bool haveAdminPinCode { get; set; } = false;
        /// <summary>
        /// Subscription dates are nullable: null means the payload gave no date, which is distinct
        /// from any real date.
        /// </summary>
        public DateTime? fromDateSubscription { get; set; } = null;
        public DateTime? toDateSubscription { get; set; } = null;
        public string nameSubscription { get; set; } = null!;
        public bool aboutToExpireSubscription { get; set; } = false;
        public bool expiredSubscription { get; set; } = false;
        public string enteredUserName { get; set; } = string.Empty;
        public string enteredPassword { get; set; } = string.Empty;
        public string contact_us_link { get; set; } = string.Empty;
        public string user_guide_link { get; set; } = string.Empty;
        public string error_report_link { get; set; } = string.Empty;
        public string privacy_policy_link { get; set; } = string.Empty;
        public string subscription_info_link { get; set; } = string.Empty;
        public string printer_info_link { get; set; } = string.Empty;
        public string shopee_partner_link { get; set; } = string.Empty;
        public string kdelivery_partner_link { get; set; } = string.Empty;
        public bool? isTurnOnMerchantRole { get; set; }
        public bool? deviceNeedApproval { get; set; }
        public string staffName { get; set; } = null!;
        /// <summary>
        /// permissions is a public field, not a property, and it is declared to go through
        /// PermissionListEnumConverter instead of the default list handling.
        /// </summary>
        [JsonConverter(typeof(PermissionListEnumConverter))]
        public List<string> permissions = new List<string>();
        /// <summary>
        /// staffRole is declared to pass through StaffRoleEnumConverter when read or written.
        /// </summary>
        [JsonConverter(typeof(StaffRoleEnumConverter))]
        public string staffRole { get; set; } = null!;
        public int? merchantStaffId { get; set; }
        public bool isTurnOnOrderDishReady { get; set; }
        public bool isTurnOffShiftCalculatedAmount { get; set; } = false;
        public bool isTurnOffHrmImageCheck { get; set; }
        public bool isSubAccount { get; set; } = false;
        public DateTime? restoTrialToDate { get; set; } = null;
        public DateTime? restoTrialFromDate { get; set; } = null;
        /// <summary>
        /// Connector counts are nullable so a missing value stays null and is not confused with a
        /// count of zero.
        /// </summary>
        public int? numberCrmConnector { get; set; } = null;
        public int? numberRestoConnector { get; set; } = null;
        public int? numberOnlineStoreConnector { get; set; } = null;
        public int? numberInventoryConnector { get; set; } = null;
        public int? numberRestoInvoiceConnector { get; set; } = null;
        public int? numberGrabConnector { get; set; } = null;
        public int? numberSpfConnector { get; set; } = null;
        public int? numberKDeliveryConnector { get; set; } = null;
        public int? numberBefoodConnector { get; set; } = null;
        public int? numberXanhConnector { get; set; } = null;
        public int? numberEmployeeMgtConnector { get; set; } = null;
        public string companyInfo { get; set; } = null!;
        public RestoStoreInfo restoStore { get; set; } = null!;
        /// <summary>
        /// These flags and retry counts are nullable, giving booleans three states (true, false,
        /// absent); null means the payload did not set them, so callers choose their own fallback.
        /// </summary>
        public bool? IsTurnOnSpfClient { get; set; }
        public bool? SpfClientSign { get; set; }
        public int? SpfClientSignReuseTimes { get; set; }
        public int? RetrySpfCheckConnection { get; set; }
        public int? RetrySpfDonOnline { get; set; }
        public int? RetrySpfDonFuture { get; set; }
        public int? RetrySpfDonLichSu { get; set; }
        public int? RetrySpfReview { get; set; }
        public bool? UsingSpfAlternativeProvider { get; set; }
        public bool? SpfDisconnected { get; set; }
        public bool? UsingSpfGateway { get; set; }
        public bool? UsingSpfThirdV { get; set; }
        public bool? UsingSpfSecondV { get; set; }
        public int? NumberOfSecondV { get; set; }
        public bool? UsingSpfFourNa { get; set; }
        public bool? UsingSpfSecondCatch { get; set; }
        public bool? IsFoSpfCliPart { get; set; }
        public bool? IsTurnOnElectronicInvoiceInfoInApp { get; set; }
        public bool? IsTurnOnUserAccountCreationInApp { get; set; }
        public bool? IsTurnOnKitchenManualAcceptOrderSorting { get; set; }
    }

    /// <summary>
    /// Store display details carried in restoStore, each defaulting to an empty string rather than
    /// null.
    /// </summary>
    public class RestoStoreInfo
    {
        public string customWebsiteUrl { get; set; } = string.Empty;
        public string nameOnlineStore { get; set; } = string.Empty;
        public string restoDisplayName { get; set; } = string.Empty;
        public string address { get; set; } = string.Empty;
    }
}
