/*
 * Container page for the history tab. It gives its NavigationHost its own page navigation service
 * and re-raises that service's navigations as PageNavigated. It also supplies a fixed header with
 * notification and filter buttons. InitializeWithViewModel must be called after construction to
 * show the list page. Until it is called, the host holds no page from this class and
 * GetCurrentPage may return null.
 */
using Ralvelia.Animations;
using Ralvelia.DependencyInjection;
using Ralvelia.Navigation;
using Ralvelia.Views.Pages;
using Ralvelia.ViewModels.PageViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.Views.Pages
{
    public partial class LichSuPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        public LichSuPage(NaviPageServiceFactory naviPageServiceFactory)
        {
            InitializeComponent();
            CreateCustomHeaderContent();

            // The factory creates a navigation service bound to this page's NavigationHost, so
            // navigations here change only the content inside this page. NavigationHost comes from
            // the XAML, so this line must run after InitializeComponent.
            PageNavigationService = naviPageServiceFactory.CreateForHost(NavigationHost);
            // Forward navigations fade and slide left, and back navigations fade and slide right,
            // unless a call chooses its own transition.
            PageNavigationService.SetDefaultTransition(TransitionType.FadeSlideLeft, TransitionType.FadeSlideRight);
            PageNavigationService.Navigated += (sender, page) =>
            {
                // The service's Navigated event is forwarded with this page as sender, so
                // listeners see the container page rather than the inner service.
                PageNavigated?.Invoke(this, page);
            };
        }

        #region IComponent Implementation

        /// <summary>
        /// Hiển thị header
        /// </summary>
        public bool ShowHeader => true;
        
        /// <summary>
        /// Tiêu đề header cho trang này
        /// </summary>
        public string HeaderTitle => "Lịch sử";

        /// <summary>
        /// Nội dung custom cho header với nút thông báo và filter
        /// </summary>
        public UIElement? CustomHeaderContent { get; private set; }

        /// <summary>
        /// Hiển thị nút back
        /// </summary>
        public bool ShowBackButton => false;

        /// <summary>
        /// Có thể back được hay không
        /// </summary>
        public bool CanGoBack => PageNavigationService?.CanGoBack ?? false;

        /// <summary>
        /// Hiển thị bottom tab
        /// </summary>
        public bool ShowBottomTab => true;

        #endregion

        public event EventHandler<UserControl>? PageNavigated;

        public IPageNavigationService? PageNavigationService { get; private set; }

        public void InitializeWithViewModel(LichSuPageVM viewModel)
        {
            // A LichSuListPage is resolved from the application's service provider and given the
            // view model as DataContext before navigation. That DataContextChanged step is also
            // what passes the view model to the list page's search box.
            var listPage = App.ServiceProvider.GetRequiredService<LichSuListPage>();
            listPage.DataContext = viewModel;

            PageNavigationService.NavigateTo(listPage);
        }

        public UserControl? GetCurrentPage()
        {
            // Returns whatever the host currently shows, or null if the host is missing or its
            // content is not a UserControl.
            return NavigationHost?.Content as UserControl;
        }

        /// <summary>
        /// Tạo custom header content với các nút thông báo và filter
        /// </summary>
        private void CreateCustomHeaderContent()
        {
            // The two buttons sit side by side, with an 8-unit left margin on the filter button
            // for spacing.
            var headerPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(24, 0, 0, 0)
            };

            // Nút thông báo
            var notificationButton = new System.Windows.Controls.Button
            {
                Content = new PackIcon
                {
                    Kind = PackIconKind.MessageText,
                    Width = 22,
                    Height = 22
                },
                Style = System.Windows.Application.Current.FindResource("MaterialDesignIconButton") as System.Windows.Style,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d9d9ff")), // Màu chữ
                Width = 36,
                Height = 36,
                ToolTip = "Thông báo"
            };

            // Nút filter
            var filterButton = new System.Windows.Controls.Button
            {
                Content = new PackIcon
                {
                    Kind = PackIconKind.Filter,
                    Width = 22,
                    Height = 22
                },
                Style = System.Windows.Application.Current.FindResource("MaterialDesignIconButton") as System.Windows.Style,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d9d9ff")), // Màu chữ
                Width = 36,
                Height = 36,
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = "Bộ lọc"
            };

            headerPanel.Children.Add(notificationButton);
            headerPanel.Children.Add(filterButton);

            CustomHeaderContent = headerPanel;
        }
    }
}
