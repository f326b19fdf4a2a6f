/*
 * Drives the email-verification step after sign-up. Initialize sets the email and clears any
 * earlier code and message. ConfirmAsync posts the trimmed email and code to the verify_email
 * endpoint and sorts the result three ways: a 200 success goes to login, status 0 means no
 * connection, and any other result means a wrong or expired code. Both the success path and
 * BackToLogin build a fresh LoginPage with a new LoginVM that shares the same two navigation
 * services, differing only in the message passed.
 */
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Views.Auths;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels.AuthViewModels
{
    /// <summary>
    /// Xác minh email sau khi đăng ký: người dùng nhập mã đã gửi tới email, rồi quay về đăng nhập.
    /// </summary>
    public partial class ConfirmIdentityVM : ObservableObject
    {
        private readonly INavigationService _navigation;
        private readonly IPageNavigationService _pageNavigation;

        /// <summary>
        /// Initialize turns a null argument into an empty string, so the Email.Trim() call in
        /// ConfirmAsync has a string to work on.
        /// </summary>
        [ObservableProperty]
        private string email = string.Empty;

        [ObservableProperty]
        private string verifyCode = string.Empty;

        /// <summary>
        /// Set to true on a blank or rejected code so the view can move focus to the code box;
        /// nothing in this class sets it back to false.
        /// </summary>
        [ObservableProperty]
        private bool focusVerifyCode;

        [ObservableProperty]
        private bool isBusyConfirm;

        [ObservableProperty]
        private string statusMessage = string.Empty;

        public ConfirmIdentityVM(INavigationService navigation, IPageNavigationService pageNavigation)
        {
            _navigation = navigation;
            _pageNavigation = pageNavigation;
        }

        public void Initialize(string email)
        {
            Email = email ?? string.Empty;
            VerifyCode = string.Empty;
            StatusMessage = string.Empty;
        }

        [RelayCommand]
        private async Task ConfirmAsync()
        {
            // A blank or whitespace-only code stops here, before the busy flag is set or any
            // request is sent.
            if (string.IsNullOrWhiteSpace(VerifyCode))
            {
                FocusVerifyCode = true;
                StatusMessage = "Vui lòng nhập mã xác minh.";
                return;
            }

            IsBusyConfirm = true;
            StatusMessage = string.Empty;
            try
            {
                var body = new VerifyEmailDto
                {
                    email = Email.Trim(),
                    emailVerifyCode = VerifyCode.Trim()
                };
                var response = await ApiClient.PostAsync<VerifyEmailDto, string>(
                    $"{AppConfig.ServerC2BaseUrl}/auth/v1/verify_email",
                    body,
                    null);

                // Success alone is not enough: the status must also be exactly 200 before the user
                // is sent to login with the success message.
                if (response.Success && response.StatusCode == 200)
                {
                    var loginPage = new LoginPage(
                        new LoginVM(_navigation, _pageNavigation, "Xác minh email thành công! Vui lòng đăng nhập."));
                    _pageNavigation.NavigateTo(loginPage, null);
                }
                else if (response.StatusCode == 0)
                {
                    StatusMessage = "Không thể kết nối tới máy chủ. Vui lòng kiểm tra mạng và thử lại.";
                }
                else
                {
                    FocusVerifyCode = true;
                    StatusMessage = "Mã xác minh không đúng hoặc đã hết hạn.";
                }
            }
            catch (Exception)
            {
                StatusMessage = "Xác minh thất bại. Vui lòng thử lại.";
            }
            finally
            {
                // Cleared in finally so the busy state ends on every path, including when the
                // request throws.
                IsBusyConfirm = false;
            }
        }

        [RelayCommand]
        private void BackToLogin()
        {
            var loginPage = new LoginPage(new LoginVM(_navigation, _pageNavigation, null));
            _pageNavigation.NavigateTo(loginPage, null);
        }
    }
}
