/*
 * Declares loading of general configuration and loading and saving of printer, label printer and
 * string-keyed app settings. The two printer getters are synchronous, while their save methods are
 * asynchronous.
 */
using Ralvelia.Models;

namespace Ralvelia.Services;

public interface ISettingsService
{
    Task<GeneralConfigurationFetchResult> GetAllGeneralConfigurationExAsync();
    Task<AllGeneralConfigurationDto> GetAllGeneralConfigurationAsync();
    PrinterSetting GetPrinterSetting();
    PrinterLabelSetting GetPrinterLabelSetting();
    Task SavePrinterSettingAsync(PrinterSetting setting);
    Task SavePrinterLabelSettingAsync(PrinterLabelSetting setting);

    Task<Dictionary<string, string>> GetAppSettingsAsync();

    Task SaveAppSettingsAsync(Dictionary<string, string> settings);
}
