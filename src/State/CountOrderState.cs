using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralvelia.State
{
    /// <summary>
    /// Represents the state of various order counts, notifying observers of property changes.
    /// </summary>
    /// <remarks>This class provides properties for tracking the count of different types of orders,
    /// including in-store orders, new orders, future orders, and historical orders. It implements
    /// property-changed notifications to facilitate data binding in user interfaces.</remarks>
    public partial class CountOrderState : ObservableObject
    {
        /// <summary>
        /// A single shared instance, so every view binds to the same counters.
        /// </summary>
        public static CountOrderState Instance { get; } = new CountOrderState();

        [ObservableProperty]
        private int _donHangTaiQuanCount;

        [ObservableProperty]
        private int _donHangMoiCount;

        [ObservableProperty]
        private int _donHangTuongLaiCount;

        [ObservableProperty]
        private int _lichSuCount;

        [ObservableProperty]
        private int _thongBaoChuaDocCount;

        /// <summary>
        /// Changing this count also raises a change for VanHanhTabBadge, whose value is derived
        /// from it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(VanHanhTabBadge))]
        private int _phieuNhapHangMoiCount;

        /// Tin đánh giá website chưa xem — bật dot nhỏ trên tab Vận hành.
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(VanHanhTabBadge))]
        private bool _hasNewWebsiteReview;

        /// Badge cho menu Vận hành: ưu tiên số "Phiếu nhập hàng mới", sau đó
        /// mới đến dot khi có đánh giá website mới.
        public object VanHanhTabBadge =>
            PhieuNhapHangMoiCount > 0 ? PhieuNhapHangMoiCount
                : (HasNewWebsiteReview ? (object)"•" : null)!;

        /// <summary>
        /// Initializes a new instance of the CountOrderState class with all order counters set to zero.
        /// </summary>
        private CountOrderState()
        {
            // Setting the backing fields directly raises no change notifications while the object
            // is being built.
            _donHangTaiQuanCount = 0;
            _donHangMoiCount = 0;
            _donHangTuongLaiCount = 0;
            _lichSuCount = 0;
            _thongBaoChuaDocCount = 0;
            // With 3 new receipts the badge shows 3 even if a website review is also new; with 0
            // it falls back to the dot or null.
            _phieuNhapHangMoiCount = 0;
            _hasNewWebsiteReview = false;
        }
    }
}
