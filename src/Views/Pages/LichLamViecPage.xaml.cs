/*
 * Shows a page with a header and back button and no bottom tab. Its view-model receives the whole
 * employee detail and the parent ChiTietNhanVienPageVM instead of a navigation service. Initialize
 * builds and binds the view-model, then starts InitializeAsync without awaiting it, so the method
 * returns before the data arrives.
 */
using Ralvelia.Models.Attendance;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages;

public partial class LichLamViecPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
{
    private readonly IAttendanceService _attendanceService;
    private LichLamViecPageVM? _viewModel;

    // IComponentHeaderConfig
    public bool ShowHeader => true;
    public string HeaderTitle => "Lịch làm việc";
    public UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;

    // IComponentBottomTabConfig
    public bool ShowBottomTab => false;

    public LichLamViecPage(IAttendanceService attendanceService)
    {
        InitializeComponent();
        _attendanceService = attendanceService;
    }

    public void Initialize(EmployeeDetailDto employeeDetail, ChiTietNhanVienPageVM parentVM)
    {
        _viewModel = new LichLamViecPageVM(_attendanceService, employeeDetail, parentVM);
        DataContext = _viewModel;
        // Discarding the task keeps Initialize synchronous for its caller.
        _ = _viewModel.InitializeAsync();
    }
}
