/*
 * Shows an inventory list chosen by the kind string given to Initialize, which builds a
 * TonKhoListPageVM from the injected inventory service and the caller's navigation service.
 * Initialize only sets up; data loads when OnNavigatedTo is called.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Helpers.Converters;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;
using Ralvelia.Services;

namespace Ralvelia.Views.Pages
{
    public partial class TonKhoListPage : System.Windows.Controls.UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private TonKhoListPageVM? _viewModel;
        private readonly IInventoryService _inventoryService;


        public bool ShowHeader => true;
        /// <summary>
        /// This uses the VM's PageTitle once Initialize has run, and falls back to Tồn kho before
        /// then or when PageTitle is null.
        /// </summary>
        public string? HeaderTitle => _viewModel?.PageTitle ?? "Tồn kho";

        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => true;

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
        /// Each call loads again, and nothing happens before Initialize.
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
