/*
 * Checks an admin PIN code against ReportService and records the outcome in the shared
 * current-user state. On success it clears the entry and notifies the owner through an optional
 * callback. Failures and exceptions both show the same retry message, and editing the PIN clears
 * any shown message.
 */
using System;
using System.Threading.Tasks;
using Ralvelia.Services;
using Ralvelia.State;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.DrawerViewModels
{
    public partial class EnterAdminPinCodeVM : ObservableObject
    {
        [ObservableProperty]
        private string adminPinCode = string.Empty;

        [ObservableProperty]
        private bool isSubmitting;

        [ObservableProperty]
        private string statusMessage = string.Empty;

        private readonly Action? _onVerified;

        public EnterAdminPinCodeVM(Action? onVerified = null)
        {
            _onVerified = onVerified;
        }

        [RelayCommand]
        private async Task UnlockAsync()
        {
            // Drops repeat invocations while a check is still pending.
            if (IsSubmitting)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(AdminPinCode))
            {
                StatusMessage = "Vui lòng nhập mã pin quản trị.";
                return;
            }

            IsSubmitting = true;
            try
            {
                var isVerified = await ReportService.VerifyAdminPinCodeAsync(AdminPinCode);
                // Stored whether true or false, so a wrong PIN also resets any earlier verified
                // state; an exception skips this line and leaves that state unchanged.
                GlobalCurrentUserState.Instance.VerifiedAdminPinCode = isVerified;

                if (isVerified)
                {
                    // Setting the PIN to empty also fires OnAdminPinCodeChanged, which clears
                    // StatusMessage before the callback runs.
                    AdminPinCode = string.Empty;
                    _onVerified?.Invoke();
                    return;
                }

                StatusMessage = "Mã pin quản trị chưa chính xác. Vui lòng thử lại.";
            }
            catch (Exception)
            {
                // A failed call looks the same to the user as a wrong PIN.
                StatusMessage = "Mã pin quản trị chưa chính xác. Vui lòng thử lại.";
            }
            finally
            {
                IsSubmitting = false;
            }
        }

        /// <summary>
        /// Generated hook for the AdminPinCode setter; typing again clears the previous error.
        /// </summary>
        partial void OnAdminPinCodeChanged(string value)
        {
            StatusMessage = string.Empty;
        }
    }
}
