/*
 * Backs the forgot-password page. It checks the typed email, posts it to the server's
 * forgot_password endpoint and, on success, moves to a reset-password page prepared with the same
 * email. Input problems appear in StatusMessage, while rejected requests and exceptions appear as
 * an error dialog. IsBusyResetPassword stays true while the command runs.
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
using System;
using System.Dynamic;
using System.Net.Mail;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels
{
    public partial class ForgotPasswordVM : ObservableObject
    {
        /// <summary>
        /// Asks the view to focus the email box. It is not set back to false here, so setting it
        /// true again raises no change notification unless something else has cleared it.
        /// </summary>
        [ObservableProperty]
        private bool focusEmail;

        [ObservableProperty]
        private string email = string.Empty;

        [ObservableProperty]
        private string statusMessage = string.Empty;

        [ObservableProperty]
        private bool isBusyResetPassword;

        private readonly INavigationService _navigation;
        private readonly IPageNavigationService _pageNavigation;

        public ForgotPasswordVM(INavigationService navigation, IPageNavigationService pageNavigation)
        {
            _navigation = navigation;
            _pageNavigation = pageNavigation;
        }

        [RelayCommand]
        private async Task RequestResetPasswordAsync()
        {
            IsBusyResetPassword = true;

            // Only a null or empty email is caught here. Whitespace-only input is left to
            // IsValidEmail.
            if (string.IsNullOrEmpty(Email))
            {
                FocusEmail = true;
                StatusMessage = "Vui lòng nhập Email.";
                IsBusyResetPassword = false;
                return;
            }

            // Validate email format
            if (!IsValidEmail(Email))
            {
                StatusMessage = "Email không hợp lệ.";
                IsBusyResetPassword = false;
                return;
            }

            StatusMessage = string.Empty;

            var requestResetPasswordDto = new RequestChangePasswordDto
            {
                email = Email
            };

            try
            {
                {
                    var responseResult = await ApiClient.PostAsync<RequestChangePasswordDto, string>(AppConfig.ServerC2BaseUrl + "/auth/v1/forgot_password", requestResetPasswordDto);
                    // Both conditions must hold, so a successful response with any status code
                    // other than 200 still takes the error branch.
                    if (responseResult.Success && responseResult.StatusCode == 200)
                    {
                        // The reset page gets a view model built on the same two navigation
                        // services. NavigateTo leaves this forgot-password page underneath it in
                        // history.
                        var resetPasswordVM = new ResetPasswordVM(_navigation, _pageNavigation);
                        resetPasswordVM.Initialize(Email);
                        var resetPasswordPage = new ResetPasswordPage(resetPasswordVM);
                        _pageNavigation.NavigateTo(resetPasswordPage);
                    }
                    else
                    {
                        await MaterialDialogHelper.ShowErrorAsync("Thông tin đặt lại mật khẩu chưa chính xác, vui lòng thử lại sau","Lỗi");
                    }
                }
            }
            catch (Exception ex)
            {
                {
                    // Any exception, including network failures, shows the same message as a
                    // rejected request.
                    await MaterialDialogHelper.ShowErrorAsync("Thông tin đặt lại mật khẩu chưa chính xác, vui lòng thử lại sau", "Lỗi");
                }
            }
            finally
            {
                // Runs on every path that reaches the request, so the busy flag is cleared whether
                // it succeeds, is rejected or throws.
                IsBusyResetPassword = false;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            _pageNavigation.GoBack();
        }

        private bool IsValidEmail(string email)
        {
            try
            {
                var addr = new MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }
    }
}
