/*
 * Groups a category with its dishes; a null category shows a fixed fallback chip name, and the
 * display name appends the dish count.
 */
namespace Ralvelia.Models
{
    public class RestoCategoryDishes
    {
        public RestoCategory? restoCategory { get; set; }
        public List<RestoDish> restoDishes { get; set; } = [];
        public string ChipName => restoCategory?.name ?? "Chưa nhóm";
        public string DisplayName => $"{ChipName} ({restoDishes.Count})";
        public bool HasDishes => restoDishes.Count > 0;
        public bool expanded { get; set; } = true;
    }
}
