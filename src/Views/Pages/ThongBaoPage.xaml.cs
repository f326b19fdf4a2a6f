/*
 * Hosts the notification area inside an inner NavigationHost that has its own navigation service,
 * created in the constructor with FadeSlideLeft and FadeSlideRight as default transitions. Inner
 * Navigated events are raised again as PageNavigated, so outer code sees this shell as the source.
 * InitializeWithViewModel puts a ThongBaoListPage into the host with the ThongBaoPageVM as its
 * DataContext, then starts the VM's data initialization.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Animations;
using Ralvelia.DependencyInjection;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvelia.Views.Pages
{
    /// <summary>
    /// Page chứa NavigationHost hiển thị các trang thông báo bên trong
    /// </summary>
    public partial class ThongBaoPage : UserControl
        , IComponentHeaderConfig
        , IComponentBottomTabConfig
    {
        #region IComponentHeaderConfig Implementation

        public bool ShowHeader => true;
        public string? HeaderTitle => "Thông báo";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => false;
        /// <summary>
        /// This mirrors the inner service's back history, and is false if the service is null.
        /// </summary>
        public bool CanGoBack => PageNavigationService?.CanGoBack ?? false;

        #endregion

        #region IComponentBottomTabConfig Implementation

        public bool ShowBottomTab => true;

        #endregion

        #region Navigation Properties for IPageNavigationProvider

        public IPageNavigationService? PageNavigationService { get; private set; }

        #endregion

        public ThongBaoPage(NaviPageServiceFactory naviPageServiceFactory)
        {
            InitializeComponent();

            // Khởi tạo inner Navigation Service
            PageNavigationService = naviPageServiceFactory.CreateForHost(NavigationHost);
            PageNavigationService.SetDefaultTransition(TransitionType.FadeSlideLeft, TransitionType.FadeSlideRight);
            PageNavigationService.Navigated += (sender, page) =>
            {
                // Passing this instead of the inner sender lets outer listeners treat the shell as
                // the source of every inner navigation.
                PageNavigated?.Invoke(this, page);
            };
        }

        public event EventHandler<UserControl>? PageNavigated;

        /// <summary>
        /// Khởi tạo với ViewModel và hiển thị trang bên trong
        /// </summary>
        public void InitializeWithViewModel(ThongBaoPageVM viewModel)
        {
            // The list page is resolved again on each call, and the shell keeps no field for it.
            ThongBaoListPage listPage = App.ServiceProvider.GetRequiredService<ThongBaoListPage>();
            listPage.DataContext = viewModel;

            // Navigation happens before InitializeAsync, which is not awaited, so the list page
            // can appear before its data is ready. The ! relies on the constructor having set the
            // service.
            PageNavigationService!.NavigateTo(listPage, null);
            // Khởi tạo dữ liệu
            viewModel.InitializeAsync();
        }

        /// <summary>
        /// Lấy trang hiện tại trong NavigationHost
        /// </summary>
        public UserControl? GetCurrentPage()
        {
            return NavigationHost?.Content as UserControl;
        }
    }
}
