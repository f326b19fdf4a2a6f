/*
 * Shows a leave history page for one employee, with a header and back button and no bottom tab.
 * Initialize builds the view-model from the attendance service, the navigation service and the
 * employee's id. It binds the view-model and starts loading without waiting for it.
 */
using Ralvelia.Models.Attendance;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages;

public partial class LeaveHistoryPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
{
    private readonly IAttendanceService _attendanceService;
    private LeaveHistoryPageVM? _viewModel;

    // IComponentHeaderConfig
    public bool ShowHeader => true;
    public string HeaderTitle => "Lịch sử nghỉ phép";
    public UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;

    // IComponentBottomTabConfig
    public bool ShowBottomTab => false;

    public LeaveHistoryPage(IAttendanceService attendanceService)
    {
        InitializeComponent();
        _attendanceService = attendanceService;
    }

    public void Initialize(IPageNavigationService nav, EmployeeDetailDto employeeDetail)
    {
        // Only EmployeeId is read from the detail object, so a null employeeDetail throws here.
        _viewModel = new LeaveHistoryPageVM(_attendanceService, nav, employeeDetail.EmployeeId);
        DataContext = _viewModel;
        _ = _viewModel.LoadAsync();
    }
}
