using Ralvelia.Models.Attendance;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages;

public partial class ChamCongActionPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
{
    private ChamCongActionPageVM? _viewModel;
    private readonly IAttendanceService _attendanceService;

    public bool ShowHeader => true;
    public string HeaderTitle => "Chấm công";
    public UIElement CustomHeaderContent => null!;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;
    public bool ShowBottomTab => false;

    public ChamCongActionPage(IAttendanceService attendanceService)
    {
        InitializeComponent();

        _attendanceService = attendanceService;
    }

    /// <summary>
    /// The caller sets this page up here because it is not an INavigatablePage. Until this call
    /// DataContext is unset, and the history load is started without being awaited.
    /// </summary>
    public void Initialize(IPageNavigationService nav, EmployeeDetailDto employeeDetail, string passcode, ChiTietNhanVienPageVM parentVM)
    {
        _viewModel = new ChamCongActionPageVM(_attendanceService, nav, employeeDetail, passcode, parentVM);
        DataContext = _viewModel;

        _viewModel.LoadHistoryAsync();
    }
}
