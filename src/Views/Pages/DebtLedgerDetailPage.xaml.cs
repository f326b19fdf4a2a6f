/*
 * Shows one debt ledger entry. Each navigation with a string id builds a fresh
 * DebtLedgerDetailPageVM from the injected debt service, initializes it with that id, and makes it
 * the DataContext, replacing any earlier one.
 */
using Ralvelia.Services;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages
{
    public partial class DebtLedgerDetailPage : UserControl, INavigatablePage<string>, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private readonly IDebtService _debtService;
        private IPageNavigationService? _nav;

        public bool ShowHeader => true;
        public string HeaderTitle => "Chi tiết công nợ";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => true;

        public DebtLedgerDetailPage(IDebtService debtService)
        {
            InitializeComponent();
            _debtService = debtService;
            // Bindings stay empty until a navigation supplies an id.
            DataContext = null;
        }

        public void SetNavigationService(IPageNavigationService navigationService)
        {
            _nav = navigationService;
        }

        public void OnNavigatedTo(string orderId)
        {
            var vm = new DebtLedgerDetailPageVM(_debtService);
            vm.Initialize(orderId);
            DataContext = vm;
        }

        /// <summary>
        /// This is the untyped entry point. Any parameter that is not a string, including null, is
        /// ignored, and the current DataContext is kept.
        /// </summary>
        public void OnNavigatedTo(object parameter)
        {
            if (parameter is string orderId)
            {
                OnNavigatedTo(orderId);
            }
        }
    }
}
