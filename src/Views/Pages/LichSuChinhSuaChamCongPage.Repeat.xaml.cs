/*
 * Hosts LichSuChinhSuaChamCongPageVM under a fixed header with a back button and no bottom tab.
 * Initialize passes the service, navigation and the whole employee detail, sets the DataContext
 * and starts loading.
 */
using Ralvelia.Models.Attendance;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages
{
    public partial class LichSuChinhSuaChamCongPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private LichSuChinhSuaChamCongPageVM _viewModel;
        private readonly IAttendanceService _attendanceService;

        public bool ShowHeader => true;
        public string HeaderTitle => "Lịch sử chỉnh sửa";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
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
            // The load runs unawaited: Initialize returns at once, and a failure inside LoadAsync
            // is not observed here.
            _ = _viewModel.LoadAsync();
        }
    }
}
