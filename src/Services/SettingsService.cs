/*
 * Reads and saves merchant settings on the backend with a bearer header from the auth service, and
 * mirrors the printer and app settings in GlobalCurrentUserState through GlobalCurrentUserActions.
 * The configuration fetch returns its data together with the HTTP status and never throws. The
 * printer saves update shared state only when the backend accepts them, and they store the
 * server's echoed copy when there is one. App settings never reach the network: reads and writes
 * go straight to shared state.
 */
using Ralvelia.Actions;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.State;

namespace Ralvelia.Services;

/// <summary>
/// Reads the merchant's general configuration (printers, connectors, app settings, access
/// state) from the backend and keeps the printer and app settings in the shared state.
/// </summary>
public class SettingsService : ISettingsService
{
    private readonly IAuthService _authService;

    public SettingsService(IAuthService authService)
    {
        _authService = authService;
    }

    private async Task<Dictionary<string, string>> GetHeadersAsync()
    {
        var token = await _authService.GetTokenAsync();
        // The token is not checked here. A null or empty token still produces the header 'Bearer '
        // with nothing after it.
        return new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
    }

    /// <summary>
    /// The HTTP status is kept so callers can tell a missing subscription (428) from other
    /// failures; Data is null whenever the call did not succeed.
    /// </summary>
    public async Task<GeneralConfigurationFetchResult> GetAllGeneralConfigurationExAsync()
    {
        try
        {
            var headers = await GetHeadersAsync();
            var result = await ApiClient.GetAsync<AllGeneralConfigurationDto>(
                AppConfig.ServerC2BaseUrl + "/api/v1/all_general_configuration", headers);
            return new GeneralConfigurationFetchResult
            {
                Data = result.Success ? result.Data : null,
                HttpStatusCode = result.StatusCode
            };
        }
        catch (Exception)
        {
            // Status 0 means no HTTP answer was obtained because the token lookup or the request
            // threw.
            return new GeneralConfigurationFetchResult { Data = null, HttpStatusCode = 0 };
        }
    }

    public async Task<AllGeneralConfigurationDto> GetAllGeneralConfigurationAsync()
        => (await GetAllGeneralConfigurationExAsync()).Data!;

    public PrinterSetting GetPrinterSetting() => GlobalCurrentUserState.Instance.PrinterSetting;

    public PrinterLabelSetting GetPrinterLabelSetting() => GlobalCurrentUserState.Instance.PrinterLabelSetting;

    public async Task SavePrinterSettingAsync(PrinterSetting setting)
    {
        var headers = await GetHeadersAsync();
        var result = await ApiClient.PostAsync<PrinterSetting, PrinterSetting>(
            AppConfig.ServerC2BaseUrl + "/api/v1/save_printer_settings", setting, headers);
        if (result.Success)
            GlobalCurrentUserActions.UpdatePrinterSetting(result.Data ?? setting);
    }

    public async Task SavePrinterLabelSettingAsync(PrinterLabelSetting setting)
    {
        var headers = await GetHeadersAsync();
        var result = await ApiClient.PostAsync<PrinterLabelSetting, PrinterLabelSetting>(
            AppConfig.ServerC2BaseUrl + "/api/v1/save_printer_label_settings", setting, headers);
        if (result.Success)
            GlobalCurrentUserActions.UpdatePrinterLabelSetting(result.Data ?? setting);
    }

    public Task<Dictionary<string, string>> GetAppSettingsAsync()
        => Task.FromResult(GlobalCurrentUserState.Instance.AppSetings ?? new Dictionary<string, string>());

    public Task SaveAppSettingsAsync(Dictionary<string, string> settings)
    {
        // Only shared state changes; nothing is sent to the backend.
        GlobalCurrentUserActions.UpdateAppSettings(settings);
        return Task.CompletedTask;
    }
}
