/*
 * Hosts LeaveHistoryPageVM under a fixed header with a back button and no bottom tab. Initialize
 * builds it from the service, navigation and the employee's ID, binds it and starts loading.
 */
using Ralvelia.Models.Attendance;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages
{
    public partial class LeaveHistoryPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private LeaveHistoryPageVM _viewModel;
        private readonly IAttendanceService _attendanceService;

        public bool ShowHeader => true;
        public string HeaderTitle => "Lịch sử nghỉ phép";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public LeaveHistoryPage(IAttendanceService attendanceService)
        {
            InitializeComponent();
            _attendanceService = attendanceService;
        }

        public void Initialize(IPageNavigationService nav, EmployeeDetailDto employeeDetail)
        {
            // EmployeeId is read directly, so employeeDetail must not be null. LoadAsync runs
            // unawaited, so Initialize returns before any data arrives.
            _viewModel = new LeaveHistoryPageVM(_attendanceService, nav, employeeDetail.EmployeeId);
            DataContext = _viewModel;
            _ = _viewModel.LoadAsync();
        }
    }
}
