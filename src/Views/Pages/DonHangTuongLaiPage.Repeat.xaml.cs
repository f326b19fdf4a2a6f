/*
 * A host page that holds its own navigation area and shows the order list inside it. The
 * constructor builds a page navigation service for NavigationHost through the factory, sets
 * default slide transitions and re-raises each inner navigation as PageNavigated.
 * InitializeWithViewModel then resolves the list page, binds the given view model to it and
 * navigates there. The header holds notification and filter icon buttons.
 */
using Ralvelia.Animations;
using Ralvelia.DependencyInjection;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ralvelia.Views.Pages
{
    public partial class DonHangTuongLaiPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        public bool ShowHeader => true;
        public string HeaderTitle => "Đặt Trước - Tương Lai";
        public UIElement? CustomHeaderContent { get; private set; }
        public bool ShowBackButton => false;
        /// <summary>
        /// Reads the inner service, so it reflects history inside NavigationHost rather than the
        /// outer shell.
        /// </summary>
        public bool CanGoBack => PageNavigationService?.CanGoBack ?? false;
        public bool ShowBottomTab => true;
        public event EventHandler<UserControl>? PageNavigated;
        public IPageNavigationService PageNavigationService { get; private set; }

        public DonHangTuongLaiPage(NaviPageServiceFactory naviPageServiceFactory)
        {
            InitializeComponent();
            CreateCustomHeaderContent();

            // Sử dụng Factory để tạo service cho host này
            PageNavigationService = naviPageServiceFactory.CreateForHost(NavigationHost);

            // Sets the transitions used by default for forward and back navigation in this host.
            PageNavigationService.SetDefaultTransition(
                forward: TransitionType.FadeSlideLeft,
                back: TransitionType.FadeSlideRight
            );

            // Re-raises each inner navigation with this page as sender, so listeners of the outer
            // page learn which inner page is now shown.
            PageNavigationService.Navigated += (sender, page) =>
            {
                PageNavigated?.Invoke(this, page);
            };
        }

        /// <summary>
        /// Must run after construction because it uses the service built there. The resolved list
        /// page gets this view model as DataContext, and its Loaded handler later subscribes to it.
        /// </summary>
        public void InitializeWithViewModel(DonHangTuongLaiPageVM viewModel)
        {
            var transactionList = App.ServiceProvider.GetRequiredService<DonHangTuongLaiListPage>();
            transactionList.DataContext = viewModel;

            // Điều hướng tới trang List.
            PageNavigationService.NavigateTo(transactionList, null);
        }

        /// <summary>
        /// Null when the host is empty or holds content that is not a UserControl.
        /// </summary>
        public UserControl? GetCurrentPage() => NavigationHost?.Content as UserControl;

        private void CreateCustomHeaderContent()
        {
            var headerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(24, 0, 0, 0)
            };

            // No Click handler is attached to either header button in this class.
            var notifyButton = new Button
            {
                Content = new PackIcon { Kind = PackIconKind.BellOutline, Width = 22, Height = 22 },
                Style = Application.Current.FindResource("MaterialDesignIconButton") as Style,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d9d9ff")),
                Width = 36,
                Height = 36,
                ToolTip = "Thông báo"
            };
           
            var filterButton = new Button
            {
                Content = new PackIcon { Kind = PackIconKind.FilterVariant, Width = 22, Height = 22 },
                Style = Application.Current.FindResource("MaterialDesignIconButton") as Style,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d9d9ff")),
                Width = 36,
                Height = 36,
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = "Bộ lọc"
            };


            headerPanel.Children.Add(notifyButton);
            headerPanel.Children.Add(filterButton);
            
            CustomHeaderContent = headerPanel;
        }
    }
}
