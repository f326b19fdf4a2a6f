/*
 * Checks Helper's static rules: permission checks, order-source groups, the decrypting of app
 * settings into GlobalCurrentUserState and FeatureState, and money formatting. The app-settings
 * test seeds Server with values enciphered by Encrypt, so the decrypting side must agree with it
 * on key, IV placement and encoding.
 */
using System.Security.Cryptography;
using System.Text;
using Ralvelia.Models.Enum;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;

namespace Ralvelia.Tests;

[Collection("backend")]
public class HelperRuleTests : BackendTest
{
    [Fact]
    public void Permissions_are_open_without_merchant_roles_and_otherwise_must_be_in_the_list()
    {
        var none = new List<string>();
        var granted = new List<string> { "MANAGE_DON_ONLINE" };

        // With the third argument false the list is not consulted and any permission passes; with
        // it true an empty list refuses.
        Assert.True(Helper.CheckPermission(none, MerchantRolePermission.MANAGE_DON_ONLINE, false));
        Assert.False(Helper.CheckPermission(none, MerchantRolePermission.MANAGE_DON_ONLINE, true));
        Assert.True(Helper.CheckPermission(granted, MerchantRolePermission.MANAGE_DON_ONLINE, true));
    }

    [Fact]
    public void Order_sources_split_into_dine_in_or_website_and_the_food_apps()
    {
        Assert.True(Helper.IsOrderAtRestoOrWebsite(MerchantOrderSource.RESTO));
        Assert.True(Helper.IsOrderAtRestoOrWebsite(MerchantOrderSource.WEBSITE));
        Assert.False(Helper.IsOrderAtRestoOrWebsite(MerchantOrderSource.GRAB));
        Assert.True(Helper.IsSpfOrder(MerchantOrderSource.SPF));
        Assert.False(Helper.IsGrabOrder(MerchantOrderSource.SPF));
    }

    [Fact]
    public async Task App_settings_arrive_encrypted_and_a_value_that_fails_to_decrypt_reads_as_off()
    {
        Server.Seed("GET", "/auth/v1/app_settings_v3/*", new Dictionary<string, string>
        {
            ["SHOW_CRM_SETTINGS"] = Encrypt("true", Helper.KEY_ENCRYPTING_APP_SETTINGS),
            ["SHOW_RESTO_STORE_SETTINGS"] = Encrypt("1", Helper.KEY_ENCRYPTING_APP_SETTINGS),
            ["SHOW_WEBSITE_SETTINGS"] = "not-a-cipher",
        });

        await AuthService.GetAppSettings();

        var settings = GlobalCurrentUserState.Instance.AppSetings;
        Assert.True(Helper.IsShowCrmSettings(settings));
        // A value that fails to decrypt is kept under its key as an empty string, which
        // IsShowWebsiteSettings reads as off.
        Assert.Equal("", settings["SHOW_WEBSITE_SETTINGS"]);
        Assert.False(Helper.IsShowWebsiteSettings(settings));
        Assert.True(FeatureState.Instance.AllowDonHangTaiQuan);

        // After a 500 reply the settings are emptied and AllowDonHangTaiQuan turns off again, so a
        // failed load keeps nothing from the previous one.
        Server.Seed("GET", "/auth/v1/app_settings_v3/*", 500, "");
        await AuthService.GetAppSettings();
        Assert.Empty(GlobalCurrentUserState.Instance.AppSetings);
        Assert.False(FeatureState.Instance.AllowDonHangTaiQuan);
    }

    [Fact]
    public void Money_is_rounded_and_grouped_and_cash_chips_round_up()
    {
        // 1234567.5 rounds up to 1234568, is grouped in thousands with commas and ends in đ.
        Assert.Equal("1,234,568đ", Helper.FormatDebtMoney(1234567.5));
        // The expected chips for 85000 and 45 lie above the amount; zero gives no chips.
        Assert.Equal(new[] { 100000m, 150000m, 200000m }, Helper.SuggestAmounts(85000m));
        Assert.Equal(new[] { 50000m, 60000m, 70000m }, Helper.SuggestAmounts(45m));
        Assert.Empty(Helper.SuggestAmounts(0));
    }

    /// <summary>The backend's side of the app-settings cipher (AES-256-CBC, IV first, base64url).</summary>
    private static string Encrypt(string plain, string passphrase)
    {
        using var aes = Aes.Create();
        // SHA-256 of the passphrase gives a 32-byte key, so this is AES-256, and Aes.Create
        // supplies a random IV.
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(passphrase));
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV, PaddingMode.PKCS7);
        // The 16-byte IV goes before the ciphertext, then base64 is made URL-safe: padding
        // dropped, + to -, / to _.
        return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
