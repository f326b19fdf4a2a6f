/*
 * Wraps the operations area in its own inner NavigationHost. The constructor creates a navigation
 * service for that host, sets FadeSlideLeft and FadeSlideRight as default transitions, and raises
 * inner navigations again as PageNavigated with the shell as sender. InitializeWithViewModel puts
 * a VanHanhListPage, bound to the given VanHanhPageVM, into the host.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Toolkit.Uwp.Notifications;
using MQTTnet;
using Ralvelia.Animations;
using Ralvelia.ApiEndpoints;
using Ralvelia.Services;
using Ralvelia.DependencyInjection;
using Ralvelia.Enums;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Session;
using Ralvelia.ViewModels;
using Ralvelia.ViewModels.PageViewModels;
using Ralvelia.ViewModels.UserControlViewModels;
using Ralvelia.Views.Dialogs;
using Ralvelia.Views.PopUps;
using Ralvelia.Views.UserControls;
using Ralvelia.Views.Windows;

namespace Ralvelia.Views.Pages
{
    public partial class VanHanhPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        public bool ShowHeader => true;
        public string? HeaderTitle => "Vận hành";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => false;
        /// <summary>
        /// This tracks the inner service's history, and is false when no service exists.
        /// </summary>
        public bool CanGoBack => PageNavigationService?.CanGoBack ?? false;
        public bool ShowBottomTab => true;
        public IPageNavigationService? PageNavigationService { get; private set; }

        public event EventHandler<UserControl>? PageNavigated;

        public VanHanhPage(NaviPageServiceFactory naviPageServiceFactory)
        {
            InitializeComponent();
            PageNavigationService = naviPageServiceFactory.CreateForHost(NavigationHost);
            PageNavigationService.SetDefaultTransition(TransitionType.FadeSlideLeft, TransitionType.FadeSlideRight);
            // Raising the event again with this as sender makes the shell appear as the source to
            // outer listeners.
            PageNavigationService.Navigated += (sender, page) => PageNavigated?.Invoke(this, page);
        }

        /// <summary>
        /// Khởi tạo trang với ViewModel
        /// </summary>
        public void InitializeWithViewModel(VanHanhPageVM viewModel)
        {
            // The list page is resolved on every call and not stored, and it shares the shell's VM
            // as its DataContext.
            var vanHanhPage = App.ServiceProvider.GetRequiredService<VanHanhListPage>();
            vanHanhPage.DataContext = viewModel;
            PageNavigationService?.NavigateTo(vanHanhPage);
        }
        

        public UserControl? GetCurrentPage()
        {
            return NavigationHost?.Content as UserControl;
        }
    }
}
