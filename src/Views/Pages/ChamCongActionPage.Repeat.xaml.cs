/*
 * Code-behind for a page whose view model is built in Initialize, not in the constructor. The
 * constructor keeps only the injected attendance service. Initialize combines that service with
 * the navigation service, employee detail, passcode and parent view model, binds the result as
 * DataContext and starts loading history.
 */
using Ralvelia.Models.Attendance;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages;

public partial class ChamCongActionPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
{
    /// <summary>
    /// Null until Initialize runs, and each call to Initialize replaces it with a new view model.
    /// </summary>
    private ChamCongActionPageVM? _viewModel;
    private readonly IAttendanceService _attendanceService;

    public bool ShowHeader { get; } = true;
    public string HeaderTitle { get; } = "Chấm công";
    public UIElement? CustomHeaderContent { get; } = null;
    public bool ShowBackButton { get; } = true;
    public bool CanGoBack { get; } = true;
    public bool ShowBottomTab { get; } = false;

    public ChamCongActionPage(IAttendanceService attendanceService)
    {
        InitializeComponent();
        _attendanceService = attendanceService;
    }

    public void Initialize(IPageNavigationService nav, EmployeeDetailDto employeeDetail, string passcode, ChiTietNhanVienPageVM parentVM)
    {
        _viewModel = new ChamCongActionPageVM(_attendanceService, nav, employeeDetail, passcode, parentVM);
        this.DataContext = _viewModel;
        _viewModel.LoadHistoryAsync();
    }
}
