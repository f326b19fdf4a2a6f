using System;
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Views.Pages
{
    /// <summary>
    /// Trang Chi tiết thành phần công nợ của một hóa đơn (Hóa đơn gốc, Mua thêm, Trả hàng, Thanh toán).
    /// </summary>
    public partial class DebtLedgerDetailPage : UserControl, INavigatablePage<string>, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private readonly IDebtService _debtService;
        private IPageNavigationService? _nav;

        #region Header Configuration

        public bool ShowHeader => true;
        public string HeaderTitle => "Chi tiết công nợ";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => true;

        #endregion

        #region Constructors

        public DebtLedgerDetailPage(IDebtService debtService)
        {
            InitializeComponent();
            _debtService = debtService;

            // No DataContext until the page is navigated to
            DataContext = null;
        }

        #endregion

        #region Navigation & Lifecycle Methods

        public void SetNavigationService(IPageNavigationService navigationService)
        {
            _nav = navigationService;
        }

        /// <summary>
        /// Typed navigation call: DebtLedgerDetailPage.OnNavigatedTo(orderId)
        /// </summary>
        public void OnNavigatedTo(string orderId)
        {
            // A fresh ViewModel per navigation, so data from a previously shown invoice never
            // carries over.
            var vm = new DebtLedgerDetailPageVM(_debtService);
            vm.Initialize(orderId);
            DataContext = vm;
        }

        /// <summary>
        /// Object navigation call fallback: DebtLedgerDetailPage.OnNavigatedTo(parameter)
        /// </summary>
        public void OnNavigatedTo(object parameter)
        {
            if (parameter is string orderId)
            {
                OnNavigatedTo(orderId);
            }
        }

        #endregion
    }
}
