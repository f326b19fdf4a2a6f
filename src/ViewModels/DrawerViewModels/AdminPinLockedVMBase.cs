/*
 * Gates a view model behind the admin PIN through a nested PIN-entry view model. That view model
 * calls back once the PIN is verified, which re-raises both lock flags and then runs a subclass
 * hook.
 */
using Ralvelia.State;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralvelia.ViewModels.DrawerViewModels;

public abstract class AdminPinLockedVMBase : ObservableObject
{
    public EnterAdminPinCodeVM PinCodeVM { get; }

    /// <summary>
    /// Read live from global user state, so it only changes in bindings when notified; it is locked
    /// only while a PIN exists and is unverified.
    /// </summary>
    public bool IsLocked =>
        GlobalCurrentUserState.Instance.HaveAdminPinCode == true &&
        GlobalCurrentUserState.Instance.VerifiedAdminPinCode != true;

    public bool IsUnlocked => !IsLocked;

    protected AdminPinLockedVMBase()
    {
        PinCodeVM = new EnterAdminPinCodeVM(OnAdminPinCodeVerified);
    }

    private void OnAdminPinCodeVerified()
    {
        OnPropertyChanged(nameof(IsLocked));
        OnPropertyChanged(nameof(IsUnlocked));
        OnUnlocked();
    }

    protected virtual void OnUnlocked() { }
}
