/*
 * Code-behind for a page that creates its view model in Initialize from the injected inventory
 * service and the navigation service. Initialize passes the receipt and the parent list view model
 * to it through SetData and only then binds it as DataContext. No load call is made, so the page
 * starts from the receipt that was passed in.
 */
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

    public bool ShowHeader { get; } = true;
    public string HeaderTitle { get; } = "Chi tiết phiếu nhập";
    public UIElement? CustomHeaderContent { get; } = null;
    public bool ShowBackButton { get; } = true;
    public bool CanGoBack { get; } = true;
    public bool ShowBottomTab { get; } = false;

    public ChiTietPhieuNhapHangPage(IInventoryService inventoryService)
    {
        InitializeComponent();
        _inventoryService = inventoryService;
    }

    public void Initialize(IPageNavigationService nav, RestoInventoryEnterReceipt receipt, DanhSachPhieuNhapHangPageVM parentVM)
    {
        _viewModel = new ChiTietPhieuNhapHangPageVM(_inventoryService, nav);
        _viewModel.SetData(receipt, parentVM);
        this.DataContext = _viewModel;
    }
}
