using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using Ralvelia.Navigation;

namespace Ralvelia.Views.Pages;

/// <summary>
/// Interaction logic for DishFormulaPage.xaml
/// </summary>
public partial class DishFormulaPage : UserControl, INavigatablePage<Navigation.ParameterModels.DishFormulaNavigationParameter>, IComponentHeaderConfig, IComponentBottomTabConfig
{
    // ===== IComponentHeaderConfig - Configuration =====
    public bool ShowHeader => true;
    public string HeaderTitle => "Công thức món";
    public System.Windows.UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;
    
    // ===== IComponentBottomTabConfig - Bottom Tab Configuration =====
    
    /// <summary>
    /// DishFormulaPage hiển thị bottom tab để dễ thao tác nhanh
    /// </summary>
    public bool ShowBottomTab => true;
    
    private readonly DishFormulaPageVM _viewModel;
    
    public DishFormulaPage()
    {
        InitializeComponent();
        
        // App.ServiceProvider may be null here, so the view model can receive a null order
        // service; the page is built without DI and resolves the service itself.
        _viewModel = new DishFormulaPageVM(App.ServiceProvider?.GetRequiredService<IOrderService>());
        DataContext = _viewModel;
    }

    /// <summary>
    /// INavigatablePage implementation - Xử lý parameter khi navigate đến
    /// </summary>
    /// <param name="parameter">DishFormulaNavigationParameter chứa ItemId (MerchantOrderFoodItemId)</param>
    public void OnNavigatedTo(DishFormulaNavigationParameter parameter)
    {
        // The parameter carries the item id the view model uses to load formulas for this dish.
        _viewModel.LoadFormulas(parameter);
    }

    /// <summary>
    /// Interface method (non-generic) để Navigator gọi
    /// </summary>
    public void OnNavigatedTo(object? parameter)
    {
        // Parameters of any other type, including null, are ignored, so the page keeps whatever it
        // showed before.
        if (parameter is DishFormulaNavigationParameter typedParam)
        {
            OnNavigatedTo(typedParam);
        }
    }
}
