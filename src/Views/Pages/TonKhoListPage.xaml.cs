/*
 * Shows an inventory list selected by the kind string passed to Initialize. That call builds a
 * TonKhoListPageVM from the constructor-injected inventory service and the caller's navigation
 * service, and binds it. Loading is separate: OnNavigatedTo triggers LoadDataAsync, so Initialize
 * must come first.
 */
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Views.Pages
{
    /// <summary>
    /// Màn hiển thị danh sách tồn kho theo kind.
    /// </summary>
    public partial class TonKhoListPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private TonKhoListPageVM? _viewModel;
        private readonly IInventoryService _inventoryService;

        #region Header
        public bool ShowHeader => true;
        /// <summary>
        /// The header uses the VM's PageTitle, or Tồn kho when no VM exists yet or PageTitle is
        /// null.
        /// </summary>
        public string? HeaderTitle => _viewModel?.PageTitle ?? "Tồn kho";
        public System.Windows.UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        #endregion

        #region BottomTab
        public bool ShowBottomTab => true;
        #endregion

        public TonKhoListPage(IInventoryService inventoryService)
        {
            InitializeComponent();
            _inventoryService = inventoryService;
        }

        public void Initialize(IPageNavigationService navPageService, string kind)
        {
            _viewModel = new TonKhoListPageVM(_inventoryService, navPageService, kind);

            DataContext = _viewModel;
        }

        /// <summary>
        /// Each call reloads the data, and the call is a no-op if Initialize has not run.
        /// </summary>
        public async void OnNavigatedTo()
        {
            if (_viewModel != null)
            {
                await _viewModel.LoadDataAsync();
            }
        }
    }
}
