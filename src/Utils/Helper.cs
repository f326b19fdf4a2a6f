using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ralvelia.Actions;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.State;

namespace Ralvelia.Utils;

/// <summary>
/// Shared rules of the app: request-path tokens and the app-settings cipher, permissions,
/// app-settings flags, device info, order predicates, money/date/text formatting, print text,
/// payment labels, QR links and the local session. No member reached by services, models or
/// view-model rules touches WPF types, so they also run where WPF does not.
/// </summary>
public static class Helper
{
    #region Keys and cipher

    // All keys of the app live here. Each is a passphrase; the AES-256 key is its SHA-256 hash.
    // The backend holds the same passphrases and uses the same scheme (see Encrypt/Decrypt).
    public const string KEY_ENCRYPTING_APP_SETTINGS = "YOUR_APP_SETTINGS_ENCRYPTION_KEY";
    public const string KEY_ENCRYPTING_SPF_CONNECTOR_SETTINGS = "YOUR_SPF_CONNECTOR_SETTINGS_ENCRYPTION_KEY";
    private const string KEY_ENCRYPTING_PLAINTEXT = "YOUR_REQUEST_PATH_TOKEN_ENCRYPTION_KEY";
    private const string KEY_ENCRYPTING_MERCHANT_ORDER = "YOUR_MERCHANT_ORDER_TOKEN_ENCRYPTION_KEY";
    private const string KEY_ENCRYPTING_INVENTORY = "YOUR_INVENTORY_TOKEN_ENCRYPTION_KEY";

    private const int AesIvLength = 16;

    /// <summary>
    /// Path token for the general routes: the current user's id and the time, encrypted.
    /// </summary>
    public static string getEncryptedPlaintext() => Encrypt(BuildTokenPlaintext(), KEY_ENCRYPTING_PLAINTEXT);

    /// <summary>
    /// Path token for the order, dine-in, debt, account and app-settings routes.
    /// </summary>
    public static string GetEncryptedPlaintextMerchantOrder() => Encrypt(BuildTokenPlaintext(), KEY_ENCRYPTING_MERCHANT_ORDER);

    /// <summary>
    /// Path token for the inventory routes.
    /// </summary>
    public static string GetEncryptedPlaintextInventory() => Encrypt(BuildTokenPlaintext(), KEY_ENCRYPTING_INVENTORY);

