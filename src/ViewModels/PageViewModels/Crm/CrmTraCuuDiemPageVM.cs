/*
 * Looks up a customer's loyalty wallet by phone number. Search keeps only digits and '+' from
 * Draft and requires at least nine digits. It then replaces Panel with a new LoyaltyWalletPanelVM
 * and calls its Reload. Editing Draft clears any validation hint.
 */
using Ralvelia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.PageViewModels.Crm;

/// <summary>
/// Tra cứu ví tích điểm theo số điện thoại của khách.
/// </summary>
public partial class CrmTraCuuDiemPageVM : ObservableObject
{
    [ObservableProperty]
    private string draft = string.Empty;

    [ObservableProperty]
    private string? hint;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResult))]
    private LoyaltyWalletPanelVM? panel;

    /// <summary>
    /// Đã tra ít nhất một lần.
    /// </summary>
    public bool HasResult => Panel != null;

    private readonly ICrmManagementService _crmService;

    public CrmTraCuuDiemPageVM(ICrmManagementService crmService)
    {
        _crmService = crmService;
    }

    partial void OnDraftChanged(string value)
    {
        if (Hint != null)
            Hint = null;
    }

    /// <summary>
    /// For example, "+84 912-345-678" becomes "+84912345678". A '+' is kept wherever it appears,
    /// and char.IsDigit also accepts non-ASCII digits.
    /// </summary>
    private static string NormalizePhone(string text) =>
        new(text.Where(c => char.IsDigit(c) || c == '+').ToArray());

    [RelayCommand]
    private void Search()
    {
        string phone = NormalizePhone(Draft);
        string digits = phone.Replace("+", "");

        // For example, "0912 345" has 7 digits, so it shows the hint and keeps the previous panel.
        if (digits.Length < 9)
        {
            Hint = "Nhập đủ số điện thoại của khách";
            return;
        }

        Hint = null;
        // Each search builds a fresh panel, and HasResult stays true from the first valid search
        // onward.
        var panel = new LoyaltyWalletPanelVM(_crmService, phone, null);
        Panel = panel;
        panel.Reload();
    }
}
