/*
 * Fetches a CRM analysis for one customer phone number and turns it into display strings and
 * collections for a detail page. LoadCustomerAnalysis stores the phone and starts
 * FetchCustomerAnalysisAsync without awaiting it, and Retry runs the same fetch again with the
 * stored phone. On success PopulateData fills customer info, order stats, distance stats, up to 20
 * dish and discount rows, and an order history grouped by day with the newest first. On failure
 * the analyzing state stays visible. History items keep a best-effort deserialized order so
 * ViewOrder can open the Detail page, and OpenLoyalty builds a wallet panel for the same phone.
 */
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.ViewModels.PageViewModels.Crm;
using Ralvelia.Config;
using Ralvelia.State;
using Ralvelia.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralvelia.ViewModels.PageViewModels;

/// <summary>
/// CustomerAnalysisPageVM - ViewModel for Customer Analysis Detail page
/// </summary>
public partial class CustomerAnalysisPageVM : ObservableObject {
    private readonly IOrderService _orderService;
    private readonly IPageNavigationService _navigationService;

    /// <summary>
    /// Computed from the global feature state on every read; nothing in this class raises a change
    /// notification for it.
    /// </summary>
    public bool ShowLoyaltyButton => FeatureState.Instance.AllowCrmFeature;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private bool showContent;

    [ObservableProperty]
    private bool hasDishesAnalysis;

    [ObservableProperty]
    private bool hasDiscountAnalysis;

    [ObservableProperty]
    private bool hasDistanceStats;

    [ObservableProperty]
    private bool hasOrderHistory;

    // Loyalty wallet panel state
    [ObservableProperty]
    private bool isLoyaltyOpen;

    [ObservableProperty]
    private LoyaltyWalletPanelVM? loyaltyPanel;

    [RelayCommand]
    private void OpenLoyalty() {
        // The CRM service is resolved at click time instead of being injected. If there is no
        // provider or service, or no phone has been loaded yet, the command does nothing.
        var crmMgmt = App.ServiceProvider?.GetService(typeof(ICrmManagementService)) as ICrmManagementService;
        if (crmMgmt == null || string.IsNullOrWhiteSpace(_phoneCustomer)) return;
        // "-" is the placeholder PopulateData uses when the name is missing, so the panel gets
        // null instead of that placeholder.
        var nameCustomer = CustomerName == "-" ? null : CustomerName;
        var panelVm = new LoyaltyWalletPanelVM(crmMgmt, _phoneCustomer, nameCustomer);
        // The panel is assigned and shown before Reload is called, so the view is bound to the
        // same instance whose data is then loaded.
        LoyaltyPanel = panelVm;
        IsLoyaltyOpen = true;
        panelVm.Reload();
    }

    [RelayCommand]
    private void CloseLoyalty() {
        // The panel instance is discarded, so reopening always creates a fresh one.
        IsLoyaltyOpen = false;
        LoyaltyPanel = null;
    }

    // Loading state
    private string _phoneCustomer = string.Empty;
    /// <summary>
    /// Starts true so the page shows the analyzing state until a fetch succeeds.
    /// </summary>
    [ObservableProperty]
    private bool showAnalyzingState = true;

    // Customer info
    [ObservableProperty]
    private string customerName = "-";

    [ObservableProperty]
    private string customerPhone = "-";

    [ObservableProperty]
    private string customerAddress = "-";

    [ObservableProperty]
    private string orderCount = "0";

    // Order stats (card-based display)
    [ObservableProperty]
    private string maxOrderAmountDisplay = "0đ";

    [ObservableProperty]
    private string avgOrderAmountDisplay = "0đ";

    [ObservableProperty]
    private string minOrderAmountDisplay = "0đ";

    [ObservableProperty]
    private string completeOrderCountDisplay = "0";

    [ObservableProperty]
    private string cancelledOrderCountDisplay = "0";

    [ObservableProperty]
    private string totalOrderCountDisplay = "0";

    // Dishes analysis
    [ObservableProperty]
    private ObservableCollection<DishAnalysisRow> dishesAnalysisDisplay = new();

