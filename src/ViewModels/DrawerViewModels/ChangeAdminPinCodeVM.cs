using System;
using System.Threading.Tasks;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.DrawerViewModels;

public partial class ChangeAdminPinCodeVM : ObservableObject
{
    [ObservableProperty]
    private string currentPassword = string.Empty;

    [ObservableProperty]
    private string currentAdminPinCode = string.Empty;

    [ObservableProperty]
    private string newAdminPinCode = string.Empty;

    [ObservableProperty]
    private bool isSubmitting = false;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    /// <summary>Người dùng đã có mã pin quản trị trước đó hay chưa.</summary>
    public bool HaveAdminPinCode => GlobalCurrentUserState.Instance.HaveAdminPinCode ?? false;

    /// <summary>Câu hướng dẫn hiển thị phía trên form.</summary>
    public string NoticeText => HaveAdminPinCode
        ? "Vui lòng nhập thông tin Mật khẩu tài khoản Jalnoro hiện tại, mã pin quản trị đã tạo trước đó, và mã pin quản trị mới."
        : "Vui lòng nhập thông tin Mật khẩu tài khoản Jalnoro và Mã pin quản trị mới.";

    /// <summary>Nhãn nút submit.</summary>
    public string SubmitButtonText => HaveAdminPinCode ? "Đổi mã pin" : "Tạo mã pin";

    /// <summary>Tiêu đề drawer header.</summary>
    public string TitleText => HaveAdminPinCode ? "Đổi mã pin quản trị" : "Tạo mã pin quản trị";

    private readonly Action _onSuccess;
    private readonly Action _onCancel;

    public ChangeAdminPinCodeVM(Action onSuccess, Action onCancel)
    {
        _onSuccess = onSuccess;
        _onCancel = onCancel;
    }

    /// <summary>
    /// Any edit to a field clears the previous error, so a stale message never sits beside changed
    /// input.
    /// </summary>
    partial void OnCurrentPasswordChanged(string value) => StatusMessage = string.Empty;
    partial void OnCurrentAdminPinCodeChanged(string value) => StatusMessage = string.Empty;
    partial void OnNewAdminPinCodeChanged(string value) => StatusMessage = string.Empty;

    [RelayCommand]
    private void Cancel()
    {
        _onCancel?.Invoke();
    }

    [RelayCommand]
    private async Task ChangeAdminPinCodeAsync()
    {
        // Only the password and the new PIN are required; the current PIN may be empty, which fits
        // a user creating a first PIN.
        if (string.IsNullOrEmpty(CurrentPassword))
        {
            StatusMessage = "Vui lòng nhập mật khẩu tài khoản Jalnoro.";
            return;
        }
        if (string.IsNullOrEmpty(NewAdminPinCode))
        {
            StatusMessage = "Vui lòng nhập mã pin quản trị mới.";
            return;
        }

        StatusMessage = string.Empty;
        // Set before the try, so the finally always clears it, including on the expired-session
        // early return inside.
        IsSubmitting = true;

        var requestDto = new Ralvelia.Models.ChangeAdminPinCodeDto
        {
            currentPassword = CurrentPassword,
            currentAdminPinCode = CurrentAdminPinCode,
            newAdminPinCode = NewAdminPinCode
        };

        try
        {
            // The token is only checked here; the service call is passed the DTO alone.
            string jwtToken = GlobalCurrentUserState.Instance.User?.JwtToken;
            if (string.IsNullOrEmpty(jwtToken))
            {
                StatusMessage = "Phiên đăng nhập đã hết hạn. Vui lòng đăng nhập lại.";
                return;
            }

            bool isSuccess = await ReportService.ChangeAdminPinCodeAsync(requestDto);
            if (isSuccess)
            {
                MaterialDialogHelper.ShowSuccessToast("Mã pin đã được thay đổi thành công.", 5000);
                // Keeps the drawer open for one second while the five-second toast shows, before
                // the success callback closes or replaces it.
                await Task.Delay(1000);
                _onSuccess?.Invoke();
            }
            else
            {
                StatusMessage = "Mật khẩu hoặc mã pin hiện tại không đúng. Vui lòng kiểm tra và thử lại.";
            }
        }
        catch (Exception)
        {
            // A thrown error gets the same wrong-credentials message as a false result, so network
            // and server failures look like bad input.
            StatusMessage = "Mật khẩu hoặc mã pin hiện tại không đúng. Vui lòng kiểm tra và thử lại.";
        }
        finally
        {
            IsSubmitting = false;
        }
    }
}
