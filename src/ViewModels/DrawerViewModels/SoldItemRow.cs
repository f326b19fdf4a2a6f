/*
 * Holds one ranked row of the sold-items list, with display helpers derived from the rank and the
 * share percentage.
 */
using Ralvelia.Models;
using System.Globalization;

namespace Ralvelia.ViewModels.DrawerViewModels
{
    public class SoldItemRow
    {
        public int Rank { get; init; }
        public string Name { get; init; } = string.Empty;
        public string CountText { get; init; } = "0";
        public double SharePercent { get; init; }
        public string ShareText
        {
            get
            {
                // <0.1% bucket instead of rounding tiny shares to 0.0%.
                if (SharePercent < 0.1 && SharePercent != 0)
                    return "<0.1%";
                // Shows at most one decimal: 12.34 gives "12.3%", 12.0 gives "12%", 0 gives "0%".
                return SharePercent.ToString("0.#", CultureInfo.InvariantCulture) + "%";
            }
        }
        /// <summary>
        /// Only ranks 1 to 3 keep their number here; higher ranks map to 0, so IsTop is false for
        /// them.
        /// </summary>
        public int TopRank => Rank <= 3 ? Rank : 0;
        public bool IsTop => TopRank > 0;
        public bool IsMuted => Rank > 10;
    }
}
