/*
 * Lists the accounts saved in secure storage and lets the user sign in with one by its stored
 * token, remove one, or go back a page. The list is loaded in the constructor and reloaded after
 * each removal. A token sign-in sends the device details with the token. When a user comes back,
 * it saves the login data to the config, updates the shared current-user state, syncs secure
 * storage, then opens the dashboard and closes the onboarding window.
 */
using Ralvelia.Actions;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels.AuthViewModels
{
    public partial class ExistingAccountVM : ObservableObject
    {
        private readonly INavigationService _navigation;
        private readonly IPageNavigationService _pageNavigation;

        [ObservableProperty]
        private ObservableCollection<StoredUserData> listExistingAccounts = [];

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private string statusMessage = string.Empty;

        public ExistingAccountVM(INavigationService navigation, IPageNavigationService pageNavigation)
        {
            _navigation = navigation;
            _pageNavigation = pageNavigation;
            // Runs synchronously, so the list is already filled when construction returns.
            LoadAccounts();
        }

        private void LoadAccounts()
        {
            var accounts = SecureStorageService.GetUserAccounts();
            // A null or empty result becomes an empty collection, so the bound list is never null.
            if (accounts != null && accounts.Count > 0)
            {
                // Assigning a new collection, rather than editing the old one, raises the property
                // change that bound views listen for.
                ListExistingAccounts = new ObservableCollection<StoredUserData>(accounts);
            }
            else
            {
                ListExistingAccounts = [];
            }
        }

        [RelayCommand]
        private async Task LoginViaToken(StoredUserData account)
        {
            // A missing account or an empty token stops here, before any network call, and
            // IsLoading stays false.
            if (account == null || string.IsNullOrEmpty(account.Token))
            {
                StatusMessage = "Thông tin tài khoản không hợp lệ.";
                return;
            }

            // IsLoading is reset in the finally block, so it clears after a success, a null user
            // or an exception.
            IsLoading = true;
            StatusMessage = string.Empty;

            try
            {
                var deviceInfo = new AuthenticationRequest
                {
                    deviceId = Helper.GetDeviceId(),
                    deviceName = Helper.GetDeviceName(),
                    deviceModel = Helper.GetDeviceModel(),
                    deviceType = Helper.GetDeviceType(),
                };

                var user = await AuthService.GetCurrentUserWithTokenAsync(account.Token, deviceInfo);

                if (user != null)
                {
                    // Update ConfigService
                    ConfigService.Config.User.LoggedIn = true;
                    ConfigService.Config.User.Checked = true;
                    ConfigService.Config.User.UserAccessToken = account.Token;
                    ConfigService.Config.User.UserEmail = user.email;
                    ConfigService.Config.User.UserPhone = user.phone;
                    ConfigService.Config.Entered.EnteredUserName = account.Email;
                    ConfigService.Config.Entered.EnteredPassword = account.Password;
                    ConfigService.Save();

                    // Update state
                    GlobalCurrentUserActions.UpdateCurrentUser(user);
                    // Authorization is required only when both values are exactly true. A null or
                    // false in either one gives false.
                    if (user.isTurnOnMerchantRole == true && user.deviceNeedApproval == true)
                    {
                        GlobalCurrentUserActions.UpdateRequiresAuthorization(true);
                    }
                    else
                    {
                        GlobalCurrentUserActions.UpdateRequiresAuthorization(false);
                    }

                    // Sync secure storage
                    SecureStorageService.CheckExistingAccountInSecureStore(user.userid, user.name, user.email, account.Password, account.Token);

                    // Navigate
                    _navigation.NavigateTo<DashboardWindow>();
                    _navigation.CloseWindow<OnboardingWindow>();
                }
                else
                {
                    StatusMessage = "Không thể đăng nhập với tài khoản này. Vui lòng thử lại.";
                }
            }
            catch (System.Exception ex)
            {
                // Any exception is shown as a status message instead of escaping the command.
                StatusMessage = $"Lỗi: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private void RemoveAccount(StoredUserData account)
        {
            // A null account does nothing. After a removal the list is rebuilt from storage rather
            // than edited in place.
            if (account != null)
            {
                SecureStorageService.RemoveUserAccountById(account.AccountId);
                LoadAccounts();
            }
        }

        [RelayCommand]
        private void GoBackToLogin()
        {
            // Does nothing when there is no earlier page to return to.
            if (_pageNavigation.CanGoBack)
            {
                _pageNavigation.GoBack();
            }
        }
    }
}
