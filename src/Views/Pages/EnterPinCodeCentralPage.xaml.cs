using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.DrawerViewModels;

namespace Ralvelia.Views.Pages
{
    /// <summary>
    /// Mở khoá mã pin quản trị từ menu: cùng ô nhập như màn hình báo cáo bị khoá.
    /// </summary>
    public partial class EnterPinCodeCentralPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        public bool ShowHeader => true;
        public string HeaderTitle => "Mở khoá mã quản trị";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public EnterPinCodeCentralPage(EnterAdminPinCodeVM viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
