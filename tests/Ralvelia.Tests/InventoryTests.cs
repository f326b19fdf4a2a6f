/*
 * Exercises InventoryService against the test server and the inventory page view models on their
 * own. Each service test seeds routes with Server.Seed, calls the service with the fixed token
 * from SignedIn, then reads back what was sent through Server.Last and Body, so both the request
 * shape and the parsing of the reply are pinned. Work that finishes in the background is awaited
 * with Until. View models whose constructors need WPF are made with
 * RuntimeHelpers.GetUninitializedObject, and only the fields their tested rules read are set,
 * through reflection where private.
 */
using System.Text.Json.Nodes;
using Ralvelia.Models;
using Ralvelia.Models.Inventory;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.ViewModels.DialogViewModels;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Tests;

/// <summary>
/// Tests in the "backend" xUnit collection run one at a time, since they share Server, its recorded
/// requests and static settings such as AppConfig.
/// </summary>
[Collection("backend")]
public class InventoryTests : BackendTest
{
    /// <summary>
    /// The fixed token must come back as the Authorization header "Bearer tok".
    /// </summary>
    private sealed class SignedIn : IAuthService
    {
        public Task<string> GetTokenAsync() => Task.FromResult("tok");
    }

    // Built after the base constructor has pointed AppConfig's URLs at the stand-in.
    private readonly InventoryService _inventory;

    public InventoryTests() => _inventory = new(new SignedIn());

