/*
 * Backs the login page. It validates the typed credentials, sends them with device details through
 * AuthService.LoginApi and, on success, stores the session in ConfigService, updates the global
 * current user and switches from the onboarding window to the dashboard. On failure it clears the
 * saved session and turns the status code into a user-facing message. The other commands push
 * forgot-password, sign-up and existing-account pages through the page navigation service, each
 * with a new view model built on the same two navigation services.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Web.WebView2.Core;
using Ralvelia.Actions;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.Views;
using Ralvelia.Views.Auths;
using Newtonsoft.Json;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.ViewModels
{
    public partial class LoginVM : ObservableObject
    {
        /// <summary>
        /// Prefilled from the credentials saved by the last successful login. The config is read
        /// once, when the view model is constructed.
        /// </summary>
        [ObservableProperty]
        private string username = ConfigService.Config.Entered.EnteredUserName ?? string.Empty;

        [ObservableProperty]
        private string password = ConfigService.Config.Entered.EnteredPassword ?? string.Empty;

        [ObservableProperty]
        private bool focusUsername;

        [ObservableProperty]
        private bool focusPassword;

        [ObservableProperty]
        private string statusMessage = string.Empty;

        /// <summary>
        /// Messages stay visible for five seconds. The constructor queues one whenever a caller
        /// passes a non-blank snackbarMessage.
        /// </summary>
        public ISnackbarMessageQueue LoginMessageQueue { get; } = new SnackbarMessageQueue(TimeSpan.FromSeconds(5));

        private readonly INavigationService _navigation;
        private readonly IPageNavigationService _pageNavigation;

        [ObservableProperty]
        private bool isPasswordVisible = false;

        public LoginVM(INavigationService navigation, IPageNavigationService pageNavigation, string? snackbarMessage = null)
        {
            _navigation = navigation;
            _pageNavigation = pageNavigation;
            if (!string.IsNullOrWhiteSpace(snackbarMessage))
            {
                LoginMessageQueue.Enqueue(snackbarMessage);
            }
        }

        [RelayCommand]
        private async Task LoginAsync()
        {
            try
            {
                // Only the first empty field gets focus, and both checks show the same message.
                if (string.IsNullOrEmpty(Username))
                {
                    FocusUsername = true;
                    StatusMessage = "Vui lòng nhập đầy đủ thông tin.";
                    return;
                }

                if (string.IsNullOrEmpty(Password))
                {
                    FocusPassword = true;
                    StatusMessage = "Vui lòng nhập đầy đủ thông tin.";
                    return;
                }

                var requestAuthenticationRequest = new AuthenticationRequest
                {
                    username = Username,
                    password = Password,
                    deviceId = Helper.GetDeviceId(),
                    deviceName = Helper.GetDeviceName(),
                    deviceModel = Helper.GetDeviceModel(),
                    deviceType = Helper.GetDeviceType()
                };

                var responseResult = await AuthService.LoginApi(requestAuthenticationRequest);

                // A response marked successful but carrying null Data takes the failure path too.
                var data = responseResult.Success ? responseResult.Data : null;

                if (data == null)
                {
                    // Failure clears the stored session but leaves the username and password
                    // entered at the last successful login, so the fields still prefill next time.
                    ConfigService.Config.User.LoggedIn = false;
                    ConfigService.Config.User.Checked = false;
                    ConfigService.Config.User.UserAccessToken = string.Empty;
                    ConfigService.Config.User.UserEmail = string.Empty;
                    ConfigService.Config.User.UserPhone = string.Empty;
                    ConfigService.Save();

                    StatusMessage = GetLoginErrorMessage(responseResult.StatusCode);
                    return;
                }


                ConfigService.Config.User.LoggedIn = true;
                ConfigService.Config.User.Checked = true;
                // Data is non-null at this point, so the fallbacks only cover individual fields
                // that are null.
                ConfigService.Config.User.UserAccessToken = data?.accessToken ?? string.Empty;
                ConfigService.Config.User.UserEmail = data?.email ?? string.Empty;
                ConfigService.Config.User.UserPhone = data?.phone ?? string.Empty;
                // The typed password is written to config here, which is where the Password
                // field's initial value comes from.
                ConfigService.Config.Entered.EnteredUserName = Username;
                ConfigService.Config.Entered.EnteredPassword = Password;
                ConfigService.Save();

                GlobalCurrentUserActions.UpdateCurrentUser(data);
                SecureStorageService.CheckExistingAccountInSecureStore(data.userid, data.name, data.email, Password, data.accessToken);
                // Authorization is required only when the merchant role is on and the device needs
                // approval. Every other combination clears the requirement.
                if (data != null && data.isTurnOnMerchantRole == true && data.deviceNeedApproval == true)
                {
                    GlobalCurrentUserActions.UpdateRequiresAuthorization(true);
                }
                else
                {
                    GlobalCurrentUserActions.UpdateRequiresAuthorization(false);
                }

                _navigation.NavigateTo<DashboardWindow>();

                // Close the login window
                _navigation.CloseWindow<OnboardingWindow>();
            }
            catch (Exception ex)
            {
                // Any exception, including one from saving config or switching windows, is shown
                // inline with its raw message rather than a mapped code.
                StatusMessage = $"Lỗi: {ex.Message}";
            }
        }

        private static string GetLoginErrorMessage(int statusCode)
        {
            // Worked mapping: 0 gives the E01 connection message, 400 and 401 give the
            // wrong-credentials message, and 500 to 599 give E02. Any other code, such as 403,
            // falls through to E03 with the code appended, producing E03-403.
            if (statusCode == 0)
            {
                return "Không thể kết nối tới máy chủ. Vui lòng kiểm tra mạng và thử lại. (Mã: E01)";
            }

            if (statusCode == 400 || statusCode == 401)
            {
                return "Tên đăng nhập hoặc mật khẩu không chính xác.";
            }

            if (statusCode >= 500 && statusCode <= 599)
            {
                return "Máy chủ đang bận, vui lòng thử lại sau. (Mã: E02)";
            }

            return $"Đăng nhập không thành công, vui lòng liên hệ hỗ trợ. (Mã: E03-{statusCode})";
        }

        [RelayCommand]
        private void HandleForgotPassword()
        {
            // Each command builds a new page and view model, so input from an earlier visit to
            // that page does not carry over.
            var forgotPasswordPage = new ForgotPasswordPage(new ForgotPasswordVM(_navigation, _pageNavigation));
            _pageNavigation.NavigateTo(forgotPasswordPage);
        }

        [RelayCommand]
        private void HandleSignUp()
        {
            var signUpPage = new SignUpPage(new SignUpVM(_navigation, _pageNavigation));
            _pageNavigation.NavigateTo(signUpPage);
        }

        [RelayCommand]
        private void HandleExistingAccount()
        {
            var existingAccountPage = new ExistingAccountPage(new ViewModels.AuthViewModels.ExistingAccountVM(_navigation, _pageNavigation));
            _pageNavigation.NavigateTo(existingAccountPage);
        }
    }
}
