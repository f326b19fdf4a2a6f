/*
 * Code-behind for an address search page whose view model is created once in the constructor from
 * the injected order and navigation services, so it is ready before any navigation. Both
 * OnNavigatedTo overloads hand a SelectLocationNavigationParameter to the view model's Load; the
 * untyped overload ignores any other value, including null.
 */
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages
{
    /// <summary>
    /// Trang tìm địa chỉ.
    /// </summary>
    public partial class SelectLocationPage : UserControl, INavigatablePage<SelectLocationNavigationParameter>, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        /// <summary>
        /// Reused for every navigation to this page instance, so each Load call works on the same
        /// view model.
        /// </summary>
        private readonly SelectLocationPageVM _viewModel;

        public bool ShowHeader => true;
        public string HeaderTitle => "Tìm địa chỉ";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => true;

        public SelectLocationPage(IOrderService orderService, IPageNavigationService navigationService)
        {
            InitializeComponent();
            _viewModel = new SelectLocationPageVM(orderService, navigationService);
            DataContext = _viewModel;
        }

        public void OnNavigatedTo(SelectLocationNavigationParameter parameter)
        {
            _viewModel.Load(parameter);
        }

        public void OnNavigatedTo(object? parameter)
        {
            if (parameter is SelectLocationNavigationParameter param)
            {
                OnNavigatedTo(param);
            }
        }
    }
}
