/*
 * One tier row in the membership-tier editor. It shows the tier's fixed data and reads and writes
 * the tier's max value through the owning page VM's form, keeping no value of its own. The
 * observable fields Invalid, AutoText and the min texts are filled in by the owner.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MaterialDesignThemes.Wpf;
using Ralvelia.Utils;

namespace Ralvelia.ViewModels.PageViewModels.Crm
{
    /// <summary>Một hàng bậc trong editor — min tự sinh, giá trị gõ được, highlight khi lùi.</summary>
    public sealed partial class CrmTierRowVM : ObservableObject
    {
        private readonly CrmHangThanhVienPageVM _owner;

        public CrmTierRowVM(CrmHangThanhVienPageVM owner, CrmMemberTier tier, bool isLast, string? nextColor)
        {
            _owner = owner;
            Tier = tier;
            IsLast = isLast;
            // The rail segment takes the next tier's colour; when none is given, it falls back to
            // this tier's own colour.
            RailColor = nextColor ?? tier.Color;
            // An icon name that is not a valid PackIconKind falls back to a fixed kind instead of
            // failing.
            Icon = System.Enum.TryParse<PackIconKind>(tier.Icon, out var k) ? k : (PackIconKind)4478;
        }

        public CrmMemberTier Tier { get; }
        public string Name => Tier.Name;
        public string Description => Tier.Description;
        public string Color => Tier.Color;
        public PackIconKind Icon { get; }
        public bool IsLast { get; }
        /// <summary>Màu đoạn đường ray dọc = màu bậc tiếp theo (đỏ khi lùi).</summary>
        public string RailColor { get; }

        [ObservableProperty] private bool invalid;
        [ObservableProperty] private string? autoText;
        [ObservableProperty] private string minText = "0";
        [ObservableProperty] private string minValueText = "0";

        /// <summary>
        /// Tiers without a Field have no editable value, and ValueText is then empty.
        /// </summary>
        public bool HasField => Tier.Field != null;

        public string ValueText
        {
            // Read live from the owner's form, so a change made elsewhere appears only after
            // RaiseValue.
            get => Tier.Field == null
                ? string.Empty
                : CrmFormat.FormatInput(CrmFormat.TierMax(_owner.Form, Tier.Field));
            set
            {
                if (Tier.Field == null) return;
                // The input is reduced to its digits and handed to the owner, which updates the
                // form.
                _owner.SetTierMax(Tier.Field, CrmFormat.ParseDigits(value));
            }
        }

        internal void RaiseValue() => OnPropertyChanged(nameof(ValueText));
    }
}
