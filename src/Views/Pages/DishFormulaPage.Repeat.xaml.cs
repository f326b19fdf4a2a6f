/*
 * Hosts the dish formula screen by building a DishFormulaPageVM around the order service from the
 * app's service provider, making it the DataContext and handing each navigation parameter to
 * LoadFormulas.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.ViewModels.PageViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvelia.Views.Pages
{
    public partial class DishFormulaPage : UserControl, INavigatablePage<DishFormulaNavigationParameter>,
        IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private readonly DishFormulaPageVM _viewModel;
        public bool ShowHeader => true;
        public string HeaderTitle => "Công thức món";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => true;
        public DishFormulaPage()
        {
            InitializeComponent();
            // When App.ServiceProvider is null the view model gets a null service. If
            // IOrderService is not registered, GetRequiredService throws and the page is not
            // built.
            var orderService = App.ServiceProvider?.GetRequiredService<Services.IOrderService>();
            _viewModel = new DishFormulaPageVM(orderService);
            DataContext = _viewModel;
        }
        public void OnNavigatedTo(DishFormulaNavigationParameter parameter)
        {
            _viewModel.LoadFormulas(parameter);
        }
        public void OnNavigatedTo(object parameter)
        {
            // A parameter of any other type, or null, is ignored, so no formulas load.
            if (parameter is DishFormulaNavigationParameter param)
                OnNavigatedTo(param);
        }
    }
}
