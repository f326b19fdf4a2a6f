/*
 * Page with a fixed header, a back button and no bottom tab, backed by a KiemKhoMainPageVM created
 * in Initialize. The view model's auto slide starts when the control loads and stops when it
 * unloads. Navigating back, with or without a parameter, reloads data in the background and starts
 * the slide again.
 */
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages
{
    public partial class KiemKhoMainPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig, INavigatablePage
    {
        private KiemKhoMainPageVM _viewModel;
        private readonly IInventoryService _inventoryService;

        public bool ShowHeader => true;
        public string HeaderTitle => "Kiểm kho";
        public UIElement CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public KiemKhoMainPage(IInventoryService inventoryService)
        {
            InitializeComponent();
            _inventoryService = inventoryService;
        }

        public void Initialize(IPageNavigationService nav)
        {
            _viewModel = new KiemKhoMainPageVM(_inventoryService, nav);
            DataContext = _viewModel;
        }

        /// <summary>
        /// The null-conditional calls let Loaded and Unloaded fire before Initialize without
        /// throwing.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e) => _viewModel?.StartAutoSlide();
        private void OnUnloaded(object sender, RoutedEventArgs e) => _viewModel?.StopAutoSlide();

        // Được gọi khi quay lại trang (không truyền tham số)
        public void OnNavigatedTo()
        {
            if (_viewModel == null) return;
            _ = _viewModel.LoadAsync();
            _viewModel.StartAutoSlide();
        }

        // Được gọi khi điều hướng kèm parameter (nếu có)
        public void OnNavigatedTo(object? parameter)
        {
            // The parameter is ignored, so this overload behaves like the parameterless one;
            // StartAutoSlide runs without waiting for LoadAsync to finish.
            if (_viewModel == null) return;
            _ = _viewModel.LoadAsync();
            _viewModel.StartAutoSlide();
        }
    }
}
