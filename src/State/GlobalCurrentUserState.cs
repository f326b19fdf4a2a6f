/*
 * Holds the signed-in user's session data in one observable object: the user model, printer and
 * invoice settings, subscription dates and flags, help links, per-platform connection maps, staff
 * identity, permissions and many feature toggles. Each private field marked ObservableProperty
 * gets a public property from the CommunityToolkit source generator, and that property's setter
 * raises change notifications for bindings. Code normally reads and writes through the static
 * Instance. UpdateAllMerchantConnections replaces the connection maps together, storing copies of
 * the caller's dictionaries.
 */
using Ralvelia.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using Ralvelia.Models.Enum.Converter;
using Ralvelia.Models.Enum;

namespace Ralvelia.State
{
    public partial class GlobalCurrentUserState : ObservableObject
    {
        /// <summary>
        /// Built once when the type is first initialized. The constructor is public, so a
        /// separately created object starts from defaults and shares nothing with this one.
        /// </summary>
        public static GlobalCurrentUserState Instance { get; } = new GlobalCurrentUserState();

        [ObservableProperty]
        private UserModel user;

        /// <summary>
        /// The generator drops the leading underscore, so the property is CurrentUserId. It
        /// defaults to 0 until assigned.
        /// </summary>
        [ObservableProperty]
        private int _currentUserId;

        [ObservableProperty]
        private PrinterSetting printerSetting;

        [ObservableProperty]
        private PrinterLabelSetting printerLabelSetting;

        [ObservableProperty]
        private VietQrConfigurationDTO vietQrConfiguration;

        [ObservableProperty]
        private RestoElectronicInvoiceConfigurationDto restoElectronicInvoiceConfigurationDto;
        
        /// <summary>
        /// Starts empty rather than null. Adding or removing items raises CollectionChanged on the
        /// collection only; property-change notification fires only when the whole collection is
        /// replaced.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<AdditionPrinterSetting> additionPrinterSettings = new ObservableCollection<AdditionPrinterSetting>();
        
        [ObservableProperty]
        private ObservableCollection<AdditionPrinterLabelSetting> additionPrinterLabelSettings = new ObservableCollection<AdditionPrinterLabelSetting>();

        [ObservableProperty]
        private ObservableCollection<RestoDishConfigurationDto> restoDishConfigurations = new ObservableCollection<RestoDishConfigurationDto>();

        /// <summary>
        /// Nullable, so both subscription dates stay null until something assigns them.
        /// </summary>
        [ObservableProperty]
        private DateTime? fromDateSubscription;

        [ObservableProperty]
        private DateTime? toDateSubscription;

        [ObservableProperty]
        private string nameSubscription;
        
        /// <summary>
        /// These bool? flags have three states, and null is distinct from false.
        /// </summary>
        [ObservableProperty]
        private bool? aboutToExpireSubscription;

        [ObservableProperty]
        private bool? expiredSubscription;

        [ObservableProperty]
        private bool? haveAdminPinCode;

        [ObservableProperty]
        private bool? verifiedAdminPinCode;

        /// <summary>
        /// The generator only capitalizes the first letter, so this becomes Contact_us_link; the
        /// other snake_case fields follow the same pattern.
        /// </summary>
        [ObservableProperty]
        private string contact_us_link;

        [ObservableProperty]
        private string user_guide_link;

        [ObservableProperty]
        private string error_report_link;

        [ObservableProperty]
        private string privacy_policy_link;

        [ObservableProperty]
        private string subscription_info_link;

        [ObservableProperty]
        private string printer_info_link;

        [ObservableProperty]
        private string shopee_partner_link;

        [ObservableProperty]
        private string kdelivery_partner_link;

        /// <summary>
        /// A plain Dictionary raises no notification when its entries change. Only assigning a new
        /// dictionary to the property notifies listeners, which is why UpdateAllMerchantConnections
        /// assigns fresh copies.
        /// </summary>
        [ObservableProperty]
        private Dictionary<string, bool> grab_connected = new Dictionary<string, bool>();

        [ObservableProperty]
        private Dictionary<string, bool> spf_connected = new Dictionary<string, bool>();

        [ObservableProperty]
        private Dictionary<string, bool> kdelivery_connected = new Dictionary<string, bool>();

        [ObservableProperty]
        private Dictionary<string, bool> baemin_connected = new Dictionary<string, bool>();

        [ObservableProperty]
        private Dictionary<string, bool> gojek_connected = new Dictionary<string, bool>();

        [ObservableProperty]
        private Dictionary<string, bool> befood_connected = new Dictionary<string, bool>();

        [ObservableProperty]
        private Dictionary<string, bool> xanh_connected = new Dictionary<string, bool>();

        [ObservableProperty]
        private Dictionary<string, bool> shopee_connected = new Dictionary<string, bool>();

        [ObservableProperty]
        private Dictionary<string, bool> tiktok_connected = new Dictionary<string, bool>();

        /// <summary>
        /// Unlike the collections above, this one has no initializer and is null until assigned.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<MerchantConnector> connectorsSpf;

        [ObservableProperty]
        private long lichSuDonHangLastFetch;

        [ObservableProperty]
        private long donHangMoiLastSettingFetch;

        /// <summary>
        /// The generated property keeps this spelling: AppSetings.
        /// </summary>
        [ObservableProperty]
        private Dictionary<string, string> appSetings = new Dictionary<string, string>();

