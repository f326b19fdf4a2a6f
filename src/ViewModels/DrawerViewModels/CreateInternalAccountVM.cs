/*
 * Collects a username, email, password and display name for a new internal account and submits
 * them through InternalAccountService. It runs all local checks first. It sends the current user's
 * JWT token with the request, and the returned error code chooses the dialog to show. On success
 * it clears the form and passes the submitted email to the owner's callback. The four Is*Valid
 * flags and IsSubmitting are observable so the bound view can mark bad fields and show progress.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.DrawerViewModels
{
    public partial class CreateInternalAccountVM : ObservableObject
    {
        // ── Observable properties ─────────────────────────────────────────
        [ObservableProperty] private string username  = string.Empty;
        [ObservableProperty] private string email     = string.Empty;
        [ObservableProperty] private string password  = string.Empty;
        [ObservableProperty] private string name      = string.Empty;
        /// <summary>
        /// Validity flags start true so a fresh form shows no errors before the first submit; only
        /// CreateAccountAsync and HandleSignUpErrorAsync change them.
        /// </summary>
        [ObservableProperty] private bool   isUsernameValid = true;
        [ObservableProperty] private bool   isEmailValid    = true;
        [ObservableProperty] private bool   isPasswordValid = true;
        [ObservableProperty] private bool   isNameValid     = true;
        [ObservableProperty] private bool   isSubmitting    = false;

        /// <summary>
        /// Optional callback from the owner, invoked only after a successful sign-up, with the
        /// trimmed email that was sent.
        /// </summary>
        private readonly Action<string>? _onAccountCreated;

        public CreateInternalAccountVM(Action<string>? onAccountCreated)
        {
            _onAccountCreated = onAccountCreated;
        }

        // ── Private helpers ───────────────────────────────────────────────
        private static bool IsEmailFormatValid(string email)
            => Regex.IsMatch(email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$");

        // ── Commands ──────────────────────────────────────────────────────
        [RelayCommand]
        private async Task CreateAccountAsync()
        {
            // Username, email and name are trimmed (a null bound value becomes empty), so "  bob "
            // is sent as "bob" and all-space input fails the checks below; Password is not trimmed
            // and is sent exactly as typed.
            var username = Username?.Trim() ?? string.Empty;
            var email    = Email?.Trim()    ?? string.Empty;
            var name     = Name?.Trim()     ?? string.Empty;

            IsUsernameValid = !string.IsNullOrEmpty(username);
            IsEmailValid    = IsEmailFormatValid(email);
            IsPasswordValid = !string.IsNullOrEmpty(Password);
            IsNameValid     = !string.IsNullOrEmpty(name);

            if (!IsUsernameValid || !IsEmailValid || !IsPasswordValid || !IsNameValid)
                return;

            IsSubmitting = true;
            try
            {
                // The token is null when no user is signed in; it is passed on as is, and the
                // service's error code is what reports a rejection.
                var token  = GlobalCurrentUserState.Instance.User?.JwtToken;
                var result = await InternalAccountService.SignUpInternalAccountAsync(username, email, Password, name, token);

                // On failure the form keeps its values so the user can correct only the flagged
                // field.
                if (!result.Success)
                {
                    await HandleSignUpErrorAsync(result.ErrorCode);
                    return;
                }

                MaterialDialogHelper.ShowSuccessToast(
                    "Tài khoản đã được tạo thành công, tiếp tục xác nhận email.", 5000);
                // Clearing the bound properties resets the form; the trimmed local copies captured
                // above are unaffected.
                Username = string.Empty;
                Email    = string.Empty;
                Password = string.Empty;
                Name     = string.Empty;
                // Uses the local email, not the Email property, which is already empty here.
                _onAccountCreated?.Invoke(email);
            }
            finally
            {
                // Runs on success, failure and exception alike, so the view never stays stuck in
                // its submitting state.
                IsSubmitting = false;
            }
        }

        /// <summary>
        /// Maps the service's error code to a field flag plus a dialog. Only the two duplicate
        /// cases mark a field invalid, because they are the only ones the user can fix by editing
        /// input.
        /// </summary>
        private async Task HandleSignUpErrorAsync(InternalAccountService.SignUpErrorCode errorCode)
        {
            switch (errorCode)
            {
                case InternalAccountService.SignUpErrorCode.DuplicatedUserName:
                    IsUsernameValid = false;
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Vui lòng chọn tên đăng nhập khác.", "Tên đăng nhập đã tồn tại");
                    break;
                case InternalAccountService.SignUpErrorCode.DuplicatedEmail:
                    IsEmailValid = false;
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Vui lòng chọn email khác.", "Email đã tồn tại");
                    break;
                // Permission, session and network failures leave every field marked valid, since
                // the input itself is not at fault.
                case InternalAccountService.SignUpErrorCode.FeatureNotEnabled:
                    await MaterialDialogHelper.ShowWarningAsync(
                        "Tài khoản của bạn chưa được cấp quyền tạo tài khoản. Vui lòng liên hệ chúng tôi.",
                        "Tính năng chưa được kích hoạt");
                    break;
                case InternalAccountService.SignUpErrorCode.Unauthorized:
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Phiên đăng nhập đã hết hạn hoặc máy chủ chưa mở quyền cho tính năng này. Vui lòng đăng nhập lại hoặc liên hệ chúng tôi.",
                        "Không có quyền truy cập");
                    break;
                case InternalAccountService.SignUpErrorCode.NetworkLost:
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Tình trạng mạng internet trên thiết bị này đang không hoạt động ổn định. Vui lòng kiểm tra kết nối mạng và thử lại.",
                        "Mất kết nối mạng");
                    break;
                // Any other code, including ones not listed above, gets a generic failure dialog.
                default:
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Không thể đăng ký tài khoản, vui lòng kiểm tra lại thông tin.",
                        "Không thể tạo tài khoản");
                    break;
            }
        }
    }
}
