using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.DrawerViewModels;

namespace Ralvelia.Views.Pages.DrawerViews
{
    /// <summary>
    /// Đổi mật khẩu tài khoản; đổi xong thì đăng xuất để đăng nhập lại.
    /// </summary>
    public partial class ChangePasswordPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private readonly ChangePasswordVM _viewModel;

        public bool ShowHeader => true;
        public string HeaderTitle => "Đổi mật khẩu";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public ChangePasswordPage(ChangePasswordVM viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
        }

        private void CurrentPasswordBox_PasswordChanged(object sender, RoutedEventArgs e) =>
            _viewModel.CurrentPassword = ((PasswordBox)sender).Password;

        private void NewPasswordBox_PasswordChanged(object sender, RoutedEventArgs e) =>
            _viewModel.NewPassword = ((PasswordBox)sender).Password;

        private void ConfirmNewPasswordBox_PasswordChanged(object sender, RoutedEventArgs e) =>
            _viewModel.ConfirmNewPassword = ((PasswordBox)sender).Password;
    }
}
