/*
 * Wraps the notification area in its own inner NavigationHost. The constructor creates a
 * navigation service for that host, sets FadeSlideLeft and FadeSlideRight as its default
 * transitions, and raises each inner navigation again as PageNavigated with this shell as sender.
 * InitializeWithViewModel then shows ThongBaoListPage, bound to the same ThongBaoPageVM, and
 * starts the VM's initialization.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Animations;
using Ralvelia.DependencyInjection;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvelia.Views.Pages
{
    public partial class ThongBaoPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        public bool ShowHeader => true;
        public string? HeaderTitle => "Thông báo";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => false;
        /// <summary>
        /// This follows the inner navigation history, and is false when no service is present.
        /// </summary>
        public bool CanGoBack => PageNavigationService?.CanGoBack ?? false;
        public bool ShowBottomTab => true;
        public IPageNavigationService? PageNavigationService { get; private set; }

        public event EventHandler<UserControl>? PageNavigated;

        public ThongBaoPage(NaviPageServiceFactory naviPageServiceFactory)
        {
            InitializeComponent();
            PageNavigationService = naviPageServiceFactory.CreateForHost(NavigationHost);
            PageNavigationService.SetDefaultTransition(TransitionType.FadeSlideLeft, TransitionType.FadeSlideRight);
            PageNavigationService.Navigated += (sender, page) => PageNavigated?.Invoke(this, page);
        }
        

        /// <summary>
        /// Khởi tạo trang với ViewModel
        /// </summary>
        public void InitializeWithViewModel(ThongBaoPageVM viewModel)
        {
            // A list page is resolved on every call and no reference to it is kept, so the shell
            // holds no cached inner page.
            var thongBaoPage = App.ServiceProvider.GetRequiredService<ThongBaoListPage>();
            thongBaoPage.DataContext = viewModel;
            PageNavigationService?.NavigateTo(thongBaoPage);
            // It is called after navigation and not awaited here, so the method returns before the
            // VM finishes initializing.
            viewModel.InitializeAsync();
        }

        public UserControl? GetCurrentPage()
        {
            return NavigationHost?.Content as UserControl;
        }
    }
}
