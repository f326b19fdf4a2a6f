/*
 * Supplies fixed settings for the notification list page: the header is titled Thông báo, there is
 * no back button, and the bottom tab is shown.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;

namespace Ralvelia.Views.Pages
{
    public partial class ThongBaoListPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        #region IComponentHeaderConfig Implementation

        public bool ShowHeader => true;
        public string? HeaderTitle => "Thông báo";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => false;
        /// <summary>
        /// This is constant false, so it does not depend on any navigation history.
        /// </summary>
        public bool CanGoBack => false;

        #endregion

        #region IComponentBottomTabConfig Implementation

        public bool ShowBottomTab => true;

        #endregion

        public ThongBaoListPage()
        {
            InitializeComponent();
        }
    }
}
