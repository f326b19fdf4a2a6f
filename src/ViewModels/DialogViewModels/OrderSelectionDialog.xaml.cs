using Ralvelia.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralvelia.ViewModels.DialogViewModels
{
    /// <summary>
    /// One Gộp Đơn row. Used as a phone-order row or a table-order row; the
    /// XAML shows the source-prefixed label when <see cref="ShowSourcePrefix"/> is set.
    /// </summary>
    public partial class GopDonOrderItem : ObservableObject
    {
        /// <summary>Raw marketplace order (phone-order rows).</summary>
        public MerchantOrder Order { get; set; } = new MerchantOrder();

        public string DisplaySource { get; set; } = "";
        /// <summary>
        /// Only appears in SourceLabel when ShowSourcePrefix is set.
        /// </summary>
        public string DisplayId { get; set; } = "";        // numOrder
        public string DisplayTime { get; set; } = "";      // giờ
        public string DisplayTotal { get; set; } = "";     // giá tiền

        /// <summary>
        /// Needs to be set before the row is bound. SourceLabel raises no change notification of
        /// its own.
        /// </summary>
        public bool ShowSourcePrefix { get; set; }

        /// <summary>"Grab-0006" when prefixed, otherwise just the source.</summary>
        public string SourceLabel => ShowSourcePrefix
            ? DisplaySource + "-" + DisplayId
            : DisplaySource;

        /// <summary>
        /// Observable so the checkbox and the selection logic stay in sync. The other properties
        /// are plain and are not expected to change once the row is shown.
        /// </summary>
        [ObservableProperty] private bool _isSelected;
    }
}
