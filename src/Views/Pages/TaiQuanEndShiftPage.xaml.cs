/*
 * Code-behind for the dine-in end-of-shift page, whose view model is created lazily from a host
 * TaiQuanPageVM, either by PrepareForNavigation or by navigating with the host as the parameter.
 * OnNavigatedTo dispatches on the parameter: a cash denomination result goes to the existing view
 * model, the string "reloadShiftDetails" reloads it, and a host creates the view model if needed
 * and then loads it. SetNavigationService must run first, since every path returns early without
 * it.
 */
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Views.Pages
{
    /// <summary>
    /// Trang kết ca (Tại Quán).
    /// </summary>
    public partial class TaiQuanEndShiftPage : UserControl, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        /// <summary>
        /// Set together with the view model in EnsureViewModel, so the header has no custom content
        /// until a host has been supplied.
        /// </summary>
        private System.Windows.UIElement? _customHeaderContent;
        private readonly IDineInService _dineInService;
        private IPageNavigationService? _navigationService;

        public bool ShowHeader => true;
        public string HeaderTitle => "Đóng ca";
        public System.Windows.UIElement? CustomHeaderContent => _customHeaderContent;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => true;

        public TaiQuanEndShiftPage(IDineInService dineInService)
        {
            InitializeComponent();
            _dineInService = dineInService;
        }

        public void SetNavigationService(IPageNavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        public void OnNavigatedTo(object? parameter)
        {
            if (_navigationService == null) return;

            // If no view model exists yet, the cash result is dropped.
            if (parameter is Navigation.ParameterModels.CashDenominationResult cashResult)
            {
                // Nhận kết quả đếm tiền mặt
                if (DataContext is TaiQuanEndShiftPageVM vm)
                    vm.ApplyCashDenomination(cashResult);
                return;
            }

            if (parameter is string actionParam && actionParam == "reloadShiftDetails")
            {
                if (DataContext is TaiQuanEndShiftPageVM vm)
                    vm.LoadAsync();
                return;
            }

            // Unlike PrepareForNavigation, this path also loads the data right after making sure
            // the view model exists.
            if (parameter is TaiQuanPageVM host)
            {
                EnsureViewModel(host);
                if (DataContext is TaiQuanEndShiftPageVM vm)
                    vm.LoadAsync();
                return;
            }
        }

        public void PrepareForNavigation(TaiQuanPageVM host)
        {
            if (_navigationService == null) return;
            EnsureViewModel(host);
        }

        private void EnsureViewModel(TaiQuanPageVM host)
        {
            if (_navigationService == null) return;
            // Once a view model exists, later hosts are ignored: the first host stays bound and
            // the toolbar is not rebuilt.
            if (DataContext is TaiQuanEndShiftPageVM) return;

            DataContext = new TaiQuanEndShiftPageVM(_dineInService, _navigationService, host);
            // The header toolbar is built from the same host as the view model.
            _customHeaderContent = TaiQuanHeaderContentFactory.CreateAddExpenseOnlyToolbar(host);
        }
    }
}
