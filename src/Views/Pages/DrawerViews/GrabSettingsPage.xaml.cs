using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.DrawerViewModels;

namespace Ralvelia.Views.Pages.DrawerViews
{
    /// <summary>
    /// Kết nối Grab theo từng quán: đăng nhập Grab trên web ngay trong app, rồi cookie phiên được
    /// gửi cho view model để kết nối.
    /// </summary>
    public partial class GrabSettingsPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig, IInterceptDrawerBack
    {
        private const string GrabMerchantLoginUrl = "https://merchant.grab.com/";

        private readonly GrabSettingsVM _viewModel;

        public bool ShowHeader => true;
        public string HeaderTitle => "Kết nối Grab";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        /// <summary>
        /// Back first closes the Grab sign-in panel when it is open.
        /// </summary>
        public bool TryHandleDrawerBack()
        {
            if (!_viewModel.ShowGrabWebView) return false;
            _viewModel.CloseGrabWebLoginCommand.Execute(null);
            return true;
        }

        public GrabSettingsPage(GrabSettingsVM viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            _viewModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(GrabSettingsVM.Password) && PasswordBox.Password != _viewModel.Password)
                    PasswordBox.Password = _viewModel.Password;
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
        }

        private void OnScrollToGuideSectionRequested() =>
            Dispatcher.BeginInvoke(new Action(() => GuideSectionBorder.BringIntoView()), System.Windows.Threading.DispatcherPriority.ContextIdle);

        private async void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(GrabSettingsVM.ShowGrabWebView) || !_viewModel.ShowGrabWebView) return;
            try
            {
                await GrabWebView.EnsureCoreWebView2Async(null, null);
                GrabWebView.CoreWebView2.Navigate(GrabMerchantLoginUrl);
            }
            catch
            {
                // Without a browser there is no sign-in to show.
                _viewModel.CloseGrabWebLoginCommand.Execute(null);
            }
        }

        /// <summary>
        /// After signing in on the Grab page the user confirms; every cookie of the page goes to
        /// the connector chosen when the panel opened.
        /// </summary>
        private async void GrabWebLoginDoneButton_Click(object sender, RoutedEventArgs e)
        {
            if (GrabWebView.CoreWebView2 == null) return;
            try
            {
                var source = GrabWebView.Source?.ToString() ?? GrabMerchantLoginUrl;
                var cookies = await GrabWebView.CoreWebView2.CookieManager.GetCookiesAsync(source);
                var cookieHeader = string.Join("; ", cookies.Select(c => $"{c.Name}={c.Value}"));
                _viewModel.CloseGrabWebLoginCommand.Execute(null);
                await _viewModel.HandleGrabCookieFromWebAsync(cookieHeader, _viewModel.WebLoginConnectorId);
            }
            catch
            {
            }
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e) =>
            _viewModel.Password = PasswordBox.Password;

        private void SavePasswordBox_PasswordChanged(object sender, RoutedEventArgs e) =>
            _viewModel.SavePassword = SavePasswordBox.Password;
    }
}
