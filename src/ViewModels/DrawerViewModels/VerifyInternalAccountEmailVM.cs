/*
 * View model for a drawer where the user enters a code to confirm an account's email. The verify
 * command checks the code and email locally, sends both with the current user's JWT to
 * InternalAccountService, and then either shows a success toast and runs the supplied callback or
 * shows a dialog chosen by the returned error code. IsSubmitting is raised for the duration of the
 * service call, and a separate command fills the code from the clipboard.
 */
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;

namespace Ralvelia.ViewModels.DrawerViewModels
{
    public partial class VerifyInternalAccountEmailVM(string email, Action onVerified) : ObservableObject
    {
        /// <summary>
        /// A null email becomes empty, so Description and the blank check in VerifyAsync never see
        /// null.
        /// </summary>
        [ObservableProperty]
        private string email = email ?? string.Empty;

        [ObservableProperty]
        private string verifyCode = string.Empty;
        /// <summary>
        /// Starts true so no error shows before the first attempt; it turns false on a blank code
        /// or in the default error branch.
        /// </summary>
        [ObservableProperty]
        private bool isVerifyCodeValid = true;

        /// <summary>
        /// Reset in the finally block, so it clears even if the service call throws.
        /// </summary>
        [ObservableProperty]
        private bool isSubmitting;

        partial void OnEmailChanged(string value)
        {
            // Description is computed from Email and has no backing field, so its change has to be
            // raised here by hand.
            OnPropertyChanged(nameof(Description));
        }

        private readonly Action? _onVerified = onVerified;
        public string Description => "Vui lòng nhập mã xác nhận đã được gửi tới email " + Email + ".";

        #region PasteFromClipboardCommand

        [RelayCommand]
        private void PasteFromClipboard()
        {
            // Any exception from clipboard access is swallowed, leaving VerifyCode unchanged.
            try
            {
                if (Clipboard.ContainsText())
                {
                    VerifyCode = Clipboard.GetText();
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion PasteFromClipboardCommand

        #region VerifyCommand

        [RelayCommand]
        private async Task VerifyAsync()
        {
            // A code of "   " counts as blank: it is flagged invalid and no request is sent. A
            // blank Email also stops the request, but the code is not flagged.
            var isCodeValid = !string.IsNullOrWhiteSpace(VerifyCode);
            IsVerifyCodeValid = isCodeValid;
            if (!isCodeValid || string.IsNullOrWhiteSpace(Email))
            {
                return;
            }
            IsSubmitting = true;
            try
            {
                // With no signed-in user this is null and is passed on as is.
                var jwt = GlobalCurrentUserState.Instance.User?.JwtToken;
                var result = await InternalAccountService.VerifyInternalAccountEmailAsync(Email, VerifyCode, jwt);
                if (!result.Success)
                {
                    await HandleVerifyErrorAsync(result.ErrorCode);
                    return;
                }
                MaterialDialogHelper.ShowSuccessToast("Tài khoản đã được xác nhận email thành công.", 5000);
                // Runs only after a successful result and the toast.
                _onVerified?.Invoke();
            }
            finally
            {
                IsSubmitting = false;
            }
        }

        private async Task HandleVerifyErrorAsync(InternalAccountService.VerifyErrorCode errorCode)
        {
            switch (errorCode)
            {
                case InternalAccountService.VerifyErrorCode.FeatureNotEnabled:
                    await MaterialDialogHelper.ShowWarningAsync(
                        "Tài khoản của bạn chưa được cấp quyền tạo tài khoản. Vui lòng liên hệ chúng tôi.",
                        "Tính năng chưa được kích hoạt");
                    break;
                case InternalAccountService.VerifyErrorCode.Unauthorized:
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Phiên đăng nhập đã hết hạn hoặc máy chủ chưa mở quyền cho tính năng này. Vui lòng đăng nhập lại hoặc liên hệ chúng tôi.",
                        "Không có quyền truy cập");
                    break;
                case InternalAccountService.VerifyErrorCode.NetworkLost:
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Tình trạng mạng internet trên thiết bị này đang không hoạt động ổn định. Vui lòng kiểm tra kết nối mạng và thử lại.",
                        "Mất kết nối mạng");
                    break;
                // Any other error code, including one for a wrong or expired code, lands here;
                // this is the only branch that marks the code invalid.
                default:
                    IsVerifyCodeValid = false;
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Mã xác nhận không đúng hoặc đã hết hạn. Vui lòng thử lại.",
                        "Mã xác nhận không đúng");
                    break;
            }
        }

        #endregion VerifyCommand
    }
}
