using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages;

/// <summary>
/// Trang Kiểm đếm tiền mặt.
/// </summary>
public partial class CashDenominationPage : UserControl, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
{
    public bool ShowHeader { get; } = true;
    public string HeaderTitle { get; } = "Kiểm đếm tiền mặt";
    public UIElement? CustomHeaderContent { get; } = null;
    public bool ShowBackButton { get; } = true;
    public bool CanGoBack { get; } = true;
    public bool ShowBottomTab { get; } = true;

    public CashDenominationPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Each call replaces the view model, dropping any counts already entered.
    /// </summary>
    public void SetNavigationService(IPageNavigationService navigationService)
    {
        // Khởi tạo ViewModel trong SetNavigationService
        DataContext = new CashDenominationPageVM(navigationService);
    }

    /// <summary>
    /// Empty on purpose: the page takes no navigation parameter, so the view model must already
    /// exist from SetNavigationService.
    /// </summary>
    public void OnNavigatedTo(object parameter)
    {
        // ViewModel đã được khởi tạo trong SetNavigationService — không cần xử lý thêm
    }
}