    /// <summary>
    /// Polls done every 20 ms until it holds or ms milliseconds pass, then asserts it, so a
    /// condition that never comes fails the test at the deadline instead of hanging it.
    /// </summary>
    private static async Task Until(Func<bool> done, int ms = 8000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done() && DateTime.UtcNow < end) await Task.Delay(20);
        Assert.True(done());
    }

    /// <summary>
    /// Parses a recorded request's body as JSON; a null request throws on reading Body.
    /// </summary>
    private static JsonNode Body(Backend.RecordedRequest? r) => JsonNode.Parse(r!.Body)!;

    [Fact]
    public async Task Stock_take_reads_the_last_one_in_utc_polls_the_sales_report_then_deducts_and_undoes()
    {
        // The 30-day cut-off compares this date with UtcNow, so it must come back as UTC.
        Server.Seed("GET", "/resto_inventory_report/v1/last_tracking_inventory_date_time/*", 200, "\"2024-05-01T03:00:00Z\"");
        // The sales report comes back still CREATED; the summary call below must pass its id and
        // that status on.
        Server.Seed("GET", "/resto_inventory_report/v1/report_sales_from_last_tracking_V2/*",
            new { id = 7, fromDate = "2024-05-01T00:00:00", toDate = "2024-05-08T00:00:00", status = "CREATED" });
        // The summary marks the same report COMPLETED and holds one impact row whose rawIngredient
        // flag must land in IsRawIngredient.
        Server.Seed("POST", "/resto_inventory_report/v1/get_report_summary_with_inventory/*", new
        {
            reportSales = new { id = 7, status = "COMPLETED" },
            reportItems = new[] { new { itemName = "Phở", sellCount = 3 } },
            reportImpactInventorySummary = new[] { new { inventoryId = 1, inventoryName = "Bò", rawIngredient = true, afterReducedInventoryQuantityTheory = 2.5 } }
        });
        Server.Seed("POST", "/resto_inventory_report/v1/deduct_inventory_track_history/*", new { success = true });
        Server.Seed("GET", "/resto_inventory_report/v1/reverse_inventory_deduction/*", new { success = true, message = "ok" });

        // The calls run in the page's order: the sales report feeds the summary request, and both
        // the report and the summary's impact rows feed the deduction.
        var last = await _inventory.GetLastTrackingInventoryDateTimeAsync();
        var sales = await _inventory.GetReportSalesFromLastTrackingAsync();
        var summary = await _inventory.GetReportSummaryWithInventoryAsync(sales!);
        var deducted = await _inventory.DeductInventoryTrackHistoryAsync(new DeductInventoryRequest
        {
            ReportSalesDto = sales,
            InventoryImpactSummary = summary!.ReportImpactInventorySummary
        });
        var undone = await _inventory.ReverseInventoryDeductionAsync();

        // The trailing Z makes this 03:00 UTC; Kind is checked separately because DateTime
        // equality compares ticks and ignores Kind.
        Assert.Equal(new DateTime(2024, 5, 1, 3, 0, 0, DateTimeKind.Utc), last);
        Assert.Equal(DateTimeKind.Utc, last!.Value.Kind);
        Assert.Equal("Bearer tok", Server.Last("GET", "last_tracking_inventory_date_time")!.Headers["Authorization"]);
        var poll = Body(Server.Last("POST", "get_report_summary_with_inventory"));
        // The poll names the report by reportSalesId and repeats its status as last seen, here 7
        // and CREATED.
        Assert.Equal(7, (int)poll["reportSalesId"]!);
        Assert.Equal("CREATED", (string)poll["status"]!);
        Assert.Equal("COMPLETED", summary.ReportSales.Status);
        Assert.True(summary.ReportImpactInventorySummary[0].IsRawIngredient);
        var deduct = Body(Server.Last("POST", "deduct_inventory_track_history"));
        // The deduction nests the whole sales report under reportSalesDto and the impact rows
        // under inventoryImpactSummary, in camel case.
        Assert.Equal(7, (int)deduct["reportSalesDto"]!["id"]!);
        Assert.Equal("Bò", (string)deduct["inventoryImpactSummary"]![0]!["inventoryName"]!);
        // Both results come from the success field of the replies; the reverse call is a GET with
        // no body.
        Assert.True(deducted!.Success && undone!.Success);
    }

    [Fact]
    public async Task A_partial_disposal_travels_with_the_deduction_and_the_dialog_refuses_bad_values()
    {
        Server.Seed("POST", "/resto_inventory_report/v1/deduct_inventory_track_history/*", new { success = true });
        var item = new ReportImpactInventorySummary { InventoryId = 4, InventoryName = "Sữa", ReducedInventoryUnit = "l" };
        item.ActualQuantityInput = "10";
        // The dialog gets the item's current quantity, 10, as the amount a partial disposal is
        // checked against: 12 is refused below and 3 accepted.
        var vm = new DisposalDialogVM(item, item.BaseActualQuantity);

        // The commands take option objects from ModeOptions and ReasonOptions, not bare enum
        // values, so each is looked up with Single.
        vm.SelectModeCommand.Execute(vm.ModeOptions.Single(o => o.Mode == DisposalMode.Partial));
        vm.QuantityText = "12";
        vm.SelectReasonCommand.Execute(vm.ReasonOptions.Single(o => o.Value == InventoryDisposal.Reason.OTHER));
        // Both errors appear from one TrySave: 12 exceeds the 10 on hand, and OTHER is chosen with
        // no reason text ever set.
        Assert.False(vm.TrySave());
        Assert.NotNull(vm.QuantityError);
        Assert.NotNull(vm.ReasonError);

        vm.QuantityText = "3";
        vm.SelectReasonCommand.Execute(vm.ReasonOptions.Single(o => o.Value == InventoryDisposal.Reason.DAMAGED));
        Assert.True(vm.TrySave());
        // ApplyDisposal copies the dialog's results onto the item: Partial with 3 leaves 10 − 3 =
        // 7 as the actual quantity and 3 as DisposeQuantity with reason type DAMAGED.
        ChiTietKiemKhoPageVM.ApplyDisposal(item, vm.Mode, vm.ResultDisposeQuantity, vm.ResultReasonType, vm.ResultReason);
        // Only the edited row is sent, with no sales report.
        await _inventory.DeductInventoryTrackHistoryAsync(new DeductInventoryRequest { InventoryImpactSummary = [item] });

        Assert.Equal("7", item.ActualQuantityInput);
        var sent = Body(Server.Last("POST", "deduct_inventory_track_history"))["inventoryImpactSummary"]![0]!;
        Assert.Equal(3, (double)sent["disposeQuantity"]!);
        Assert.Equal("DAMAGED", (string)sent["disposeReasonType"]!);
        // A partial disposal leaves allowDiscardRedundantQuantity false.
        Assert.False((bool)sent["allowDiscardRedundantQuantity"]!);

        // All mode takes no quantity or reason: it sets AllowDiscardRedundantQuantity, clears
        // DisposeQuantity and puts 10 back in place of the earlier 7.
        ChiTietKiemKhoPageVM.ApplyDisposal(item, DisposalMode.All, null, null, null);
        Assert.True(item.AllowDiscardRedundantQuantity);
        Assert.Null(item.DisposeQuantity);
        Assert.Equal("10", item.ActualQuantityInput);
    }

    [Fact]
    public async Task History_asks_for_a_page_of_one_kind_and_the_orders_on_the_admin_route()
    {
        Server.Seed("POST", "/resto_inventory_report/v1/inventory_deduction_history/*",
            new { content = new[] { new { inventoryName = "Bò", reducedInventoryQuantity = 1.5 } }, totalElements = 31, totalPages = 3 });
        Server.Seed("POST", "/admin_inventory_report/v1/inventory_merchant_order_deduction_history/*",
            new { content = Array.Empty<object>(), totalElements = 0, totalPages = 0 });
        // The criteria travel in the JSON body and the paging in the query string.
        var criteria = new InventoryDeductionHistoryCriteria { IsConversion = true, FromDate = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc) };

        // Page 2 of 15 rows must appear in the query exactly as page=2&limit=15.
        var page = await _inventory.GetInventoryDeductionHistoryAsync(criteria, 2, 15);
        // Merchant-order history posts to the admin_inventory_report route; an empty page still
        // gives a non-null result.
        var orders = await _inventory.GetInventoryMerchantOrderDeductionHistoryAsync(new InventoryMerchantOrderDeductionHistoryCriteria(), 0, 15);

        var sent = Server.Last("POST", "inventory_deduction_history")!;
        Assert.Equal("page=2&limit=15", sent.Query);
        Assert.True((bool)Body(sent)["isConversion"]!);
        Assert.Equal(3, page!.TotalPages);
        // The reply's reducedInventoryQuantity is read into DeductedQuantity, so the JSON and
        // property names differ.
        Assert.Equal(1.5, page.Content![0].DeductedQuantity);
        Assert.NotNull(orders);
    }

    [Fact]
    public async Task Stock_list_loads_the_chosen_kind_and_a_failed_load_gives_no_list()
    {
        Server.Seed("GET", "/resto_inventory_mgnt/v1/resto_inventory_conversion_items/*", new[] { new { id = 45, name = "Cà phê", price = 5000 } });
        Server.Seed("GET", "/resto_inventory_mgnt/v1/resto_inventory_raw_ingredient/*", 500, "{}");

        // The conversion kind is expected on resto_inventory_conversion_items, the only route
        // seeded with data.
        var conversion = await _inventory.GetInventoryItemsAsync("conversion");

        var item = Assert.Single(conversion!);
        Assert.Equal("Cà phê", item.Name);
        Assert.Equal(5000, item.Price);
        // A 500 gives null rather than an empty list, so a caller can tell a failure from no
        // items.
        Assert.Null(await _inventory.GetInventoryItemsAsync("raw"));
    }

    [Fact]
    public async Task Cost_price_loads_the_shop_menu_then_a_channel_menu_by_its_connector()
    {
        Server.Seed("GET", "/api/partner/v2/grab_connectors",
            new[] { new { connectorId = "@@GRAB_BRANCH_2@@", connectorIdx = "g2", connectorName = "Grab" } });
        // The second shop row has a null itemName and is expected to be dropped, leaving one row.
        Server.Seed("POST", "/admin_resto_internal/v1/resto_admin_menu/*",
            new object[] { new { itemName = "Phở", priceInMin = 50000, priceCost = 25000 }, new { itemName = (string?)null, priceInMin = 1 } });
        Server.Seed("POST", "/admin_resto_internal/v1/grab_menu_by_connector/*",
            new[] { new { itemName = "Phở", priceInMin = 60000, priceCost = 30000 }, new { itemName = "Bún", priceInMin = 40000, priceCost = 24000 } });

        // A null connector asks for the shop's own menu on resto_admin_menu; a connector switches
        // to grab_menu_by_connector.
        var shop = await _inventory.GetCostPriceMenuAsync(null);
        var grab = Assert.Single(await _inventory.GetAllConnectorsAsync());
        var channel = await _inventory.GetCostPriceMenuAsync(grab);

        Assert.Equal("Phở", Assert.Single(shop!).ItemName);
        Assert.Equal("GrabFood 2", InventoryService.FormatConnectorName(grab.connectorId));
        // The channel menu is requested by the connector's connectorIdx, g2, not by its
        // connectorId.
        Assert.Equal("g2", (string)Body(Server.Last("POST", "grab_menu_by_connector"))["connectorIdx"]!);
        // Channel rows keep the order the server sent them in.
        Assert.Equal(["Phở", "Bún"], channel!.Select(r => r.ItemName));
    }

    [Fact]
    public async Task Ingredient_search_sends_the_trimmed_keyword_and_links_each_row_to_the_web()
    {
        Server.Seed("POST", "/admin_resto_internal/v1/resto_inventory_search/*", new
        {
            relatedInventory = new[] { new { id = 3, name = "Bò" } },
            relatedGrabMenu = new[] { new { itemName = "Phở bò", connectorIdx = "15" } }
        });

        // The keyword has spaces on both sides; the body's key must be the trimmed bò.
        var rows = await _inventory.SearchInventoryAsync("  bò ");

        Assert.Equal("bò", (string)Body(Server.Last("POST", "resto_inventory_search"))["key"]!);
        // One row per match: relatedInventory rows first, then relatedGrabMenu rows.
        Assert.Equal(2, rows!.Count);
        Assert.Contains("ingredient-manager/?q=", rows[0].DetailUrl);
        // A channel-menu row's link ends with cs=grm- and its connectorIdx, 15 here.
        Assert.EndsWith("&cs=grm-15", rows[1].DetailUrl);
        Assert.Equal("Giá vốn kênh Grab", rows[1].TypeLabel);
    }

    [Fact]
    public async Task Receipts_are_listed_a_page_at_a_time_and_a_status_change_sends_the_actual_quantities_and_the_note()
    {
        Server.Seed("POST", "/resto_inventory_report/v1/inventory_enter_receipt/*",
            new { content = new[] { new { id = 9, enterReceiptStatus = "CREATED", receiptItems = new[] { new { inventoryId = 1, requestingQuantity = 5 } } } }, totalElements = 16, totalPages = 2 });
        Server.Seed("POST", "/resto_inventory_report/v1/update_inventory_enter_receipt/*", 200, "true");

        // Page 1 of 15 rows goes in the query, as for deduction history, and the date range in the
        // body.
        var page = await _inventory.GetEnterReceiptsAsync(new EnterReceiptCriteria { FromDate = DateTime.Today.AddDays(-7), ToDate = DateTime.Today }, 1, 15);
        var receipt = page!.Content[0];

        Assert.Equal("page=1&limit=15", Server.Last("POST", "inventory_enter_receipt")!.Query);
        // enterReceiptStatus arrives as a string and is parsed into
        // RestoInventoryEnterReceiptStatus.
        Assert.Equal(RestoInventoryEnterReceiptStatus.CREATED, receipt.EnterReceiptStatus);
        Assert.Equal(5, receipt.ReceiptItems[0].RequestingQuantity);
        // The receipt is edited in place and sent whole: the new status, the note and each item's
        // ActualQuantity, 4 against the 5 requested.
        receipt.EnterReceiptStatus = RestoInventoryEnterReceiptStatus.APPROVED;
        receipt.Note = "thiếu 1";
        receipt.ReceiptItems[0].ActualQuantity = 4;
        // A reply body of true is read as success.
        Assert.True(await _inventory.UpdateEnterReceiptAsync(receipt));
        var sent = Body(Server.Last("POST", "update_inventory_enter_receipt"));
        Assert.Equal(9, (long)sent["id"]!);
        Assert.Equal("APPROVED", (string)sent["enterReceiptStatus"]!);
        Assert.Equal(4, (double)sent["receiptItems"]![0]!["actualQuantity"]!);
        Assert.Equal("thiếu 1", (string)sent["note"]!);
    }

    [Fact]
    public async Task Suggestions_ask_for_low_stock_only_and_a_receipt_is_created_only_on_a_true_answer()
    {
        Server.Seed("GET", "/resto_inventory_report/v1/suggest_low_inventory_v2/*",
            new { rawIngredients = new[] { new { inventory = new { id = 1, name = "Bò" }, toRefillQuantityActual = 2 } } });
        Server.Seed("POST", "/resto_inventory_report/v1/create_inventory_enter_receipt/*", 200, "false");

        // The returned summary is what CreateInventoryEnterReceiptAsync posts back, with the note
        // added.
        var summary = await _inventory.GetSuggestLowInventoryAsync(onlyLowQuantity: true);
        summary!.Note = "gấp";
        var created = await _inventory.CreateInventoryEnterReceiptAsync(summary);

        Assert.Equal("onlyLowQuantity=true", Server.Last("GET", "suggest_low_inventory_v2")!.Query);
        var sent = Body(Server.Last("POST", "create_inventory_enter_receipt"));
        Assert.Equal(1, (int)sent["rawIngredients"]![0]!["inventory"]!["id"]!);
        Assert.Equal("gấp", (string)sent["note"]!);
        // A reply body of false makes the creation fail even though the HTTP status is 200.
        Assert.False(created);
    }

    [Fact]
    public async Task The_low_stock_listener_reports_a_new_low_inventory_update_only()
    {
        // The node already holds a LOW_INVENTORY entry before listening starts; it is taken as the
        // starting point and not reported.
        Server.SetDb("inventory_notification/5", JsonNode.Parse("{\"type\":\"LOW_INVENTORY\",\"updatedAt\":1,\"lowItemCount\":2}"));
        var seen = new List<int?>();
        using var listener = new FirebaseLowQtyInventoryService();

        // The callback runs off the test thread, so seen is locked both here and wherever it is
        // read.
        listener.StartListening(5, n => { lock (seen) seen.Add(n); });
        // Two reads of the node mean the first read is done; the extra 300 ms gives a late
        // callback time to show before Assert.Empty.
        await Until(() => Server.Requests.Count(r => r.Path.Contains("inventory_notification/5")) >= 2);
        await Task.Delay(300);
        Assert.Empty(seen);

        // An update of another type is ignored even with a newer updatedAt; a LOW_INVENTORY update
        // then reports its lowItemCount, 4. A read may see only the second write, and either way
        // only 4 is expected.
        Server.SetDb("inventory_notification/5", JsonNode.Parse("{\"type\":\"OTHER\",\"updatedAt\":2,\"lowItemCount\":9}"));
        Server.SetDb("inventory_notification/5", JsonNode.Parse("{\"type\":\"LOW_INVENTORY\",\"updatedAt\":3,\"lowItemCount\":4}"));
        await Until(() => { lock (seen) return seen.Count > 0; });

        Assert.Equal([4], seen);
    }

    [Fact]
    public async Task Dish_formula_lists_each_dish_of_the_order_with_its_recipe()
    {
        Server.Seed("POST", "/resto_inventory_mgnt/v1/query_dish_formula/*",
            new[] { new { dishName = "Trà sữa", formulaItems = new[] { new { quantity = 0.5, unit = "kg", inventoryName = "Đường" } } } });
        // The page takes an OrderService, whose formula query posts to query_dish_formula.
        var vm = new DishFormulaPageVM(new OrderService(new SignedIn()));
        // Three lines: Trà sữa has a formula in the reply, Cơm has none, and Phí ship has no
        // quantity.
        var order = new MerchantOrder
        {
            items = [new MerchantOrderItem { name = "Trà sữa", quantity = 2 }, new MerchantOrderItem { name = "Cơm", quantity = 1 }, new MerchantOrderItem { name = "Phí ship" }]
        };

        // LoadFormulas returns before the rows are filled, hence the wait.
        vm.LoadFormulas(new DishFormulaNavigationParameter { SourcePage = "Detail", MerchantOrder = order });
        await Until(() => vm.DishFormulaRows.Count > 0);

        // Two rows, not three: Phí ship gives no row, while Cơm gives a row without a formula.
        Assert.Equal(2, vm.DishFormulaRows.Count);
        // The title joins the line's quantity, 2, and its name.
        Assert.Equal("2 phần x Trà sữa", vm.DishFormulaRows[0].Title);
        // Replace makes the check hold whatever decimal separator the current culture prints for
        // 0.5.
        Assert.Equal("0.5 kg - Đường", Assert.Single(vm.DishFormulaRows[0].FormulaItems).Replace(',', '.'));
        Assert.False(vm.DishFormulaRows[1].HasFormula);
    }

    [Fact]
    public void The_suggestion_page_shows_its_empty_message_once_loading_ends()
    {
        // Its load runs through the WPF dispatcher and its constructor cannot run here; the flag the load clears can.
        var vm = (DeXuatVaTaoPhieuNhapPageVM)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(DeXuatVaTaoPhieuNhapPageVM));
        // IsLoading starts true so that setting it false is a real change, and the handler is
        // attached between the two.
        vm.IsLoading = true;
        var raised = new List<string?>();
        vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        vm.IsLoading = false;

        // Bindings on ShowEmpty only refresh if the IsLoading change also raises a notice for
        // ShowEmpty.
        Assert.Contains(nameof(vm.ShowEmpty), raised);
    }

    // ── Rules held by the pages' view models, made without their WPF page navigator ──

    private static T PageVM<T>() => (T)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(T));

    [Fact]
    public async Task Stock_take_is_refused_once_the_last_one_is_over_30_days_old()
    {
        // No constructor has run, so only what the test sets on the view model exists.
        var vm = PageVM<KiemKhoMainPageVM>();

        // At 29 days the command goes on towards the stock-take page and fails there;
        // Record.ExceptionAsync absorbs that so the flag can still be checked.
        vm.LastTrackingDateTime = DateTime.UtcNow.AddDays(-29);
        // Within 30 days it goes on to open the stock-take page, which needs WPF here.
        await Record.ExceptionAsync(() => vm.StartKiemKeCommand.ExecuteAsync(null));
        Assert.False(vm.ShowWarningNotAllowFetch);

        // At 31 days the command stops before any navigation and sets the warning flag and its
        // message; the 30-day limit lies between the two cases.
        vm.LastTrackingDateTime = DateTime.UtcNow.AddDays(-31);
        await vm.StartKiemKeCommand.ExecuteAsync(null);
        Assert.True(vm.ShowWarningNotAllowFetch);
        Assert.Contains("quá 30 ngày", vm.WarningMessage);
    }

    [Fact]
    public async Task Receipts_are_searched_over_at_most_31_days()
    {
        var vm = PageVM<DanhSachPhieuNhapHangPageVM>();

        // EndDate is set first; setting StartDate then checks the span at once, and 31 days
        // passes.
        vm.EndDate = DateTime.Today;
        vm.StartDate = DateTime.Today.AddDays(-31);
        Assert.False(vm.HasDateError);
        // At 32 days the search sets the error and sends nothing, as the empty Server.Requests
        // shows.
        vm.StartDate = DateTime.Today.AddDays(-32);
        await vm.SearchCommand.ExecuteAsync(null);

        Assert.Equal((true, "Khoảng cách không quá 31 ngày"), (vm.HasDateError, vm.DateErrorMessage));
        Assert.Empty(Server.Requests);
    }

    [Fact]
    public void A_saved_draft_is_offered_for_24_hours_and_an_invalid_entry_is_not_saved()
    {
        var vm = PageVM<DeXuatVaTaoPhieuNhapPageVM>();
        // The skipped constructor would have filled these three read-only lists, so their backing
        // fields get empty collections by reflection.
        foreach (var list in new[] { "RawIngredients", "ConversionItems", "CookConversions" })
            typeof(DeXuatVaTaoPhieuNhapPageVM).GetField($"<{list}>k__BackingField", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .SetValue(vm, new System.Collections.ObjectModel.ObservableCollection<LowInventorySuggestionDto>());
        // 1,5x does not parse as a quantity; 1,5 with a comma does.
        var item = new LowInventorySuggestionDto { Inventory = new RestoInventory { Id = 1 }, ActualQuantityInput = "1,5x" };
        vm.RawIngredients.Add(item);
        vm.Note = "nháp";

        // SaveTempData gives false while any entry fails to parse and true once all parse.
        Assert.False(vm.SaveTempData());
        item.ActualQuantityInput = "1,5";
        Assert.True(vm.SaveTempData());

        // The draft saved now is still offered 23 hours later but not 25.
        Assert.True(DeXuatVaTaoPhieuNhapPageVM.HasTempDataToOffer(DateTime.Now.AddHours(23)));
        Assert.False(DeXuatVaTaoPhieuNhapPageVM.HasTempDataToOffer(DateTime.Now.AddHours(25)));
    }

    [Fact]
    public async Task The_cost_price_menu_of_a_channel_left_while_loading_does_not_replace_the_chosen_ones()
    {
        // The semaphore holds back the shop-menu reply, whose handler waits on it for up to 5 s,
        // so the channel menu can arrive first.
        using var onsiteAnswers = new SemaphoreSlim(0);
        Server.Seed("GET", "/api/partner/v2/grab_connectors", new[] { new { connectorId = "@@GRAB_BRANCH_3@@" } });
        Server.SeedHandler("POST", "/admin_resto_internal/v1/resto_admin_menu/*", _ =>
        {
            onsiteAnswers.Wait(5000);
            return (200, """[{"itemName":"Cà phê tại quán","priceInMin":20000,"priceCost":5000}]""");
        });
        Server.Seed("POST", "/admin_resto_internal/v1/grab_menu_by_connector/*", 200, """[{"itemName":"Cà phê Grab","priceInMin":25000,"priceCost":5000}]""");
        // Its constructor needs WPF here; the view model is made without it and given what the page uses.
        var vm = PageVM<GiaVonPageVM>();
        void Set(string field, object value) =>
            typeof(GiaVonPageVM).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(vm, value);
        // Each private field the skipped constructor would set gets an empty value, and
        // _inventoryService points the page at this test's service.
        Set("_inventoryService", _inventory);
        Set("_allItems", new List<RestoAdminMenu>());
        Set("_filteredItems", new List<RestoAdminMenu>());
        Set("_menuCache", new Dictionary<string, List<RestoAdminMenu>>());
        Set("searchText", "");
        Set("pageItems", new System.Collections.ObjectModel.ObservableCollection<RestoAdminMenu>());
        Set("pageNumbers", new System.Collections.ObjectModel.ObservableCollection<PageNumberItem>());
        Set("connectorOptions", new System.Collections.ObjectModel.ObservableCollection<ConnectorOption>());

        // LoadAsync is started but not awaited, since it waits on the held shop-menu reply.
        var load = vm.LoadAsync();
        // Two options: the seeded connector at index 1 and one before it.
        await Until(() => vm.ConnectorOptions.Count == 2);
        // The channel menu loads while the shop menu is still pending; one row in PageItems means
        // it is shown.
        vm.SelectedConnector = vm.ConnectorOptions[1];
        await Until(() => vm.PageItems.Count == 1);
        // Releasing the shop reply lets the older load finish last; the page must still show the
        // channel rows.
        onsiteAnswers.Release();
        await load;

        Assert.Equal(new[] { "Cà phê Grab" }, vm.PageItems.Select(i => i.ItemName));
        // The ratio comes from the channel row, cost 5000 over price 25000 = 20.00%; the shop row
        // would give 5000/20000 = 25.00%.
        Assert.Equal("20.00%", vm.AverageCostRatioLabel);
    }
}