    // Discount analysis
    [ObservableProperty]
    private ObservableCollection<DiscountAnalysisRow> discountAnalysisDisplay = new();

    // Distance stats
    [ObservableProperty]
    private string distanceMin = "-";

    [ObservableProperty]
    private string distanceMax = "-";

    [ObservableProperty]
    private string distanceAvg = "-";

    // Order history
    [ObservableProperty]
    private ObservableCollection<OrderHistoryDayGroup> orderHistoryDisplay = new();

    public CustomerAnalysisPageVM(IOrderService orderService, IPageNavigationService navigationService) {
        _orderService = orderService;
        _navigationService = navigationService;
    }

    /// <summary>
    /// Load customer analysis data and update UI
    /// </summary>
    public void LoadCustomerAnalysis(string phoneCustomer) {
        // The phone must be stored first because both the fetch and OpenLoyalty read the field.
        // The fetch is not awaited, and its own catch handles failures.
        _phoneCustomer = phoneCustomer;
        _ = FetchCustomerAnalysisAsync();
    }

    [RelayCommand]
    private async Task Retry() {
        // Reuses the last phone passed to LoadCustomerAnalysis. With none stored, the fetch
        // returns at once.
        await FetchCustomerAnalysisAsync();
    }

    /// <summary>
    /// Private method to fetch customer analysis from API and populate UI
    /// </summary>
    private async Task FetchCustomerAnalysisAsync() {
        if (string.IsNullOrWhiteSpace(_phoneCustomer))
            return;

        // Content is hidden during every fetch, including retries, until new data has been
        // populated.
        IsLoading = true;
        ShowAnalyzingState = true;
        ShowContent = false;

        try {
            var token = GlobalCurrentUserState.Instance.User?.JwtToken;
            // An empty token returns from inside the try, so finally still clears IsLoading while
            // the analyzing state stays shown.
            if (string.IsNullOrEmpty(token))
                return;

            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
            var dataJson = new { phoneCustomer = _phoneCustomer };
            var encryptedPlaintext = Helper.getEncryptedPlaintext();
            // The path ends with a value from Helper.getEncryptedPlaintext, computed on each
            // request.
            var url = AppConfig.ServerC2BaseUrl + "/crm_mgnt/v1/analyze_customer_from_phone/" + encryptedPlaintext;
            // The phone is sent in the JSON body as a single phoneCustomer property, with the
            // bearer token in the Authorization header.
            var response = await ApiClient.PostAsync<object, CrmCustomerAnalysisDto>(
                url, dataJson, headers);

            if (response.Success && response.Data != null)
            {
                // Data is filled before the visibility flags flip, so the content never appears
                // with stale or empty values.
                PopulateData(response.Data);
                ShowAnalyzingState = false;
                ShowContent = true;
            }
            else
            {
                ShowAnalyzingState = true;
                ShowContent = false;
            }
        }
        catch (Exception)
        {
            // Any exception, including one thrown partway through PopulateData, shows the
            // analyzing state. Fields set before the throw keep their new values.
            ShowAnalyzingState = true;
            ShowContent = false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Populate all UI data from API response
    /// </summary>
    private void PopulateData(CrmCustomerAnalysisDto data) {
        // Customer info
        CustomerName = data.customerSummary?.customerDetails?.name ?? "-";
        CustomerPhone = data.customerSummary?.customerPhone ?? "-";
        CustomerAddress = data.customerSummary?.customerDetails?.defaultAddress ?? "-";
        // OrderCount and TotalOrderCountDisplay come from different summary fields (orderCount and
        // totalOrdersCount), so they can differ.
        OrderCount = (data.customerSummary?.orderCount ?? 0).ToString();

        // Order stats - card-based display
        MaxOrderAmountDisplay = $"{FormatCurrency(data.maxOrderAmount)}đ";
        // The average is rounded to a whole number before formatting. Math.Round on a decimal
        // rounds halves to even, so 125000.5 becomes 125000 and then "125,000đ" under an en-US
        // culture.
        AvgOrderAmountDisplay = $"{FormatCurrency(Math.Round(data.avgOrderAmount))}đ";
        MinOrderAmountDisplay = $"{FormatCurrency(data.minOrderAmount)}đ";
        CompleteOrderCountDisplay = data.completeOrderCount.ToString();
        CancelledOrderCountDisplay = data.cancelledOrderCount.ToString();
        TotalOrderCountDisplay = (data.customerSummary?.totalOrdersCount ?? 0).ToString();

        // Distance stats
        if (data.distanceToMerchants is not null && data.distanceToMerchants.Count > 0) {
            HasDistanceStats = true;
            var distances = data.distanceToMerchants;
            // "0.##" prints at most two decimals, so 3.456 gives "3.46 km" and 2 gives "2 km". The
            // decimal separator follows the current culture.
            DistanceMin = $"{distances.Min():0.##} km";
            DistanceMax = $"{distances.Max():0.##} km";
            DistanceAvg = $"{distances.Average():0.##} km";
        } else {
            // The previous distance strings are left in place; only the flag changes.
            HasDistanceStats = false;
        }

        // Dishes analysis
        DishesAnalysisDisplay.Clear();
        if (data.dishesAnalysis is not null && data.dishesAnalysis.Count > 0) {
            HasDishesAnalysis = true;
            // Only the first 20 entries are shown, in the order the server sent them.
            foreach (var dish in data.dishesAnalysis.Take(20)) {
                DishesAnalysisDisplay.Add(new DishAnalysisRow {
                    DishName = dish.dishName ?? "",
                    DishCount = dish.dishCount.ToString(),
                    DishPriceDisplay = $"{FormatCurrency(dish.dishPrice)}đ"
                });
            }
        } else {
            HasDishesAnalysis = false;
        }

        // Discount analysis
        DiscountAnalysisDisplay.Clear();
        if (data.discountAnalysis is not null && data.discountAnalysis.Count > 0) {
            HasDiscountAnalysis = true;
            // Discount amounts are shown as negatives by prefixing a minus sign to the formatted
            // value.
            foreach (var discount in data.discountAnalysis.Take(20)) {
                DiscountAnalysisDisplay.Add(new DiscountAnalysisRow {
                    DiscountName = discount.discountName ?? "",
                    DiscountCount = discount.discountCount.ToString(),
                    DiscountPriceDisplay = $"-{FormatCurrency(discount.discountPrice)}đ"
                });
            }
        } else {
            HasDiscountAnalysis = false;
        }

        // Order history
        OrderHistoryDisplay.Clear();
        if (data.relatedMerchantOrders is not null && data.relatedMerchantOrders.Count > 0) {
            HasOrderHistory = true;

            // Parse relatedMerchantOrders from raw JSON elements
            var dayGroups = new Dictionary<string, List<OrderHistoryItem>>();
            foreach (var kvp in data.relatedMerchantOrders) {
                var dateKey = kvp.Key; // "2025-04-16"
                // Keys that parse as dates are rewritten as dd/MM/yyyy, and keys that do not parse
                // are kept as they are. Two keys that parse to the same day merge into one group.
                var displayDate = DateTime.TryParse(dateKey, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate)
                    ? parsedDate.ToString("dd/MM/yyyy")
                    : dateKey;

                // A group is created even if none of its items parse, so a day can appear with an
                // order count of "0".
                if (!dayGroups.ContainsKey(displayDate))
                    dayGroups[displayDate] = new List<OrderHistoryItem>();

                foreach (var elem in kvp.Value) {
                    // Items that fail to parse come back as null and are skipped instead of
                    // stopping the whole history.
                    var item = ParseOrderHistoryItem(elem);
                    if (item != null) {
                        dayGroups[displayDate].Add(item);
                    }
                }
            }

            // Sort by date descending (most recent first)
            var sortedGroups = dayGroups.Keys
                .OrderByDescending(d => DateTime.TryParseExact(d, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : DateTime.MinValue)
                .ToList();

            // Sorting parses each key back from dd/MM/yyyy. Keys kept raw fail that parse and sort
            // as DateTime.MinValue, which puts them last.
            foreach (var date in sortedGroups) {
                // Orders within a day keep the order they had in the response.
                var group = new OrderHistoryDayGroup {
                    Date = date,
                    OrderCount = dayGroups[date].Count.ToString(),
                    Orders = new ObservableCollection<OrderHistoryItem>(dayGroups[date])
                };
                OrderHistoryDisplay.Add(group);
            }
        } else {
            HasOrderHistory = false;
        }
    }

    /// <summary>
    /// Parse a raw JSON element into an OrderHistoryItem
    /// </summary>
    private static OrderHistoryItem? ParseOrderHistoryItem(JsonElement elem) {
        try {
            // A missing property or a JSON null gives "" (or "0" for connectorIdx). A non-string
            // value such as a number makes GetString throw, and the outer catch then drops the
            // whole item.
            var orderId = elem.TryGetProperty("orderId", out var oid) ? oid.GetString() ?? "" : "";
            var displayOrderId = elem.TryGetProperty("displayOrderId", out var doid) ? doid.GetString() ?? "" : "";
            var orderSource = elem.TryGetProperty("orderSource", out var osrc) ? osrc.GetString() ?? "" : "";
            var orderTimeStr = elem.TryGetProperty("orderTime", out var otime) ? otime.GetString() ?? "" : "";
            var connectorIdx = elem.TryGetProperty("connectorIdx", out var ci) ? ci.GetString() ?? "0" : "0";

            var timeDisplay = "--:--";
            // An unparseable or empty order time is shown as "--:--".
            if (DateTime.TryParse(orderTimeStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedTime))
                timeDisplay = parsedTime.ToString("HH:mm");

            // Deserialize the full order best-effort for ViewOrder navigation.
            MerchantOrder? fullOrder = null;
            try {
                // A failed full deserialization is swallowed so the item is still listed.
                // FullOrder then stays null and ViewOrder builds a minimal order instead.
                fullOrder = JsonSerializer.Deserialize<MerchantOrder>(elem.GetRawText(), _jsonOptions);
            } catch { }

            return new OrderHistoryItem {
                OrderId = orderId,
                DisplayOrderId = displayOrderId,
                OrderSource = orderSource,
                OrderSourceDisplay = GetOrderSourceName(orderSource),
                TimeDisplay = timeDisplay,
                ConnectorIdx = connectorIdx,
                FullOrder = fullOrder
            };
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Static and shared by all parses. Matching is case-insensitive, and enums are read from their
    /// string names.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    [RelayCommand]
    private void ViewOrder(OrderHistoryItem? item) {
        // Items without an OrderId cannot be opened, and the command quietly ignores them.
        if (item is null || _navigationService is null || string.IsNullOrEmpty(item.OrderId)) return;

        // Prefers the fully deserialized order; the fallback carries only id, display id, source
        // and connector index, and an unknown source string maps to COMMON.
        var order = item.FullOrder ?? new MerchantOrder
        {
            orderId = item.OrderId,
            displayOrderId = item.DisplayOrderId,
            orderSource = Enum.TryParse<Models.Enum.MerchantOrderSource>(item.OrderSource, out var src) ? src : Models.Enum.MerchantOrderSource.COMMON,
            connectorIdx = item.ConnectorIdx
        };

        // SourcePage tells the Detail page which page it was opened from.
        var param = new DetailNavigationParameter
        {
            SourcePage = "CustomerAnalysisDetail",
            MerchantOrder = order
        };
        // Detail receives the order object itself and is not passed an id to look up.
        _navigationService.NavigateTo<Detail, DetailNavigationParameter>(param);
    }

    /// <summary>
    /// Known source codes map to display names, and any other code is shown as it is.
    /// </summary>
    private static string GetOrderSourceName(string source) => source switch
    {
        "GRAB" => "GrabFood",
        "SPF" => "ShopeeFood",
        "BEFOOD" => "BeFood",
        "XANH" => "Xanh Ngon",
        "KDLRY" => "DeliveryK",
        "RESTO" => "Tại quán",
        "WEBSITE" => "Website",
        _ => source
    };

    /// <summary>
    /// Whole-number format with group separators from the current culture, so 45000 becomes
    /// "45,000" under en-US.
    /// </summary>
    private static string FormatCurrency(decimal amount) => amount.ToString("#,##0");
}
