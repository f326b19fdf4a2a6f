using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ralvelia.Config;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.DrawerViewModels;

public partial class ChangePasswordVM : ObservableObject
{
    [ObservableProperty]
    private string currentPassword = string.Empty;

    [ObservableProperty]
    private string newPassword = string.Empty;

    [ObservableProperty]
    private string confirmNewPassword = string.Empty;

    [ObservableProperty]
    private bool isCurrentPasswordValid = true;

    [ObservableProperty]
    private bool isNewPasswordValid = true;

    [ObservableProperty]
    private bool isConfirmNewPasswordValid = true;

    [ObservableProperty]
    private bool isSubmitting = false;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    private readonly INavigationService _navigation;
    private readonly Action _onSuccess;

    public ChangePasswordVM(INavigationService navigation, Action onSuccess)
    {
        _navigation = navigation;
        _onSuccess = onSuccess;
    }

    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        // All three flags are set before any early return, so every invalid field is marked at
        // once even though only the first message shows.
        IsCurrentPasswordValid = !string.IsNullOrEmpty(CurrentPassword);
        IsNewPasswordValid = !string.IsNullOrEmpty(NewPassword);
        // An empty confirmation is invalid even when the new password is also empty.
        IsConfirmNewPasswordValid = !string.IsNullOrEmpty(ConfirmNewPassword) && ConfirmNewPassword == NewPassword;

        if (!IsCurrentPasswordValid)
        {
            StatusMessage = "Vui lòng nhập mật khẩu hiện tại.";
            return;
        }
        if (!IsNewPasswordValid)
        {
            StatusMessage = "Vui lòng nhập mật khẩu mới.";
            return;
        }
        if (!IsConfirmNewPasswordValid)
        {
            StatusMessage = "Mật khẩu xác nhận không trùng khớp.";
            return;
        }

        StatusMessage = string.Empty;
        // Set before the try, so the finally resets it on every path after validation, including
        // the expired-token return.
        IsSubmitting = true;

        var requestDto = new Ralvelia.Models.ChangePasswordDto
        {
            currentPassword = CurrentPassword,
            newPassword = NewPassword,
            confirmNewPassword = ConfirmNewPassword
        };

        try
        {
            string jwtToken = Ralvelia.State.GlobalCurrentUserState.Instance.User?.JwtToken;
            if (string.IsNullOrEmpty(jwtToken))
            {
                // Unlike the status-message failures, session and server errors here show a modal
                // dialog and leave StatusMessage empty.
                await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.", "Lỗi");
                return;
            }

            var headers = new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + jwtToken }
            };

            var response = await ApiClient.PostAsync<Ralvelia.Models.ChangePasswordDto, string>(
                $"{AppConfig.ServerC2BaseUrl}/auth/v1/change_password",
                requestDto,
                headers);

            // Only an exact 200 counts as success; any other status, even with Success set, shows
            // the error dialog.
            if (response.Success && response.StatusCode == 200)
            {
                // Awaited first, so the success callback runs only after the user closes the
                // dialog telling them to sign in again.
                await MaterialDialogHelper.ShowSuccessAsync("Mật khẩu đã được thay đổi, vui lòng đăng nhập lại.", "Thành công");
                _onSuccess?.Invoke();
            }
            else
            {
                await MaterialDialogHelper.ShowErrorAsync("Thông tin mật khẩu cung cấp không đúng. Vui lòng thử lại.", "Lỗi");
            }
        }
        catch (Exception)
        {
            // Transport or parsing exceptions are reported as wrong password information, with the
            // same wording as a rejected request.
            await MaterialDialogHelper.ShowErrorAsync("Thông tin mật khẩu cung cấp không đúng.", "Lỗi");
        }
        finally
        {
            IsSubmitting = false;
        }
    }
}
