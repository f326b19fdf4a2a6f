using Ralvelia.Navigation;
using Ralvelia.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages
{
    /// <summary>
    /// Trang chờ chủ cửa hàng cho phép thiết bị (auth_status = pending_approval).
    /// </summary>
    public partial class DeviceApprovalPage : UserControl
    {
        private DeviceApprovalVM? _viewModel;

        public DeviceApprovalPage(INavigationService navigation)
        {
            InitializeComponent();
            _viewModel = new DeviceApprovalVM(navigation);
            DataContext = _viewModel;
        }

        /// <summary>
        /// The finalizer is the only place that calls Cleanup, so it runs whenever the garbage
        /// collector collects the page, on the finalizer thread, not when the page leaves the
        /// screen.
        /// </summary>
        ~DeviceApprovalPage()
        {
            _viewModel?.Cleanup();
        }
    }
}
