using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels.Crm;

namespace Ralvelia.Views.Pages.Crm
{
    /// <summary>
    /// Trang "Tra cứu điểm thưởng": nhập số điện thoại của khách để tra điểm.
    /// </summary>
    public partial class CrmTraCuuDiemPage : UserControl, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private readonly CrmTraCuuDiemPageVM _viewModel;

        public CrmTraCuuDiemPage(ICrmManagementService crmService)
        {
            InitializeComponent();
            // No layout logic runs here. Focus handling is the only code-behind behaviour.
            _viewModel = new CrmTraCuuDiemPageVM(crmService);
            DataContext = _viewModel;
            // Đợi khi trang vào cây hiển thị xong mới focus — Focus() trước khi Visible không giữ được focus
            Loaded += (_, _) => Dispatcher.BeginInvoke(() => PhoneInput.Focus(), System.Windows.Threading.DispatcherPriority.Input);
        }

        public bool ShowHeader => true;
        public string HeaderTitle => "Tra cứu điểm thưởng";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;
        /// <summary>
        /// Navigating here does nothing, so any earlier input stays in the view model.
        /// </summary>
        public void OnNavigatedTo(object? parameter) { }
    }
}
