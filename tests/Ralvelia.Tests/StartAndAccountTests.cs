/*
 * Tests login, token checks, saved accounts, account switching and log-out by calling
 * `AuthService` and `SecureStorageService` directly against the recorded test backend. The
 * constructor loads the config, deletes every saved account and signs out, so each test starts
 * with no user and no stored accounts. Tests that touch the current user read it back through
 * `GlobalCurrentUserState` and `ConfigService.Config`.
 */
using Ralvelia.Actions;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using Xunit;

namespace Ralvelia.Tests;

/// <summary>
/// The start path and the accounts: login, token check, saved accounts, account switch, log-out.
/// Their view models hold the navigation services, whose interfaces name WPF types, so they
/// cannot be made here: each job goes through the service its view model calls.
/// </summary>
[Collection("backend")]
public class StartAndAccountTests : BackendTest
{
    public StartAndAccountTests()
    {
        // The config must be loaded before any test reads or writes `ConfigService.Config`.
        ConfigService.Load();
        // Saved accounts persist on disk between tests, so all of them are removed here.
        foreach (var account in SecureStorageService.GetUserAccounts())
            SecureStorageService.RemoveUserAccountById(account.AccountId);
        GlobalCurrentUserActions.UpdateCurrentUser(null);
    }

    /// <summary>
    /// Builds a user whose name and phone are derived from the id.
    /// </summary>
    private static AuthenticationResponse User(int id, string email, string token) =>
        new() { userid = id, name = "Quán " + id, email = email, phone = "090" + id, accessToken = token };

    [Fact]
    public async Task Login_sends_the_credentials_and_returns_the_user()
    {
        Server.Seed("POST", "/auth/v1/login", new { userid = 7, name = "Quán 7", email = "a@q.vn", accessToken = "tok-7" });

        var res = await AuthService.LoginApi(new AuthenticationRequest { username = "quana", password = "pw-7", deviceId = Helper.GetDeviceId() });

        Assert.True(res.Success);
        // The request body is JSON carrying the given username.
        Assert.Contains("\"username\":\"quana\"", Server.Last("POST", "/auth/v1/login")!.Body);
        Assert.Equal((7, "a@q.vn", "tok-7"), (res.Data!.userid, res.Data.email, res.Data.accessToken));
    }

    [Fact]
    public async Task A_refused_login_keeps_its_status_and_an_empty_answer_is_no_login()
    {
        Server.Seed("POST", "/auth/v1/login", 401, "{\"message\":\"bad credentials\"}");
        var refused = await AuthService.LoginApi(new AuthenticationRequest { username = "x", password = "y" });
        // A 200 with an empty body must not count as a login.
        Server.Seed("POST", "/auth/v1/login", 200, "");
        var empty = await AuthService.LoginApi(new AuthenticationRequest { username = "x", password = "y" });

        Assert.False(refused.Success);
        // A refused login keeps the server's status code, so callers can tell a 401 apart from
        // other failures.
        Assert.Equal(401, refused.StatusCode);
        Assert.False(empty.Success);
        Assert.Null(empty.Data);
    }

    [Fact]
    public async Task A_valid_token_signs_the_user_in_and_a_refused_one_clears_the_saved_session()
    {
        Server.SeedHandler("POST", "/api/v1/current_user_v2", r =>
            r.Headers["Authorization"] == "Bearer good"
                ? (200, "{\"userid\":5,\"email\":\"b@q.vn\",\"phone\":\"0905\",\"isTurnOnMerchantRole\":true,\"deviceNeedApproval\":true}")
                : (401, "{}"));

        // A token the server accepts signs that user in: the user id, the JWT, the authorization
        // flag and the saved config token are all set.
        Assert.True(await AuthService.VerifyTokenAsync("good"));
        Assert.Equal(5, GlobalCurrentUserState.Instance.CurrentUserId);
        Assert.Equal("good", GlobalCurrentUserState.Instance.User!.JwtToken);
        Assert.True(GlobalCurrentUserState.Instance.RequiresAuthorization);
        Assert.Equal("good", ConfigService.Config.User.UserAccessToken);

        // A refused token signs the user out, blanks the saved token and clears the logged-in
        // flag.
        Assert.False(await AuthService.VerifyTokenAsync("expired"));
        Assert.Equal(0, GlobalCurrentUserState.Instance.CurrentUserId);
        Assert.Equal("", ConfigService.Config.User.UserAccessToken);
        Assert.False(ConfigService.Config.User.LoggedIn);
    }

