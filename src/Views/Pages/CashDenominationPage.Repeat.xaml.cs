using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages;

public partial class CashDenominationPage : UserControl, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
{
    public bool ShowHeader => true;
    public string HeaderTitle => "Kiểm đếm tiền mặt";
    public UIElement CustomHeaderContent => null!;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;
    public bool ShowBottomTab => true;

    public CashDenominationPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The view model needs the navigation service, so it is created here rather than in the
    /// constructor. Each call replaces the previous one.
    /// </summary>
    public void SetNavigationService(IPageNavigationService navigationService)
    {
        DataContext = new CashDenominationPageVM(navigationService);
    }

    public void OnNavigatedTo(object parameter) { }

}
