/*
 * Copies a signed-in user's data into the shared GlobalCurrentUserState.Instance object, or sets
 * it back to empty defaults when there is no user, and offers single-field setters for later
 * changes. UpdateCurrentUser fills the whole state in one pass from an AuthenticationResponse. The
 * other methods each replace one value afterwards, such as printer or connector settings, without
 * a new sign-in. Collections that can arrive as null become empty ObservableCollections, so
 * readers can enumerate them without a null check.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ralvelia.Models;
using Ralvelia.State;

namespace Ralvelia.Actions
{
    public static class GlobalCurrentUserActions
    {
        /// <summary>
        /// A null user selects the reset branch. A non-null response overwrites every field it
        /// carries, but ConnectorsSpf is left as it was; only UpdateConnectorsSpf sets it, and only
        /// the null branch clears it.
        /// </summary>
        public static void UpdateCurrentUser(AuthenticationResponse? user)
        {
            var globalState = GlobalCurrentUserState.Instance;
            if (user != null)
            {
                // The id comes straight from the response; the reset branch uses 0 for no user.
                globalState.CurrentUserId = user.userid;
                // When restoStore is missing, CustomWebsiteUrl and NameOnlineStore become empty
                // strings, while RestoDisplayName and Address stay null, so readers of those two
                // must handle null. The subscription dates and name are stored both here and in
                // separate state fields below, and both copies are refreshed together.
                globalState.User = new UserModel
                {
                    Name = user.name,
                    Email = user.email,
                    Phone = user.phone,
                    MyReferralCode = user.myReferralCode,
                    JwtToken = user.accessToken,
                    CustomWebsiteUrl = user.restoStore?.customWebsiteUrl ?? "",
                    NameOnlineStore = user.restoStore?.nameOnlineStore ?? "",
                    RestoDisplayName = user.restoStore?.restoDisplayName,
                    Address = user.restoStore?.address,
                    CompanyInfo = user.companyInfo ?? "",

                    ToDateSubscription = user.toDateSubscription,
                    FromDateSubscription = user.fromDateSubscription,
                    NameSubscription = user.nameSubscription,

                    RestoTrialToDate = user.restoTrialToDate,
                    RestoTrialFromDate = user.restoTrialFromDate,

                    NumberCrmConnector = user.numberCrmConnector,
                    NumberRestoConnector = user.numberRestoConnector,
                    NumberOnlineStoreConnector = user.numberOnlineStoreConnector,
                    NumberInventoryConnector = user.numberInventoryConnector,
                    NumberRestoInvoiceConnector = user.numberRestoInvoiceConnector,
                    NumberGrabConnector = user.numberGrabConnector,
                    NumberSpfConnector = user.numberSpfConnector,
                    NumberKDeliveryConnector = user.numberKDeliveryConnector,
                    NumberBefoodConnector = user.numberBefoodConnector,
                    NumberXanhConnector = user.numberXanhConnector,
                    NumberEmployeeMgtConnector = user.numberEmployeeMgtConnector,
                };
                // Printer, label, QR and e-invoice settings are stored as given, null included;
                // only the three collections below get an empty fallback.
                globalState.PrinterSetting = user.printerSetting;
                globalState.PrinterLabelSetting = user.printerLabelSetting;
                globalState.VietQrConfiguration = user.vietQrConfiguration;
                globalState.RestoElectronicInvoiceConfigurationDto = user.restoElectronicInvoiceConfigurationDto;
                // Example: a response whose additionPrinterSettings is null leaves an empty
                // collection, the same result as the reset branch or
                // UpdateAdditionPrinterSetting(null).
                globalState.AdditionPrinterSettings = user.additionPrinterSettings ?? new ObservableCollection<AdditionPrinterSetting>();
                globalState.AdditionPrinterLabelSettings = user.additionPrinterLabelSettings ?? new ObservableCollection<AdditionPrinterLabelSetting>();
                globalState.RestoDishConfigurations = user.restoDishConfigurations ?? new ObservableCollection<RestoDishConfigurationDto>();
                globalState.FromDateSubscription = user?.fromDateSubscription;
                globalState.ToDateSubscription = user?.toDateSubscription;
                globalState.NameSubscription = user?.nameSubscription;
                globalState.AboutToExpireSubscription = user?.aboutToExpireSubscription;
                globalState.ExpiredSubscription = user?.expiredSubscription;
                globalState.HaveAdminPinCode = user?.haveAdminPinCode;
                // Set to false in both branches, so a pin verification made before a new sign-in
                // or a sign-out never carries over.
                globalState.VerifiedAdminPinCode = false;

                globalState.Contact_us_link = user?.contact_us_link;
                globalState.User_guide_link = user?.user_guide_link;
                globalState.Error_report_link = user?.error_report_link;
                globalState.Privacy_policy_link = user?.privacy_policy_link;
                globalState.Subscription_info_link = user?.subscription_info_link;
                globalState.Printer_info_link = user?.printer_info_link;

                globalState.Shopee_partner_link = user?.shopee_partner_link;
                globalState.Kdelivery_partner_link = user?.kdelivery_partner_link;

                globalState.IsTurnOnMerchantRole = user?.isTurnOnMerchantRole;

                globalState.DeviceNeedApproval = user?.deviceNeedApproval;
                // Starts from the same deviceNeedApproval value as DeviceNeedApproval, but
                // UpdateRequiresAuthorization can later change it alone, so the two can differ.
                globalState.RequiresAuthorization = user?.deviceNeedApproval;

                globalState.StaffName = user?.staffName;
                globalState.StaffRole = user?.staffRole;
                globalState.MerchantStaffId = user?.merchantStaffId;
                // Permissions may be stored as null here, whereas the reset branch stores an empty
                // list, so readers cannot assume a list after sign-in.
                globalState.Permissions = user?.permissions;
                globalState.IsTurnOffShiftCalculatedAmount = user?.isTurnOffShiftCalculatedAmount;
                globalState.IsTurnOffHrmImageCheck = user?.isTurnOffHrmImageCheck;
                globalState.IsSubAccount = user?.isSubAccount;

                // The Spf settings are nullable and copied as they are; a null in the response
                // stays null, the same value the reset branch writes.
                globalState.IsTurnOnSpfClient = user?.IsTurnOnSpfClient;
                globalState.SpfClientSign = user?.SpfClientSign;
                globalState.SpfClientSignReuseTimes = user?.SpfClientSignReuseTimes;
                globalState.RetrySpfCheckConnection = user?.RetrySpfCheckConnection;
                globalState.RetrySpfDonFuture = user?.RetrySpfDonFuture;
                globalState.RetrySpfDonLichSu = user?.RetrySpfDonLichSu;
                globalState.RetrySpfDonOnline = user?.RetrySpfDonOnline;
                globalState.RetrySpfReview = user?.RetrySpfReview;
                globalState.UsingSpfAlternativeProvider = user?.UsingSpfAlternativeProvider;
                globalState.SpfDisconnected = user?.SpfDisconnected;

                globalState.UsingSpfGateway = user?.UsingSpfGateway;
                globalState.UsingSpfThirdV = user?.UsingSpfThirdV;
                globalState.UsingSpfSecondV = user?.UsingSpfSecondV;
                globalState.NumberOfSecondV = user?.NumberOfSecondV;
                globalState.UsingSpfFourNa = user?.UsingSpfFourNa;
                globalState.UsingSpfSecondCatch = user?.UsingSpfSecondCatch;
                globalState.IsFoSpfCliPart = user?.IsFoSpfCliPart;

                globalState.IsTurnOnElectronicInvoiceInfoInApp = user?.IsTurnOnElectronicInvoiceInfoInApp;
                globalState.IsTurnOnUserAccountCreationInApp = user?.IsTurnOnUserAccountCreationInApp;
                globalState.IsTurnOnKitchenManualAcceptOrderSorting = user?.IsTurnOnKitchenManualAcceptOrderSorting;

                // Both ForcingSfLoad flags are set to true on every non-null update and to false
                // on reset, so each newly applied user starts with them raised.
                globalState.ForcingSfLoadForNewLoad = true;
                globalState.ForcingSfLoadForFutureLoad = true;
            }
            else
            {
                // Reset branch: the id becomes 0 and the listed UserModel text fields become empty
                // strings, so none of the previous user's text remains. Fields not listed take
                // UserModel's defaults.
                globalState.CurrentUserId = 0;
                globalState.User = new UserModel
                {
                    Name = "",
                    Email = "",
                    Phone = "",
                    MyReferralCode = "",
                    JwtToken = "",
                    CustomWebsiteUrl = "",
                    NameOnlineStore = ""
                };
                // Single settings go to null, while the collections get new empty instances,
                // matching the fallback used for a signed-in response that lacks them.
                globalState.PrinterSetting = null;
                globalState.PrinterLabelSetting = null;
                globalState.VietQrConfiguration = null;
                globalState.RestoElectronicInvoiceConfigurationDto = null;
                globalState.AdditionPrinterSettings = new ObservableCollection<AdditionPrinterSetting>();
                globalState.AdditionPrinterLabelSettings = new ObservableCollection<AdditionPrinterLabelSetting>();
                globalState.RestoDishConfigurations = new ObservableCollection<RestoDishConfigurationDto>();

                // Text fields reset to empty strings and the flags above to false. The nullable
                // Spf and in-app flags below reset to null instead.
                globalState.FromDateSubscription = null;
                globalState.ToDateSubscription = null;
                globalState.NameSubscription = "";
                globalState.AboutToExpireSubscription = false;
                globalState.ExpiredSubscription = false;
                globalState.HaveAdminPinCode = false;
                globalState.VerifiedAdminPinCode = false;

                globalState.Contact_us_link = "";
                globalState.User_guide_link = "";
                globalState.Error_report_link = "";
                globalState.Privacy_policy_link = "";
                globalState.Subscription_info_link = "";
                globalState.Printer_info_link = "";

                globalState.Shopee_partner_link = "";
                globalState.Kdelivery_partner_link = "";

                globalState.IsTurnOnMerchantRole = false;

                globalState.DeviceNeedApproval = false;
                globalState.RequiresAuthorization = false;

                globalState.StaffName = "";
                globalState.StaffRole = null;
                globalState.MerchantStaffId = null;
                // An empty list, not null, so code that enumerates Permissions after sign-out
                // finds no entries.
                globalState.Permissions = new List<string>();
                globalState.IsTurnOffShiftCalculatedAmount = false;
                globalState.IsSubAccount = false;

                globalState.IsTurnOnSpfClient = null;
                globalState.SpfClientSign = null;
                globalState.SpfClientSignReuseTimes = null;
                globalState.RetrySpfCheckConnection = null;
                globalState.RetrySpfDonFuture = null;
                globalState.RetrySpfDonLichSu = null;
                globalState.RetrySpfDonOnline = null;
                globalState.RetrySpfReview = null;
                globalState.UsingSpfAlternativeProvider = null;
                globalState.SpfDisconnected = null;
                globalState.UsingSpfGateway = null;
                globalState.UsingSpfThirdV = null;
                globalState.UsingSpfSecondV = null;
                globalState.NumberOfSecondV = null;
                // Only this branch clears ConnectorsSpf. Connectors set through
                // UpdateConnectorsSpf survive a repeated sign-in, with the same or another user,
                // until a sign-out.
                globalState.ConnectorsSpf = null;
                globalState.UsingSpfFourNa = null;
                globalState.UsingSpfSecondCatch = null;
                globalState.IsFoSpfCliPart = null;

                globalState.IsTurnOnElectronicInvoiceInfoInApp = null;
                globalState.IsTurnOnUserAccountCreationInApp = null;
                globalState.IsTurnOnKitchenManualAcceptOrderSorting = null;

                globalState.ForcingSfLoadForNewLoad = false;
                globalState.ForcingSfLoadForFutureLoad = false;
            }
        }

        /// <summary>
        /// Replaces the whole settings map at once. Nothing is merged, so keys missing from the new
        /// dictionary are gone.
        /// </summary>
        public static void UpdateAppSettings(Dictionary<string, string> settings)
        {
            GlobalCurrentUserState.Instance.AppSetings = settings;
        }

        /// <summary>
        /// Changes only RequiresAuthorization; DeviceNeedApproval keeps the value copied at
        /// sign-in.
        /// </summary>
        public static void UpdateRequiresAuthorization(bool requiresAuthorizationParam)
        {
            GlobalCurrentUserState.Instance.RequiresAuthorization = requiresAuthorizationParam;
        }

        /// <summary>
        /// Apart from the reset in UpdateCurrentUser, this is the only setter of ConnectorsSpf; a
        /// later signed-in update does not replace it.
        /// </summary>
        public static void UpdateConnectorsSpf(ObservableCollection<MerchantConnector> connectorsSpfParam)
        {
            GlobalCurrentUserState.Instance.ConnectorsSpf = connectorsSpfParam;
        }
        /// <summary>
        /// This setter and the two below store their argument as given, with no null fallback,
        /// unlike the two collection setters that follow.
        /// </summary>
        public static void UpdateRestoElectronicInvoiceConfigurationDto(RestoElectronicInvoiceConfigurationDto restoElectronicInvoiceConfigurationDtoObj)
        {
            GlobalCurrentUserState.Instance.RestoElectronicInvoiceConfigurationDto = restoElectronicInvoiceConfigurationDtoObj;
        }
        public static void UpdatePrinterSetting(PrinterSetting printerSettingParam)
        {
            GlobalCurrentUserState.Instance.PrinterSetting = printerSettingParam;
        }

        public static void UpdatePrinterLabelSetting(PrinterLabelSetting printerLabelSettingParam)
        {
            GlobalCurrentUserState.Instance.PrinterLabelSetting = printerLabelSettingParam;
        }

        /// <summary>
        /// Null becomes a new empty collection, so the state never holds null here; a non-null
        /// argument is stored as passed.
        /// </summary>
        public static void UpdateAdditionPrinterSetting(ObservableCollection<AdditionPrinterSetting>? additionPrinterSettingParam)
        {
            GlobalCurrentUserState.Instance.AdditionPrinterSettings = additionPrinterSettingParam ?? new ObservableCollection<AdditionPrinterSetting>();
        }

        /// <summary>
        /// Applies the same null rule to the label settings collection.
        /// </summary>
        public static void UpdateAdditionPrinterLabelSetting(ObservableCollection<AdditionPrinterLabelSetting>? additionPrinterLabelSettingParam)
        {
            GlobalCurrentUserState.Instance.AdditionPrinterLabelSettings = additionPrinterLabelSettingParam ?? new ObservableCollection<AdditionPrinterLabelSetting>();
        }
    }
}
