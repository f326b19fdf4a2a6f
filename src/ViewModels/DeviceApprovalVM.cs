/*
 * Registers this device for merchant access under a staff name and then waits for the server's
 * decision. SendRequest posts the device's identity and the current user's bearer token, and if
 * the server accepts it, a five-second timer starts polling the same endpoint. Approval stops the
 * polling and, after a short pause, clears the user's requires-authorization flag. Decline stops
 * the polling and returns to the input form. BackLogin wipes the stored login and swaps the
 * dashboard for onboarding, and Cleanup stops any running timer.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Threading;
using Ralvelia.Actions;
using Ralvelia.Animations;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Navigation;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels
{
    public partial class DeviceApprovalVM : ObservableObject
    {
        /// <summary>
        /// Used only by BackLogin to switch windows.
        /// </summary>
        private readonly INavigationService _navigation;

        /// <summary>
        /// Set when SendRequest rejects an empty or whitespace name, and cleared once a non-blank
        /// name is submitted.
        /// </summary>
        [ObservableProperty]
        private bool errorName;

        [ObservableProperty]
        private bool isLoading;

        /// <summary>
        /// Turns true only after the server accepts the request, and turns back to false only on a
        /// decline.
        /// </summary>
        [ObservableProperty]
        private bool isWaitingApproval;

        [ObservableProperty]
        private bool isCheckingPermission;

        /// <summary>
        /// Holds a value only while polling runs; StartCheckingPermission replaces it with a new
        /// timer.
        /// </summary>
        private DispatcherTimer? _checkPermissionTimer;

        [ObservableProperty]
        private string staffName = string.Empty;

        [ObservableProperty]
        private string statusMessage = string.Empty;

        public DeviceApprovalVM(INavigationService navigation)
        {
            _navigation = navigation;
        }

        [RelayCommand]
        private async Task SendRequest()
        {
            // The check runs before the try block, so a rejected name never touches IsLoading.
            if (string.IsNullOrWhiteSpace(StaffName))
            {
                ErrorName = true;
                StatusMessage = "Tên nhân viên là bắt buộc";
                return;
            }

            // The loading flag and the cleared error state are set before the awaited call, so the
            // view reflects them during the request.
            IsLoading = true;
            ErrorName = false;
            StatusMessage = string.Empty;

            try
            {
                var requestBody = new MerchantRequestAccess
                {
                    deviceId = Utils.Helper.GetDeviceId(),
                    deviceName = Utils.Helper.GetDeviceName(),
                    deviceModel = Utils.Helper.GetDeviceModel(),
                    deviceType = Utils.Helper.GetDeviceType(),
                    staffName = StaffName
                };

                var url = AppConfig.ServerC2BaseUrl + "/api/partner/v2/request_merchant_access";
                // With no logged-in user, the header is still sent, with an empty token after the
                // bearer prefix.
                var token = GlobalCurrentUserState.Instance.User?.JwtToken ?? string.Empty;
                var extraHeaders = new Dictionary<string, string>
                {
                    { "Authorization", "Bearer " + token }
                };

                // A successful result here only means the request was recorded, and the approval
                // decision arrives later through CheckPermission.
                var result = await ApiClient.PostAsync<MerchantRequestAccess, MerchantRequestAccessGranted>(url, requestBody, extraHeaders);

                if (result.Success)
                {
                    IsWaitingApproval = true;
                    StartCheckingPermission();
                }
                else
                {
                    StatusMessage = "Có lỗi xảy ra khi gửi yêu cầu";
                }
            }
            catch (Exception)
            {
                StatusMessage = "Có lỗi xảy ra khi gửi yêu cầu";
            }
            finally
            {
                // Runs after success, failure and exception alike, so the loading indicator is
                // always cleared.
                IsLoading = false;
            }
        }

        [RelayCommand]
        private void BackLogin()
        {
            // Clears the in-memory user and the stored login, token and password fields, and then
            // persists them with Save.
            GlobalCurrentUserActions.UpdateCurrentUser(null);
            ConfigService.Config.User.LoggedIn = false;
            ConfigService.Config.User.Checked = false;
            ConfigService.Config.User.UserAccessToken = "";
            ConfigService.Config.User.UserEmail = "";
            ConfigService.Config.User.UserPhone = "";
            ConfigService.Config.Entered.EnteredPassword = "";
            ConfigService.Save();

            // Onboarding is opened before the dashboard closes.
            _navigation.NavigateTo<OnboardingWindow>(null);
            _navigation.CloseWindow<DashboardWindow>();
        }

        private void StartCheckingPermission()
        {
            IsCheckingPermission = true;
            // Each tick sends one full request, so the server is asked at most about every five
            // seconds.
            _checkPermissionTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            // Exceptions never escape this handler, because CheckPermission catches them all.
            _checkPermissionTimer.Tick += async (s, e) => await CheckPermission();
            _checkPermissionTimer.Start();
        }

        private async Task CheckPermission()
        {
            try
            {
                // The body is rebuilt on each tick from the current StaffName and sent to the same
                // endpoint as SendRequest, and the returned status serves as the poll result.
                var requestBody = new MerchantRequestAccess
                {
                    deviceId = Utils.Helper.GetDeviceId(),
                    deviceName = Utils.Helper.GetDeviceName(),
                    deviceModel = Utils.Helper.GetDeviceModel(),
                    deviceType = Utils.Helper.GetDeviceType(),
                    staffName = StaffName
                };

                var url = AppConfig.ServerC2BaseUrl + "/api/partner/v2/request_merchant_access";
                var token = GlobalCurrentUserState.Instance.User?.JwtToken ?? string.Empty;
                var extraHeaders = new Dictionary<string, string>
                {
                    { "Authorization", "Bearer " + token }
                };

                var result = await ApiClient.PostAsync<MerchantRequestAccess, MerchantRequestAccessGranted>(url, requestBody, extraHeaders);

                // Any status other than approved or declined leaves the timer running, so polling
                // continues.
                if (result.Success && result.Data != null)
                {
                    if (result.Data.status == MerchantDeviceStatus.APPROVED)
                    {
                        // Stopping comes before the 500 ms delay, so no further tick fires during
                        // the pause.
                        StopCheckingPermission();
                        StatusMessage = "Yêu cầu truy cập đã được phê duyệtt";
                        await Task.Delay(500);
                        GlobalCurrentUserActions.UpdateRequiresAuthorization(false);
                    }
                    else if (result.Data.status == MerchantDeviceStatus.DECLINED)
                    {
                        // Resetting the waiting flag brings back the form, so the staff member can
                        // send a new request.
                        StopCheckingPermission();
                        IsWaitingApproval = false;
                        StatusMessage = "Yêu cầu truy cập đã bị từ chối";
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail and retry on next timer tick
            }
        }

        /// <summary>
        /// Works even when no timer exists: Stop is null-conditional and the field is then reset.
        /// </summary>
        private void StopCheckingPermission()
        {
            IsCheckingPermission = false;
            _checkPermissionTimer?.Stop();
            _checkPermissionTimer = null;
        }

        public void Cleanup()
        {
            StopCheckingPermission();
        }
    }
}
