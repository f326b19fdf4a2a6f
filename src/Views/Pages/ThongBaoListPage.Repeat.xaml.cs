/*
 * Supplies fixed header and bottom-tab settings for the notification list: the header is shown and
 * titled Thông báo, there is no back button, and the bottom tab stays visible.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;

namespace Ralvelia.Views.Pages
{
    public partial class ThongBaoListPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        public bool ShowHeader => true;
        public string? HeaderTitle => "Thông báo";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => false;
        public bool CanGoBack => false;
        public bool ShowBottomTab => true;
        public ThongBaoListPage()
        {
            InitializeComponent();
        }
    }
}
