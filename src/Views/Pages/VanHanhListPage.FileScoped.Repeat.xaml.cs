using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Views.Pages;

/// <summary>
/// Danh sách chức năng Vận hành - hiển thị trong content area của POS
/// </summary>
public partial class VanHanhListPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
{
    /// <summary>
    /// Root list of the VanHanhPage container, so back is hidden and the bottom tab stays visible.
    /// </summary>
    public bool ShowHeader => true;
    public string HeaderTitle => "Vận hành";
    public UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => false;
    public bool CanGoBack => false;
    public bool ShowBottomTab => true;

    public VanHanhListPage()
    {
        InitializeComponent();
    }
}
