/*
 * Search page whose view model is built in Initialize from the injected inventory service and the
 * caller's navigation service. Until Initialize runs, DataContext is not set, so bindings have no
 * source. The header shows a back button, and the bottom tab stays visible.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.DependencyInjection;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Views.Pages
{
  /// <summary>
  /// TimKiemNguyenLieuPage - Page tìm kiếm nguyên liệu theo SKU (từ TonKhoPage merge)
  /// </summary>
  public partial class TimKiemNguyenLieuPage : UserControl, Ralvelia.Navigation.IComponentHeaderConfig, IComponentBottomTabConfig
  {
    private TimKiemNguyenLieuPageVM? _viewModel;
    /// <summary>
    /// Stored from construction so that Initialize, called later by the navigating code, can pass
    /// it to the view model.
    /// </summary>
    private readonly Services.IInventoryService _inventoryService;

    public bool ShowHeader => true;
    public string HeaderTitle => "Tìm kiếm nguyên liệu";
    public UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;
    public bool ShowBottomTab => true;

    public TimKiemNguyenLieuPage(Services.IInventoryService inventoryService)
    {
      InitializeComponent();
      _inventoryService = inventoryService;
    }

    public void Initialize(
        IPageNavigationService navPageService
        )
    {
      _viewModel = new TimKiemNguyenLieuPageVM(_inventoryService, navPageService);
      DataContext = _viewModel;
    }
  }
}
