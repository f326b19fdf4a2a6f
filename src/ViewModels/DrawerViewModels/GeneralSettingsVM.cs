/*
 * Loads and saves a list of GeneralSetting items on the partner server, authenticating with the
 * current user's JWT as a Bearer header. InitializeAsync must be called to fetch the list. The
 * bound view edits the items in Settings, and SaveSettingsAsync posts them back. IsLoading and
 * IsSubmitting bracket each request in try/finally. Every failure is reported through a dialog
 * rather than thrown.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.DrawerViewModels
{
    public partial class GeneralSettingsVM : ObservableObject
    {
        /// <summary>
        /// Replaced as a whole on each load rather than cleared and refilled, so the
        /// property-changed notification rebinds the view.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<GeneralSetting> settings = new();

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private bool isSubmitting;

        [ObservableProperty]
        private string statusMessage = string.Empty;

        public GeneralSettingsVM()
        {
        }

        /// <summary>
        /// Entry point for the owner; it only delegates to LoadSettingsAsync.
        /// </summary>
        public Task InitializeAsync() => LoadSettingsAsync();

        private async Task LoadSettingsAsync()
        {
            IsLoading = true;
            try
            {
                var token = GlobalCurrentUserState.Instance.User?.JwtToken;
                // With no signed-in token the load ends silently and the existing list stays; the
                // finally block still resets IsLoading.
                if (string.IsNullOrEmpty(token)) return;

                var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
                var response = await ApiClient.GetAsync<List<GeneralSetting>>(
                    $"{AppConfig.ServerC2BaseUrl}/api/partner/v1/general_settings", headers);

                if (response.Success && response.Data != null)
                {
                    // An empty server list still replaces the current one; only a failed response
                    // or null data keeps the old items.
                    Settings = new ObservableCollection<GeneralSetting>(response.Data);
                }
                else
                {
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Không thể kết nối hệ thống để lấy thông tin cài đặt chiết khấu.", "Lỗi");
                }
            }
            catch (System.Exception)
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Không thể kết nối hệ thống để lấy thông tin cài đặt chiết khấu.", "Lỗi");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task SaveSettingsAsync()
        {
            // Unlike loading, a missing token here is reported to the user, because a save was
            // requested explicitly.
            IsSubmitting = true;
            try
            {
                var token = GlobalCurrentUserState.Instance.User?.JwtToken;
                if (string.IsNullOrEmpty(token))
                {
                    await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.", "Lỗi");
                    return;
                }

                var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
                // Sends a plain List copy of the current items, including any edits made through
                // the bound view.
                var response = await ApiClient.PostAsync<List<GeneralSetting>, string>(
                    $"{AppConfig.ServerC2BaseUrl}/api/partner/v1/save_general_settings",
                    new List<GeneralSetting>(Settings), headers);

                // A save counts as done only when the call succeeds and the status is exactly 200;
                // 406 gets its own message for rejected data.
                if (response.Success && response.StatusCode == 200)
                {
                    await MaterialDialogHelper.ShowSuccessAsync(
                        "Thông tin cài đặt đã được lưu lại.", "Thành công");
                }
                else if (response.StatusCode == 406)
                {
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Dữ liệu chưa đúng định dạng, vui lòng kiểm tra lại.", "Lỗi");
                }
                else
                {
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Không thể lưu trữ cài đặt của bạn, vui lòng kiểm tra lại.", "Lỗi");
                }
            }
            catch (System.Exception)
            {
                // Exceptions show the same message as an unexpected status, and the finally block
                // clears IsSubmitting in every case.
                await MaterialDialogHelper.ShowErrorAsync(
                    "Không thể lưu trữ cài đặt của bạn, vui lòng kiểm tra lại.", "Lỗi");
            }
            finally
            {
                IsSubmitting = false;
            }
        }
    }
}
