/*
 * Notification list page with fixed chrome: the header shows with no back button, and the bottom
 * tab is visible. Its data comes from the DataContext that ThongBaoPage assigns before navigating
 * to it.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;

namespace Ralvelia.Views.Pages;

/// <summary>
/// ThongBaoListPage - Page hiển thị danh sách thông báo
/// </summary>
public partial class ThongBaoListPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
{
    public bool ShowHeader => true;
    public string HeaderTitle => "Thông báo";
    public UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => false;
    public bool CanGoBack => false;
    public bool ShowBottomTab => true;

    public ThongBaoListPage()
    {
        InitializeComponent();
    }
}
