/*
 * Tests the dine-in point of sale against the fake backend that BackendTest provides. Each fact
 * first seeds Server with canned answers for the paths it will hit, either fixed bodies or
 * handlers that pick an answer from the request. It then drives DineInService, the dialog view
 * models or the sales-programme helpers, and asserts both on what comes back and on the request
 * bodies that Server recorded. The second class needs no backend: it builds the page view model
 * without its constructor and gives it a proxy service whose calls never answer.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.ViewModels.DialogViewModels;
using Ralvelia.ViewModels.PageViewModels;
using Xunit;

namespace Ralvelia.Tests;

/// <summary>
/// Tại quán POS. TaiQuanPageVM cannot be built without WPF (its constructor takes the page
/// navigation service, whose interface names WPF controls, and starts dispatcher timers), so its
/// jobs are tested through the dialog view models, helpers and dine-in services it runs them with.
/// </summary>
[Collection("backend")]
public class DineInPosTests : BackendTest
{
    /// <summary>
    /// Every service here gets the fixed token "t", so no request needs a real sign-in.
    /// </summary>
    private sealed class Auth : IAuthService { public Task<string> GetTokenAsync() => Task.FromResult("t"); }

    private readonly DineInService DineIn;

    /// <summary>
    /// xUnit creates a new instance of the class for each fact, so each test starts with its own
    /// DineInService.
    /// </summary>
    public DineInPosTests() => DineIn = new DineInService(new Auth());

    /// <summary>
    /// Reads the last POST that Server recorded for the path, so a test can check the fields the
    /// service actually sent.
    /// </summary>
    private JsonElement LastBody(string path) => JsonDocument.Parse(Server.Last("POST", path)!.Body).RootElement;

    private static RestoDish Dish(long id, string name, decimal price) => new() { id = id, name = name, price = price };

    [Fact]
    public async Task The_menu_the_order_to_edit_and_the_dine_in_list_load_from_the_backend()
    {
        // The dish's discountPrice of 27000 is below its price of 30000, and the asserts expect it
        // to be the one shown. The first discount has no isShippingDiscount, so it reads back as
        // null. The surcharge names no tables, and it is still expected to apply to table 5.
        Server.Seed("GET", "/resto_mgnt/v1/order_resto_categories", new
        {
            categoryDishes = new[] { new { restoCategory = new { id = 1, name = "Đồ uống" }, restoDishes = new[] { new { id = 10, name = "Cà phê sữa", price = 30000, discountPrice = 27000 } } } },
            discounts = new object[] { new { id = 3, code = "SALE5" }, new { id = 4, code = "SHIP10", isShippingDiscount = true } },
            tables = new[] { new { id = 5, name = "Bàn 1" } },
            surcharges = new[] { new { id = 8, name = "Phí phục vụ", surchargeType = "BY_PERCENT", amount = 10 } },
            isTurnOnShift = true,
        });
        Server.Seed("GET", "/resto_mgnt/v1/resto_order/A1", new { id = 7, orderId = "A1", restoTableId = 5, restoOrderDishes = new[] { new { dishId = 10, name = "Cà phê sữa", quantity = 2 } } });
        // The trailing * lets the list request match whatever follows in its path.
        Server.Seed("POST", "/api/v1/resto_accepted_orders_v2/*", new[] { new { orderId = "B1", displayOrderId = "TQ-001", serviceType = "Bàn 1", orderSource = "RESTO" } });

        var menu = (await DineIn.GetMenuAsync())!;
        var order = (await DineIn.GetRestoOrderAsync("A1"))!;
        var list = (await DineIn.GetDonHangTaiQuanAsync())!;

        // The category's display name carries its dish count: one dish gives "(1)".
        Assert.Equal("Đồ uống (1)", Assert.Single(menu.categoryDishes).DisplayName);
        Assert.Equal(27000m, menu.categoryDishes[0].restoDishes[0].DisplayPrice);
        Assert.Equal(new bool?[] { null, true }, menu.discounts.Select(d => d.isShippingDiscount));
        Assert.True(Assert.Single(menu.surcharges).IsApplicableForTable(5));
        Assert.True(menu.isTurnOnShift);
        // The quantity arrives as a double, so 2 is compared as 2d.
        Assert.Equal((7L, 5L, 2d), (order.id!.Value, order.restoTableId!.Value, order.restoOrderDishes![0].quantity));
        Assert.Equal("TQ-001", Assert.Single(list).displayOrderId);
        // The dine-in list request must send a device id in its body.
        Assert.Contains("deviceId", Server.Last("POST", "resto_accepted_orders_v2")!.Body);
    }

    [Fact]
    public async Task The_reprint_after_an_edit_follows_main_dish_changes_and_price_edits_are_saved()
    {
        var before = new List<RestoOrderDish>
        {
            new() { dishId = 10, quantity = 2, restoOrderOptionItems = new() { new RestoOrderOptionItem { name = "Thêm shot", quantity = 1 } } },
            new() { dishId = 20, quantity = 1, comment = "ít ngọt" },
        };
        // The fingerprint is taken before the edit and is later compared with the saved lines.
        var snapshot = EditedOrderDishChangeHelper.BuildMainDishesFingerprintKeyFromRestoOrderDishes(before);
        // Compared with before, the lines come in a different order, the comment has a trailing
        // space and a modifier line is added; only the coffee quantity changes between calls.
        List<MerchantOrderItem> Saved(double coffeeQty) => new()
        {
            new() { dishId = 20, quantity = 1, comment = "ít ngọt " },
            new() { dishId = 10, quantity = coffeeQty },
            new() { name = "++Thêm shot (1 x 5.000)", isModifier = true },
        };

        // With the same quantities, neither the reordering, the trailing space nor the modifier
        // line counts as a change, so the reprint is skipped.
        Assert.False(EditedOrderDishChangeHelper.HasMainDishChanges(snapshot, Saved(2), fallbackToEditedState: true));
        Assert.True(EditedOrderDishChangeHelper.HasMainDishChanges(snapshot, Saved(3), fallbackToEditedState: true));
        var flagged = Saved(2);
        flagged[0].editedState = DishEditState.ITEM_EDITED;
        // With no snapshot, fallbackToEditedState lets the ITEM_EDITED flag alone signal a change.
        // Without that flag, the next line expects no change.
        Assert.True(EditedOrderDishChangeHelper.HasMainDishChanges(null, flagged, fallbackToEditedState: true));
        Assert.False(EditedOrderDishChangeHelper.HasMainDishChanges(null, flagged));

        // Editing a dish's price in the option dialog saves the dish and its option group.
        Server.Seed("POST", "/resto_mgnt/v1/save_resto_dish", 200, "");
        // The dish save answers 200 with an empty body and counts as success. The option group
        // save answers 500 and must report failure.
        Server.Seed("POST", "/resto_mgnt/v1/save_resto_option_group", 500, "{}");
        Assert.True(await DineIn.SaveRestoDishAsync(new RestoDish { id = 10, name = "Cà phê sữa", price = 32000, flexiblePrice = true }));
        Assert.Equal(32000m, LastBody("save_resto_dish").GetProperty("price").GetDecimal());
        Assert.False(await DineIn.SaveRestoOptionGroupAsync(new RestoOptionGroup { id = 3, name = "Topping" }));
    }

    [Fact]
    public async Task Discount_codes_and_phone_offers_are_checked_against_the_backend()
    {
        // The answer depends on the body: a request naming SALE5 gets 5000 off and the dish ids it
        // applies to, and any other code gets the expired error.
        Server.SeedHandler("POST", "/resto_mgnt/v1/check_discount_with_phone", r => r.Body.Contains("\"SALE5\"")
            ? (200, "{\"status\":true,\"appliedAmount\":5000,\"selectedDiscountCode\":\"SALE5\",\"appliedSpecificBuyDishIds\":[10]}")
            : (200, "{\"status\":false,\"error\":\"Mã đã hết hạn\"}"));
        Server.Seed("POST", "/resto_mgnt/v1/resto_discounts_available_for_phone", new[] { new { id = 9, code = "VIP20", isShippingDiscount = false } });
        var cart = new RestoOrder { customerPhone = "0901234567", restoOrderDishes = new() { new RestoOrderDish { dishId = 10, name = "Cà phê sữa", quantity = 1, price = 30000 } } };

        // The same cart and amount are sent both times, so only the code decides the outcome.
        var (ok, _) = await DineIn.CheckDiscountAsync("SALE5", 30000, null, cart);
        var (expired, _) = await DineIn.CheckDiscountAsync("OLD", 30000, null, cart);
        var offers = await DineIn.GetDiscountsAvailableForPhoneAsync("0901234567");

        Assert.Equal((true, 5000m), (ok!.status, ok.appliedAmount!.Value));
        Assert.Equal(new long[] { 10 }, ok.appliedSpecificBuyDishIds);
        Assert.Equal((false, "Mã đã hết hạn"), (expired!.status, expired.error));
        Assert.Equal("VIP20", Assert.Single(offers!).code);
        Assert.Contains("0901234567", Server.Last("POST", "resto_discounts_available_for_phone")!.Body);
    }

    [Fact]
    public async Task Sales_programmes_are_chosen_in_the_dialog_and_priced_onto_cart_lines()
    {
        var cake = Dish(20, "Bánh flan", 15000);
        var coffee = Dish(10, "Cà phê sữa", 30000);
        // The free programme gives the cake; the special one takes 20 percent off coffee.
        var free = new RestoSalesProgram { id = 1, name = "Tặng bánh", restoSalesProgramType = SalesProgramApplyHelper.FREE_DISH, specificDishes = new() { cake } };
        var special = new RestoSalesProgram { id = 2, name = "Cà phê -20%", restoSalesProgramType = SalesProgramApplyHelper.SPECIAL_DISH_DISCOUNT, restoDiscountType = "PERCENT", amount = 20, specificDishes = new() { coffee } };
        Server.Seed("POST", "/resto_mgnt/v1/resto_sales_programs_available_for_order", new object[] { new { id = 1, restoSalesProgramType = "FREE_DISH" } });

        Assert.Equal(1, Assert.Single((await DineIn.GetSalesProgramsForOrderAsync(new RestoOrder()))!).id);

        // The dialog lists free dishes first and reopens with the cart's programme dish ticked
        // (its toggling warns through a WPF dialog, so it is not run here).
        var dialog = new SelectPromoDialogVM();
        var inCart = new PromoDishItem { Dish = coffee, Program = special };
        // A third programme, whose only dish has id 0, is passed in too. The count of 2 below
        // shows that it is not listed.
        dialog.Initialize(new List<RestoSalesProgram> { special, free, new() { id = 3, specificDishes = new() { Dish(0, "Chưa có id", 1) } } }, new[] { inCart });
        Assert.Equal(2, dialog.PromoDishes.Count);
        var (freeItem, specialItem) = (dialog.PromoDishes[0], dialog.PromoDishes[1]);
        // The free dish comes first, costs 0 and starts unticked because the cart holds no line
        // for it.
        Assert.Equal((true, 0m, false), (freeItem.IsFree, freeItem.FinalPrice, freeItem.IsSelected));
        // 30000 less 20 percent gives 24000. The item is ticked because inCart pairs coffee with
        // this programme.
        Assert.Equal((24000m, true), (specialItem.FinalPrice, specialItem.IsSelected));

        // A cart line with a topping keeps the topping at full price under the programme price.
        var line = new RestoOrderDish { dishId = 10, quantity = 2, unitPrice = 30000, price = 70000,
            restoOrderOptionItems = new() { new RestoOrderOptionItem { name = "Thêm shot", amount = 5000 }, new RestoOrderOptionItem { name = "Size L", amount = 8000, isSize = true } } };
        // The line already holds 70000 = 2 × (30000 + 5000 shot). Under the programme the figure
        // becomes 2 × (24000 + 5000) = 58000. The size item's 8000 does not enter any expected
        // figure.
        SalesProgramApplyHelper.ApplyPromoPriceToDish(line, special, SalesProgramApplyHelper.GetMenuUnitPriceByDishId(10, special.specificDishes));
        Assert.Equal((2L, 70000m, 58000m), (line.salesProgramId!.Value, line.price, line.discountPrice!.Value));
        line.quantity = 3;
        SalesProgramApplyHelper.RecalcLineTotals(line);
        // Recalculating after the quantity rises to 3 gives 3 × 29000 = 87000.
        Assert.Equal(87000m, line.discountPrice);
        SalesProgramApplyHelper.RestoreDishOriginalPrice(line);
        // Restoring drops the programme id and returns to full price: 3 × (30000 + 5000) = 105000.
        Assert.Equal(((long?)null, 105000m), (line.salesProgramId, line.DisplayLinePrice));
    }

    [Fact]
    public async Task The_contact_book_pages_its_search_results()
    {
        // The first page is full at 20 contacts. Any later page holds one contact.
        var page0 = Enumerable.Range(1, 20).Select(i => new { id = i, name = $"Khách {i}", phone = $"09000000{i:00}" }).ToArray();
        Server.SeedHandler("POST", "/contact_mgnt/v1/query_contact_book/*", r => (200, JsonSerializer.Serialize(new
        {
            content = r.Query.Contains("page=0") ? page0 : new[] { new { id = 21, name = "Khách 21", phone = "0900000021" } },
        })));
        var vm = new SelectContactDialogVM();

        vm.Initialize(DineIn);
        // Polls for up to 100 × 20 ms for the first page, which Initialize starts loading without
        // waiting.
        for (var i = 0; i < 100 && (vm.IsLoading || vm.Contacts.Count < 20); i++) await Task.Delay(20);
        // Load-more runs twice, but the asserts expect only one more request, made after the page
        // of 20. Once a shorter page has arrived, the second call sends nothing.
        await vm.LoadMoreCommand.ExecuteAsync(null);
        await vm.LoadMoreCommand.ExecuteAsync(null);

        Assert.Equal(21, vm.Contacts.Count);
        Assert.Equal(2, Server.Requests.Count(r => r.Path.Contains("query_contact_book")));
        // An empty search box is sent as an empty keyword, not left out.
        Assert.Contains("\"keyword\":\"\"", Server.Last("POST", "query_contact_book")!.Body);
    }

    [Fact]
    public async Task A_split_payment_confirms_only_when_its_methods_cover_the_total_and_completes_with_its_lines()
    {
        Server.Seed("POST", "/api/v1/resto_mark_complete_with_confirm", new { success = true, order = new { orderId = "P1" } });
        var orders = new OrderService(new Auth());
        var payment = new TaiQuanPaymentDialogVM(DineIn, orders, null!, null!);
        // Initialize also resets the QR images (WPF bitmaps), so the total is set as it sets it.
        payment.TotalAmount = 125000m;
        // 200000 given against 125000 leaves 75000 in change. The expected text uses the same
        // format, so it follows the current culture's group separator.
        payment.CustomerGivingAmount = "200000";
        Assert.Equal(75000m.ToString("#,##0"), payment.ExchangeAmount);

        payment.SelectOtherPaymentCommand.Execute(null);
        var split = payment.MultiPayment;
        split.ToggleEnabledCommand.Execute(null);
        // Turning split payment on disables the main confirm until the methods cover the total.
        Assert.False(payment.IsPrimaryConfirmEnabled);
        split.Methods[0].ToggleCommand.Execute(null);
        split.Methods[1].ToggleCommand.Execute(null);
        split.ContinueCommand.Execute(null);
        // The draft is typed with a thousands separator, as a cashier would enter it.
        split.Methods[1].EditCommand.Execute(null);
        split.Methods[1].Draft = "50,000";
        split.Methods[1].CommitCommand.Execute(null);
        // 50000 covers only part of 125000, so the status is danger and no lines can be built.
        Assert.Equal("danger", split.StatusKind);
        Assert.False(split.TryGetLines(out _, out _));
        split.Methods[0].EditCommand.Execute(null);
        // The suggestion fills the amount still owed: 125000 − 50000 = 75000.
        split.Methods[0].UseSuggestionCommand.Execute(null);
        split.Methods[0].CommitCommand.Execute(null);
        Assert.True(payment.IsPrimaryConfirmEnabled);
        Assert.True(split.TryGetLines(out var lines, out _));
        // Lines come out in method order, cash before transfer, with amounts as doubles.
        Assert.Equal(new[] { ("CASH", 75000d), ("TRANSFER", 50000d) }, lines!.Select(l => (l.restoPaymentMethod, l.amount)));

        // The dialog's completion (it ends in a WPF dialog, so it cannot run here) sends the lines through the order service.
        var done = await orders.MarkOrderCompleteAsync(new RestoOrderCompleteRequest { orderId = "P1", restoOrderPaymentMethods = lines });

        Assert.Equal((true, "P1"), (done!.success, done.order!.orderId));
        // Both payment lines reach the completion request.
        Assert.Equal(2, LastBody("resto_mark_complete_with_confirm").GetProperty("restoOrderPaymentMethods").GetArrayLength());
    }

    [Fact]
    public async Task A_contact_search_that_answers_late_does_not_replace_the_newer_results()
    {
        // The gate holds back the answer to the older search until the newer one has landed.
        using var late = new ManualResetEventSlim();
        Server.SeedHandler("POST", "/contact_mgnt/v1/query_contact_book/*", r =>
        {
            var slow = r.Body.Contains("\"keyword\":\"an\"");
            // The handler waits at most 5 seconds, so a failing test cannot hang the server
            // forever.
            if (slow) late.Wait(5000);
            var name = slow ? "Ân" : r.Body.Contains("\"keyword\":\"anh\"") ? "Anh" : "Khách";
            return (200, JsonSerializer.Serialize(new { content = Enumerable.Range(1, 20).Select(i => new { id = i, name = $"{name} {i}" }).ToArray() }));
        });
        var vm = new SelectContactDialogVM();
        vm.Initialize(DineIn);
        for (var i = 0; i < 100 && (vm.IsLoading || vm.Contacts.Count < 20); i++) await Task.Delay(20);

        vm.SearchText = "an";
        // The second search is typed only after the first has reached the server, so both searches
        // are in flight together.
        for (var i = 0; i < 100 && !Server.Requests.Any(r => r.Body.Contains("\"keyword\":\"an\"")); i++) await Task.Delay(20);
        vm.SearchText = "anh";
        // Waits until the newer search's results are on show. Only then is the older answer let
        // through.
        for (var i = 0; i < 100 && vm.Contacts[0].name != "Anh 1"; i++) await Task.Delay(20);
        late.Set();
        // Gives the late answer time to arrive and be handled, or ignored.
        await Task.Delay(300);

        Assert.Equal(20, vm.Contacts.Count);
        // All 20 rows must still come from the newer search, with none from the late one.
        Assert.All(vm.Contacts, c => Assert.StartsWith("Anh ", c.name));
    }

    [Fact]
    public void A_programme_limited_per_order_discounts_only_the_allowed_portions_of_a_larger_line()
    {
        var coffee = Dish(10, "Cà phê sữa", 30000);
        // The programme takes 20 percent off at most 2 coffees per order.
        var limited = new RestoSalesProgram { id = 5, name = "Cà phê -20% (2 ly)", restoSalesProgramType = SalesProgramApplyHelper.SPECIAL_DISCOUNT_MULTIPLE_SAME_DISH, restoDiscountType = "PERCENT", amount = 20, maxDishCountPerOrder = 2, specificDishes = new() { coffee } };
        // The page's view model is made without its constructor (see above) and given the cart the
        // dialog's choice is priced onto.
        var vm = (TaiQuanPageVM)RuntimeHelpers.GetUninitializedObject(typeof(TaiQuanPageVM));
        // Only the fields the cart logic reads are set by hand, because the constructor never ran.
        vm.CartItems = new ObservableCollection<RestoOrderDish> { new() { dishId = 10, name = "Cà phê sữa", quantity = 3, unitPrice = 30000, price = 90000 } };
        vm.CartDiscounts = new ObservableCollection<RestoOrderDiscount>();
        vm.CartSurcharges = new ObservableCollection<RestoOrderSurcharge>();
        vm.Tables = new ObservableCollection<RestoTable>();
        // Reflection looks up private members by name, so renaming _menuSurcharges, or
        // ApplySpecialSelectionToCart below, makes the lookup return null and the ! fail at run
        // time.
        typeof(TaiQuanPageVM).GetField("_menuSurcharges", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(vm, new List<RestoSurcharge>());

        // The programme is applied with dish 10 chosen and an empty dish list.
        typeof(TaiQuanPageVM).GetMethod("ApplySpecialSelectionToCart", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(vm, new object[] { limited, new HashSet<long> { 10 }, new List<RestoDish>() });

        // The line of 3 is split: 2 coffees at 24000 make 48000 under programme 5, and 1 stays at
        // 30000 with no programme.
        Assert.Equal(new (long?, double, decimal)[] { (5, 2, 48000m), (null, 1, 30000m) },
            vm.CartItems.Select(d => (d.salesProgramId, d.quantity, d.DisplayLinePrice)));
        // The cart total is the sum of both parts: 48000 + 30000 = 78000.
        Assert.Equal(78000m, vm.CartTotal);
    }

    [Fact]
    public void A_fractional_line_over_its_programme_limit_keeps_its_whole_quantity_when_split()
    {
        // The programme allows 2 units per order, but the line holds 3.5.
        var limited = new RestoSalesProgram { id = 5, restoSalesProgramType = SalesProgramApplyHelper.SPECIAL_DISCOUNT_MULTIPLE_SAME_DISH, restoDiscountType = "PERCENT", amount = 20, maxDishCountPerOrder = 2 };
        var line = new RestoOrderDish { dishId = 10, quantity = 3.5, unitPrice = 30000 };
        SalesProgramApplyHelper.ApplyPromoPriceToDish(line, limited, 30000m);

        // Enforcing the quota splits the line. The 1.5 left over must not be lost to rounding.
        var cart = SalesProgramApplyHelper.EnforceSpecialQuotaAfterQtyChange(new List<RestoOrderDish> { line }, line, limited);

        Assert.Equal(2, cart.Count);
        Assert.Equal(3.5, cart.Sum(d => d.quantity));
        // Exactly the 2 allowed units stay under programme 5.
        Assert.Equal(2, SalesProgramApplyHelper.CountAppliedSpecialUnits(cart, 5));
    }
}

/// <summary>
/// The dine-in list's load timeout. It touches no shared state, so it runs beside the backend
/// collection rather than in it.
/// </summary>
public class DineInLoadTimeoutTests
{
    /// <summary>A dine-in backend whose order list never answers.</summary>
    public class HungDineIn : DispatchProxy
    {
        /// <summary>
        /// Every call on the proxied interface gets a task that never completes.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => new TaskCompletionSource<List<MerchantOrder>>().Task;
    }

    [Fact]
    public async Task A_dine_in_load_that_hangs_gives_up_at_its_timeout_so_later_loads_run()
    {
        var vm = (TaiQuanPageVM)RuntimeHelpers.GetUninitializedObject(typeof(TaiQuanPageVM));
        typeof(TaiQuanPageVM).GetField("_dineInService", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(vm, DispatchProxy.Create<IDineInService, HungDineIn>());

        // The command is started but not awaited, so the flag can be checked while the load is
        // running.
        var load = vm.LoadDineInOrdersCommand.ExecuteAsync(null);
        Assert.True(vm.IsLoadingOrders);

        // The load must end by its own timeout before the 30 s guard. Otherwise WhenAny returns
        // the delay and the Same check fails.
        Assert.Same(load, await Task.WhenAny(load, Task.Delay(30000)));
        Assert.False(vm.IsLoadingOrders);
    }
}
