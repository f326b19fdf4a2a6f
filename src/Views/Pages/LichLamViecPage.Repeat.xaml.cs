/*
 * Hosts LichLamViecPageVM under a fixed header with a back button and no bottom tab. Initialize
 * takes no navigation service; instead it hands the view model the full employee detail and the
 * parent ChiTietNhanVienPageVM.
 */
using Ralvelia.Models.Attendance;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages
{
    public partial class LichLamViecPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private LichLamViecPageVM _viewModel;
        private readonly IAttendanceService _attendanceService;

        public bool ShowHeader => true;
        public string HeaderTitle => "Lịch làm việc";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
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
            // InitializeAsync is started and discarded, so Initialize returns at once and the page
            // can show before the view model finishes setting up.
            _ = _viewModel.InitializeAsync();
        }
    }
}
