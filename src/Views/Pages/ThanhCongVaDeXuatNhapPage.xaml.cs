/*
 * Shows the result page titled Kết quả kiểm kho, with no bottom tab, and lets the user move on to
 * DeXuatVaTaoPhieuNhapPage or go back. Initialize wires a new ThanhCongVaDeXuatNhapVM to the
 * caller's navigation service and sets it as DataContext, so commands work only after that call.
 * The toolkit generates NavigateToDeXuatNhapHangCommand and NavigateBackToMainCommand from the
 * RelayCommand methods.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvelia.Views.Pages
{
    /// <summary>
    /// Trang thống nhất: Kiểm kho thành công + Đề xuất nhập hàng
    /// </summary>
    public partial class ThanhCongVaDeXuatNhapPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        /// <summary>
        /// This is null until Initialize runs; each later call replaces it with a new VM.
        /// </summary>
        private ThanhCongVaDeXuatNhapVM? _viewModel;

        #region IComponentHeaderConfig Implementation

        public bool ShowHeader => true;
        public string? HeaderTitle => "Kết quả kiểm kho";
        public System.Windows.UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;

        #endregion

        #region IComponentBottomTabConfig Implementation

        public bool ShowBottomTab => false;

        #endregion

        public ThanhCongVaDeXuatNhapPage()
        {
            InitializeComponent();
        }

        public void Initialize(IPageNavigationService nav)
        {
            _viewModel = new ThanhCongVaDeXuatNhapVM(nav);
            DataContext = _viewModel;
        }
    }

    /// <summary>
    /// ViewModel cho trang thống nhất
    /// </summary>
    public partial class ThanhCongVaDeXuatNhapVM : ObservableObject
    {
        private readonly IPageNavigationService _nav;

        public ThanhCongVaDeXuatNhapVM(IPageNavigationService nav)
        {
            _nav = nav;
        }

        [RelayCommand]
        private void NavigateToDeXuatNhapHang()
        {
            // GetRequiredService never returns null, so this check skips navigation only when
            // App.ServiceProvider itself is null. An unregistered page type throws instead.
            var page = App.ServiceProvider?.GetRequiredService<DeXuatVaTaoPhieuNhapPage>();
            if (page != null)
            {
                page.Initialize(_nav, false);
                // The callback resolves KiemKhoMainPage, then initializes it with the same
                // navigation service and hands it to NavigateReplace inside
                // Dispatcher.InvokeAsync, so that step runs on the UI thread whichever thread
                // invokes OnReceiptCreated.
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
                    await Task.CompletedTask;
                };
                _nav.NavigateTo(page);
            }
        }

        [RelayCommand]
        private void NavigateBackToMain()
        {
            // The back step is guarded, so invoking the command at the root of the history is a
            // no-op.
            if (_nav.CanGoBack)
            {
                _nav.GoBack();
            }
        }
    }
}
