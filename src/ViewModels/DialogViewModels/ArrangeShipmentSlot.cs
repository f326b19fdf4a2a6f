/*
 * Holds one slot with two text lines, an optional badge and an availability flag, all fixed at
 * construction; only the selection state changes afterwards, with change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralvelia.ViewModels.DialogViewModels
{
    public partial class ArrangeShipmentSlot : ObservableObject
    {
        public ArrangeShipmentSlot(
            string group,
            string value,
            string top,
            string bottom,
            string? badge = null,
            bool isAvailable = true)
        {
            Group = group;
            Value = value;
            Top = top;
            Bottom = bottom;
            Badge = badge;
            IsAvailable = isAvailable;
        }

        public string Group { get; }
        public string Value { get; }
        public string Top { get; }
        public string Bottom { get; }
        public string? Badge { get; }

        /// <summary>
        /// Badge text that is only whitespace counts as no badge.
        /// </summary>
        public bool HasBadge => !string.IsNullOrWhiteSpace(Badge);
        public bool IsAvailable { get; }

        /// <summary>
        /// The toolkit generates IsSelected, which notifies on change.
        /// </summary>
        [ObservableProperty]
        private bool isSelected;
    }
}
