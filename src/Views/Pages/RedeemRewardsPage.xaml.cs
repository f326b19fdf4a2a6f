/*
 * Reward-redemption page whose view model is created in the constructor from the loyalty,
 * navigation and dine-in services. On navigation the parameter is handed to the view model first,
 * and only after that is the initial load started. The load is not awaited, so navigation does not
 * wait for it.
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
    /// Interaction logic for RedeemRewardsPage.xaml
    /// </summary>
    public partial class RedeemRewardsPage : UserControl, INavigatablePage<RedeemRewardsNavigationParameter>, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private readonly RedeemRewardsVM _viewModel;

        public bool ShowHeader => true;
        public string HeaderTitle => "Đổi điểm lấy quà";
        public UIElement CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => true;

        public RedeemRewardsPage(ICrmLoyaltyService crmLoyaltyService, IPageNavigationService navPageService, IDineInService dineInService)
        {
            InitializeComponent();
            _viewModel = new RedeemRewardsVM(crmLoyaltyService, navPageService, dineInService);
            DataContext = _viewModel;
        }

        public void OnNavigatedTo(RedeemRewardsNavigationParameter parameter)
        {
            _viewModel.Initialize(parameter);
            LoadInitialAsync();
        }

        /// <summary>
        /// async void wrapper that lets OnNavigatedTo start the load without waiting.
        /// ConfigureAwait(true) resumes on the UI context, and any exception from the load is
        /// raised on that context instead of being returned to the caller.
        /// </summary>
        private async void LoadInitialAsync()
        {
            await _viewModel.LoadInitialAsync().ConfigureAwait(true);
        }
    }
}
