/*
 * Hosts the operations area inside an inner NavigationHost with its own navigation service,
 * created in the constructor with FadeSlideLeft and FadeSlideRight as default transitions. Each
 * inner navigation is raised again as PageNavigated, with this shell as sender.
 * InitializeWithViewModel shows a VanHanhListPage whose DataContext is the given VanHanhPageVM, so
 * list and shell share one VM.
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
    public partial class VanHanhPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        #region IComponentHeaderConfig Implementation

        public bool ShowHeader => true;
        public string? HeaderTitle => "Vận hành";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => false;
        /// <summary>
        /// This follows the inner navigation history, and is false when the service is null.
        /// </summary>
        public bool CanGoBack => PageNavigationService?.CanGoBack ?? false;

        #endregion

        #region IComponentBottomTabConfig Implementation

        public bool ShowBottomTab => true;

        #endregion

        #region Navigation Properties for IPageNavigationProvider

        public IPageNavigationService? PageNavigationService { get; private set; }

        #endregion

        public VanHanhPage(NaviPageServiceFactory naviPageServiceFactory)
        {
            InitializeComponent();

            // Khởi tạo inner Navigation Service
            PageNavigationService = naviPageServiceFactory.CreateForHost(NavigationHost);
            PageNavigationService.SetDefaultTransition(TransitionType.FadeSlideLeft, TransitionType.FadeSlideRight);

            PageNavigationService.Navigated += (sender, page) =>
            {
                // The shell, not the inner service, is reported as the sender, so outer code can
                // match the event to this page.
                PageNavigated?.Invoke(this, page);
            };
        }

        public event EventHandler<UserControl>? PageNavigated;

        /// <summary>
        /// Khởi tạo với ViewModel và hiển thị VanHanhListPage bên trong
        /// </summary>
        public void InitializeWithViewModel(VanHanhPageVM viewModel)
        {
            // A list page is resolved on each call and no reference to it is kept on the shell.
            VanHanhListPage listPage = App.ServiceProvider.GetRequiredService<VanHanhListPage>();
            listPage.DataContext = viewModel;

            // The ! relies on the constructor having set the service, and null is passed as the
            // navigation parameter.
            PageNavigationService!.NavigateTo(listPage, null);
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
