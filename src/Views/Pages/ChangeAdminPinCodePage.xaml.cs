using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.DrawerViewModels;

namespace Ralvelia.Views.Pages
{
    /// <summary>
    /// Tạo hoặc đổi mã pin quản trị; tiêu đề theo việc đã có mã pin hay chưa.
    /// </summary>
    public partial class ChangeAdminPinCodePage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private readonly ChangeAdminPinCodeVM _viewModel;

        public bool ShowHeader => true;
        public string HeaderTitle => _viewModel.TitleText;
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public ChangeAdminPinCodePage(ChangeAdminPinCodeVM viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
        }

        private void CurrentPasswordBox_PasswordChanged(object sender, RoutedEventArgs e) =>
            _viewModel.CurrentPassword = ((PasswordBox)sender).Password;

        private void CurrentAdminPinCodeBox_PasswordChanged(object sender, RoutedEventArgs e) =>
            _viewModel.CurrentAdminPinCode = ((PasswordBox)sender).Password;

        private void NewAdminPinCodeBox_PasswordChanged(object sender, RoutedEventArgs e) =>
            _viewModel.NewAdminPinCode = ((PasswordBox)sender).Password;
    }
}
