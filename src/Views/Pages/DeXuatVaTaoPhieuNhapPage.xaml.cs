/*
 * Hosts the import-suggestion page, showing a header with a back button and hiding the bottom tab.
 * Initialize builds the view model from the injected inventory service and the given navigation
 * service, binds it, and starts loading, so it must run before the page is usable.
 */
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages
{
    public partial class DeXuatVaTaoPhieuNhapPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        /// <summary>
        /// Stays null until Initialize runs, which is why the OnReceiptCreated setter checks it
        /// before forwarding.
        /// </summary>
        private DeXuatVaTaoPhieuNhapPageVM _viewModel = null!;
        private readonly IInventoryService _inventoryService;

        public bool ShowHeader => true;
        public string? HeaderTitle => "Đề xuất nhập hàng";
        public System.Windows.UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;
        private Func<System.Threading.Tasks.Task>? _onReceiptCreated;
        /// <summary>
        /// May be set before or after Initialize; the current view model always gets the callback.
        /// </summary>
        public Func<System.Threading.Tasks.Task>? OnReceiptCreated
        {
            get => _onReceiptCreated;
            set
            {
                _onReceiptCreated = value;
                if (_viewModel != null) _viewModel.OnReceiptCreated = value;
            }
        }

        public DeXuatVaTaoPhieuNhapPage(IInventoryService inventoryService)
        {
            InitializeComponent();
            _inventoryService = inventoryService;
        }

        public void Initialize(IPageNavigationService nav, bool onlyLowQuantity = false)
        {
            // The callback is wrapped in a lambda that reads OnReceiptCreated on each call, so
            // later reassignments take effect; with no callback set, null is passed.
            _viewModel = new DeXuatVaTaoPhieuNhapPageVM(_inventoryService, nav)
            {
                OnlyLowQuantity = onlyLowQuantity,
                OnReceiptCreated = OnReceiptCreated != null ? () => OnReceiptCreated() : null
            };
            DataContext = _viewModel;
            // The load task isn't awaited, so Initialize returns before data arrives.
            _viewModel.LoadAsync();
        }
    }
}
