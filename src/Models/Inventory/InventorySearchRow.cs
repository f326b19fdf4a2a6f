/*
 * Represents one inventory search hit and derives a Vietnamese type label and a store dashboard
 * link from its Type, Name and RedirectUrl. TypeLabel and GetSearchRedirectInfo switch on the same
 * set of type keys, and an unknown key falls to the ingredient entry in both, so a new type must
 * be added to each.
 */
using System;
using System.Text.Json.Serialization;

namespace Ralvelia.Models.Inventory
{
    public class InventorySearchRow
    {
        public string Name { get; set; } = string.Empty;

        public string Type { get; set; } = string.Empty;

        public string RedirectUrl { get; set; } = string.Empty;

        [JsonIgnore]
        public string TypeLabel => Type switch
        {
            "relatedBefoodMenu" => "Giá vốn kênh Befood",
            "relatedConversion" => "Công thức sơ chế",
            "relatedCookConversion" => "Công thức chế biến",
            "relatedDishFormula" => "Công thức thực đơn",
            "relatedGrabMenu" => "Giá vốn kênh Grab",
            "relatedKDeliveryMenu" => "Giá vốn kênh DeliveryK",
            "relatedRestoAdminMenu" => "Giá vốn tại quán",
            "relatedSpfMenu" => "Giá vốn kênh SPFood",
            "relatedXanhMenu" => "Giá vốn kênh Xanh",
            _ => "Nguyên vật liệu",
        };

        /// <summary>
        /// Builds one of three link shapes from GetSearchRedirectInfo. With an empty param,
        /// RedirectUrl is passed as recipeId; with a param but no cs code, only q is set; otherwise
        /// cs joins the code and RedirectUrl. For example, type "relatedGrabMenu" with Name "Pho"
        /// and RedirectUrl "42" gives the cost-manager path with ?q=Pho&amp;cs=grm-42, and each
        /// value is percent-escaped.
        /// </summary>
        [JsonIgnore]
        public string DetailUrl
        {
            get
            {
                var (path, param, cs) = GetSearchRedirectInfo();
                var url = "https://store.example" + path;

                if (string.IsNullOrEmpty(param))
                    return url + "?recipeId=" + Uri.EscapeDataString(RedirectUrl);

                if (string.IsNullOrEmpty(cs))
                    return url + "?q=" + Uri.EscapeDataString(param);

                var csVal = cs + "-" + RedirectUrl;
                return $"{url}?q={Uri.EscapeDataString(param)}&cs={Uri.EscapeDataString(csVal)}";
            }
        }

        /// <summary>
        /// Types with an empty param are reached by recipe id alone; unknown types go to the
        /// ingredient page and search by Name.
        /// </summary>
        private (string path, string param, string cs) GetSearchRedirectInfo()
        {
            switch (Type)
            {
                case "relatedBefoodMenu":
                    return ("/dashboard/inventory-manager/cost-manager/", Name, "bfm");
                case "relatedConversion":
                    return ("/dashboard/inventory-manager/preparation-manager/", "", "");
                case "relatedCookConversion":
                    return ("/dashboard/inventory-manager/cook-manager/", "", "");
                case "relatedDishFormula":
                    return ("/dashboard/inventory-manager/dish-recipe/", "", "");
                case "relatedGrabMenu":
                    return ("/dashboard/inventory-manager/cost-manager/", Name, "grm");
                case "relatedKDeliveryMenu":
                    return ("/dashboard/inventory-manager/cost-manager/", Name, "kdm");
                case "relatedRestoAdminMenu":
                    return ("/dashboard/inventory-manager/cost-manager/", Name, "ram");
                case "relatedSpfMenu":
                    return ("/dashboard/inventory-manager/cost-manager/", Name, "spm");
                case "relatedXanhMenu":
                    return ("/dashboard/inventory-manager/cost-manager/", Name, "xam");
                default:
                    return ("/dashboard/inventory-manager/ingredient-manager/", Name, "");
            }
        }
    }
}
