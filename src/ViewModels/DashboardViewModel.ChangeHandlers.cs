using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Ralvelia.Services;
using System;

namespace Ralvelia.ViewModels
{
    public partial class DashboardViewModel : ObservableObject
    {
        partial void OnSelectedTabIndexChanged(int value)
        {
            // In an external viewer, tab changes must not drive navigation; the tab index only
            // reflects state there.
            if (IsExternalViewer) return;
            Navigate(value);
        }

        partial void OnIsAutoStartupEnabledChanged(bool value)
        {
            try
            {
                if (value)
                {
                    // Bật Tự khởi động
                    if (!StartupManager.EnableStartup(startMinimized: true))
                    {
                        // Writing IsAutoStartupEnabled from inside its own change handler runs
                        // this handler again with the reverted value. So a failed enable leads to
                        // a DisableStartup call, and the switch ends up showing the real state.
                        IsAutoStartupEnabled = false; // Revert if failed
                    }
                }
                else
                {
                    // Tắt Tự khởi động
                    if (!StartupManager.DisableStartup())
                    {
                        IsAutoStartupEnabled = true; // Revert if failed
                    }
                }
            }
            catch (Exception)
            {
                // On an exception, the switch is resynced from the actual registration state
                // instead of being flipped back, because the step that threw may already have
                // taken effect.
                IsAutoStartupEnabled = StartupManager.IsStartupEnabled();
            }
        }

        /// <summary>
        /// CurrentSoundOptionStatus is derived from CurrentSoundOption and has no notification of
        /// its own.
        /// </summary>
        partial void OnCurrentSoundOptionChanged(string value) => OnPropertyChanged(nameof(CurrentSoundOptionStatus));

        /// <summary>
        /// ShowUpdateBanner is derived from HasUpdate and IsDownloading, so both must raise its
        /// change notification or the banner won't refresh.
        /// </summary>
        partial void OnHasUpdateChanged(bool value) => OnPropertyChanged(nameof(ShowUpdateBanner));
        partial void OnIsDownloadingChanged(bool value) => OnPropertyChanged(nameof(ShowUpdateBanner));

        /// <summary>
        /// The merchant-settings CanExecute checks read LoadingMerchantStatus, and commands don't
        /// re-query on their own. Every merchant-settings command must be notified here, or its
        /// button stays stuck in its old enabled state.
        /// </summary>
        partial void OnLoadingMerchantStatusChanged(bool value)
        {
            NavigateToGrabSettingsCommand.NotifyCanExecuteChanged();
            NavigateToSpfSettingsCommand.NotifyCanExecuteChanged();
            NavigateToKDeliverySettingsCommand.NotifyCanExecuteChanged();
            NavigateToBefoodSettingsCommand.NotifyCanExecuteChanged();
            NavigateToXanhSettingsCommand.NotifyCanExecuteChanged();
            NavigateToShopeeSettingsCommand.NotifyCanExecuteChanged();
            NavigateToTiktokShopSettingsCommand.NotifyCanExecuteChanged();
        }

        #region Helper Methods

        /// <summary>
        /// Started two seconds after the dine-in reload at start-up. This version keeps no
        /// transcription job anywhere (no service, store or model holds one), so none is resumed.
        /// </summary>
        private Task LoadPendingTranscriptionJobsForAppRestartAsync() => Task.CompletedTask;

        /// <summary>
        /// Waits before refreshing, then runs the refresh on the UI thread because the continuation
        /// after the delay may not be on it.
        /// </summary>
        private async Task WaitForFutureOrdersRefresh()
        {
            await Task.Delay(1500); // Delay 1.5 seconds
            Application.Current.Dispatcher.Invoke(() => ForceRefreshFutureOrders());
        }

        private void ForceRefreshFutureOrders()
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
