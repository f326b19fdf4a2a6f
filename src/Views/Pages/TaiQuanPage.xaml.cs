using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Animations;
using Ralvelia.DependencyInjection;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvelia.Views.Pages
{
    /// <summary>
    /// Tại Quán Page
    /// </summary>
    public partial class TaiQuanPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        /// <summary>
        /// Kept so a later InitializeWithViewModel can unsubscribe from this VM before binding
        /// another one.
        /// </summary>
        private TaiQuanPageVM? _boundTaiQuanVm;
        /// <summary>
        /// Null until the first apply, so the first call always navigates, whatever the mode is.
        /// </summary>
        private TaiQuanHostMode? _currentHostMode;
        /// <summary>
        /// Each inner page is resolved at most once per TaiQuanPage and is reused on every later
        /// switch to its mode.
        /// </summary>
        private TaiQuanMainPage? _cachedMainPage;
        private TaiQuanSubAccountListPage? _cachedListPage;

        #region IComponentHeaderConfig Implementation

        /// <summary>
        /// Tại Quán hiển thị header
        /// </summary>
        public bool ShowHeader => true;

        /// <summary>
        /// Tiêu đề header
        /// </summary>
        public string? HeaderTitle => "Tại Quán";

        /// <summary>
        /// Không có custom header content
        /// </summary>
        public UIElement? CustomHeaderContent => null;

        /// <summary>
        /// Không hiển thị nút Back
        /// </summary>
        public bool ShowBackButton => false;

        /// <summary>
        /// Có thể Back khi inner navigation có thể Back
        /// </summary>
        public bool CanGoBack => PageNavigationService?.CanGoBack ?? false;
        #endregion

        #region IComponentBottomTabConfig Implementation

        /// <summary>
        /// Tại Quán hiển thị BottomTab
        /// </summary>
        public bool ShowBottomTab => true;

        #endregion

        #region Navigation Properties for IPageNavigationProvider

        /// <summary>
        /// Inner navigation service để các sub-pages điều hướng
        /// </summary>
        public IPageNavigationService PageNavigationService { get; private set; } = null!;

        /// <summary>
        /// Event passthrough từ inner navigation
        /// </summary>
        public event EventHandler<UserControl>? PageNavigated;

        #endregion

        public TaiQuanPage(NaviPageServiceFactory naviPageServiceFactory)
        {
            InitializeComponent();

            // Khởi tạo inner Navigation Service cho NavigationHost
            PageNavigationService = naviPageServiceFactory.CreateForHost(NavigationHost);
            PageNavigationService.SetDefaultTransition(TransitionType.FadeSlideLeft, TransitionType.FadeSlideRight);

            // Re-raised with this page as sender, so listeners see the outer page rather than the
            // inner service.
            PageNavigationService.Navigated += (sender, page) =>
            {
                PageNavigated?.Invoke(this, page);
            };
        }

        /// <summary>
        /// Khởi tạo với TaiQuanPageVM: TaiQuanMainPage (Full/BEP) hoặc TaiQuanSubAccountListPage (list).
        /// </summary>
        public void InitializeWithViewModel(TaiQuanPageVM viewModel)
        {
            // Unsubscribing first means a replaced VM can no longer drive navigation, and passing
            // the same VM twice does not subscribe the handler twice.
            if (_boundTaiQuanVm != null)
            {
                _boundTaiQuanVm.PropertyChanged -= BoundTaiQuanVmOnPropertyChanged;
            }

            bool isNewViewModel = !ReferenceEquals(_boundTaiQuanVm, viewModel);
            _boundTaiQuanVm = viewModel;
            viewModel.PropertyChanged += BoundTaiQuanVmOnPropertyChanged;

            // A different VM whose mode is already applied is handed to that mode's inner page
            // in place; navigating to the page already shown would add it to the transition twice.
            if (isNewViewModel && _currentHostMode == viewModel.HostMode)
            {
                if (_currentHostMode == TaiQuanHostMode.SubAccountOrderList)
                {
                    _cachedListPage?.InitializeWithViewModel(viewModel);
                }
                else
                {
                    _cachedMainPage?.InitializeWithViewModel(viewModel);
                }

                return;
            }

            ApplyHostModeNavigation(viewModel);
        }

        private void BoundTaiQuanVmOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only HostMode changes switch the inner page; every other property change is ignored.
            if (e.PropertyName != nameof(TaiQuanPageVM.HostMode))
            {
                return;
            }

            if (sender is TaiQuanPageVM vm)
            {
                ApplyHostModeNavigation(vm);
            }
        }

        private void ApplyHostModeNavigation(TaiQuanPageVM viewModel)
        {
            TaiQuanHostMode m = viewModel.HostMode;
            if (_currentHostMode == m)
            {
                return;
            }

            _currentHostMode = m;

            // A mode with no case below is still recorded in _currentHostMode, and the current
            // page stays shown.
            switch (m)
            {
                // Both modes share one main page, so going from one to the other re-initializes
                // that page instead of creating another.
                case TaiQuanHostMode.FullTablet:
                case TaiQuanHostMode.SubAccountBep:
                    _cachedMainPage ??= App.ServiceProvider.GetRequiredService<TaiQuanMainPage>();
                    // The page gets the VM before it is shown, on every switch into this mode.
                    _cachedMainPage.InitializeWithViewModel(viewModel);
                    PageNavigationService.NavigateTo(_cachedMainPage);
                    break;

                case TaiQuanHostMode.SubAccountOrderList:
                    _cachedListPage ??= App.ServiceProvider.GetRequiredService<TaiQuanSubAccountListPage>();
                    _cachedListPage.InitializeWithViewModel(viewModel);
                    PageNavigationService.NavigateTo(_cachedListPage);
                    break;
            }
        }

        /// <summary>
        /// Lấy trang hiện tại trong NavigationHost
        /// </summary>
        public UserControl? GetCurrentPage()
        {
            // Null when the host is empty or its content is not a UserControl.
            return NavigationHost?.Content as UserControl;
        }
    }
}
