/*
 * Delivery page whose view model is built in the constructor from the injected order and
 * navigation services. Navigation hands data in through OnNavigatedTo. A delivery parameter loads
 * the order's delivery info, and a location-selection result is forwarded to the view model.
 * TryNavigateBackWithConfirm lets back navigation be intercepted while the view model reports
 * unsaved changes.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Views.Pages
{
    /// <summary>
    /// Interaction logic for OrderDeliveryPage.xaml
    /// </summary>
    public partial class OrderDeliveryPage : UserControl, INavigatablePage<OrderDeliveryNavigationParameter>, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private readonly OrderDeliveryPageVM _viewModel;

        // IComponentHeaderConfig
        public bool ShowHeader => true;
        public string HeaderTitle => "Giao hàng";
        public UIElement CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;

        // IComponentBottomTabConfig
        public bool ShowBottomTab => true;

        public OrderDeliveryPage(IOrderService orderService, IPageNavigationService navigationService)
        {
            InitializeComponent();
            _viewModel = new OrderDeliveryPageVM(orderService, navigationService);
            DataContext = _viewModel;
        }

        public void OnNavigatedTo(OrderDeliveryNavigationParameter parameter)
        {
            _viewModel.LoadDeliveryInfo(parameter);
        }

        /// <summary>
        /// Untyped entry point: only the two known parameter types are acted on. Null or any other
        /// type is ignored.
        /// </summary>
        public void OnNavigatedTo(object parameter)
        {
            if (parameter is OrderDeliveryNavigationParameter deliveryParam)
            {
                OnNavigatedTo(deliveryParam);
            }
            else if (parameter is SelectLocationResultParameter locationParam)
            {
                _viewModel.HandleLocationResult(locationParam);
            }
        }

        /// <summary>
        /// Returning false means back navigation goes ahead normally. Returning true means the page
        /// has taken over and started the view model's confirmation prompt.
        /// </summary>
        public bool TryNavigateBackWithConfirm()
        {
            if (!_viewModel.HasUnsavedChanges)
            {
                return false;
            }

            // The prompt is started but not awaited, so true is returned right away while the
            // prompt is still open.
            _viewModel.PromptNavigateBackAsync();
            return true;
        }

    }
}
