/*
 * Supplies fixed settings for the operations list page: the header is titled Vận hành, there is no
 * back button, and the bottom tab is shown.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;

namespace Ralvelia.Views.Pages
{
    public partial class VanHanhListPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        #region IComponentHeaderConfig Implementation

        public bool ShowHeader => true;
        public string? HeaderTitle => "Vận hành";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => false;
        /// <summary>
        /// This is constant false, regardless of any navigation history.
        /// </summary>
        public bool CanGoBack => false;

        #endregion

        #region IComponentBottomTabConfig Implementation

        public bool ShowBottomTab => true;

        #endregion

        public VanHanhListPage()
        {
            InitializeComponent();
        }
    }
}
