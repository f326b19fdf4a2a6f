/*
 * Result page and its view model. Initialize must run before the commands work, because it creates
 * the view model with the navigation service and sets DataContext. One command pushes
 * DeXuatVaTaoPhieuNhapPage and, once that page reports a created receipt, replaces the current
 * page with KiemKhoMainPage. The other command pops back when possible.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralvelia.Navigation;
using Ralvelia.Animations;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics.CodeAnalysis;

namespace Ralvelia.Views.Pages;

/// <summary>
/// ThanhCongVaDeXuatNhapPage - Trang kết quả kiểm kho và đề xuất nhập hàng
/// </summary>
public partial class ThanhCongVaDeXuatNhapPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
{
    public bool ShowHeader => true;
    public string HeaderTitle => "Kết quả kiểm kho";
    public UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;
    public bool ShowBottomTab => false;

    private ThanhCongVaDeXuatNhapVM? _viewModel;

    public ThanhCongVaDeXuatNhapPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Initialize page with navigation service
    /// </summary>
    public void Initialize(IPageNavigationService nav)
    {
        // Each call builds a fresh view model and replaces the previous DataContext.
        _viewModel = new ThanhCongVaDeXuatNhapVM(nav);
        DataContext = _viewModel;
    }
}

/// <summary>
/// ViewModel cho trang kết quả kiểm kho
/// </summary>
public partial class ThanhCongVaDeXuatNhapVM : ObservableObject
{
    private readonly IPageNavigationService _nav;

    public ThanhCongVaDeXuatNhapVM(IPageNavigationService nav)
    {
        _nav = nav;
    }

    [RelayCommand]
    private void NavigateToDeXuatNhapHang()
    {
        // If ServiceProvider is null, the page is null and nothing navigates.
        var deXuatPage = App.ServiceProvider?.GetRequiredService<DeXuatVaTaoPhieuNhapPage>();
        
        if (deXuatPage is not null)
        {
            deXuatPage.Initialize(_nav, false);
            // Runs after the pushed page reports a created receipt. InvokeAsync runs the setup and
            // navigation on the application's UI dispatcher, whichever thread invokes the
            // callback.
            deXuatPage.OnReceiptCreated = async () =>
            {
                var mainPage = App.ServiceProvider?.GetRequiredService<KiemKhoMainPage>();
                if(mainPage is not null)
                {
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        mainPage.Initialize(_nav);
                        _nav.NavigateReplace(mainPage);
                    });
                }
                await Task.CompletedTask;
            };
            _nav.NavigateTo(deXuatPage);
        }
    }

    [RelayCommand]
    private void NavigateBackToMain()
    {
        // The CanGoBack guard makes this command do nothing at the root of the stack.
        if (_nav.CanGoBack)
            _nav.GoBack();
    }
}
