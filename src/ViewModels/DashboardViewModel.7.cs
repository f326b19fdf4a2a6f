using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralvelia.ViewModels
{
    public partial class DashboardViewModel : ObservableObject
    {
        #region Helper Methods

        /// <summary>
        /// Waits before refreshing, then runs the refresh on the UI thread because the continuation
        /// after the delay may not be on it.
        /// </summary>
        private async Task WaitForTaiQuanToBecomAvailable()
        {
            await Task.Delay(1500); // Delay 1.5 seconds
            Application.Current.Dispatcher.Invoke(() => ForceTaiQuanToBecomAvailable());
        }

        private void ForceTaiQuanToBecomAvailable()
        {
            // Force refresh orders in the cached DonHangTuongLaiPageVM
            _donHangTuongLaiPageVM?.RefreshOrdersCommand.Execute(null);
        }

        /// <summary>
        /// Same 1.5 second wait, then reloads the cached dine-in page on the UI thread; does
        /// nothing if that page was never created.
        /// </summary>
        private async Task WaitForDineInOrderToChangeToDone()
        {
            await Task.Delay(1500); // Delay 1.5 seconds
            Application.Current.Dispatcher.Invoke(() => ForceReloadDineInOrders());
        }

        private void ForceReloadDineInOrders()
        {
            // Force reload dine-in orders in the cached TaiQuanPageVM
            _taiQuanPageVM?.LoadDineInOrdersCommand.Execute(null);
        }

        #endregion
    }
}
