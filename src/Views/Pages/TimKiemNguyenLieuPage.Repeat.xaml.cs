/*
 * Hosts the search page titled Tìm kiếm nguyên liệu. The constructor takes the inventory service,
 * and Initialize takes the navigation service. Both go into a new TimKiemNguyenLieuPageVM that
 * becomes the DataContext.
 */
using System.Windows;
using Ralvelia.Services;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvelia.Views.Pages
{
    public partial class TimKiemNguyenLieuPage : System.Windows.Controls.UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private TimKiemNguyenLieuPageVM? _viewModel;
        private readonly IInventoryService _inventoryService;

        public bool ShowHeader => true;
        public string? HeaderTitle => "Tìm kiếm nguyên liệu";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => true;

        public TimKiemNguyenLieuPage(IInventoryService inventoryService)
        {
            InitializeComponent();
            _inventoryService = inventoryService;
        }

        /// <summary>
        /// Each call replaces the VM and DataContext with a new one. Before the first call, this
        /// code gives the page no DataContext.
        /// </summary>
        public void Initialize(IPageNavigationService navPageService)
        {
            _viewModel = new TimKiemNguyenLieuPageVM(_inventoryService, navPageService);
            DataContext = _viewModel;
        }
    }
}
