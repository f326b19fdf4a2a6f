using Ralvelia.Models;

namespace Ralvelia.Navigation.ParameterModels;

/// <summary>
/// SourcePage tells the detail page where it was opened from.
/// </summary>
public class DetailNavigationParameter
{
    public required string SourcePage { get; set; }
    public MerchantOrder MerchantOrder { get; set; }

    /// <summary>
    /// Khi <see cref="SourcePage"/> là Order và giá trị là true: mở trang Detail sẵn màn hình chi tiết thanh toán.
    /// </summary>
    public bool OpenPayment { get; set; }
}
