/*
 * Drives the account-switching drawer. It reads stored accounts from secure storage and splits
 * them into the signed-in account and the rest, then exposes commands to switch, remove or add
 * accounts. A switch checks a stored token with the auth service and, on success, updates saved
 * config, global user state and secure storage, clears order counters and calls the success
 * callback. A rejected token and adding an account both end the session and move from the
 * dashboard to onboarding on the dispatcher thread. LoadAccounts runs in the constructor and again
 * after each removal.
 */
using Ralvelia.Actions;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Models.Config;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.State;
using Ralvelia.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels.DrawerViewModels;

public partial class SwitchAccountVM : ObservableObject
{
    private readonly INavigationService _navigation;
    /// <summary>
    /// Supplied by the owner and invoked only after a switch succeeds; it may be null, since it is
    /// called with ?.
    /// </summary>
    private readonly Action _onSwitchSuccess;

    [ObservableProperty]
    private ObservableCollection<StoredUserData> otherAccounts = new();

    [ObservableProperty]
    private StoredUserData currentAccount = default!;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    /// <summary>
    /// Set only by LoadAccounts, from the size of OtherAccounts.
    /// </summary>
    [ObservableProperty]
    private bool hasOtherAccounts;

    public SwitchAccountVM(INavigationService navigation, Action onSwitchSuccess)
    {
        _navigation = navigation;
        _onSwitchSuccess = onSwitchSuccess;
        // Filling the properties here means they already hold data when first read.
        LoadAccounts();
    }

    private void LoadAccounts()
    {
        var accounts = SecureStorageService.GetUserAccounts();
        var currentUser = GlobalCurrentUserState.Instance.User;

        if (accounts != null && accounts.Count > 0 && currentUser is not null)
        {
            // Matches by email, not id. If no stored entry has that email, CurrentAccount is null
            // despite the operator, CurrentAccount?.AccountId is null, and every stored account
            // lands in OtherAccounts.
            CurrentAccount = accounts.FirstOrDefault(a => a.Email == currentUser.Email)!;
            var others = accounts.Where(a => a.AccountId != CurrentAccount?.AccountId).ToList();
            // Replacing the collection, not editing it, raises change notification for the
            // OtherAccounts property itself.
            OtherAccounts = new ObservableCollection<StoredUserData>(others);
            HasOtherAccounts = OtherAccounts.Count > 0;
        }
        else
        {
            // Fallback when storage is empty or nobody is signed in: a placeholder built from
            // saved config, with AccountId -1 and the phone number as the name.
            var configUser = ConfigService.Config.User;
            CurrentAccount = new StoredUserData
            {
                AccountId = -1,
                BgColorAvatar = "#77dd77",
                Email = configUser.UserEmail ?? "",
                Name = configUser.UserPhone ?? "",
                Password = "",
                Token = configUser.UserAccessToken ?? ""
            };
            OtherAccounts.Clear();
            HasOtherAccounts = false;
        }
    }

    /// <summary>
    /// RelayCommand generates SwitchAccountCommand, whose parameter is the account to switch to.
    /// </summary>
    [RelayCommand]
    private async Task SwitchAccount(StoredUserData account)
    {
        // Without a token the account can't be checked, so nothing else is touched.
        if (account == null || string.IsNullOrEmpty(account.Token))
        {
            StatusMessage = "Thông tin tài khoản không hợp lệ.";
            return;
        }

        IsLoading = true;
        StatusMessage = string.Empty;

        try
        {
            var auth = new AuthenticationRequest()
            {
                deviceId = Helper.GetDeviceId(),
                deviceName = Helper.GetDeviceName(),
                deviceModel = Helper.GetDeviceModel(),
                deviceType = Helper.GetDeviceType()
            };
            // A null user is treated as an expired session; a thrown exception ends in the catch
            // below instead.
            var user = await AuthService.GetCurrentUserWithTokenAsync(account.Token, auth);
            if (user != null)
            {
                ConfigService.Config.User.LoggedIn = true;
                ConfigService.Config.User.Checked = true;
                ConfigService.Config.User.UserAccessToken = account.Token;
                ConfigService.Config.User.UserEmail = user.email;
                ConfigService.Config.User.UserPhone = user.phone;
                ConfigService.Config.Entered.EnteredUserName = account.Email;
                ConfigService.Config.Entered.EnteredPassword = account.Password;
                // Config is saved before global state changes, so the stored login matches the
                // account now in use.
                ConfigService.Save();
                GlobalCurrentUserActions.UpdateCurrentUser(user);
                // Authorization is required only when both flags are true; a null flag counts as
                // false.
                if (user.isTurnOnMerchantRole == true)
                {
                    if (user.deviceNeedApproval == true)
                    {
                        GlobalCurrentUserActions.UpdateRequiresAuthorization(true);
                    }
                    else
                    {
                        GlobalCurrentUserActions.UpdateRequiresAuthorization(false);
                    }
                }
                else
                {
                    GlobalCurrentUserActions.UpdateRequiresAuthorization(false);
                }
                // Refreshes the stored entry with the server's id, name and email plus this
                // account's password and token.
                SecureStorageService.CheckExistingAccountInSecureStore(user.userid, user.name, user.email, account.Password, account.Token);
                // Counters are zeroed so counts from the previous account aren't shown for the new
                // one.
                CountOrderState.Instance.DonHangTaiQuanCount = 0;
                CountOrderState.Instance.DonHangMoiCount = 0;
                CountOrderState.Instance.DonHangTuongLaiCount = 0;
                CountOrderState.Instance.LichSuCount = 0;
                CountOrderState.Instance.ThongBaoChuaDocCount = 0;
                CountOrderState.Instance.PhieuNhapHangMoiCount= 0;
                _onSwitchSuccess?.Invoke();
            }
            else
            {
                StatusMessage = "Phiên đăng nhập đã hết, vui lòng đăng nhập lại.";
                Helper.ResetUserSession();
                // Dispatcher.Invoke runs the message box and window changes on the UI thread,
                // wherever the await resumed.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    System.Windows.MessageBox.Show("Phiên đăng nhập đã hết, vui lòng đăng nhập lại.", "Thông báo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    _navigation.NavigateTo<OnboardingWindow>();
                    _navigation.CloseWindow<DashboardWindow>();
                });
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Lỗi: {ex.Message}";
        }
        finally
        {
            // Runs on every path, so the loading flag clears after errors and the expired-session
            // branch too.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void RemoveAccount(StoredUserData account)
    {
        if (account != null)
        {
            SecureStorageService.RemoveUserAccountById(account.AccountId);
            // Reloading rebuilds CurrentAccount, OtherAccounts and HasOtherAccounts from storage.
            LoadAccounts();
        }
    }

    [RelayCommand]
    private async Task AddAccount()
    {
        var device = new DeviceToken() { pushToken = "", deviceId = Helper.GetDeviceId(), deviceName = Helper.GetDeviceName(), deviceModel = Helper.GetDeviceModel(), deviceType = Helper.GetDeviceType() };
        // The logout result is discarded; session reset and navigation follow whatever it returns.
        _ = await AuthService.LogoutApi(device);
        Helper.ResetUserSession();
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _navigation.NavigateTo<OnboardingWindow>();
            _navigation.CloseWindow<DashboardWindow>();
        });
    }
}
