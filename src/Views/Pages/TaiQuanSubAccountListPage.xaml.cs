/*
 * Shows the Tại Quán order-list view for a TaiQuanPageVM. InitializeWithViewModel sets that VM as
 * DataContext and builds the header toolbar from it, so it must run before the load paths can act.
 * Data loads through LoadDataAsync on Loaded, and through LoadDineInOrdersCommand when navigation
 * passes true.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Views.Pages
{
    public partial class TaiQuanSubAccountListPage : UserControl, INavigatablePage, IComponentHeaderConfig,
        IComponentBottomTabConfig
    {
        #region IComponentHeaderConfig Implementation

        public bool ShowHeader => true;
        public string? HeaderTitle => "Tại Quán";
        public UIElement? CustomHeaderContent { get; private set; }
        public bool ShowBackButton => false;
        public bool CanGoBack => false;

        #endregion

        #region IComponentBottomTabConfig Implementation

        public bool ShowBottomTab => true; // Sub-account list có BottomTab

        #endregion

        /// <summary>
        /// This is read from DataContext on each access, so it is null before
        /// InitializeWithViewModel or if DataContext holds another type.
        /// </summary>
        private TaiQuanPageVM? ViewModel => DataContext as TaiQuanPageVM;

        public TaiQuanSubAccountListPage()
        {
            InitializeComponent();
            Loaded += TaiQuanSubAccountListPage_Loaded;
        }

        /// <summary>
        /// Khởi tạo với TaiQuanPageVM
        /// </summary>
        public void InitializeWithViewModel(TaiQuanPageVM viewModel)
        {
            DataContext = viewModel;

            // Khởi tạo header toolbar
            CustomHeaderContent = TaiQuanHeaderContentFactory.CreateTaiQuanHeaderToolbar(viewModel);
        }

        public void OnNavigatedTo(object? parameter)
        {
            // The constant pattern matches only a boxed true; null, false and other types skip the
            // reload.
            if (parameter is true) // forceReload = true
            {
                ViewModel?.LoadDineInOrdersCommand.Execute(null);
            }
        }

        /// <summary>
        /// WPF raises Loaded each time the control enters the visual tree, so LoadDataAsync runs
        /// again on every re-entry while a VM is bound.
        /// </summary>
        private async void TaiQuanSubAccountListPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Gọi LoadDataAsync khi trang được load
            if (ViewModel != null)
            {
                await ViewModel.LoadDataAsync();
            }

        }
    }
}
