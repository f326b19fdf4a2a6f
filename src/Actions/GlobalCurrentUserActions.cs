/*
 * Copies a sign-in response into the shared GlobalCurrentUserState singleton, or resets most of
 * the fields it manages when given null. It also offers setters that each overwrite one property
 * of that state without a full sign-in. UpdateCurrentUser does the bulk work. Its login path maps
 * the response onto a new UserModel plus many flat state properties. Its null path writes blank
 * strings, false, null or empty collections. Since every method writes straight into the same
 * instance, whichever call runs last decides the stored value.
 */
using Ralvelia.Models;
using Ralvelia.State;
using System.Collections.ObjectModel;

namespace Ralvelia.Actions;

public static class GlobalCurrentUserActions
{
    /// <summary>
    /// Branches once on null: a non-null response is mapped field by field into the singleton, and
    /// null clears it. Both branches build a fresh UserModel, so any reference held to the previous
    /// one no longer reflects the current user.
    /// </summary>
    public static void UpdateCurrentUser(AuthenticationResponse? user)
    {
        // Captured once so every assignment below lands on the same singleton instance.
        GlobalCurrentUserState state = GlobalCurrentUserState.Instance;

        if (user != null) // If user is not null, set the current user
        {
            // Stores userid as given; the null branch uses 0 for no user.
            state.CurrentUserId = user.userid;



            // When restoStore is null, CustomWebsiteUrl and NameOnlineStore fall back to "" but
            // RestoDisplayName and Address stay null, so readers must null-check those two;
            // subscription dates and connector counts are copied as they come.
            state.User = new UserModel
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
                NumberEmployeeMgtConnector = user.numberEmployeeMgtConnector
            };
            // The single printer settings and the QR and invoice configurations are copied even
            // when null; only the three collections below get a fallback.
            state.PrinterSetting = user.printerSetting;
            state.PrinterLabelSetting = user.printerLabelSetting;
            state.VietQrConfiguration = user.vietQrConfiguration;
            state.RestoElectronicInvoiceConfigurationDto = user.restoElectronicInvoiceConfigurationDto;
            // A null list from the response becomes a new empty collection, so after this call
            // these three properties are never null.
            state.AdditionPrinterSettings = user.additionPrinterSettings ?? new ObservableCollection<AdditionPrinterSetting>();
            state.AdditionPrinterLabelSettings = user.additionPrinterLabelSettings ?? new ObservableCollection<AdditionPrinterLabelSetting>();
            state.RestoDishConfigurations = user.restoDishConfigurations ?? new ObservableCollection<RestoDishConfigurationDto>();
            // Subscription dates and name are stored here in flat form as well, separate from the
            // copies held inside UserModel.
            state.FromDateSubscription = user?.fromDateSubscription;
            state.ToDateSubscription = user?.toDateSubscription;
            state.NameSubscription = user?.nameSubscription;
            state.AboutToExpireSubscription = user?.aboutToExpireSubscription;
            state.ExpiredSubscription = user?.expiredSubscription;
            state.HaveAdminPinCode = user?.haveAdminPinCode;
            state.VerifiedAdminPinCode = false; // mặc định false mỗi lần đăng nhập
            state.Contact_us_link = user?.contact_us_link;
            state.User_guide_link = user?.user_guide_link;
            state.Error_report_link = user?.error_report_link;
            state.Privacy_policy_link = user?.privacy_policy_link;
            state.Subscription_info_link = user?.subscription_info_link;
            state.Printer_info_link = user?.printer_info_link;
            state.Shopee_partner_link = user?.shopee_partner_link;
            state.Kdelivery_partner_link = user?.kdelivery_partner_link;
            state.IsTurnOnMerchantRole = user?.isTurnOnMerchantRole;
            state.DeviceNeedApproval = user?.deviceNeedApproval;
            // RequiresAuthorization starts equal to deviceNeedApproval;
            // UpdateRequiresAuthorization can later change it alone while DeviceNeedApproval keeps
            // the login value.
            state.RequiresAuthorization = user?.deviceNeedApproval;
            state.StaffName = user?.staffName;
            state.StaffRole = user?.staffRole;
            state.MerchantStaffId = user?.merchantStaffId;
            // Taken straight from the response and may be null here, whereas the null branch sets
            // an empty list.
            state.Permissions = user?.permissions;
            state.IsTurnOffShiftCalculatedAmount = user?.isTurnOffShiftCalculatedAmount;
            state.IsTurnOffHrmImageCheck = user?.isTurnOffHrmImageCheck;
            state.IsSubAccount = user?.isSubAccount;
            state.IsTurnOnSpfClient = user?.IsTurnOnSpfClient;
            state.SpfClientSign = user?.SpfClientSign;
            state.SpfClientSignReuseTimes = user?.SpfClientSignReuseTimes;
            state.RetrySpfCheckConnection = user?.RetrySpfCheckConnection;
            state.RetrySpfDonFuture = user?.RetrySpfDonFuture;
            state.RetrySpfDonLichSu = user?.RetrySpfDonLichSu;
            state.RetrySpfDonOnline = user?.RetrySpfDonOnline;
            state.RetrySpfReview = user?.RetrySpfReview;
            state.UsingSpfAlternativeProvider = user?.UsingSpfAlternativeProvider;
            state.SpfDisconnected = user?.SpfDisconnected;

            state.UsingSpfGateway = user?.UsingSpfGateway;
            state.UsingSpfThirdV = user?.UsingSpfThirdV;
            state.UsingSpfSecondV = user?.UsingSpfSecondV;
            state.NumberOfSecondV = user?.NumberOfSecondV;
            state.UsingSpfFourNa = user?.UsingSpfFourNa;
            state.UsingSpfSecondCatch = user?.UsingSpfSecondCatch;
            state.IsFoSpfCliPart = user?.IsFoSpfCliPart;
            state.IsTurnOnElectronicInvoiceInfoInApp = user?.IsTurnOnElectronicInvoiceInfoInApp;
            state.IsTurnOnUserAccountCreationInApp = user?.IsTurnOnUserAccountCreationInApp;
            state.IsTurnOnKitchenManualAcceptOrderSorting = user?.IsTurnOnKitchenManualAcceptOrderSorting;
            // Both load flags are set true on every sign-in and false on sign-out.
            state.ForcingSfLoadForNewLoad = true;
            state.ForcingSfLoadForFutureLoad = true;

        }
        else // If user is null, set the current user to an empty state
        {
            // Zero serves as the no-user id.
            state.CurrentUserId = 0;
            // Only the string members are blanked; the remaining UserModel members keep whatever
            // defaults UserModel gives them.
            state.User = new UserModel
            {
                Name = "",
                Email = "",
                Phone = "",
                MyReferralCode = "",
                JwtToken = "",
                CustomWebsiteUrl = "",
                NameOnlineStore = "",
            };
            state.PrinterSetting = null;
            state.PrinterLabelSetting = null;
            state.VietQrConfiguration = null;
            state.RestoElectronicInvoiceConfigurationDto = null;
            state.AdditionPrinterSettings = new ObservableCollection<AdditionPrinterSetting>();
            state.AdditionPrinterLabelSettings = new ObservableCollection<AdditionPrinterLabelSetting>();
            state.RestoDishConfigurations = new ObservableCollection<RestoDishConfigurationDto>();
            state.FromDateSubscription = null;
            state.ToDateSubscription = null;
            state.NameSubscription = "";
            state.AboutToExpireSubscription = false;
            state.ExpiredSubscription = false;
            state.HaveAdminPinCode = false;
            state.VerifiedAdminPinCode = false;
            // Links are reset to "" rather than null, while StaffRole and MerchantStaffId below
            // become null.
            state.Contact_us_link = "";
            state.User_guide_link = "";
            state.Error_report_link = "";
            state.Privacy_policy_link = "";
            state.Subscription_info_link = "";
            state.Printer_info_link = "";
            state.Shopee_partner_link = "";
            state.Kdelivery_partner_link = "";
            state.IsTurnOnMerchantRole = false;
            state.DeviceNeedApproval = false;
            state.RequiresAuthorization = false;
            state.StaffName = "";
            state.StaffRole = null;
            state.MerchantStaffId = null;
            // A fresh empty list, so a signed-out state has no permissions instead of a null list.
            state.Permissions = new List<string>();
            state.IsTurnOffShiftCalculatedAmount = false;
            state.IsSubAccount = false;
            state.IsTurnOnSpfClient = null;
            state.SpfClientSign = null;
            state.SpfClientSignReuseTimes = null;
            state.RetrySpfCheckConnection = null;
            state.RetrySpfDonFuture = null;
            state.RetrySpfDonLichSu = null;
            state.RetrySpfDonOnline = null;
            state.RetrySpfReview = null;
            state.UsingSpfAlternativeProvider = null;
            state.SpfDisconnected = null;

            state.UsingSpfGateway = null;
            state.UsingSpfThirdV = null;
            state.UsingSpfSecondV = null;
            state.NumberOfSecondV = null;
            // ConnectorsSpf is cleared here; the login branch leaves it untouched, and it is
            // filled through UpdateConnectorsSpf.
            state.ConnectorsSpf = null;
            state.UsingSpfFourNa = null;
            state.UsingSpfSecondCatch = null;
            state.IsFoSpfCliPart = null;
            state.IsTurnOnElectronicInvoiceInfoInApp = null;
            state.IsTurnOnUserAccountCreationInApp = null;
            state.IsTurnOnKitchenManualAcceptOrderSorting = null;
            state.ForcingSfLoadForNewLoad =false;
            state.ForcingSfLoadForFutureLoad = false;

        }



    }

    /// <summary>
    /// Replaces the whole AppSetings value; UpdateCurrentUser never touches it, so settings survive
    /// a sign-out.
    /// </summary>
    public static void UpdateAppSettings(Dictionary<string, string> settings)
    {
        GlobalCurrentUserState.Instance.AppSetings = settings;
    }


    /// <summary>
    /// Overrides only RequiresAuthorization; DeviceNeedApproval keeps what the last sign-in wrote.
    /// </summary>
    public static void UpdateRequiresAuthorization(bool requiresAuthorizationParam)
    {
        GlobalCurrentUserState.Instance.RequiresAuthorization = requiresAuthorizationParam;
    }

    /// <summary>
    /// Passing null stores null here, unlike the addition-printer setters below, which substitute
    /// an empty collection.
    /// </summary>
    public static void UpdateConnectorsSpf(ObservableCollection<MerchantConnector> connectorsSpfParam)
    {
        GlobalCurrentUserState.Instance.ConnectorsSpf = connectorsSpfParam;
    }

    public static void UpdateRestoElectronicInvoiceConfigurationDto(RestoElectronicInvoiceConfigurationDto restoElectronicInvoiceConfigurationDtoObj)
    {
        GlobalCurrentUserState.Instance.RestoElectronicInvoiceConfigurationDto = restoElectronicInvoiceConfigurationDtoObj;
    }

    /// <summary>
    /// Stores the argument as given, null included, as do the invoice-configuration and
    /// label-setting setters.
    /// </summary>
    public static void UpdatePrinterSetting(PrinterSetting printerSettingParam)
    {
        GlobalCurrentUserState.Instance.PrinterSetting = printerSettingParam;
    }

    public static void UpdatePrinterLabelSetting(PrinterLabelSetting printerLabelSettingParam)
    {
        GlobalCurrentUserState.Instance.PrinterLabelSetting = printerLabelSettingParam;
    }

    public static void UpdateAdditionPrinterSetting(ObservableCollection<AdditionPrinterSetting> additionPrinterSettingParam)
    {
        // Null becomes an empty collection, the same non-null rule UpdateCurrentUser applies at
        // sign-in.
        GlobalCurrentUserState.Instance.AdditionPrinterSettings = additionPrinterSettingParam ?? new ObservableCollection<AdditionPrinterSetting>();
    }

    public static void UpdateAdditionPrinterLabelSetting(ObservableCollection<AdditionPrinterLabelSetting> additionPrinterLabelSettingParam)
    {
        GlobalCurrentUserState.Instance.AdditionPrinterLabelSettings = additionPrinterLabelSettingParam ?? new ObservableCollection<AdditionPrinterLabelSetting>();
    }
}
