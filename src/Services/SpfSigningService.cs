using System.Windows;
using Ralvelia.State;
using Ralvelia.Models;

namespace Ralvelia.Services;

/// <summary>
/// Ký request SPF cho app desktop. The signatures come from the backend per SPF call
/// (HelperForSPF keeps them for reuse); this service ties that cache to the signed-in account:
/// it is emptied at start and whenever the account or its SPF signing settings change, so a
/// signature asked for one session is never sent for another.
/// </summary>
public sealed class SpfSigningService
{
    public static SpfSigningService Instance { get; } = new();

    private bool _initialized;

    private SpfSigningService()
    {
    }

    public Task InitializeAsync(Window owner)
    {
        if (_initialized) return Task.CompletedTask;
        _initialized = true;

        HelperForSPF.ClearSpfSignCache();
        GlobalCurrentUserState.Instance.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(GlobalCurrentUserState.CurrentUserId)
                or nameof(GlobalCurrentUserState.SpfClientSign)
                or nameof(GlobalCurrentUserState.SpfClientSignReuseTimes))
            {
                HelperForSPF.ClearSpfSignCache();
            }
        };
        return Task.CompletedTask;
    }
}
