using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels.Crm;

namespace Ralvelia.Views.Pages.Crm
{
    /// <summary>
    /// Trang "Lịch sử tin nhắn" — master-detail: lịch sử hội thoại bên trái, chi tiết hội thoại
    /// bên phải, song song trên một trang (khi đủ rộng). Thu hẹp dưới <see cref="MasterDetailMinWidth"/>
    /// thì xếp chồng: lịch sử phía trên, chi tiết phía dưới. Không dùng TabControl.
    /// Dữ liệu lấy từ <see cref="CrmLichSuTinNhanPageVM"/>.
    /// </summary>
    public partial class CrmLichSuTinNhanPage : UserControl, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private readonly CrmLichSuTinNhanPageVM _viewModel;

        /// <summary>
        /// Ngưỡng cho bố cục master-detail. Cột chi tiết thu theo tỉ lệ (fill) còn danh sách giữ 400px;
        /// dưới 900px thì xếp chồng.
        /// </summary>
        private const double MasterDetailMinWidth = 900;

        public CrmLichSuTinNhanPage(ICrmManagementService crmService)
        {
            InitializeComponent();
            // The view model is created before DataContext is set, so bindings resolve against it
            // from the start.
            _viewModel = new CrmLichSuTinNhanPageVM(crmService);
            DataContext = _viewModel;

            // Bố cục master-detail bám theo bề rộng trang, không theo kích thước cửa sổ.
            SizeChanged += (_, e) => ApplyLayout(e.NewSize.Width);
        }

        /// <summary>True khi đủ rộng để master-detail: lịch sử trái, chi tiết phải cùng một khung.</summary>
        public bool IsWide
        {
            get => (bool)GetValue(IsWideProperty);
            set => SetValue(IsWideProperty, value);
        }

        /// <summary>
        /// Defaults to true, so bindings see the wide layout until the first SizeChanged arrives.
        /// </summary>
        public static readonly DependencyProperty IsWideProperty =
            DependencyProperty.Register(nameof(IsWide), typeof(bool), typeof(CrmLichSuTinNhanPage), new PropertyMetadata(true));

        /// <summary>
        /// Chạy lại mỗi lần kích thước đổi; mọi nhánh đều gán đủ cột và thanh thao tác.
        /// Điều kiện chuyển bố cục theo bề rộng trang, độc lập với chiều cao.
        /// Bề rộng cột chi tiết tỉ lệ (fill) thay vì cố định.
        /// </summary>
        private void ApplyLayout(double width)
        {
            bool wide = width >= MasterDetailMinWidth;
            // IsWide defaults to true, so matching it alone would skip the first pass. The extra
            // check on ListColumn being absolute forces one application until the column state
            // agrees with the mode.
            if (wide == IsWide && ListColumn.Width.IsAbsolute == wide) return;
            IsWide = wide;

            // Thanh thao tác: rộng → bên phải hàng tiêu đề; hẹp → xuống dưới.
            DockPanel.SetDock(ToolbarActions, wide ? Dock.Right : Dock.Bottom);
            // The 12px top margin separates the toolbar from the title once it docks underneath.
            // The wide mode resets it to 0 so no leftover gap remains.
            ToolbarActions.Margin = wide ? new Thickness(0) : new Thickness(0, 12, 0, 0);
            ToolbarActions.HorizontalAlignment = wide ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;

            // In the narrow mode the list takes the full width as a star column. The detail column
            // drops to 0 and the detail pane is collapsed rather than moved below.
            ListColumn.Width = wide ? new GridLength(400) : new GridLength(1, GridUnitType.Star);
            GapColumn.Width = wide ? new GridLength(20) : new GridLength(0);
            DetailColumn.Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            DetailPane.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
        }

        public bool ShowHeader => true;
        public string HeaderTitle => "Lịch sử tin nhắn";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        /// <summary>
        /// The navigation parameter is ignored; only the view model's refresh runs.
        /// </summary>
        public void OnNavigatedTo(object? parameter) => _viewModel.OnNavigatedTo();
    }
}