    [Fact]
    public void Saved_accounts_are_updated_by_id_removed_and_never_written_in_clear()
    {
        SecureStorageService.CheckExistingAccountInSecureStore(1, "Quán 1", "a@q.vn", "secret-pw-1", "tok-1");
        SecureStorageService.CheckExistingAccountInSecureStore(2, "Quán 2", "b@q.vn", "secret-pw-2", "tok-2");
        // Saving id 1 a second time updates that entry in place, so its name and token change but
        // the list order stays 1, 2.
        SecureStorageService.CheckExistingAccountInSecureStore(1, "Quán 1 mới", "a@q.vn", "secret-pw-1", "tok-1b");

        var accounts = SecureStorageService.GetUserAccounts();
        Assert.Equal(new[] { 1, 2 }, accounts.Select(a => a.AccountId));
        Assert.Equal(("Quán 1 mới", "tok-1b"), (accounts[0].Name, accounts[0].Token));
        // Every saved account gets an avatar background colour.
        Assert.False(string.IsNullOrEmpty(accounts[0].BgColorAvatar));
        // No file in the roaming folder holds a saved password in plain text.
        Assert.DoesNotContain(Directory.GetFiles(AppEnvironment.RoamingFolder),
            f => File.ReadAllText(f).Contains("secret-pw-2"));

        SecureStorageService.RemoveUserAccountById(1);
        Assert.Equal(2, Assert.Single(SecureStorageService.GetUserAccounts()).AccountId);
    }

    [Fact]
    public async Task Switching_to_a_saved_account_reads_its_user_with_its_token_and_a_refused_token_gives_no_user()
    {
        Server.SeedHandler("POST", "/api/v1/current_user_v2", r => r.Headers["Authorization"] == "Bearer tok-2"
            ? (200, "{\"userid\":2,\"name\":\"Quán 2\",\"email\":\"b@q.vn\",\"phone\":\"0902\"}")
            : (401, "{}"));
        var device = new AuthenticationRequest { deviceId = Helper.GetDeviceId() };

        // The reply carries no token, so the token that was passed in is copied onto the returned
        // user.
        var user = await AuthService.GetCurrentUserWithTokenAsync("tok-2", device);

        // The reply carries no token: the account's own is put on the user.
        Assert.Equal((2, "b@q.vn", "tok-2"), (user!.userid, user.email, user.accessToken));
        // A 401 for the stored token gives null, not an exception.
        Assert.Null(await AuthService.GetCurrentUserWithTokenAsync("tok-expired", device));
    }

    [Fact]
    public async Task Log_out_tells_the_server_with_the_user_token_and_without_a_user_makes_no_call()
    {
        GlobalCurrentUserActions.UpdateCurrentUser(User(9, "c@q.vn", "tok-9"));
        Server.Seed("POST", "/api/partner/v2/sign_out", 200, "true");

        // Log-out sends the current user's token as a bearer header.
        Assert.True(await AuthService.LogoutApi(new DeviceToken { deviceId = Helper.GetDeviceId() }));
        Assert.Equal("Bearer tok-9", Server.Last("POST", "/sign_out")!.Headers["Authorization"]);

        GlobalCurrentUserActions.UpdateCurrentUser(null);
        // With no user, log-out returns false, and only the earlier call reached `sign_out`.
        Assert.False(await AuthService.LogoutApi(new DeviceToken()));
        Assert.Single(Server.Requests, r => r.Path.Contains("sign_out"));
    }
}
