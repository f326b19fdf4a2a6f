/*
 * List page parameterised by a kind string. Initialize creates TonKhoListPageVM from the injected
 * inventory service, the navigation service and that kind, then sets it as DataContext.
 * OnNavigatedTo loads the view model's data, so Initialize must come first for any load to happen.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.DependencyInjection;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvelia.Views.Pages
{
  /// <summary>
  /// TonKhoListPage - Page hiển thị danh sách xuất/nhập/hủy/chuyển + thống kê tồn kho (TQ)
  /// </summary>
  public partial class TonKhoListPage : UserControl, Ralvelia.Navigation.IComponentHeaderConfig, IComponentBottomTabConfig
  {
    private TonKhoListPageVM? _viewModel;
    private readonly Services.IInventoryService _inventoryService;

    public bool ShowHeader => true;
    /// <summary>
    /// Uses the view model's title once Initialize has run, and falls back to the literal before
    /// that.
    /// </summary>
    public string HeaderTitle => _viewModel?.PageTitle ?? "Tồn kho";
    public UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;
    public bool ShowBottomTab => true;

    public TonKhoListPage(Services.IInventoryService inventoryService)
    {
      InitializeComponent();
      _inventoryService = inventoryService;
    }

    public void Initialize(
        IPageNavigationService navPageService,
        string kind
        )
    {
      _viewModel = new TonKhoListPageVM(_inventoryService, navPageService, kind);
      DataContext = _viewModel;
    }

    /// <summary>
    /// Does nothing if Initialize has not run yet.
    /// </summary>
    public async void OnNavigatedTo()
    {
      if (_viewModel is not null)
        await _viewModel.LoadDataAsync();
    }
  }
}
