/*
 * Hosts the search page titled Tìm kiếm nguyên liệu, with back button and bottom tab shown. The
 * inventory service is injected through the constructor and kept until Initialize supplies the
 * navigation service; the two are then combined into a TimKiemNguyenLieuPageVM set as DataContext.
 */
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Views.Pages
{
    /// <summary>
    /// Trang Tìm kiếm nguyên liệu.
    /// </summary>
    public partial class TimKiemNguyenLieuPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private TimKiemNguyenLieuPageVM? _viewModel;
        private readonly IInventoryService _inventoryService;

        #region IComponentHeaderConfig Implementation
        public bool ShowHeader => true;
        public string? HeaderTitle => "Tìm kiếm nguyên liệu";
        public System.Windows.UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        #endregion

        #region IComponentBottomTabConfig Implementation
        public bool ShowBottomTab => true;
        #endregion

        public TimKiemNguyenLieuPage(IInventoryService inventoryService)
        {
            InitializeComponent();
            _inventoryService = inventoryService;
        }

        /// <summary>
        /// Every call builds a new VM, so bindings reset to a new instance, and nothing is bound
        /// before the first call.
        /// </summary>
        public void Initialize(IPageNavigationService navPageService)
        {
            _viewModel = new TimKiemNguyenLieuPageVM(_inventoryService, navPageService);
            DataContext = _viewModel;
        }
    }
}
