using System;
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.DrawerViewModels;

namespace Ralvelia.Views.Pages.DrawerViews
{
    /// <summary>
    /// Kết nối Befood bằng tên đăng nhập và mật khẩu của từng quán.
    /// </summary>
    public partial class BefoodSettingsPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private readonly BefoodSettingsVM _viewModel;

        public bool ShowHeader => true;
        public string HeaderTitle => "Kết nối Befood";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public BefoodSettingsPage(BefoodSettingsVM viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            // The view model keeps a password per connector; the box follows when it changes.
            _viewModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(BefoodSettingsVM.Password) && PasswordBox.Password != _viewModel.Password)
                    PasswordBox.Password = _viewModel.Password;
            };
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            _viewModel.ScrollToGuideSectionRequested += OnScrollToGuideSectionRequested;
            await _viewModel.InitializeAsync();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e) =>
            _viewModel.ScrollToGuideSectionRequested -= OnScrollToGuideSectionRequested;

        private void OnScrollToGuideSectionRequested() =>
            Dispatcher.BeginInvoke(new Action(() => GuideSectionBorder.BringIntoView()), System.Windows.Threading.DispatcherPriority.ContextIdle);

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e) =>
            _viewModel.Password = PasswordBox.Password;
    }
}
