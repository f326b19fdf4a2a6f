using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Ralvelia.Config;
using Ralvelia.DependencyInjection;
using Ralvelia.Services;

namespace Ralvelia.Tests;

/// <summary>What App starts, without a display.</summary>
[Collection("backend")]
public class StartupTests : BackendTest
{
    [Fact]
    public void Every_registered_service_whose_constructor_needs_no_display_resolves()
    {
        // App runs Velopack's start-up hooks before it resolves anything; the update service needs them.
        Velopack.VelopackApp.Build().Run();
        var services = new ServiceCollection();
        ServiceProviderConfiguration.AddApiServices(services);
        var provider = services.BuildServiceProvider();
        var failures = new List<string>();
        var resolved = 0;
        foreach (var type in services.Select(d => d.ServiceType).Distinct())
        {
            try
            {
                Assert.NotNull(provider.GetRequiredService(type));
                resolved++;
            }
            catch (Exception ex) when (NeedsDisplay(ex))
            {
            }
            catch (Exception ex)
            {
                failures.Add($"{type.Name}: {ex.GetType().Name} {ex.Message}");
            }
        }
        Assert.Empty(failures);
        Assert.True(resolved > 20, $"only {resolved} resolved");
    }

    /// <summary>
    /// App's start: the config saved by the last session is loaded, the app settings fetched, and
    /// the dashboard opens only when the saved token is still good and an account is saved.
    /// </summary>
    [Fact]
    public async Task The_last_session_s_token_and_saved_accounts_decide_the_first_window()
    {
        ConfigService.Load();
        foreach (var account in SecureStorageService.GetUserAccounts())
            SecureStorageService.RemoveUserAccountById(account.AccountId);
        ConfigService.Config.User.UserAccessToken = "tok-last";
        ConfigService.Save();
        Server.Seed("GET", "/auth/v1/app_settings_v3/*", new Dictionary<string, string>());
        Server.SeedHandler("POST", "/api/v1/current_user_v2", r =>
            r.Headers["Authorization"] == "Bearer tok-last" ? (200, "{\"userid\":3,\"email\":\"s@q.vn\"}") : (401, "{}"));

        ConfigService.Load();
        await AuthService.GetAppSettings();
        Assert.False(await OpensDashboard());

        SecureStorageService.CheckExistingAccountInSecureStore(3, "Quán 3", "s@q.vn", "pw", "tok-last");
        Assert.True(await OpensDashboard());

        ConfigService.Config.User.UserAccessToken = "tok-old";
        Assert.False(await OpensDashboard());
        Assert.Equal("", ConfigService.Config.User.UserAccessToken);
        SecureStorageService.RemoveUserAccountById(3);
    }

    /// <summary>App.Application_Startup's choice between DashboardWindow and OnboardingWindow.</summary>
    private static async Task<bool> OpensDashboard()
    {
        var token = ConfigService.Config.User.UserAccessToken;
        var accounts = SecureStorageService.GetUserAccounts();
        return !string.IsNullOrEmpty(token) && await AuthService.VerifyTokenAsync(token) && accounts.Count > 0;
    }

    private static bool NeedsDisplay(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
            if (e is FileNotFoundException f && f.FileName is { } name
                && (name.StartsWith("Presentation") || name.StartsWith("WindowsBase") || name.StartsWith("System.Windows.Forms")))
                return true;
        return false;
    }
}
