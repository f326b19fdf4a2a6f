/*
 * Holds one row of choosable display data that is set once in the constructor, plus two flags that
 * can change and notify bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.ViewModels.DialogViewModels
{
    public partial class ArrangeShipmentRow : ObservableObject
    {
        public ArrangeShipmentRow(
            string group,
            string value,
            PackIconKind icon,
            string title,
            string? description = null,
            string? tag = null)
        {
            Group = group;
            Value = value;
            Icon = icon;
            Title = title;
            Description = description;
            Tag = tag;
        }

        public string Group { get; }
        public string Value { get; }
        public PackIconKind Icon { get; }
        public string Title { get; }
        public string? Description { get; }
        public string? Tag { get; }

        /// <summary>
        /// Null, empty or whitespace-only text all count as absent, so a description of only spaces
        /// gives false.
        /// </summary>
        public bool HasDescription => !string.IsNullOrWhiteSpace(Description);
        public bool HasTag => !string.IsNullOrWhiteSpace(Tag);

        /// <summary>
        /// The toolkit generates IsSelectable and IsSelected from these fields, and setting either
        /// raises a property-change notification.
        /// </summary>
        [ObservableProperty]
        private bool isSelectable;

        [ObservableProperty]
        private bool isSelected;
    }
}
