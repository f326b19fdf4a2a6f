/*
 * Shows the result page titled Kết quả kiểm kho and lets the user go on to
 * DeXuatVaTaoPhieuNhapPage or step back. Initialize must run before use: it builds a
 * ThanhCongVaDeXuatNhapVM around the caller's navigation service and makes it the DataContext. The
 * toolkit's source generator turns the VM's two RelayCommand methods into
 * NavigateToDeXuatNhapHangCommand and NavigateBackToMainCommand.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvelia.Views.Pages
{
    public partial class ThanhCongVaDeXuatNhapPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        /// <summary>
        /// Only Initialize assigns this field; the null! initializer defers the real value to that
        /// call.
        /// </summary>
        private ThanhCongVaDeXuatNhapVM _viewModel = null!;

        public bool ShowHeader => true;
        public string? HeaderTitle => "Kết quả kiểm kho";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public ThanhCongVaDeXuatNhapPage()
        {
            InitializeComponent();
        }

        public void Initialize(Ralvelia.Navigation.IPageNavigationService nav)
        {
            _viewModel = new ThanhCongVaDeXuatNhapVM(nav);
            DataContext = _viewModel;
        }
    }

    public partial class ThanhCongVaDeXuatNhapVM : ObservableObject
    {
        private readonly Ralvelia.Navigation.IPageNavigationService _nav;

        public ThanhCongVaDeXuatNhapVM(Ralvelia.Navigation.IPageNavigationService nav)
        {
            _nav = nav;
        }

        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void NavigateToDeXuatNhapHang()
        {
            var page = App.ServiceProvider?.GetRequiredService<DeXuatVaTaoPhieuNhapPage>();
            if (page != null)
            {
                page.Initialize(_nav, false);
                // When a receipt is created, KiemKhoMainPage is resolved, initialized with the
                // same navigation service and passed to NavigateReplace. This runs on the
                // application dispatcher, so it happens on the UI thread whichever thread calls
                // the callback.
                page.OnReceiptCreated = async () =>
                {
                    var mainPage = App.ServiceProvider?.GetRequiredService<KiemKhoMainPage>();
                    if (mainPage != null)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            mainPage.Initialize(_nav);
                            _nav.NavigateReplace(mainPage);
                        });
                    }
                    await System.Threading.Tasks.Task.CompletedTask;
                };
                _nav.NavigateTo(page);
            }
        }

        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void NavigateBackToMain()
        {
            // GoBack runs only when there is history, so at the root the command does nothing.
            if (_nav.CanGoBack)
                _nav.GoBack();
        }
    }
}
