/*
 * Display row for a ranked sold item that formats its share and flags top-three and past-tenth
 * ranks.
 */
using System.Globalization;

namespace Ralvelia.ViewModels.DrawerViewModels;

public class SoldItemRow
{
    public int Rank { get; init; }
    public string Name { get; init; } = string.Empty;
    public string CountText { get; init; } = "0";
    public double SharePercent { get; init; }

    /// <summary>
    /// Exactly zero prints as "0%" and 12.34 as "12.3%"; a value such as 0.04 prints as "&lt;0.1%".
    /// </summary>
    public string ShareText => SharePercent is >= 0.1 or 0d
        ? SharePercent.ToString("0.#", CultureInfo.InvariantCulture) + "%"
        : "<0.1%";

    public int TopRank => Rank <= 3 ? Rank : 0;

    public bool IsTop => TopRank > 0;

    public bool IsMuted => Rank > 10;
}
