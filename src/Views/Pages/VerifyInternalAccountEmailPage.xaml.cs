using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.DrawerViewModels;

namespace Ralvelia.Views.Pages
{
    /// <summary>
    /// Nhập mã xác nhận đã gửi tới email của tài khoản vừa tạo.
    /// </summary>
    public partial class VerifyInternalAccountEmailPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        public bool ShowHeader => true;
        public string HeaderTitle => "Xác nhận email";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public VerifyInternalAccountEmailPage(VerifyInternalAccountEmailVM verifyVm)
        {
            InitializeComponent();
            DataContext = verifyVm;
        }
    }
}
