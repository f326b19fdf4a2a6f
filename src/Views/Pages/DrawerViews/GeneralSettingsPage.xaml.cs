using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.DrawerViewModels;

namespace Ralvelia.Views.Pages.DrawerViews
{
    /// <summary>
    /// Cài đặt chung (chiết khấu đối tác): tải khi mở trang, lưu bằng nút Lưu.
    /// </summary>
    public partial class GeneralSettingsPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private readonly GeneralSettingsVM _viewModel;

        public bool ShowHeader => true;
        public string HeaderTitle => "Cài đặt chung";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public GeneralSettingsPage(GeneralSettingsVM viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await _viewModel.InitializeAsync();
        }
    }
}