        [ObservableProperty]
        private bool? forceReloadRestoMenu;

        [ObservableProperty]
        private bool? requiresAuthorization;

        [ObservableProperty]
        private bool? isTurnOnMerchantRole;

        [ObservableProperty]
        private bool? deviceNeedApproval;

        [ObservableProperty]
        private string staffName;

        [ObservableProperty]
        private string staffRole;

        [ObservableProperty]
        private int? merchantStaffId;

        /// <summary>
        /// Starts as an empty list. Adding or removing entries does not raise property-change
        /// notification.
        /// </summary>
        [ObservableProperty]
        [JsonConverter(typeof(PermissionListEnumConverter))]
        private List<string> permissions = new List<string>();

        [ObservableProperty]
        private bool? isTurnOffShiftCalculatedAmount;

        [ObservableProperty]
        private bool? isTurnOffHrmImageCheck;

        [ObservableProperty]
        private bool? isSubAccount;

        /// <summary>
        /// Plain bool, so it starts false rather than null.
        /// </summary>
        [ObservableProperty]
        private bool loadingMerchantStatusAfterSwitchUser;

        [ObservableProperty]
        private bool loadingMerchantStatus;

        [ObservableProperty]
        private bool? isTurnOnSpfClient;

        [ObservableProperty]
        private bool? spfClientSign;

        /// <summary>
        /// These nullable counters stay null until set. Code reading them has to handle null, not
        /// assume 0.
        /// </summary>
        [ObservableProperty]
        private int? spfClientSignReuseTimes;

        [ObservableProperty]
        private int? retrySpfCheckConnection;

        [ObservableProperty]
        private int? retrySpfDonFuture;

        [ObservableProperty]
        private int? retrySpfDonLichSu;

        [ObservableProperty]
        private int? retrySpfDonOnline;

        [ObservableProperty]
        private int? retrySpfReview;

        [ObservableProperty]
        private bool? usingSpfAlternativeProvider;

        [ObservableProperty]
        private bool? spfDisconnected;

        [ObservableProperty]
        private bool? usingSpfGateway;

        [ObservableProperty]
        private bool? usingSpfThirdV;

        [ObservableProperty]
        private bool? usingSpfSecondV;

        [ObservableProperty]
        private int? numberOfSecondV;

        [ObservableProperty]
        private bool? usingSpfFourNa;

        [ObservableProperty]
        private bool? usingSpfSecondCatch;

        [ObservableProperty]
        private bool? isFoSpfCliPart;

        [ObservableProperty]
        private bool? isTurnOnElectronicInvoiceInfoInApp;

        [ObservableProperty]
        private bool? isTurnOnUserAccountCreationInApp;

        [ObservableProperty]
        private bool? isTurnOnKitchenManualAcceptOrderSorting;

        /// <summary>
        /// Both of these flags default to true, unlike every other bool field here, which starts
        /// false or null.
        /// </summary>
        [ObservableProperty]
        private bool forcingSfLoadForNewLoad = true;
        
        [ObservableProperty]
        private bool forcingSfLoadForFutureLoad = true;

        // Constructor
        public GlobalCurrentUserState()
        {
        }

        // Phương thức cập nhật tất cả kết nối
        public void UpdateAllMerchantConnections(
            Dictionary<string, bool> grabConnected,
            Dictionary<string, bool> spfConnected,
            Dictionary<string, bool> kdeliveryConnected,
            Dictionary<string, bool> baeminConnected,
            Dictionary<string, bool> gojekConnected,
            Dictionary<string, bool> befoodConnected,
            Dictionary<string, bool> xanhConnected,
            Dictionary<string, bool> shopeeConnected,
            Dictionary<string, bool> tiktokConnected = null)
        {
            // Each non-null map is copied into a new dictionary, so later changes by the caller do
            // not reach the stored state. The new instance also differs by reference from the old
            // one, so the generated setter raises a change notification. A null argument stores
            // null: passing null for grabConnected turns Grab_connected from its initial empty
            // dictionary into null, and readers must then check for null.
            Grab_connected = grabConnected != null ? new Dictionary<string, bool>(grabConnected) : null;
            Spf_connected = spfConnected != null ? new Dictionary<string, bool>(spfConnected) : null;
            Kdelivery_connected = kdeliveryConnected != null ? new Dictionary<string, bool>(kdeliveryConnected) : null;
            Baemin_connected = baeminConnected != null ? new Dictionary<string, bool>(baeminConnected) : null;
            Gojek_connected = gojekConnected != null ? new Dictionary<string, bool>(gojekConnected) : null;
            Befood_connected = befoodConnected != null ? new Dictionary<string, bool>(befoodConnected) : null;
            Xanh_connected = xanhConnected != null ? new Dictionary<string, bool>(xanhConnected) : null;
            Shopee_connected = shopeeConnected != null ? new Dictionary<string, bool>(shopeeConnected) : null;
            // tiktokConnected is optional and handled differently from the other eight. When it is
            // null, Tiktok_connected keeps its previous map instead of being set to null. Calling
            // with only eight arguments therefore updates every platform except Tiktok.
            if (tiktokConnected != null)
            {
                Tiktok_connected = new Dictionary<string, bool>(tiktokConnected);
            }
        }
    }
}