    /// <summary>
    /// Reverses Encrypt: base64url (or plain base64) of IV(16 bytes) followed by the AES-256-CBC
    /// ciphertext, PKCS7 padding, UTF-8 text. Throws on input that is not of that form, so callers
    /// can tell a bad value from an empty one.
    /// </summary>
    public static string Decrypt(string cipherText, string key)
    {
        if (string.IsNullOrEmpty(cipherText)) return string.Empty;

        byte[] data = Base64UrlDecode(cipherText.Trim());
        if (data.Length <= AesIvLength || (data.Length - AesIvLength) % AesIvLength != 0)
            throw new CryptographicException("Cipher text has an invalid length");

        using var aes = Aes.Create();
        aes.Key = DeriveAesKey(key);
        var iv = data.AsSpan(0, AesIvLength);
        var cipher = data.AsSpan(AesIvLength);
        byte[] plain = aes.DecryptCbc(cipher, iv, PaddingMode.PKCS7);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// AES-256-CBC with a random IV, PKCS7 padding; output is URL-safe base64 without padding of
    /// IV followed by ciphertext, so it can stand as one path segment.
    /// </summary>
    private static string Encrypt(string plainText, string key)
    {
        using var aes = Aes.Create();
        aes.Key = DeriveAesKey(key);
        aes.GenerateIV();
        byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText ?? string.Empty), aes.IV, PaddingMode.PKCS7);
        var output = new byte[aes.IV.Length + cipher.Length];
        Buffer.BlockCopy(aes.IV, 0, output, 0, aes.IV.Length);
        Buffer.BlockCopy(cipher, 0, output, aes.IV.Length, cipher.Length);
        return Base64UrlEncode(output);
    }

    /// <summary>
    /// "{userId}|{unix milliseconds UTC}". User id 0 means nobody is signed in.
    /// </summary>
    private static string BuildTokenPlaintext()
    {
        int userId = GlobalCurrentUserState.Instance.CurrentUserId;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return string.Create(CultureInfo.InvariantCulture, $"{userId}|{now}");
    }

    private static byte[] DeriveAesKey(string key) => SHA256.HashData(Encoding.UTF8.GetBytes(key ?? string.Empty));

    private static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64UrlDecode(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }

    #endregion

    #region Permissions

    private static readonly Dictionary<MerchantRolePermission, string> PermissionWireNames = new();

    /// <summary>
    /// When merchant roles are off every action is allowed. When they are on, the permission must
    /// be in the list.
    /// </summary>
    public static bool CheckPermission(List<string> permissions, MerchantRolePermission permission, bool? isTurnOnMerchantRole)
    {
        if (isTurnOnMerchantRole != true) return true;
        return HasPermission(permissions, permission);
    }

    /// <summary>
    /// Kitchen (BẾP) account: merchant roles on, sees the kitchen orders but not the dine-in list.
    /// </summary>
    public static bool CheckPermissionForBepRole(List<string> permissions, bool? isTurnOnMerchantRole)
    {
        if (isTurnOnMerchantRole != true) return false;
        return HasPermission(permissions, MerchantRolePermission.SEE_TAI_QUAN_DON_BEP)
               && !HasPermission(permissions, MerchantRolePermission.SEE_TAI_QUAN_LIST_ORDERS);
    }

    public static bool CheckPermissionForHideKiemKhoPhieuNhapHangOnApp(List<string> permissions, bool? isTurnOnMerchantRole) =>
        isTurnOnMerchantRole == true && HasPermission(permissions, MerchantRolePermission.INVENTORY_HIDE_KIEM_KHO_PHIEU_NHAP_HANG_ON_APP);

    public static bool CheckPermissionForHideRevenueTaiQuanLichSuAndShift(List<string> permissions, bool? isTurnOnMerchantRole) =>
        isTurnOnMerchantRole == true && HasPermission(permissions, MerchantRolePermission.HIDE_REVENUE_TAI_QUAN_LICH_SU_AND_SHIFT);

    public static bool CheckPermissionForHideUpdatePaymentMethodOnApp(List<string> permissions, bool? isTurnOnMerchantRole) =>
        isTurnOnMerchantRole == true && HasPermission(permissions, MerchantRolePermission.HIDE_UPDATE_PAYMENT_METHOD_ON_APP);

    public static bool CheckPermissionForSkipPasscodeEmployeeVerification(List<string> permissions, bool? isTurnOnMerchantRole) =>
        CheckPermission(permissions, MerchantRolePermission.HRM_SKIP_PASSCODE_EMPLOYEE_VERIFICATION, isTurnOnMerchantRole);

    /// <summary>
    /// Attendance corrections and leave requests apply at once (no manager approval) on the
    /// owner's device (merchant roles off) and for ADMIN or MANAGER staff.
    /// </summary>
    public static bool CanSkipEmployeeApproval()
    {
        var state = GlobalCurrentUserState.Instance;
        if (state.IsTurnOnMerchantRole != true) return true;
        return IsCurrentStaffRole(MerchantRoleName.ADMIN) || IsCurrentStaffRole(MerchantRoleName.MANAGER);
    }

    /// <summary>
    /// The technical support account (tài khoản hỗ trợ), matched on its email.
    /// </summary>
    public static bool IsHoTroAccount(UserModel user) =>
        !string.IsNullOrWhiteSpace(user?.Email)
        && string.Equals(user.Email.Trim(), JALNORO_EMAIL_HOTRO, StringComparison.OrdinalIgnoreCase);

    private const string JALNORO_EMAIL_HOTRO = "hotro@store.example";

    private static bool HasPermission(List<string>? permissions, MerchantRolePermission permission)
    {
        if (permissions == null || permissions.Count == 0) return false;
        string wire = GetPermissionWireName(permission);
        return permissions.Any(p => p != null && string.Equals(p.Trim(), wire, StringComparison.Ordinal));
    }

    private static string GetPermissionWireName(MerchantRolePermission permission)
    {
        lock (PermissionWireNames)
        {
            if (PermissionWireNames.TryGetValue(permission, out var cached)) return cached;
            string name = permission.ToString();
            var field = typeof(MerchantRolePermission).GetField(name);
            var attr = field?.GetCustomAttribute<JsonStringEnumMemberNameAttribute>();
            string wire = attr?.Name ?? name;
            PermissionWireNames[permission] = wire;
            return wire;
        }
    }

    private static bool IsCurrentStaffRole(MerchantRoleName role) =>
        string.Equals(GlobalCurrentUserState.Instance.StaffRole?.Trim(), role.ToString(), StringComparison.OrdinalIgnoreCase);

    #endregion

    #region App-settings flags

    // Keys of the decrypted app settings. A SHOW_/HIDE_/AUTO_/ALLOW_ key holds a switch
    // ("true"/"1"/"yes"/"on"/"all"); a key ending in _FOR holds "All" or a comma-separated list of
    // user emails, the same form as TURN_ON_SLOW_PRINTER_MODE_FOR.
    private const string SETTING_SHOW_RESTO_STORE = "SHOW_RESTO_STORE_SETTINGS";
    private const string SETTING_SHOW_WEBSITE = "SHOW_WEBSITE_SETTINGS";
    private const string SETTING_SHOW_CRM = "SHOW_CRM_SETTINGS";
    private const string SETTING_SHOW_INVENTORY = "SHOW_INVENTORY_SETTINGS";
    private const string SETTING_SHOW_XANH_NGON = "SHOW_XANH_NGON_SETTINGS";
    private const string SETTING_SHOW_SHOPEE = "SHOW_SHOPEE_SETTINGS";
    private const string SETTING_SHOW_TIKTOK_SHOP = "SHOW_TIKTOK_SHOP_SETTINGS";
    private const string SETTING_HIDE_TEMPORARY_ORDER_HISTORY = "HIDE_TEMPORARY_ORDER_HISTORY";
    private const string SETTING_AUTO_LOAD_DON_TAI_QUAN = "AUTO_LOAD_DON_TAI_QUAN";
    private const string SETTING_ALLOW_DYNAMIC_QR_PAYMENT = "ALLOW_DYNAMIC_QR_PAYMENT";
    private const string SETTING_DYNAMIC_QR_PAYMENT_METHOD = "DYNAMIC_QR_PAYMENT_METHOD";
    private const string SETTING_TURN_ON_INVOICE_FOR = "TURN_ON_INVOICE_SETTINGS_FOR";
    private const string SETTING_TURN_ON_ORDER_NOTE_ON_FIRST_LABEL_FOR = "TURN_ON_ORDER_NOTE_ON_FIRST_LABEL_FOR";
    private const string SETTING_TURN_ON_PRINTED_COUNT_FOR = "TURN_ON_PRINTED_COUNT_FOR";
    private const string SETTING_TURN_ON_SHOWING_DISH_FORMULA_FOR = "TURN_ON_SHOWING_DISH_FORMULA_FOR";
    private const string SETTING_HIDE_PHONE_NUMBER_FOR = "HIDE_PHONE_NUMBER_FOR";

    public static bool IsShowRestoStoreSettings(Dictionary<string, string> decryptedApiSettings) => IsSettingOn(decryptedApiSettings, SETTING_SHOW_RESTO_STORE);

    public static bool IsShowWebsiteSettings(Dictionary<string, string> settingsAppSettings) => IsSettingOn(settingsAppSettings, SETTING_SHOW_WEBSITE);

    public static bool IsShowCrmSettings(Dictionary<string, string> appSettings) => IsSettingOn(appSettings, SETTING_SHOW_CRM);

    public static bool IsShowInventorySettings(Dictionary<string, string> settingsAppSettings) => IsSettingOn(settingsAppSettings, SETTING_SHOW_INVENTORY);

    public static bool IsShowXanhNgonSettings(Dictionary<string, string> settingsAppSettings) => IsSettingOn(settingsAppSettings, SETTING_SHOW_XANH_NGON);

    public static bool IsShowShopeeSettings(Dictionary<string, string> settingsAppSettings) => IsSettingOn(settingsAppSettings, SETTING_SHOW_SHOPEE);

    public static bool IsShowTiktokShopSettings(Dictionary<string, string> settingsAppSettings) => IsSettingOn(settingsAppSettings, SETTING_SHOW_TIKTOK_SHOP);

    public static bool IsHideTemporaryOrderHistory(Dictionary<string, string> appSettings) => IsSettingOn(appSettings, SETTING_HIDE_TEMPORARY_ORDER_HISTORY);

    public static bool IsAutoLoadDonTaiQuan(Dictionary<string, string> appSetings) => IsSettingOn(appSetings, SETTING_AUTO_LOAD_DON_TAI_QUAN);

    public static bool IsTurnOnInvoiceSettings(object user, Dictionary<string, string> appSettings) => IsTurnOnForUser(user, appSettings, SETTING_TURN_ON_INVOICE_FOR);

    public static bool IsTurnOnOrderNoteOnFirstLabel(object user, Dictionary<string, string> appSettings) => IsTurnOnForUser(user, appSettings, SETTING_TURN_ON_ORDER_NOTE_ON_FIRST_LABEL_FOR);

    public static bool IsTurnOnPrintedCount(object user, Dictionary<string, string> appSetings) => IsTurnOnForUser(user, appSetings, SETTING_TURN_ON_PRINTED_COUNT_FOR);

    public static bool IsTurnOnShowingDishFormulaForUser(object user, Dictionary<string, string> appSetings) => IsTurnOnForUser(user, appSetings, SETTING_TURN_ON_SHOWING_DISH_FORMULA_FOR);

    /// <summary>
    /// Customer phones are hidden on prints for the listed users while an admin PIN exists and has
    /// not been verified in this session, the same unlock rule as the revenue figures.
    /// </summary>
    public static bool IsHidePhoneSettings(bool? haveAdminPinCode, bool? verifiedAdminPinCode, object user, Dictionary<string, string> appSetings)
    {
        if (!IsTurnOnForUser(user, appSetings, SETTING_HIDE_PHONE_NUMBER_FOR)) return false;
        return haveAdminPinCode == true && verifiedAdminPinCode != true;
    }

    /// <summary>
    /// Dynamic QR (VNPAY/ZaloPay/VietQR) is on when the switch is set or a method is configured.
    /// </summary>
    public static bool IsAllowingDynamicQRPayment(Dictionary<string, string> appSetings) =>
        IsSettingOn(appSetings, SETTING_ALLOW_DYNAMIC_QR_PAYMENT) || GetDynamicQrPaymentMethod(appSetings) != null;

    /// <summary>
    /// The configured dynamic QR method as a RestoPaymentMethod name (VNPAY, ZALOPAY or TRANSFER);
    /// null when none or an unknown one is set.
    /// </summary>
    public static string GetDynamicQrPaymentMethod(Dictionary<string, string> appSetings)
    {
        if (appSetings == null || !appSetings.TryGetValue(SETTING_DYNAMIC_QR_PAYMENT_METHOD, out var raw) || string.IsNullOrWhiteSpace(raw))
            return null;

        string value = raw.Trim();
        if (value.Equals("VIETQR", StringComparison.OrdinalIgnoreCase)) return RestoPaymentMethod.TRANSFER.ToString();
        if (System.Enum.TryParse<RestoPaymentMethod>(value, true, out var method)
            && !int.TryParse(value, out _)
            && (method == RestoPaymentMethod.VNPAY || method == RestoPaymentMethod.ZALOPAY || method == RestoPaymentMethod.TRANSFER))
        {
            return method.ToString();
        }
        return null;
    }

    private static bool IsSettingOn(Dictionary<string, string>? settings, string key)
    {
        if (settings == null || !settings.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value)) return false;
        return value.Trim().ToLowerInvariant() is "true" or "1" or "yes" or "y" or "on" or "all";
    }

    private static bool IsTurnOnForUser(object? user, Dictionary<string, string>? settings, string key)
    {
        if (settings == null || !settings.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value)) return false;
        if (value.Trim().Equals("All", StringComparison.OrdinalIgnoreCase)) return true;

        string? email = GetUserStringProperty(user, "Email");
        if (string.IsNullOrWhiteSpace(email)) return false;
        return value.Split(',').Any(e => e.Trim().Equals(email.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private static string? GetUserStringProperty(object? user, string propertyName)
    {
        if (user == null) return null;
        if (user is UserModel model)
        {
            return propertyName.Equals("Email", StringComparison.OrdinalIgnoreCase) ? model.Email
                : propertyName.Equals("Phone", StringComparison.OrdinalIgnoreCase) ? model.Phone
                : null;
        }
        return user.GetType()
            .GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?
            .GetValue(user)?.ToString();
    }

    #endregion

    #region Device

    private static readonly object DeviceLock = new();
    private static string? _deviceId;
    private static string? _deviceModel;

    /// <summary>
    /// A GUID made once per machine account and kept under the local app-data folder; when that
    /// folder cannot be used, a hash of machine and user name, which is stable as well.
    /// </summary>
    public static string GetDeviceId()
    {
        lock (DeviceLock)
        {
            if (!string.IsNullOrEmpty(_deviceId)) return _deviceId;

            string path = Path.Combine(AppEnvironment.LocalFolder, "device_id");
            try
            {
                if (File.Exists(path))
                {
                    string stored = File.ReadAllText(path).Trim();
                    if (Guid.TryParse(stored, out _))
                    {
                        _deviceId = stored;
                        return _deviceId;
                    }
                }

                string created = Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(AppEnvironment.LocalFolder);
                File.WriteAllText(path, created);
                _deviceId = created;
            }
            catch (Exception)
            {
                byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.UserName}"));
                _deviceId = Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
            }
            return _deviceId;
        }
    }

    public static string GetDeviceName()
    {
        try
        {
            return Environment.MachineName;
        }
        catch (Exception)
        {
            return "Unknown";
        }
    }

    /// <summary>
    /// Manufacturer and model from WMI on Windows, the OS description elsewhere.
    /// </summary>
    public static string GetDeviceModel()
    {
        lock (DeviceLock)
        {
            if (!string.IsNullOrEmpty(_deviceModel)) return _deviceModel;

            string model = string.Empty;
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    using var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        string manufacturer = obj["Manufacturer"]?.ToString()?.Trim() ?? string.Empty;
                        string product = obj["Model"]?.ToString()?.Trim() ?? string.Empty;
                        model = string.Join(" ", new[] { manufacturer, product }.Where(s => !string.IsNullOrEmpty(s)));
                        break;
                    }
                }
                catch (Exception)
                {
                    model = string.Empty;
                }
            }

            if (string.IsNullOrWhiteSpace(model))
                model = RuntimeInformation.OSDescription.Trim();

            _deviceModel = model;
            return _deviceModel;
        }
    }

    public static string GetDeviceType()
    {
        if (OperatingSystem.IsWindows()) return "WINDOWS";
        if (OperatingSystem.IsMacOS()) return "MACOS";
        if (OperatingSystem.IsLinux()) return "LINUX";
        return "UNKNOWN";
    }

    /// <summary>
    /// A new object on every call, so callers may set forcingSfLoad on it.
    /// </summary>
    public static DeviceInfoDto GetCurrentDeviceInfo() => new DeviceInfoDto
    {
        deviceId = GetDeviceId(),
        deviceInfo = $"{GetDeviceName()} - {GetDeviceModel()} ({GetDeviceType()})"
    };

    #endregion

    #region Order source and status

    public static bool IsGrabOrder(MerchantOrderSource orderSource) => orderSource == MerchantOrderSource.GRAB;

    public static bool CheckGrabOrder(MerchantOrderSource orderSource) => IsGrabOrder(orderSource);

    public static bool IsSpfOrder(MerchantOrderSource orderSource) => orderSource == MerchantOrderSource.SPF;

    public static bool IsBefoodOrder(MerchantOrderSource orderSource) => orderSource == MerchantOrderSource.BEFOOD;

    public static bool IsXanhOrder(MerchantOrderSource orderSource) => orderSource == MerchantOrderSource.XANH;

    public static bool IsShopeeOrder(MerchantOrderSource orderSource) => orderSource == MerchantOrderSource.SHOPEE;

    public static bool IsTiktokOrder(MerchantOrderSource orderSource) => orderSource == MerchantOrderSource.TIKTOK;

    public static bool IsKDeliveryOrder(MerchantOrderSource orderSource) => orderSource == MerchantOrderSource.KDLRY;

    public static bool CheckKDeliveryOrder(MerchantOrderSource orderSource) => IsKDeliveryOrder(orderSource);

    public static bool IsDeliveryKOrder(MerchantOrderSource orderSource) => IsKDeliveryOrder(orderSource);

    public static bool IsOrderAtKDelivery(MerchantOrderSource orderSource) => IsKDeliveryOrder(orderSource);

    public static bool IsRestoOrder(MerchantOrderSource orderSource) => orderSource == MerchantOrderSource.RESTO;

    public static bool CheckTaiQuanOrder(MerchantOrderSource orderSource) => IsRestoOrder(orderSource);

    public static bool IsOrderAtWebsite(MerchantOrderSource orderSource) => orderSource == MerchantOrderSource.WEBSITE;

    public static bool IsOrderAtRestoOrWebsite(MerchantOrderSource orderSource) => IsRestoOrder(orderSource) || IsOrderAtWebsite(orderSource);

    public static bool CheckWebOrTaiQuanOrder(MerchantOrderSource orderSource) => IsOrderAtRestoOrWebsite(orderSource);

    /// <summary>
    /// E-commerce marketplaces (Shopee, TikTok Shop): shipped parcels, not kitchen orders.
    /// </summary>
    public static bool IsMarketplaceOrder(MerchantOrderSource orderSource) =>
        orderSource == MerchantOrderSource.SHOPEE || orderSource == MerchantOrderSource.TIKTOK;

    /// <summary>
    /// Orders from the food-delivery platforms the store connects to.
    /// </summary>
    public static bool IsFoodAppOrder(MerchantOrderSource orderSource) => orderSource is
        MerchantOrderSource.GRAB or MerchantOrderSource.SPF or MerchantOrderSource.KDLRY or
        MerchantOrderSource.BAEMIN or MerchantOrderSource.GOJEK or MerchantOrderSource.BEFOOD or
        MerchantOrderSource.XANH;

    /// <summary>
    /// Food apps whose order can be marked ready from here (the mark-ready routes of OrderService).
    /// </summary>
    public static bool IsSupportedOrderReady(MerchantOrderSource orderSource) => orderSource is
        MerchantOrderSource.GRAB or MerchantOrderSource.SPF or MerchantOrderSource.BEFOOD or MerchantOrderSource.XANH;

    /// <summary>
    /// Orders the store delivers itself and can book a delivery partner for.
    /// </summary>
    public static bool IsSupportedOrderDelivery(MerchantOrderSource orderSource) => orderSource is
        MerchantOrderSource.RESTO or MerchantOrderSource.WEBSITE or MerchantOrderSource.KDLRY;

    /// <summary>
    /// Food apps whose driver collects the order at a pickup time.
    /// </summary>
    public static bool IsSupportedOrderDriverPickupAt(MerchantOrderSource orderSource) => orderSource is
        MerchantOrderSource.GRAB or MerchantOrderSource.SPF or MerchantOrderSource.BEFOOD or
        MerchantOrderSource.XANH or MerchantOrderSource.BAEMIN or MerchantOrderSource.GOJEK;

    /// <summary>
    /// An expense is booked as an in-store order with a negative total.
    /// </summary>
    public static bool IsExpenseOrder(MerchantOrderSource orderSource, decimal totalDisplay) =>
        IsRestoOrder(orderSource) && totalDisplay < 0;

    public static bool IsCancelOrder(MerchantOrderStatus orderStatus) => orderStatus == MerchantOrderStatus.DA_HUY;

    public static bool IsHoanThanhStatus(MerchantOrderStatus orderStatus) => orderStatus == MerchantOrderStatus.HOAN_THANH;

    public static bool IsAlreadyPaid(string restoPaymentStatus) =>
        restoPaymentStatus == "PAID" || restoPaymentStatus == "DA_THANH_TOAN";

    public static bool IsPendingPayment(string restoPaymentStatus) =>
        restoPaymentStatus == "PENDING" || restoPaymentStatus == "CHO_THANH_TOAN";

    /// <summary>
    /// A delivery is booked and a driver has taken it.
    /// </summary>
    public static bool ExistDeliveryPartnerAssigned(MerchantOrderDeliveryPartner deliveryPartner) =>
        HasDeliveryBooking(deliveryPartner)
        && (!string.IsNullOrWhiteSpace(deliveryPartner.driverName) || !string.IsNullOrWhiteSpace(deliveryPartner.driverPhone));

    /// <summary>
    /// A delivery is booked but no driver has taken it yet.
    /// </summary>
    public static bool ExistDeliveryPartnerNotAssigned(MerchantOrderDeliveryPartner deliveryPartner) =>
        HasDeliveryBooking(deliveryPartner)
        && string.IsNullOrWhiteSpace(deliveryPartner.driverName)
        && string.IsNullOrWhiteSpace(deliveryPartner.driverPhone);

    private static bool HasDeliveryBooking(MerchantOrderDeliveryPartner? deliveryPartner) =>
        deliveryPartner != null
        && (!string.IsNullOrWhiteSpace(deliveryPartner.deliveryID) || !string.IsNullOrWhiteSpace(deliveryPartner.orderUUID));

    /// <summary>
    /// Phones are kept off prints for the marketplaces, whose buyer data is protected.
    /// </summary>
    public static bool AllowPrintPhone(MerchantOrderSource orderSource) => !IsMarketplaceOrder(orderSource);

    /// <summary>
    /// Orders the store delivers (in-store, website, DeliveryK) that carry a customer address.
    /// </summary>
    public static bool IsOrderAtRestoWithAddress(MerchantOrderSource orderSource, MerchantOrder merchantOrder) =>
        (IsOrderAtRestoOrWebsite(orderSource) || IsKDeliveryOrder(orderSource))
        && !string.IsNullOrWhiteSpace(merchantOrder?.customer?.address);

    /// <summary>
    /// In-store or website orders with neither a customer name nor a phone.
    /// </summary>
    public static bool IsOrderAtRestoWithoutCustomerInfo(MerchantOrderSource orderSource, MerchantOrder merchantOrder) =>
        IsOrderAtRestoOrWebsite(orderSource)
        && string.IsNullOrWhiteSpace(merchantOrder?.customer?.name)
        && string.IsNullOrWhiteSpace(merchantOrder?.customer?.mobileNumber);

    /// <summary>
    /// The daily number (STT) of an in-store or website order, when the server gave one.
    /// </summary>
    public static bool ShouldShowTaiQuanOrderIndex(MerchantOrder merchantOrder) =>
        merchantOrder != null
        && merchantOrder.orderIndex.HasValue
        && merchantOrder.orderIndex.Value > 0
        && IsOrderAtRestoOrWebsite(merchantOrder.orderSource);

    public static bool IsLoyaltyQrEligibleOrder(MerchantOrder merchantOrder) =>
        merchantOrder != null
        && IsOrderAtRestoOrWebsite(merchantOrder.orderSource)
        && !IsCancelOrder(merchantOrder.orderStatus)
        && merchantOrder.temporaryOrder != true
        && string.IsNullOrEmpty(merchantOrder.mergedOrderId)
        && GetRestoOrderTotalAmount(merchantOrder) > 0;

    public static string DisplayOrderSource(MerchantOrder merchantOrder)
    {
        if (merchantOrder == null) return string.Empty;
        string idx = merchantOrder.connectorIdx?.Trim() ?? string.Empty;
        string WithIdx(string name) => string.IsNullOrEmpty(idx) ? name : $"{idx}.{name}";

        return merchantOrder.orderSource switch
        {
            MerchantOrderSource.GRAB => WithIdx("Grab"),
            MerchantOrderSource.SPF => WithIdx("ShopeeFood"),
            MerchantOrderSource.KDLRY => WithIdx("DeliveryK"),
            MerchantOrderSource.BAEMIN => WithIdx("Baemin"),
            MerchantOrderSource.GOJEK => WithIdx("Gojek"),
            MerchantOrderSource.BEFOOD => WithIdx("BeFood"),
            MerchantOrderSource.XANH => WithIdx("Xanh"),
            MerchantOrderSource.SHOPEE => WithIdx("Shopee"),
            MerchantOrderSource.TIKTOK => WithIdx("TikTok"),
            MerchantOrderSource.RESTO => string.IsNullOrWhiteSpace(merchantOrder.serviceType) ? "Tại quán" : merchantOrder.serviceType.Trim(),
            MerchantOrderSource.WEBSITE => string.IsNullOrWhiteSpace(merchantOrder.serviceType) ? "Website" : merchantOrder.serviceType.Trim(),
            _ => "Khác"
        };
    }

    public static string TranslateStatus(MerchantOrderStatus orderStatus) => orderStatus switch
    {
        MerchantOrderStatus.MOI => "Mới",
        MerchantOrderStatus.SAN_SANG => "Sẵn sàng",
        MerchantOrderStatus.DA_HUY => "Đã hủy",
        MerchantOrderStatus.DANG_GIAO => "Đang giao",
        MerchantOrderStatus.HOAN_THANH => "Hoàn thành",
        _ => orderStatus.ToString()
    };

    public static string TranslatePrint(PrintStatus printStatus, int printBillCount, bool isTurnOnPrintedCount)
    {
        if (printStatus != PrintStatus.DA_IN) return "Chưa in";
        return isTurnOnPrintedCount && printBillCount > 0 ? $"Đã in ({printBillCount} lần)" : "Đã in";
    }

    /// <summary>
    /// Label of the next DeliveryK step for the order's current status.
    /// </summary>
    public static string GetKDeliveryActionLabel(MerchantOrder order) => order?.orderStatus switch
    {
        MerchantOrderStatus.MOI => "Xác nhận đơn",
        MerchantOrderStatus.SAN_SANG => "Bắt đầu giao",
        MerchantOrderStatus.DANG_GIAO => "Hoàn thành giao hàng",
        _ => "Cập nhật trạng thái"
    };

    #endregion

    #region Table map

    /// <summary>
    /// The single-order toolbar of a table card: not for cancelled orders nor for website orders
    /// still waiting for approval (temporary).
    /// </summary>
    public static bool TableMapShowSingleOrderToolbar(MerchantOrder only) =>
        only != null && !IsCancelOrder(only.orderStatus) && only.temporaryOrder != true;

    /// <summary>
    /// An in-store or website order can be edited while it is open, not waiting for approval, not
    /// merged into another order and not paid or in payment.
    /// </summary>
    public static bool TableMapShowEditButton(MerchantOrder order) =>
        order != null
        && CheckWebOrTaiQuanOrder(order.orderSource)
        && !IsCancelOrder(order.orderStatus)
        && !IsHoanThanhStatus(order.orderStatus)
        && !(order.temporaryOrder == true && IsOrderAtWebsite(order.orderSource))
        && string.IsNullOrEmpty(order.mergedOrderId)
        && !IsPendingPayment(order.restoPaymentStatus)
        && !IsAlreadyPaid(order.restoPaymentStatus);

    /// <summary>
    /// Same rules as the delivery button of the order list: an open (new or ready), saved order
    /// of a source the store delivers, with no delivery booked yet, not for the support account
    /// nor a sub-account.
    /// </summary>
    public static bool TableMapShowDeliveryButton(MerchantOrder only, UserModel user) =>
        only != null
        && only.temporaryOrder != true
        && (only.orderStatus == MerchantOrderStatus.MOI || only.orderStatus == MerchantOrderStatus.SAN_SANG)
        && IsSupportedOrderDelivery(only.orderSource)
        && !IsHoTroAccount(user)
        && GlobalCurrentUserState.Instance.IsSubAccount != true
        && (only.deliveryPartner == null || string.IsNullOrEmpty(only.deliveryPartner.deliveryID));

    #endregion

    #region Money and amounts

    public static IReadOnlyList<string> QuickNumberSuffixes { get; } = new[] { "000", "0000", "00000" };

    /// <summary>
    /// Three rounded cash amounts at or above the value, as quick-pick chips. Values under 1000
    /// are taken as thousands; the step grows with the amount (85000 gives 100000, 150000,
    /// 200000). Non-positive input gives none.
    /// </summary>
    public static IEnumerable<decimal> SuggestAmounts(decimal total)
    {
        if (total <= 0) return new List<decimal>();
        if (total < 1000m) total *= 1000m;

        decimal step = total switch
        {
            < 50000m => 10000m,
            < 200000m => 50000m,
            < 400000m => 100000m,
            < 600000m => 200000m,
            _ => 500000m
        };

        decimal first = Math.Ceiling(total / step) * step;
        return new List<decimal> { first, first + step, first + 2 * step };
    }

    public static string FormatDebtMoney(double remainingDebtAmount) =>
        FormatMoney((decimal)Math.Round(remainingDebtAmount, MidpointRounding.AwayFromZero)) + "đ";

    /// <summary>
    /// The price part of a label footer, e.g. "30,000đ".
    /// </summary>
    public static string GetLabelDateAndPrice(decimal dishPrice) => FormatMoney(dishPrice) + "đ";

    public static decimal GetMerchantFeeAmount(MerchantOrder merchantOrder) => merchantOrder?.merchantFeePercentAmount ?? 0m;

    /// <summary>
    /// What the customer pays for an in-store order: total, merchant fee and tax.
    /// </summary>
    public static decimal GetRestoOrderTotalAmount(MerchantOrder order)
    {
        if (order == null) return 0m;
        return order.totalDisplay + (order.merchantFeePercentAmount ?? 0m) + (order.taxFee ?? 0m);
    }

    public static decimal GetRemainAmountAfterDiscount(decimal subTotalDisplay, IEnumerable<MerchantOrderGlobalDiscount> orderDiscounts)
    {
        decimal discount = orderDiscounts?.Where(d => d != null && d.discountAmountValue > 0).Sum(d => d.discountAmountValue) ?? 0m;
        return Math.Max(0m, subTotalDisplay - discount);
    }

    /// <summary>
    /// With both a discount and a surcharge on the order, the detail shows the amount left after
    /// the discount in place of the surcharge heading, so the surcharge reads as added to it.
    /// </summary>
    public static bool ShouldHideSurchargeLabelAndShowRemainAmount(UserModel currentUser, IEnumerable<MerchantOrderSurcharge> orderSurcharges, IEnumerable<MerchantOrderGlobalDiscount> orderDiscounts)
    {
        if (currentUser == null) return false;
        bool hasSurcharge = orderSurcharges?.Any(s => s != null && s.surchargeAmountValue > 0) == true;
        bool hasDiscount = orderDiscounts?.Any(d => d != null && d.discountAmountValue > 0) == true;
        return hasSurcharge && hasDiscount;
    }

    /// <summary>
    /// Cash left in the drawer by the last shift: its closing amount less what was taken home.
    /// </summary>
    public static decimal GetLastShiftCashAmount(RestoShift restoShift)
    {
        if (restoShift == null) return 0m;
        decimal remaining = (restoShift.endShiftAmount ?? 0m) - (restoShift.takeHomeAmount ?? 0m);
        return Math.Max(0m, remaining);
    }

    /// <summary>
    /// VAT included in the order per rate (rate % → amount). Line amounts are the paid prices;
    /// order-level discounts are spread over the lines in proportion. An item's own rate wins over
    /// the store's default rate.
    /// </summary>
    public static Dictionary<decimal, decimal> CalculateVATMerchantOrder(MerchantOrder merchantOrder, RestoElectronicInvoiceConfigurationDto restoElectronicInvoiceConfigurationDto)
    {
        var result = new Dictionary<decimal, decimal>();
        if (merchantOrder?.items == null || merchantOrder.items.Count == 0) return result;

        double? defaultRate = restoElectronicInvoiceConfigurationDto?.vatRate;
        var lines = new List<(decimal rate, decimal amount)>();
        foreach (var item in merchantOrder.items)
        {
            if (item == null) continue;
            double? rate = item.vatRate.HasValue ? item.vatRate.Value : defaultRate;
            if (!rate.HasValue || rate.Value < 0) continue;
            decimal amount = GetPaidLineAmount(item);
            if (amount == 0) continue;
            lines.Add((Math.Round((decimal)rate.Value, 2), amount));
        }

        decimal linesTotal = lines.Sum(l => l.amount);
        decimal orderDiscount = merchantOrder.orderDiscounts?
            .Where(d => d != null && d.isOrderLevel && d.discountAmountValue > 0)
            .Sum(d => d.discountAmountValue) ?? 0m;
        decimal factor = linesTotal > 0 && orderDiscount > 0 ? Math.Max(0m, linesTotal - orderDiscount) / linesTotal : 1m;

        int decimals = restoElectronicInvoiceConfigurationDto?.allowDecimalTwoDigits == true ? 2 : 0;
        foreach (var group in lines.GroupBy(l => l.rate))
        {
            decimal gross = group.Sum(l => l.amount) * factor;
            decimal tax = group.Key == 0 ? 0m : gross * group.Key / (100m + group.Key);
            result[group.Key] = Math.Round(tax, decimals, MidpointRounding.AwayFromZero);
        }
        return result;
    }

    private static decimal GetPaidLineAmount(MerchantOrderItem item)
    {
        var fare = item.fare;
        if (fare == null) return 0m;
        bool discounted = fare.has_promotion || (fare.discount_price > 0 && fare.discount_price != fare.original_price);
        return discounted ? fare.discount_price : fare.original_price;
    }

    private static string FormatMoney(decimal amount) => amount.ToString("#,##0", CultureInfo.InvariantCulture);

    #endregion

    #region Payment

    public static string ToRestoPaymentMethodString(OtherPaymentSubOption otherPaymentSubOption) => otherPaymentSubOption switch
    {
        OtherPaymentSubOption.Momo => RestoPaymentMethod.MOMO.ToString(),
        OtherPaymentSubOption.CardScanning => RestoPaymentMethod.CARD_SCANNING.ToString(),
        OtherPaymentSubOption.GrabVoucher => RestoPaymentMethod.GRAB_VOUCHER.ToString(),
        OtherPaymentSubOption.PayLater => RestoPaymentMethod.PAY_LATER.ToString(),
        _ => RestoPaymentMethod.TRANSFER.ToString()
    };

    /// <summary>
    /// Label and MaterialDesign icon name of a payment method. Cash wins over the method.
    /// </summary>
    public static PaymentMethodBadge GetPaymentMethodBadge(bool isCash, RestoPaymentMethod? pm)
    {
        if (isCash) return new PaymentMethodBadge("Tiền mặt", "Cash");
        return pm switch
        {
            RestoPaymentMethod.CASH => new PaymentMethodBadge("Tiền mặt", "Cash"),
            RestoPaymentMethod.VNPAY => new PaymentMethodBadge("VNPAY", "QrcodeScan"),
            RestoPaymentMethod.ZALOPAY => new PaymentMethodBadge("ZaloPay", "QrcodeScan"),
            RestoPaymentMethod.TRANSFER => new PaymentMethodBadge("Chuyển khoản", "BankTransfer"),
            RestoPaymentMethod.MOMO => new PaymentMethodBadge("Momo", "Wallet"),
            RestoPaymentMethod.CARD_SCANNING => new PaymentMethodBadge("Quẹt thẻ", "CreditCard"),
            RestoPaymentMethod.PAY_LATER => new PaymentMethodBadge("Trả sau", "ClockOutline"),
            RestoPaymentMethod.GRAB_VOUCHER => new PaymentMethodBadge("Grab Voucher", "TicketPercent"),
            RestoPaymentMethod.MULTIPLE_METHOD => new PaymentMethodBadge("Nhiều phương thức", "CashMultiple"),
            _ => new PaymentMethodBadge("Thanh toán online", "CreditCardOutline")
        };
    }

    public static string GetPaymentMethodDisplayName(bool cash, RestoPaymentMethod? paymentMethod) =>
        "Thanh toán: " + GetPaymentMethodBadge(cash, paymentMethod).Label;

    /// <summary>
    /// A payment badge. Item1/Item2 and text/icon name the same two values for callers that read
    /// it like a tuple.
    /// </summary>
    public readonly record struct PaymentMethodBadge(string Label, string Icon)
    {
        public string Item1 => Label;
        public string Item2 => Icon;
        public string text => Label;
        public string icon => Icon;
    }

    #endregion

    #region QR links

    private const string STORE_WEBSITE_BASE_URL = "https://store.example";

    /// <summary>
    /// Review page of the store's website: its custom domain, or its page under the store site.
    /// Empty when the store has no website.
    /// </summary>
    public static string BuildFeedbackQrUrl(string customWebsiteUrl, string nameOnlineStore, MerchantOrder merchantOrder)
    {
        string? site = ResolveStoreWebsite(customWebsiteUrl, nameOnlineStore);
        if (site == null || merchantOrder == null || string.IsNullOrWhiteSpace(merchantOrder.orderId)) return string.Empty;
        return $"{site}/review?orderId={Uri.EscapeDataString(merchantOrder.orderId)}";
    }

    /// <summary>
    /// Electronic-invoice page of an in-store or website order.
    /// </summary>
    public static string BuildRestoInvoiceQrUrl(MerchantOrder merchantOrder)
    {
        if (merchantOrder == null || string.IsNullOrWhiteSpace(merchantOrder.orderId)) return string.Empty;
        return $"{AppConfig.ServerBaseUrl.TrimEnd('/')}/public/v1/resto_invoice/{CurrentUserIdText()}/{Uri.EscapeDataString(merchantOrder.orderId)}";
    }

    /// <summary>
    /// Electronic-invoice page of a food-app order.
    /// </summary>
    public static string BuildExternalInvoiceQrUrl(MerchantOrder merchantOrder)
    {
        if (merchantOrder == null || string.IsNullOrWhiteSpace(merchantOrder.orderId)) return string.Empty;
        string url = $"{AppConfig.ServerBaseUrl.TrimEnd('/')}/public/v1/external_invoice/{CurrentUserIdText()}/{merchantOrder.orderSource}/{Uri.EscapeDataString(merchantOrder.orderId)}";
        return string.IsNullOrWhiteSpace(merchantOrder.connectorIdx) ? url : $"{url}?connectorIdx={Uri.EscapeDataString(merchantOrder.connectorIdx)}";
    }

    /// <summary>
    /// Loyalty page where the customer collects the points of this order.
    /// </summary>
    public static string BuildLoyaltyQrUrl(MerchantOrder order)
    {
        if (order == null || string.IsNullOrWhiteSpace(order.orderId)) return string.Empty;
        return $"{AppConfig.ServerBaseUrl.TrimEnd('/')}/public/v1/loyalty/{CurrentUserIdText()}/{Uri.EscapeDataString(order.orderId)}";
    }

    public static QRLoyaltyInfo BuildQRLoyaltyInfo(MerchantOrder merchantOrder) => new QRLoyaltyInfo
    {
        displayOrderId = merchantOrder?.displayOrderId ?? string.Empty,
        totalAmount = merchantOrder == null ? string.Empty : FormatMoney(GetRestoOrderTotalAmount(merchantOrder)) + "đ",
        customerName = string.IsNullOrWhiteSpace(merchantOrder?.customer?.name) ? null : merchantOrder.customer.name.Trim(),
        qrCode = BuildLoyaltyQrUrl(merchantOrder)
    };

    public static IEnumerable<string> BuildQRLoyaltyInfoLines(QRLoyaltyInfo loyaltyInfo)
    {
        var lines = new List<string>();
        if (loyaltyInfo == null) return lines;
        if (IsNotBlank(loyaltyInfo.displayOrderId)) lines.Add("Mã đơn: " + RemoveSpecialChars(loyaltyInfo.displayOrderId));
        if (IsNotBlank(loyaltyInfo.totalAmount)) lines.Add("Tổng tiền: " + loyaltyInfo.totalAmount);
        if (IsNotBlank(loyaltyInfo.customerName)) lines.Add("Khách hàng: " + RemoveSpecialChars(loyaltyInfo.customerName));
        return lines;
    }

    private static string? ResolveStoreWebsite(string? customWebsiteUrl, string? nameOnlineStore)
    {
        if (!string.IsNullOrWhiteSpace(customWebsiteUrl))
        {
            string site = customWebsiteUrl.Trim().TrimEnd('/');
            if (!site.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !site.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                site = "https://" + site;
            return site;
        }
        if (!string.IsNullOrWhiteSpace(nameOnlineStore))
            return $"{STORE_WEBSITE_BASE_URL}/{Uri.EscapeDataString(nameOnlineStore.Trim())}";
        return null;
    }

    private static string CurrentUserIdText() =>
        GlobalCurrentUserState.Instance.CurrentUserId.ToString(CultureInfo.InvariantCulture);

    #endregion

    #region Dates

    public static string FormatDate(DateTime? date) =>
        date.HasValue ? date.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : string.Empty;

    public static string FormatDateTime(DateTime dateTime) => dateTime.ToString("HH:mm dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// The label footer form, e.g. "21/3/2025 9:05".
    /// </summary>
    public static string FormatDateTimeSlash(DateTime dateTime) => dateTime.ToString("d/M/yyyy H:mm", CultureInfo.InvariantCulture);

    public static string FormatTimeOnly(DateTime linkExpiredTime) => linkExpiredTime.ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// The time a bill shows: the order time when the printer asks for it, otherwise now.
    /// </summary>
    public static string GetPrintingTime(PrinterSetting printerSetting, MerchantOrder merchantOrder)
    {
        DateTime time = DateTime.Now;
        if (printerSetting?.allowPrintingTimeAsOrderTime == true && merchantOrder?.orderTime != null)
        {
            time = merchantOrder.orderTime.Value.Kind == DateTimeKind.Utc
                ? merchantOrder.orderTime.Value.ToLocalTime()
                : merchantOrder.orderTime.Value;
        }
        return FormatDateTime(time);
    }

    /// <summary>
    /// The selected day in Bangkok/Hà Nội time (UTC+7) as unix seconds: from its 00:00 to its
    /// 23:59:59.
    /// </summary>
    public static (long fromDate, long toDay) GetBangkokRange(DateTime selectedDateToUse)
    {
        var offset = TimeSpan.FromHours(7);
        var start = new DateTimeOffset(selectedDateToUse.Year, selectedDateToUse.Month, selectedDateToUse.Day, 0, 0, 0, offset);
        var end = start.AddDays(1).AddSeconds(-1);
        return (start.ToUnixTimeSeconds(), end.ToUnixTimeSeconds());
    }

    #endregion

    #region Text

    public static bool IsNotBlank(string text) => !string.IsNullOrWhiteSpace(text);

    /// <summary>
    /// Wraps text into lines of at most maxCharsLine characters at spaces; longer words are cut.
    /// Line breaks in the text start new lines, blank lines are dropped.
    /// </summary>
    public static List<string> SplitString(string text, int maxCharsLine)
    {
        var lines = new List<string>();
        if (string.IsNullOrEmpty(text)) return lines;

        string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        foreach (var paragraph in normalized.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(paragraph)) continue;
            if (maxCharsLine <= 0)
            {
                lines.Add(paragraph.Trim());
                continue;
            }

            var current = new StringBuilder();
            foreach (var rawWord in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string word = rawWord;
                if (current.Length > 0 && current.Length + 1 + word.Length <= maxCharsLine)
                {
                    current.Append(' ').Append(word);
                    continue;
                }

                if (current.Length > 0)
                {
                    lines.Add(current.ToString());
                    current.Clear();
                }

                while (word.Length > maxCharsLine)
                {
                    lines.Add(word.Substring(0, maxCharsLine));
                    word = word.Substring(maxCharsLine);
                }
                current.Append(word);
            }

            if (current.Length > 0) lines.Add(current.ToString());
        }
        return lines;
    }

    /// <summary>
    /// At most two lines: the first wrapped line and the rest joined, cut to maxCharsLine.
    /// </summary>
    public static List<string> SplitInto2Strings(string text, int maxCharsLine)
    {
        var lines = SplitString(text, maxCharsLine);
        if (lines.Count <= 2) return lines;

        string second = string.Join(" ", lines.Skip(1));
        if (maxCharsLine > 0 && second.Length > maxCharsLine) second = second.Substring(0, maxCharsLine);
        return new List<string> { lines[0], second };
    }

    /// <summary>
    /// Makes text safe for the printer markup: emoji, symbols and control characters are dropped,
    /// line breaks become spaces, square brackets (which open style tags) become parentheses and
    /// runs of "@" (which form @@NL@@-style tokens) become one.
    /// </summary>
    public static string RemoveSpecialChars(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;

        var sb = new StringBuilder(text.Length);
        foreach (var rune in text.EnumerateRunes())
        {
            if (!rune.IsBmp) continue;
            char c = (char)rune.Value;
            if (c == '[') { sb.Append('('); continue; }
            if (c == ']') { sb.Append(')'); continue; }
            if (c is '\r' or '\n' or '\t') { sb.Append(' '); continue; }
            if (c == '@' && sb.Length > 0 && sb[^1] == '@') continue;
            if (c >= '\uFE00' && c <= '\uFE0F') continue;

            switch (CharUnicodeInfo.GetUnicodeCategory(c))
            {
                case UnicodeCategory.Control:
                case UnicodeCategory.Format:
                case UnicodeCategory.OtherSymbol:
                case UnicodeCategory.Surrogate:
                case UnicodeCategory.PrivateUse:
                case UnicodeCategory.OtherNotAssigned:
                    continue;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    public static string ReplaceSquareBracketsForLabel(string str)
    {
        if (string.IsNullOrEmpty(str)) return str ?? string.Empty;
        return str.Replace('[', '(').Replace(']', ')');
    }

    private static readonly Regex PriceInParenthesesRegex = new(
        @"\s*\(\s*[+\-]?\s*(?:\d{1,3}(?:[.,]\d{3})+|\d+)\s*(?:đ|₫|vnđ|vnd|d|k)?\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex TrailingPriceRegex = new(
        @"\s*[-:]?\s*\+?\s*(?:\d{1,3}(?:[.,]\d{3})+\s*(?:đ|₫|vnđ|vnd)?|\d+\s*(?:đ|₫|vnđ|vnd|k))\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex MultiSpaceRegex = new(@"\s{2,}", RegexOptions.Compiled);

    /// <summary>
    /// Drops a price written into a dish or option name, e.g. "Trân châu (+5,000đ)" or
    /// "Size L - 10.000đ".
    /// </summary>
    public static string RemovePrice(string name)
    {
        if (string.IsNullOrEmpty(name)) return name ?? string.Empty;
        string s = PriceInParenthesesRegex.Replace(name, string.Empty);
        s = TrailingPriceRegex.Replace(s, string.Empty);
        return MultiSpaceRegex.Replace(s, " ").Trim();
    }

    /// <summary>
    /// A dish name without a written price and extra spaces; a "++" option marker is kept.
    /// </summary>
    public static string ReduceDishName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        return RemovePrice(name.Trim());
    }

    /// <summary>
    /// ReduceDishName without the leading "+"/"++" option marker: the name recipes are kept under.
    /// </summary>
    public static string ReduceDishNameWithoutPlus(string name) =>
        ReduceDishName(name).TrimStart('+').Trim();

    /// <summary>
    /// An item name without the "++" option marker and extra spaces.
    /// </summary>
    public static string CleanItemName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        return MultiSpaceRegex.Replace(name.Trim().TrimStart('+'), " ").Trim();
    }

    /// <summary>
    /// The printed name of an order line: its name (falling back to the item id) followed by the
    /// parts of a fixed combo.
    /// </summary>
    public static string GetItemName(MerchantOrderItem item)
    {
        if (item == null) return string.Empty;
        string name = string.IsNullOrWhiteSpace(item.name) ? item.itemId ?? string.Empty : item.name.Trim();
        if (HasFixedComboItems(item))
        {
            var parts = GetComboItemNames(item);
            if (parts.Count > 0) name += " (" + string.Join(", ", parts) + ")";
        }
        return name;
    }

    public static string GetItemDiscountName(string discountName) =>
        string.IsNullOrWhiteSpace(discountName) ? "Giảm giá món" : "Giảm giá: " + discountName.Trim();

    /// <summary>
    /// A combo whose parts the customer chose (any part marked selectable).
    /// </summary>
    public static bool IsSelectableCombo(MerchantOrderItem item) =>
        item?.comboItems != null && item.comboItems.Any(c => c?.itemSelectable == true);

    /// <summary>
    /// A combo with a fixed list of parts.
    /// </summary>
    public static bool HasFixedComboItems(MerchantOrderItem primary) =>
        primary?.comboItems != null
        && primary.comboItems.Any(c => !string.IsNullOrWhiteSpace(c?.name))
        && !IsSelectableCombo(primary);

    /// <summary>
    /// The parts of a combo as "quantity x name".
    /// </summary>
    public static List<string> GetComboItemNames(MerchantOrderItem primary)
    {
        var names = new List<string>();
        if (primary?.comboItems == null) return names;
        foreach (var comboItem in primary.comboItems)
        {
            if (string.IsNullOrWhiteSpace(comboItem?.name)) continue;
            float qty = comboItem.unitQuantity is float q && q > 0 ? q : 1f;
            names.Add($"{FormatQuantity(qty)} x {comboItem.name.Trim()}");
        }
        return names;
    }

    /// <summary>
    /// Number of dishes: main lines' quantities, without option lines and the shipping fee line.
    /// </summary>
    public static int GetNumberOfItems(MerchantOrder merchantOrder)
    {
        if (merchantOrder?.items == null) return 0;
        double total = 0;
        foreach (var item in merchantOrder.items)
        {
            if (item == null || IsOptionLine(item) || IsShippingFeeLine(item)) continue;
            total += item.quantity ?? 1;
        }
        return (int)Math.Round(total, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Ready count of a kitchen line that is not ticked: the partial count the server keeps,
    /// within 0 and the line's quantity.
    /// </summary>
    public static int GetUnselectedItemReadyQuantity(MerchantOrderItem item)
    {
        if (item == null) return 0;
        int quantity = Math.Max(0, (int)Math.Round(item.quantity ?? 0, MidpointRounding.AwayFromZero));
        int ready = (int)Math.Round(item.readyQuantity ?? 0, MidpointRounding.AwayFromZero);
        return Math.Clamp(ready, 0, quantity);
    }

    public static string GetLastCharacters(string orderId)
    {
        const int length = 6;
        if (string.IsNullOrEmpty(orderId)) return string.Empty;
        string trimmed = orderId.Trim();
        return trimmed.Length <= length ? trimmed : trimmed.Substring(trimmed.Length - length);
    }

    public static string FormatOrderIndexDisplay(int orderIndex) => orderIndex.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The numeric id of an in-store order from its display id (the last run of digits, e.g.
    /// "TQ-1024" gives 1024); null when it has none.
    /// </summary>
    public static long? GetIdRestoOrderFromDisplayOrderId(string displayOrderId)
    {
        if (string.IsNullOrWhiteSpace(displayOrderId)) return null;
        var match = Regex.Match(displayOrderId, @"(\d+)(?!.*\d)");
        return match.Success && long.TryParse(match.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : null;
    }

    /// <summary>
    /// The order note split into the customer's note and what follows it (the first line, then the
    /// rest); a "||" separator counts as a line break.
    /// </summary>
    public static List<string> SplitMerchantOrderNote(string orderNote)
    {
        var parts = new List<string>();
        if (string.IsNullOrWhiteSpace(orderNote)) return parts;

        var lines = orderNote.Replace("||", "\n").Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();
        if (lines.Count == 0) return parts;

        parts.Add(lines[0]);
        if (lines.Count > 1) parts.Add(string.Join("\n", lines.Skip(1)));
        return parts;
    }

    public static bool ContainsIgnoreCaseAndAccents(string name, string searchQuery)
    {
        if (string.IsNullOrWhiteSpace(searchQuery)) return true;
        if (string.IsNullOrEmpty(name)) return false;
        return RemoveAccents(name).ToLowerInvariant().Contains(RemoveAccents(searchQuery.Trim()).ToLowerInvariant(), StringComparison.Ordinal);
    }

    public static bool IsValidVietnamPhoneNumber(string phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return false;
        string digits = Regex.Replace(phone.Trim(), @"[\s.\-()]", string.Empty);
        return Regex.IsMatch(digits, @"^(?:\+84|84|0)(?:[35789]\d{8}|2\d{9})$");
    }

    private static readonly Regex CountrySuffixRegex = new(@"[,\s]*(?:Việt\s*Nam|Viet\s*Nam|Vietnam|VN)\s*\.?\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex PostalCodeSuffixRegex = new(@"[,\s]+\d{5,6}\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Drops the trailing country (and a postal code before it), e.g. "12 Lý Tự Trọng, Quận 1,
    /// Hồ Chí Minh 700000, Việt Nam" gives "12 Lý Tự Trọng, Quận 1, Hồ Chí Minh".
    /// </summary>
    public static string RemoveVietnamAddressSuffix(string address)
    {
        if (string.IsNullOrWhiteSpace(address)) return string.Empty;
        string s = address.Trim();
        string previous;
        do
        {
            previous = s;
            s = CountrySuffixRegex.Replace(s, string.Empty);
            s = PostalCodeSuffixRegex.Replace(s, string.Empty);
            s = s.TrimEnd(',', ' ', '.');
        } while (s != previous && s.Length > 0);
        return s.Length > 0 ? s : address.Trim();
    }

    public static string FormatStarRatingUnicode(float rv)
    {
        int stars = Math.Clamp((int)Math.Round(rv, MidpointRounding.AwayFromZero), 0, 5);
        return new string('★', stars) + new string('☆', 5 - stars);
    }

    /// <summary>
    /// The enum member named by the text (ignoring case); null for empty or unknown text.
    /// </summary>
    public static T? GetEnumValueFromString<T>(string value) where T : struct, System.Enum
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string text = value.Trim();
        if (int.TryParse(text, out _)) return null;
        return System.Enum.TryParse<T>(text, true, out var result) && System.Enum.IsDefined(result) ? result : null;
    }

    private static string RemoveAccents(string text)
    {
        string normalized = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (char c in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(c switch { 'đ' => 'd', 'Đ' => 'D', _ => c });
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    private static string FormatQuantity(double quantity) =>
        Math.Abs(quantity % 1) < 0.0001
            ? ((long)Math.Round(quantity)).ToString(CultureInfo.InvariantCulture)
            : quantity.ToString("0.##", CultureInfo.InvariantCulture);

    private static bool IsOptionLine(MerchantOrderItem item) =>
        item.isModifier || (!string.IsNullOrEmpty(item.name) && item.name.StartsWith("++", StringComparison.Ordinal));

    private static bool IsShippingFeeLine(MerchantOrderItem item) =>
        string.Equals(item.name?.Trim(), "Phí ship", StringComparison.OrdinalIgnoreCase);

    #endregion

    #region Printing

    /// <summary>
    /// Prices show unless the printer hides them: in-store/website orders follow
    /// hidePriceWhenPrintResto, the others hidePriceWhenPrint.
    /// </summary>
    public static bool IsShowPriceInBill(PrinterSetting printerSetting, MerchantOrder merchantOrder)
    {
        if (printerSetting == null) return true;
        if (merchantOrder != null && IsOrderAtRestoOrWebsite(merchantOrder.orderSource))
            return printerSetting.hidePriceWhenPrintResto != true;
        return printerSetting.hidePriceWhenPrint != true;
    }

    /// <summary>
    /// Lines a bill or kitchen printer prints. A customer bill (printingKitchen false) prints
    /// everything; otherwise the dish configuration decides per dish (allowPrintBill and, when it
    /// names printers, whether this printer's id is among them). Option lines ("++") follow the
    /// dish before them.
    /// </summary>
    public static List<MerchantOrderItem> FindPrintableMerchantItems(MerchantOrder merchantOrder, List<RestoDishConfigurationDto> restoDishConfigurations, bool printingKitchen, int? currentSettingId)
    {
        if (merchantOrder?.items == null) return new List<MerchantOrderItem>();
        if (!printingKitchen) return merchantOrder.items.Where(i => i != null).ToList();

        return FilterByDishConfiguration(merchantOrder.items, restoDishConfigurations, config =>
            IsAllowedOnPrinter(config.allowPrintBill, config.printerSettingIds, config.additionPrinterSettingIds, currentSettingId));
    }

    /// <summary>
    /// Lines a label printer prints (isPrintingLabel) or, otherwise, a bill printer; the same
    /// rules as FindPrintableMerchantItems with the label flags and printer lists.
    /// </summary>
    public static List<MerchantOrderItem> FindMerchantOrderItems(MerchantOrder merchantOrder, bool isPrintingLabel, List<RestoDishConfigurationDto> restoDishConfigurations, int? currentSettingId)
    {
        if (merchantOrder?.items == null) return new List<MerchantOrderItem>();
        if (!isPrintingLabel)
            return FindPrintableMerchantItems(merchantOrder, restoDishConfigurations, true, currentSettingId);

        return FilterByDishConfiguration(merchantOrder.items, restoDishConfigurations, config =>
            IsAllowedOnPrinter(config.allowPrintLabel, config.printerLabelSettingIds, config.additionPrinterLabelSettingIds, currentSettingId));
    }

    private static List<MerchantOrderItem> FilterByDishConfiguration(
        List<MerchantOrderItem> items,
        List<RestoDishConfigurationDto>? configurations,
        Func<RestoDishConfigurationDto, bool> isAllowed)
    {
        var result = new List<MerchantOrderItem>();
        var byName = new Dictionary<string, RestoDishConfigurationDto>(StringComparer.OrdinalIgnoreCase);
        foreach (var config in configurations ?? new List<RestoDishConfigurationDto>())
        {
            if (config == null) continue;
            string key = ReduceDishNameWithoutPlus(config.dishName);
            if (key.Length > 0 && !byName.ContainsKey(key)) byName[key] = config;
        }

        bool parentPrintable = true;
        foreach (var item in items)
        {
            if (item == null) continue;
            if (IsOptionLine(item))
            {
                if (parentPrintable) result.Add(item);
                continue;
            }

            parentPrintable = !byName.TryGetValue(ReduceDishNameWithoutPlus(item.name), out var config) || isAllowed(config);
            if (parentPrintable) result.Add(item);
        }
        return result;
    }

    private static bool IsAllowedOnPrinter(bool allowPrint, List<int>? printerIds, List<int>? additionPrinterIds, int? currentSettingId)
    {
        if (!allowPrint) return false;
        var named = (printerIds ?? new List<int>()).Concat(additionPrinterIds ?? new List<int>()).ToList();
        if (named.Count == 0 || !currentSettingId.HasValue) return true;
        return named.Contains(currentSettingId.Value);
    }

    #endregion

    #region Session and device options

    private const string PRINTER_OPTION_ON = "printer_on";
    private const string PRINTER_OPTION_FILE = "printer_option";
    private static readonly object PrinterOptionLock = new();
    private static string? _printerOptionCached;

    /// <summary>
    /// This device's automatic-printing option ("printer_on" or "printer_off"), kept in the local
    /// app-data folder; "printer_on" until it is changed.
    /// </summary>
    public static string GetPrinterOptionCached()
    {
        lock (PrinterOptionLock)
        {
            if (_printerOptionCached != null) return _printerOptionCached;
            string option = PRINTER_OPTION_ON;
            try
            {
                string path = Path.Combine(AppEnvironment.LocalFolder, PRINTER_OPTION_FILE);
                if (File.Exists(path))
                {
                    string stored = File.ReadAllText(path).Trim();
                    if (!string.IsNullOrEmpty(stored)) option = stored;
                }
            }
            catch (Exception)
            {
                option = PRINTER_OPTION_ON;
            }
            _printerOptionCached = option;
            return option;
        }
    }

    public static async Task SavePrinterOptionCachedAsync(string currentPrinterOption)
    {
        string option = string.IsNullOrWhiteSpace(currentPrinterOption) ? PRINTER_OPTION_ON : currentPrinterOption.Trim();
        lock (PrinterOptionLock)
        {
            _printerOptionCached = option;
        }

        try
        {
            Directory.CreateDirectory(AppEnvironment.LocalFolder);
            await File.WriteAllTextAsync(Path.Combine(AppEnvironment.LocalFolder, PRINTER_OPTION_FILE), option);
        }
        catch (Exception)
        {
            // The option still holds for this run; it is written again on the next change.
        }
    }

    /// <summary>
    /// Automatic printing is off on this device unless its option is "printer_on".
    /// </summary>
    public static bool IsAutoPrintOff() => GetPrinterOptionCached() != PRINTER_OPTION_ON;

    /// <summary>
    /// A device that does not print itself sends print requests to the device that does, so it
    /// must not listen for those requests.
    /// </summary>
    public static bool ResolveIsDeviceRequestPrint() => IsAutoPrintOff();

    /// <summary>
    /// Signs out locally: clears the user state, app settings, feature flags, counters, the SPF
    /// sign cache and the saved login token. The device's own options stay.
    /// </summary>
    public static void ResetUserSession()
    {
        GlobalCurrentUserActions.UpdateCurrentUser(null);
        GlobalCurrentUserActions.UpdateAppSettings(new Dictionary<string, string>());

        FeatureActions.SetAllowDonHangTaiQuan(false);
        FeatureActions.SetAllowWebsiteFeature(false);
        FeatureActions.SetAllowCrmFeature(false);
        FeatureActions.SetAllowInventoryFeature(false);
        FeatureActions.SetAllowXanhNgonFeature(false);
        FeatureActions.SetAllowShopeeFeature(false);
        FeatureActions.SetAllowTiktokShopFeature(false);

        var counts = CountOrderState.Instance;
        counts.DonHangTaiQuanCount = 0;
        counts.DonHangMoiCount = 0;
        counts.DonHangTuongLaiCount = 0;
        counts.LichSuCount = 0;
        counts.ThongBaoChuaDocCount = 0;
        counts.PhieuNhapHangMoiCount = 0;

        HelperForSPF.ClearSpfSignCache();

        var config = ConfigService.Config;
        config.User.LoggedIn = false;
        config.User.Checked = false;
        config.User.UserAccessToken = string.Empty;
        config.User.UserEmail = string.Empty;
        config.User.UserPhone = string.Empty;
        config.Entered.EnteredPassword = string.Empty;
        try
        {
            ConfigService.Save();
        }
        catch (Exception)
        {
            // The in-memory config is already cleared; the file is rewritten on the next save.
        }
    }

    #endregion
}
