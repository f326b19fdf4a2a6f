/*
 * Container for the new-orders screens. It creates its own navigation service over NavigationHost
 * with fade-slide transitions, re-raises Navigated as PageNavigated with itself as sender, and
 * opens the order list once InitializeWithViewModel supplies a view model.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvelia.Views.Pages
{
    public partial class DonHangMoiPage : UserControl, IComponentHeaderConfig,
        IComponentBottomTabConfig
    {
        public bool ShowHeader => true;
        public string HeaderTitle => "Đơn Hàng Mới";
        public bool ShowBottomTab => true;

        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => false;
        /// <summary>
        /// Follows the inner navigation history, and is false when no service exists.
        /// </summary>
        public bool CanGoBack => PageNavigationService?.CanGoBack ?? false;

        public IPageNavigationService? PageNavigationService { get; private set; }

        public event EventHandler<UserControl>? PageNavigated;

        public DonHangMoiPage(DependencyInjection.NaviPageServiceFactory naviPageServiceFactory)
        {
            InitializeComponent();
            PageNavigationService = naviPageServiceFactory.CreateForHost(NavigationHost);
            PageNavigationService.SetDefaultTransition(Animations.TransitionType.FadeSlideLeft, Animations.TransitionType.FadeSlideRight);
            PageNavigationService.Navigated += (sender, page) =>
                PageNavigated?.Invoke(this, page);
        }

        public void InitializeWithViewModel(DonHangMoiPageVM viewModel)
        {
            var orderListPage = App.ServiceProvider.GetRequiredService<DonHangMoiListPage>();
            // The view model is assigned before navigating because the list page subscribes to
            // PropertyChanged only when it loads. The assignment also reaches its search box
            // through DataContextChanged.
            orderListPage.DataContext = viewModel;
            PageNavigationService.NavigateTo(orderListPage);
        }

        public UserControl GetCurrentPage()
        {
            // Null when the host is empty or holds something other than a UserControl.
            return NavigationHost?.Content as UserControl;
        }
    }
}
