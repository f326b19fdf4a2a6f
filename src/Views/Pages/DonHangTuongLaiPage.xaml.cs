using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ralvelia.Animations;
using Ralvelia.DependencyInjection;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvelia.Views.Pages
{
    /// <summary>
    /// Page quản lý đơn hàng tương lai
    /// Hiển thị nội dung theo tab: Đặt trước/Tương lai
    /// Sử dụng PageNavigationService instance bên trong để điều hướng giữa các tab
    /// </summary>
    public partial class DonHangTuongLaiPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        #region Properties

        /// <summary>
        /// PageNavigationService instance cho các tab bên trong page
        /// </summary>
        public IPageNavigationService? PageNavigationService { get; private set; }

        /// <summary>Property để kiểm tra page hiện tại có thể back không</summary>
        public bool CanGoBack => PageNavigationService?.CanGoBack ?? false;

        /// <summary>
        /// Event được trigger khi page bên trong navigate đến page mới
        /// </summary>
        public event EventHandler<UserControl>? PageNavigated;

        #endregion

        #region Header Configuration

        public bool ShowHeader => true;
        public string HeaderTitle => "Đặt Trước - Tương Lai";
        public UIElement? CustomHeaderContent { get; private set; }
        public bool ShowBackButton => false;
        public bool ShowBottomTab => true;

        #endregion

        /// <summary>
        /// Each instance gets its own navigation service bound to its NavigationHost, so switching
        /// tabs stays inside this page.
        /// </summary>
        public DonHangTuongLaiPage(NaviPageServiceFactory naviPageServiceFactory)
        {
            InitializeComponent();
            CreateCustomHeaderContent();

            // Tạo NavigationService riêng cho page này
            PageNavigationService = naviPageServiceFactory.CreateForHost(NavigationHost);
            PageNavigationService.SetDefaultTransition(
                TransitionType.FadeSlideLeft, 
                TransitionType.FadeSlideRight
            );

            // The event is forwarded with this page as sender, so outside listeners subscribe to
            // the host rather than the inner service.
            PageNavigationService.Navigated += (sender, page) =>
            {
                // Forward Navigated event từ PageNavigationService đến external
                PageNavigated?.Invoke(this, page);
            };
        }

        #region Public Methods

        /// <summary>
        /// Khởi tạo TabPage với ViewModel và navigate đến trang chủ
        /// </summary>
        /// <param name="viewModel">ViewModel cho tab này</param>
        public void InitializeWithViewModel(DonHangTuongLaiPageVM viewModel)
        {
            // The list page comes from the container on every call. Its DataContext is set before
            // navigating, so its Loaded handler finds the view model.
            var donHangListPage = App.ServiceProvider.GetRequiredService<DonHangTuongLaiListPage>();
            donHangListPage.DataContext = viewModel;
            // Navigate đến DonHangListPage như trang chủ
            PageNavigationService!.NavigateTo(donHangListPage);
        }

        /// <summary>
        /// Lấy current page hiện tại
        /// </summary>
        /// <returns>Current UserControl page</returns>
        public UserControl? GetCurrentPage()
        {
            // This is null when the host is empty or its content is not a UserControl.
            return NavigationHost?.Content as UserControl;
        }

        #endregion

        private void CreateCustomHeaderContent()
        {
            // The header content is built once in the constructor and exposed through
            // CustomHeaderContent for the outer header.
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 0, 0, 0) };

            var btnNotify = new Button
            {
                Content = new PackIcon { Kind = PackIconKind.Bell, Width = 22, Height = 22 },
                Style = Application.Current.FindResource("MaterialDesignIconButton") as Style,
                Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#d9d9ff")!),
                Width = 36,
                Height = 36,
                ToolTip = "Thông báo"
            };

            var btnFilter = new Button
            {
                Content = new PackIcon { Kind = PackIconKind.Filter, Width = 22, Height = 22 },
                Style = Application.Current.FindResource("MaterialDesignIconButton") as Style,
                Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#d9d9ff")!),
                Width = 36,
                Height = 36,
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = "Bộ lọc"
            };

            sp.Children.Add(btnNotify);
            sp.Children.Add(btnFilter);
            CustomHeaderContent = sp;
        }


    }
}
