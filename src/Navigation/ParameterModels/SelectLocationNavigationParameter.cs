using Ralvelia.Models.Enum;

namespace Ralvelia.Navigation.ParameterModels
{
    /// <summary>
    /// Parameter truyền vào SelectLocationPage
    /// </summary>
    public class SelectLocationNavigationParameter
    {
        /// <summary>
        /// Loại vị trí: Nơi lấy hàng hoặc Nơi nhận hàng
        /// </summary>
        public SelectLocationType LocationType { get; set; }

        /// <summary>
        /// Địa chỉ hiện tại (để pre-fill)
        /// </summary>
        public string CurrentAddress { get; set; } = string.Empty;
    }

    /// <summary>
    /// Kết quả trả về từ SelectLocationPage
    /// </summary>
    public class SelectLocationResultParameter
    {
        /// <summary>
        /// Địa chỉ được chọn
        /// </summary>
        public Models.AddressLocation? SelectedAddress { get; set; }

        /// <summary>
        /// Loại vị trí (để xác định update Pickup hay Dropoff)
        /// </summary>
        public SelectLocationType LocationType { get; set; }
    }
}
