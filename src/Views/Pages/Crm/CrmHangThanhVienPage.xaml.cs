/*
 * A page with an editor panel and a tier panel side by side in a three-column grid, which switches
 * to a single stacked column when the page is narrower than 1000 px. The constructor creates the
 * view model with the CRM and navigation services, and each SizeChanged feeds the new width to
 * ApplyLayout. OnNavigatedTo only forwards to the view model.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels.Crm;

namespace Ralvelia.Views.Pages.Crm;

/// <summary>
/// Lớp 2 – trang riêng: editor 1 column trái, bảng hạng nhìn thấy ngay bên phải.
/// Responsive: width &lt; 1000 → cột đơn, bảng xuống dưới.
/// </summary>
public partial class CrmHangThanhVienPage : UserControl, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
{
    public bool ShowHeader => true;
    public string HeaderTitle => "Hạng thành viên";
    public UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;
    public bool ShowBottomTab => false;

    private readonly CrmHangThanhVienPageVM _viewModel;

    private const double StackBelowWidth = 1000;
    /// <summary>
    /// Null until the first layout pass, so the first ApplyLayout always applies a mode.
    /// </summary>
    private bool? _stacked;

    public CrmHangThanhVienPage(IPageNavigationService navigationService, ICrmManagementService crmService)
    {
        InitializeComponent();

        _viewModel = new CrmHangThanhVienPageVM(crmService, navigationService);
        DataContext = _viewModel;

        SizeChanged += (_, e) => ApplyLayout(e.NewSize.Width);
    }

    private void ApplyLayout(double width)
    {
        bool stacked = width < StackBelowWidth;
        // Grid properties are rewritten only when the width crosses the threshold. For example,
        // going from 999 to 800 px does nothing, but going from 999 to 1000 px switches back to
        // side by side.
        if (_stacked == stacked)
            return;
        _stacked = stacked;

        // Cột trái: khi xếp chồng thì chiếm trọn chiều ngang.
        LeftColumn.Width = stacked ? new GridLength(1, GridUnitType.Star) : new GridLength(380);
        GapColumn.Width = stacked ? new GridLength(0) : new GridLength(20);
        Grid.SetColumnSpan(LeftPanel, stacked ? 3 : 1);
        // When stacked, the tier panel moves to row 1, spans all three columns and gets a 20 px
        // top margin, so it sits under the editor.
        Grid.SetRow(TierPanel, stacked ? 1 : 0);
        Grid.SetColumn(TierPanel, stacked ? 0 : 2);
        Grid.SetColumnSpan(TierPanel, stacked ? 3 : 1);
        TierPanel.Margin = stacked ? new Thickness(0, 20, 0, 0) : new Thickness(0);
    }

    public void OnNavigatedTo(object? parameter)
    {
        _viewModel.OnNavigatedTo();
    }
}
