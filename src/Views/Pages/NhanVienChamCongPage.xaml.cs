/*
 * Attendance page: the constructor keeps the injected attendance service, and Initialize, once it
 * receives the navigation service, builds the view model from both, binds it as DataContext and
 * starts loading. Initialize must run before the page has any data context, and the bottom tab bar
 * is hidden here.
 */
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages
{
    public partial class NhanVienChamCongPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private NhanVienChamCongPageVM _viewModel;
        private readonly IAttendanceService _attendanceService;

        public bool ShowHeader => true;
        public string HeaderTitle => "Chấm công";
        public UIElement CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public NhanVienChamCongPage(IAttendanceService attendanceService)
        {
            InitializeComponent();
            _attendanceService = attendanceService;
        }

        public void Initialize(IPageNavigationService nav)
        {
            _viewModel = new NhanVienChamCongPageVM(_attendanceService, nav);
            DataContext = _viewModel;
            // The returned result is not awaited, so Initialize returns before loading has
            // finished.
            _viewModel.LoadAsync();
        }
    }
}
