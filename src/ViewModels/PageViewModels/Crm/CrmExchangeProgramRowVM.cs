/*
 * Wraps one loyalty-point exchange program in a read-only display row. The constructor derives the
 * badge, icon, reward text, points text and the minimum-spend/validity line once from the program,
 * so later changes to the program object do not refresh them, while Name and ImageUrl read the
 * program on each access. Only the availability and toggling flags raise change notifications.
 */
using Ralvelia.Models;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.ViewModels.PageViewModels.Crm;

public sealed partial class CrmExchangeProgramRowVM : ObservableObject
{
    public CrmExchangeProgramRowVM(CrmLoyaltyPointExchangeDishDto program)
    {
        Program = program;

        var badge = CrmFormat.RewardBadge(program);
        BadgeLabel = badge.Label;
        BadgeColor = badge.Color;
        BadgeBackground = badge.Background;

        // A free-dish reward takes the food icon first. Otherwise only an explicit true
        // shipping-discount flag gives the moped icon, and null or false falls through to the
        // ticket icon.
        Icon = program.IsFreeDishReward
            ? PackIconKind.Food
            : (program.IsShippingDiscount == true ? PackIconKind.Moped : PackIconKind.TicketPercent);

        RewardText = CrmFormat.RewardValueText(program);
        PointsText = $"{CrmFormat.FormatNumber(program.PointPrice)} điểm";

        // Minimum spend is ignored for free-dish rewards. The `is > 0` test drops null, zero and
        // negative amounts, so a MinTotalAmount of 0 leaves only the validity part.
        var minSpend = program.IsFreeDishReward ? null : program.MinTotalAmount;
        var minPart = minSpend is > 0
            ? $"Đơn từ {CrmFormat.FormatVnd(minSpend)}   "
            : string.Empty;
        StubMeta = $"{minPart}Hiệu lực {program.NumberOfDaysValid} ngày";

        // A null Available counts as available; only an explicit false starts the row as
        // unavailable.
        _isAvailable = program.Available != false;
    }

    public CrmLoyaltyPointExchangeDishDto Program { get; }
    public string Name => Program.Name ?? string.Empty;

    public string? ImageUrl =>
        string.IsNullOrWhiteSpace(Program.ImageUrl) ? null : Program.ImageUrl;

    public bool HasImage => ImageUrl != null;
    public string BadgeLabel { get; }
    public string BadgeColor { get; }
    public string BadgeBackground { get; }
    public PackIconKind Icon { get; }
    public string RewardText { get; }
    public string PointsText { get; }
    public string StubMeta { get; }

    [ObservableProperty]
    private bool _isAvailable;

    [ObservableProperty]
    private bool _isToggling;
}
