/*
 * Drives the password-reset screen. Initialize stores the email, then ResetPasswordAsync checks
 * that the token, new password and confirmation are filled in and match, and posts them to the
 * server's reset endpoint. On success it clears the current user and opens a fresh login page. The
 * field checks run in a fixed order and stop at the first failure, setting that field's focus flag
 * and a status message. Cancel returns to the previous page, while BackToLogin builds a new login
 * page the same way the success path does.
 */
using Ralvelia.Actions;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.Views.Auths;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Web.WebView2.Core;

namespace Ralvelia.ViewModels
{
    public partial class ResetPasswordVM : ObservableObject
    {
        /// <summary>
        /// Focus flags are only ever set to true in this class; nothing here sets them back to
        /// false.
        /// </summary>
        [ObservableProperty]
        private bool focusToken = false;
        [ObservableProperty]
        private bool focusNewPassword = false;
        [ObservableProperty]
        private bool focusConfirmPassword = false;

        /// <summary>
        /// Raised at the start of each reset attempt and lowered on every early return and in the
        /// finally block, so it ends false whichever path the command takes.
        /// </summary>
        [ObservableProperty]
        private bool isBusyResetPassword = false;

        [ObservableProperty]
        private string email = string.Empty;

        [ObservableProperty]
        private string resetToken = string.Empty;

        [ObservableProperty]
        private string newPassword = string.Empty;

        [ObservableProperty]
        private string confirmPassword = string.Empty;

        [ObservableProperty]
        private string statusMessage = string.Empty;

        private readonly INavigationService _navigation;
        private readonly IPageNavigationService _pageNavigation;


        public ResetPasswordVM(INavigationService navigation, IPageNavigationService pageNavigation)
        {
            _navigation = navigation;
            _pageNavigation = pageNavigation;
        }

        /// <summary>
        /// Call this before the reset command runs; otherwise the request is sent with the empty
        /// default email.
        /// </summary>
        public void Initialize(string email)
        {
            Email = email;
        }

        [RelayCommand]
        private async Task ResetPasswordAsync()
        {
            IsBusyResetPassword = true;

            if (string.IsNullOrEmpty(ResetToken))
            {
                FocusToken = true;
                StatusMessage = "Vui lòng nhập mã Token.";
                IsBusyResetPassword = false;
                return;
            }
            if (string.IsNullOrEmpty(NewPassword))
            {
                FocusNewPassword = true;
                StatusMessage = "Vui lòng nhập mật khẩu mới.";
                IsBusyResetPassword = false;
                return;
            }
            if (string.IsNullOrEmpty(ConfirmPassword))
            {
                FocusConfirmPassword = true;
                StatusMessage = "Vui lòng xác nhận mật khẩu mới.";
                IsBusyResetPassword = false;
                return;
            }

            // Reached only once all three fields are non-empty; a mismatch shows a message but
            // sets no focus flag.
            if (NewPassword != ConfirmPassword)
            {
                StatusMessage = "Mật khẩu xác nhận không trùng khớp.";
                IsBusyResetPassword = false;
                return;
            }

            // Clears any earlier validation message before the request goes out.
            StatusMessage = string.Empty;

            var body = new ChangePasswordDto
            {
                email = Email,
                confirmNewPassword = ConfirmPassword,
                newPassword = NewPassword,
                currentPassword = ResetToken // Token is used as current password in reset flow
            };

            try
            {
                var response = await ApiClient.PostAsync<ChangePasswordDto, string>(AppConfig.ServerC2BaseUrl + "/auth/v1/reset_password", body);
                // Both the response flag and a status code of exactly 200 are required; any other
                // result, including another 2xx code, shows the error dialog.
                if (response.Success && response.StatusCode == 200)
                {
                    await MaterialDialogHelper.ShowSuccessAsync("Đặt lại mật khẩu thành công!", "Thành công");

                    // Sign out / go to Login page
                    GlobalCurrentUserActions.UpdateCurrentUser(null);
                    // The new LoginVM is given this view model's two navigation services; the
                    // current user was cleared just before.
                    var loginPage = new LoginPage(new LoginVM(_navigation, _pageNavigation, null));
                    _pageNavigation.NavigateTo(loginPage);
                }
                else
                {
                    await MaterialDialogHelper.ShowErrorAsync("Mã code xác nhận chưa đúng. Vui lòng bấm Quên mật khẩu lần nữa và nhập lại mã code mới nhất", "Lỗi");
                }
            }
            catch (Exception)
            {
                // An exception from the request or the success dialog shows the same message as a
                // rejected response.
                await MaterialDialogHelper.ShowErrorAsync("Mã code xác nhận chưa đúng. Vui lòng bấm Quên mật khẩu lần nữa và nhập lại mã code mới nhất", "Lỗi");
            }
            finally
            {
                IsBusyResetPassword = false;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            _pageNavigation.GoBack();
        }
        [RelayCommand]
        private void BackToLogin()
        {
            var loginPage = new LoginPage(new LoginVM(_navigation, _pageNavigation, null));
            _pageNavigation.NavigateTo(loginPage);
        }
    }
}
