using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.DrawerViewModels;

namespace Ralvelia.Views.Pages.DrawerViews
{
    /// <summary>
    /// Kết nối ShopeeFood: qua Shopee Partner (đăng nhập web trong app, lấy token từ cookie),
    /// qua tài khoản, hoặc kết nối chính thức bằng mã QR.
    /// </summary>
    public partial class SpfSettingsPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig, IInterceptDrawerBack
    {
        /// <summary>Cookie whose JWT payload carries the partner token (see ShopeePartnerTokenHelper).</summary>
        private const string PartnerTokenCookieName = "account_lb_token";

        private readonly SpfSettingsVM _viewModel;
        private bool _tokenHandled;

        public bool ShowHeader => true;
        public string HeaderTitle => "Kết nối ShopeeFood";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public bool TryHandleDrawerBack()
        {
            if (!_viewModel.ShowPartnerWebView) return false;
            _viewModel.ClosePartnerWebCommand.Execute(null);
            return true;
        }

        public SpfSettingsPage(SpfSettingsVM viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            _viewModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(SpfSettingsVM.AccountPassword) && PasswordBox.Password != _viewModel.AccountPassword)
                    PasswordBox.Password = _viewModel.AccountPassword;
            };
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            _viewModel.ScrollToGuideSectionRequested += OnScrollToGuideSectionRequested;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            await _viewModel.InitializeAsync();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _viewModel.ScrollToGuideSectionRequested -= OnScrollToGuideSectionRequested;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            if (PartnerWebView.CoreWebView2 != null)
                PartnerWebView.CoreWebView2.NavigationCompleted -= OnPartnerNavigationCompleted;
        }

        private void OnScrollToGuideSectionRequested() =>
            Dispatcher.BeginInvoke(new Action(() => GuideSectionBorder.BringIntoView()), System.Windows.Threading.DispatcherPriority.ContextIdle);

        private async void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(SpfSettingsVM.ShowPartnerWebView) || !_viewModel.ShowPartnerWebView) return;
            var url = _viewModel.ShopeePartnerUrl;
            if (string.IsNullOrWhiteSpace(url)) return;

            // Reset per opening so a new sign-in can hand over a token again.
            _tokenHandled = false;
            try
            {
                await PartnerWebView.EnsureCoreWebView2Async(null, null);
                PartnerWebView.CoreWebView2.NavigationCompleted -= OnPartnerNavigationCompleted;
                PartnerWebView.CoreWebView2.NavigationCompleted += OnPartnerNavigationCompleted;
                PartnerWebView.CoreWebView2.Navigate(url);
            }
            catch
            {
                _viewModel.ClosePartnerWebCommand.Execute(null);
            }
        }

        /// <summary>
        /// After each page load the token cookie is looked for; once signed in it is there and is
        /// handed to the view model once.
        /// </summary>
        private async void OnPartnerNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (_tokenHandled || !e.IsSuccess || PartnerWebView.CoreWebView2 == null) return;
            try
            {
                var cookies = await PartnerWebView.CoreWebView2.CookieManager.GetCookiesAsync(PartnerWebView.Source?.ToString());
                var token = cookies.FirstOrDefault(c => c.Name == PartnerTokenCookieName)?.Value;
                if (string.IsNullOrWhiteSpace(token) || _tokenHandled) return;

                _tokenHandled = true;
                await _viewModel.HandlePartnerTokenFromWebAsync(token);
            }
            catch
            {
            }
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e) =>
            _viewModel.AccountPassword = PasswordBox.Password;
    }
}
