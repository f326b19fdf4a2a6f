/*
 * Page with a fixed header, a back button and a visible bottom tab. Its GiaVonPageVM is built in
 * Initialize once a navigation service is supplied, and data reloads on every OnNavigatedTo.
 */
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages
{
    public partial class GiaVonPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private GiaVonPageVM _viewModel;
        private readonly IInventoryService _inventoryService;

        public bool ShowHeader => true;
        public string HeaderTitle => "Quản lý giá vốn";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => true;

        public GiaVonPage(IInventoryService inventoryService)
        {
            InitializeComponent();
            _inventoryService = inventoryService;
        }

        public void Initialize(IPageNavigationService navPageService)
        {
            _viewModel = new GiaVonPageVM(_inventoryService, navPageService);
            DataContext = _viewModel;
        }

        /// <summary>
        /// Async void, so the caller cannot await the load; before Initialize the view model is
        /// null and nothing loads.
        /// </summary>
        public async void OnNavigatedTo()
        {
            if (_viewModel != null)
                await _viewModel.LoadAsync();
        }
    }
}
