/*
 * Builds a page with a header and back button and no bottom tab. Its view-model receives the
 * attendance service, the navigation service and the full employee detail. Initialize must be
 * called before the page shows anything: it creates the view-model, binds it as DataContext and
 * starts loading.
 */
using Ralvelia.Models.Attendance;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages;

public partial class LichSuChinhSuaChamCongPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
{
    private readonly IAttendanceService _attendanceService;
    private LichSuChinhSuaChamCongPageVM? _viewModel;

    // IComponentHeaderConfig
    public bool ShowHeader => true;
    public string HeaderTitle => "Lịch sử chỉnh sửa";
    public UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;

    // IComponentBottomTabConfig
    public bool ShowBottomTab => false;

    public LichSuChinhSuaChamCongPage(IAttendanceService attendanceService)
    {
        InitializeComponent();
        _attendanceService = attendanceService;
    }

    public void Initialize(IPageNavigationService nav, EmployeeDetailDto employeeDetail)
    {
        _viewModel = new LichSuChinhSuaChamCongPageVM(_attendanceService, nav, employeeDetail);
        DataContext = _viewModel;
        // LoadAsync is started and not awaited, so Initialize returns before the data has loaded.
        _viewModel.LoadAsync();
    }
}
