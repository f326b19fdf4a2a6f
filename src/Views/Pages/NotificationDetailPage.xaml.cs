/*
 * Shows one notification's detail as HTML inside a WebView2 control. Initialize takes a
 * notification id, resolves the notification service from the app's service provider and binds a
 * view model for that id. The Loaded handler then loads the data, prepares WebView2 once,
 * navigates it to the generated HTML and reveals the control. If Initialize has not run by the
 * time the page loads, nothing is shown.
 */
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IO = System.IO;

namespace Ralvelia.Views.Pages
{
    public partial class NotificationDetailPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private NotificationDetailPageVM _vm;
        /// <summary>
        /// Makes sure EnsureCoreWebView2Async runs only once per page instance, even when Loaded
        /// fires again after the page is re-attached.
        /// </summary>
        private bool _isWebViewReady;

        public bool ShowHeader => true;
        public string HeaderTitle => "Chi tiết thông báo";
        public UIElement CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => true;

        public NotificationDetailPage()
        {
            InitializeComponent();
        }

        public void Initialize(IPageNavigationService navigationService, long notificationId)
        {
            var notificationService = App.ServiceProvider.GetRequiredService<INotificationService>();

            _vm = new NotificationDetailPageVM(navigationService, notificationService, notificationId);
            DataContext = _vm;
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire before Initialize; in that case there is no view model and nothing
            // to render.
            if (_vm == null) return;

            try
            {
                // ✅ Tìm WebView2 một cách an toàn
                var htmlWebView = this.FindName("HtmlWebView") as Microsoft.Web.WebView2.Wpf.WebView2;
                if (htmlWebView == null) return;

                await _vm.LoadAsync();

                // An empty or null HTML document leaves the web view untouched.
                if (string.IsNullOrEmpty(_vm.WebHtmlDocument)) return;

                // Awaits an empty dispatcher job at ContextIdle priority, so pending layout and
                // render work runs before WebView2 is initialized.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);

                if (!_isWebViewReady)
                {
                    await htmlWebView.EnsureCoreWebView2Async();
                    _isWebViewReady = true;
                }

                htmlWebView.NavigateToString(_vm.WebHtmlDocument);

                // The control is made visible only after a fixed 500 ms pause that follows
                // navigation.
                await Task.Delay(500);

                htmlWebView.Visibility = Visibility.Visible;
            }
            catch (Exception)
            {
                // ✅ Không MessageBox.Show gây miss focus
            }
        }
    }
}
