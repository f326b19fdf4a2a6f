using Ralvelia.Models.Inventory;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages;

public partial class ChiTietPhieuNhapHangPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
{
    private ChiTietPhieuNhapHangPageVM? _viewModel;
    private readonly IInventoryService _inventoryService;

    public bool ShowHeader => true;
    public string HeaderTitle => "Chi tiết phiếu nhập";
    public UIElement CustomHeaderContent => null!;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;
    public bool ShowBottomTab => false;

    public ChiTietPhieuNhapHangPage(IInventoryService inventoryService)
    {
        InitializeComponent();

        _inventoryService = inventoryService;
    }

    /// <summary>
    /// SetData runs before DataContext so bindings first see the receipt. The parent list's view
    /// model is handed on with it.
    /// </summary>
    public void Initialize(IPageNavigationService nav, RestoInventoryEnterReceipt receipt, DanhSachPhieuNhapHangPageVM parentVM)
    {
        _viewModel = new ChiTietPhieuNhapHangPageVM(_inventoryService, nav);
        _viewModel.SetData(receipt, parentVM);
        DataContext = _viewModel;
    }
}
