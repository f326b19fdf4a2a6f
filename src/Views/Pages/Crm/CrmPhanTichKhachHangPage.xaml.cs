using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels;
using Ralvelia.ViewModels.PageViewModels.Crm;

namespace Ralvelia.Views.Pages.Crm
{
    /// <summary>
    /// Trang "Phân tích khách hàng". Layout bám bề rộng đo được của trang — các ngăn nằm ngang
    /// khi đủ bề ngang, xếp dọc khi hẹp; không dùng breakpoint cửa sổ.
    /// </summary>
    public partial class CrmPhanTichKhachHangPage : UserControl, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private readonly CrmPhanTichKhachHangPageVM _viewModel;

        /// <summary>Dưới ngưỡng này: các ngăn xếp dọc. Đo bằng bề rộng trang.</summary>
        private const double WideColumnsMinWidth = 980;

        /// <summary>Từ ngưỡng này thanh tìm kiếm nằm cùng hàng bên phải;
        /// dưới đó lên một dòng riêng phía trên.</summary>
        private const double ToolbarInlineMinWidth = 1000;

        public CrmPhanTichKhachHangPage(IPageNavigationService navigationService, ICrmManagementService crmService)
        {
            InitializeComponent();
            // The constructor takes the navigation service for the view model's use. The page
            // itself never navigates.
            _viewModel = new CrmPhanTichKhachHangPageVM(crmService, navigationService);
            DataContext = _viewModel;
            // Both thresholds are rechecked on every size change. From 980 to 999px the panes sit
            // side by side while the search bar still moves to its own row. For example, at 990px
            // ShowWideColumns is true and wrap is true.
            SizeChanged += (_, e) => {
                ShowWideColumns = e.NewSize.Width >= WideColumnsMinWidth;
                bool wrap = e.NewSize.Width < ToolbarInlineMinWidth;
                // Dock.Top puts the search bar above the other toolbar content. Dock.Right keeps
                // it on the same row.
                DockPanel.SetDock(SearchBar, wrap ? Dock.Top : Dock.Right);
                SearchBar.HorizontalAlignment = wrap ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
            };
        }

        /// <summary>
        /// Defaults to true, so the side-by-side layout shows until the page is first measured.
        /// </summary>
        public static readonly DependencyProperty ShowWideColumnsProperty =
            DependencyProperty.Register(nameof(ShowWideColumns), typeof(bool), typeof(CrmPhanTichKhachHangPage),
                new PropertyMetadata(true));

        /// <summary>True khi đủ bề ngang cho các ngăn cạnh nhau; hẹp hơn thì xếp dọc.</summary>
        public bool ShowWideColumns
        {
            get => (bool)GetValue(ShowWideColumnsProperty);
            set => SetValue(ShowWideColumnsProperty, value);
        }

        public bool ShowHeader => true;
        public string HeaderTitle => "Phân tích khách hàng";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public void OnNavigatedTo(object? parameter) => _viewModel.OnNavigatedTo();
    }
}
