using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.DrawerViewModels;

namespace Ralvelia.Views.Pages
{
    /// <summary>
    /// Tạo tài khoản nội bộ; sau khi tạo, trang xác nhận email được mở chồng lên.
    /// </summary>
    public partial class CreateInternalAccountPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private readonly CreateInternalAccountVM _viewModel;

        public bool ShowHeader => true;
        public string HeaderTitle => "Tạo tài khoản";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public CreateInternalAccountPage(CreateInternalAccountVM viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            // The form is cleared after a successful sign-up; the password box follows.
            _viewModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(CreateInternalAccountVM.Password)
                    && PasswordBox.Password != _viewModel.Password)
                    PasswordBox.Password = _viewModel.Password;
            };
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e) =>
            _viewModel.Password = PasswordBox.Password;
    }
}
