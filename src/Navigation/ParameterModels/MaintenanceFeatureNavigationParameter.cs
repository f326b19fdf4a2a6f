/*
 * Texts for a screen stating that a feature is still in development, each with a Vietnamese
 * default, plus a website button's text and address and a flag, true by default, that shows it.
 */
namespace Ralvelia.Navigation.ParameterModels;

public class MaintenanceFeatureNavigationParameter
{
    public string HeaderTitle { get; set; } = "Tính năng đang phát triển";

    public string TitleText { get; set; } = "Tính năng này đang được phát triển";

    public string SubText { get; set; } = "Vui lòng tạm thời truy cập website để sử dụng tính năng này.";

    public string ButtonText { get; set; } = "Mở tính năng trên website";

    public string WebsiteUrl { get; set; } = "https://store.shop.example/dashboard/";

    public bool ShowWebsiteButton { get; set; } = true;
}
