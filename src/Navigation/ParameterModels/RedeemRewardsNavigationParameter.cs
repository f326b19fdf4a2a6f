using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Navigation.ParameterModels;

/// <summary>
/// Tham số điều hướng cho màn Đổi thưởng.
/// PhoneNumber là required — tất cả lookup/redeem đều phụ thuộc vào định danh khách hàng.
/// </summary>
public class RedeemRewardsNavigationParameter
{
    /// <summary>
    /// Số điện thoại khách hàng — định danh chính cho loyalty.
    /// Backend dùng userPhone (String) để tra dữ liệu tích điểm/đổi thưởng.
    /// contactBookId bắt buộc để gắn đơn đổi thưởng.
    /// </summary>
    public required string PhoneNumber { get; init; }

    /// <summary>Tên khách hàng — hiển thị trên header.</summary>
    public string? CustomerName { get; init; }

    /// <summary>Email khách hàng — gửi kèm notification sau khi đổi thưởng.</summary>
    public string? CustomerEmail { get; init; }

    /// <summary>
    /// Địa chỉ giao hàng, chỉ có ý nghĩa khi Resto Delivery đang bật.
    /// </summary>
    public string? CustomerAddress { get; init; }

    /// <summary>Vĩ độ giao hàng khi gọi lại phí ship Resto.</summary>
    public double AddressLat { get; init; }

    /// <summary>Kinh độ giao hàng khi gọi lại phí ship Resto.</summary>
    public double AddressLng { get; init; }

    /// <summary>
    /// ContactBook.id của khách hàng.
    /// Dùng để gửi kèm payload redeem — backend liên kết order với user qua id này.
    /// </summary>
    public long? ContactBookId { get; init; }

    /// <summary>
    /// VM của trang Đặt món để nhận vào giỏ tại chỗ khi đổi thưởng xong.
    /// Nếu null, nút đồng ý sẽ quay lại trang trước.
    /// </summary>
    public TaiQuanPageVM? HostTaiQuanVm { get; init; }
}
