/*
 * Configures a drawer page through the header and bottom-tab interfaces: the header is always
 * shown with a fixed title and a back button, the bottom tab is hidden, and the page's XAML binds
 * to the view model passed to the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.DrawerViewModels;

namespace Ralvelia.Views.Pages.DrawerViews
{
    /// <summary>
    /// Chuyển sang, thêm hoặc gỡ một tài khoản đã lưu trên máy.
    /// </summary>
    public partial class SwitchAccount : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        public bool ShowHeader => true;
        public string HeaderTitle => "Chuyển tài khoản";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public SwitchAccount(SwitchAccountVM viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
