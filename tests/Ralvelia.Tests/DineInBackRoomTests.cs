/*
 * Runs the dine-in back-room features end to end against the shared fake backend from BackendTest.
 * Each test seeds canned responses or database values on Server, drives a service or view model,
 * then reads back the last captured request body through Sent to check what was posted. The
 * realtime shift and billing tests write database paths and wait for the listener's connection
 * before changing anything, so the value already stored counts as existing state and not as a
 * change. Static state such as the shift guard, the debt refresh flag, kitchen sort storage and
 * the configured database URL lives across tests, so tests reset what they rely on.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ralvelia.Models;
using Ralvelia.Models.Debt;
using Ralvelia.Models.Enum;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.ViewModels.DialogViewModels;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Tests;

/// <summary>Tại quán back room: shifts, expenses, cash top-up, debt ledger, kitchen list, table map, merging.</summary>
[Collection("backend")]
public class DineInBackRoomTests : BackendTest
{
    /// <summary>
    /// Auth stub that always hands back the same fixed token, so services can build authorized
    /// requests without a real login; one instance is shared through Auth.
    /// </summary>
    private sealed class Token : IAuthService
    {
        public Task<string> GetTokenAsync() => Task.FromResult("tk");
    }

    private static readonly IAuthService Auth = new Token();

    /// <summary>
    /// Parses the body of the most recent request the server recorded for this method and route.
    /// Callers pass a short name such as "start_shift", not the full seeded path. If no such
    /// request exists, the ! turns that into an exception at this point.
    /// </summary>
    private JsonNode Sent(string method, string path) => JsonNode.Parse(Server.Last(method, path)!.Body)!;

    [Fact]
    public void Shift_guard_skips_this_tills_own_action_once_and_nothing_else()
    {
        // A mark is a one-shot that only matches its own action. Asking about CLOSED_SHIFT leaves
        // the START_SHIFT mark in place, the first START_SHIFT query consumes it, and a second one
        // returns false.
        RestoShiftLocalActionGuard.Mark("START_SHIFT");
        Assert.False(RestoShiftLocalActionGuard.ShouldIgnore("CLOSED_SHIFT"));
        Assert.True(RestoShiftLocalActionGuard.ShouldIgnore("START_SHIFT"));
        Assert.False(RestoShiftLocalActionGuard.ShouldIgnore("START_SHIFT"));

        // Clear drops a pending mark before it is ever asked about, so a later remote change with
        // the same action is not swallowed; a null action never matches.
        RestoShiftLocalActionGuard.Mark("CLOSED_SHIFT");
        RestoShiftLocalActionGuard.Clear();
        Assert.False(RestoShiftLocalActionGuard.ShouldIgnore("CLOSED_SHIFT"));
        Assert.False(RestoShiftLocalActionGuard.ShouldIgnore(null));
    }

    [Fact]
    public async Task A_shift_change_from_another_device_arrives_but_the_tills_own_echo_does_not()
    {
        // Stored before listening starts, so this START_SHIFT is the state the listener finds, not
        // an event it should report.
        Server.SetDb("resto_shift/42", JsonNode.Parse("""{"action":"START_SHIFT","updatedAt":1}"""));
        var events = new BlockingCollection<string?>();
        using var service = new FirebaseRestoShiftService();
        service.StartListening(42, a => events.Add(a));
        // Polls for up to 100 × 50 ms = 5 s until a request asking for an event stream reaches the
        // server. Writes made before the stream is open could be folded into the initial snapshot
        // and never arrive as changes.
        for (var i = 0; i < 100 && !Server.Requests.Any(r => r.Headers.TryGetValue("Accept", out var a) && a.Contains("event-stream")); i++)
            await Task.Delay(50);

        // Marking CLOSED_SHIFT as this till's own action makes the next write an echo the listener
        // must drop. The START_SHIFT with updatedAt 3 after it is then the only change that should
        // be delivered.
        RestoShiftLocalActionGuard.Mark("CLOSED_SHIFT");
        Server.SetDb("resto_shift/42", JsonNode.Parse("""{"action":"CLOSED_SHIFT","updatedAt":2}"""));
        Server.SetDb("resto_shift/42", JsonNode.Parse("""{"action":"START_SHIFT","updatedAt":3}"""));

        // Exactly one event within 5 s, and it must be START_SHIFT. The following 300 ms of
        // silence shows that neither the echo nor the initial value with updatedAt 1 was passed
        // on.
        Assert.True(events.TryTake(out var first, 5000));
        Assert.Equal("START_SHIFT", first);
        Assert.False(events.TryTake(out _, 300));
        // The guard is static, so anything still marked here must not reach other tests.
        RestoShiftLocalActionGuard.Clear();
    }

    [Fact]
    public async Task The_billing_listener_reports_a_new_table_request_but_not_the_one_already_waiting()
    {
        // A request for Ban 1 is already waiting when listening begins and must not be reported.
        Server.SetDb("resto_billing_requests/7/Ban 1", JsonNode.Parse("{\"requestedAt\":100}"));
        // TrySetResult keeps only the first report. RunContinuationsAsynchronously keeps the
        // awaiting test from resuming on the listener's callback thread.
        var heard = new TaskCompletionSource<(string, long?)>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var listener = new FirebaseBillingRequestService();
        listener.StartListening(7, (table, at) => heard.TrySetResult((table, at)));

        // A fixed pause instead of polling for the stream; it gives the listener time to take its
        // initial snapshot before Ban 2 appears.
        await Task.Delay(300);
        Server.SetDb("resto_billing_requests/7/Ban 2", JsonNode.Parse("{\"requestedAt\":200}"));

        // Racing against a 10 s delay acts as a timeout. Assert.Same then confirms the callback
        // finished first.
        var done = await Task.WhenAny(heard.Task, Task.Delay(10000));
        Assert.Same(heard.Task, done);
        Assert.Equal(("Ban 2", (long?)200), heard.Task.Result);
    }

    [Fact]
    public async Task Opening_and_closing_a_shift_post_the_amounts_and_read_back_the_shift()
    {
        Server.Seed("POST", "/resto_mgnt/v1/start_shift/*", new { id = 7, restoShiftStatus = "OPEN" });
        Server.Seed("POST", "/resto_mgnt/v1/close_shift_with_details/*",
            new { restoShift = new { id = 7, endShiftAmount = 1300000 }, totalCashInTheory = 1250000.0 });
        // The close amounts are internally consistent: the summary's pairs multiply out to 2 ×
        // 500000 + 3 × 100000 = 1300000, equal to closeShiftAmount.
        var dineIn = new DineInService(Auth);

        var opened = await dineIn.StartShiftAsync(new RestoStartShiftRequest { startShiftAmount = 500000m, startShiftStaff = "Lan" });
        var closed = await dineIn.CloseShiftWithDetailsAsync(new RestoCloseShiftRequest
        {
            closeShiftStaff = "Lan", closeShiftAmount = 1300000, takeHomeAmount = 300000,
            closeShiftMoneySummary = """{"500000":2,"100000":3}"""
        });

        Assert.Equal(7, opened!.id);
        // The decimal start amount must come through serialization unchanged.
        Assert.Equal(500000m, Sent("POST", "start_shift").AsObject()["startShiftAmount"]!.GetValue<decimal>());
        Assert.Equal(7, closed!.restoShift.id);
        var close = Sent("POST", "close_shift_with_details");
        Assert.Equal(300000, close["takeHomeAmount"]!.GetValue<double>());
        // The money summary travels as a JSON string, exactly as given, not as a nested object.
        Assert.Equal("""{"500000":2,"100000":3}""", close["closeShiftMoneySummary"]!.GetValue<string>());
    }

    [Fact]
    public async Task An_expense_is_saved_as_one_negative_line_outside_any_table()
    {
        Server.Seed("POST", "/resto_mgnt/v1/save_resto_order_v3", new { orderId = "exp-1" });

        // The expense name carries surrounding spaces, the amount is positive, and the category
        // object supplies the table name.
        var order = AddExpensePageVM.BuildExpenseOrder(" Mua đá ", 50000m, "sáng", new RestoExpense { name = "Chi phí khác" });
        var saved = await new DineInService(Auth).SaveRestoOrderV3Async(order);

        Assert.Equal("exp-1", saved!.orderId);
        var body = Sent("POST", "save_resto_order_v3");
        // The assertions pin how the expense order is built: table id -1 with the category's name,
        // one line with a trimmed name, and both price and unitPrice negated from 50000 to -50000.
        Assert.Equal(-1, body["restoTableId"]!.GetValue<long>());
        Assert.Equal("Chi phí khác", body["restoTableName"]!.GetValue<string>());
        var line = Assert.Single(body["restoOrderDishes"]!.AsArray())!;
        Assert.Equal("Mua đá", line["name"]!.GetValue<string>());
        Assert.Equal(-50000m, line["price"]!.GetValue<decimal>());
        Assert.Equal(-50000m, line["unitPrice"]!.GetValue<decimal>());
    }

    [Fact]
    public async Task A_cash_top_up_is_saved_and_a_refused_one_reports_failure()
    {
        // A 200 status with an empty body still counts as success.
        Server.Seed("POST", "/resto_mgnt/v1/save_resto_cash_topup", 200, "");
        var dineIn = new DineInService(Auth);

        Assert.True(await dineIn.SaveRestoCashTopupAsync(new RestoCashTopup { totalAmount = 200000, description = "Tiền lẻ", merchantStaffName = "Lan" }));
        var body = Sent("POST", "save_resto_cash_topup");
        Assert.Equal(200000, body["totalAmount"]!.GetValue<double>());
        Assert.Equal("Lan", body["merchantStaffName"]!.GetValue<string>());

        // Seeding the same route again replaces the earlier response. The 500 here makes the same
        // call return false even though it has a body.
        Server.Seed("POST", "/resto_mgnt/v1/save_resto_cash_topup", 500, "{}");
        Assert.False(await dineIn.SaveRestoCashTopupAsync(new RestoCashTopup { totalAmount = 1 }));
    }

    [Fact]
    public async Task The_debt_list_pages_by_date_and_a_payment_is_recorded_against_the_remaining_debt()
    {
        Server.Seed("POST", "/api/v1/merchant/debt_list/*", new
        {
            items = new[] { new { orderId = "o1", remainingDebtAmount = 100000.0 } },
            totalRecords = 1, remainingDebtAmount = 100000.0
        });
        // Flips when the payment endpoint is hit, so tracking reports 100000 remaining before the
        // payment and 100000 − 60000 = 40000 after it.
        var paid = false;
        Server.SeedHandler("GET", "/api/v1/merchant/debt_tracking/*", _ => (200, paid
            ? """{"orderTotalAmount":100000,"totalPaidAmount":60000,"remainingDebtAmount":40000,"payments":[{"orderId":"o1","amount":60000}]}"""
            : """{"orderTotalAmount":100000,"totalPaidAmount":0,"remainingDebtAmount":100000,"payments":[]}"""));
        Server.SeedHandler("POST", "/api/v1/merchant/debt_payment/*", _ => { paid = true; return (200, """{"totalAppliedAmount":60000}"""); });
        var debt = new DebtService(Auth);

        var list = await debt.GetDebtListAsync(new DebtListRequest { startDate = "2026-01-01", endDate = "2026-01-31", page = 0, limit = 50 });
        Assert.Equal("o1", Assert.Single(list!.items).orderId);
        Assert.Equal("2026-01-01", Sent("POST", "debt_list")["startDate"]!.GetValue<string>());

        // The flag is static and is cleared first, so its turning true later proves the payment
        // set it.
        DebtLedgerRefreshState.Pending = false;
        var vm = new DebtLedgerDetailPageVM(debt);
        vm.Initialize("o1");
        // Initialize loads without being awaited. This polls for up to 100 × 20 ms until tracking
        // has arrived and loading has stopped.
        for (var i = 0; i < 100 && (vm.Tracking is null || vm.IsLoading); i++)
            await Task.Delay(20);
        Assert.Equal(100000, vm.RemainingDebtAmount);

        // 200000 exceeds the 100000 still owed, so the command must show an error and never post.
        vm.PaymentAmount = "200000";
        await vm.RecordPaymentCommand.ExecuteAsync(null);
        Assert.NotNull(vm.PaymentErrorMessage);
        Assert.Null(Server.Last("POST", "debt_payment"));

        // The input is accepted with a dot thousands separator and a trailing đ, and is sent as
        // 60000.
        vm.PaymentAmount = "60.000đ";
        vm.SelectedPaymentOption = DebtLedgerDetailPageVM.PaymentOptionKey.Transfer;
        await vm.RecordPaymentCommand.ExecuteAsync(null);

        var body = Sent("POST", "debt_payment");
        Assert.Equal("o1", Assert.Single(body["orderIds"]!.AsArray())!.GetValue<string>());
        Assert.Equal(60000, body["amount"]!.GetValue<double>());
        Assert.Equal(1, body["paymentType"]!.GetValue<int>());
        // Compares against the serializer's own node for the enum, so the check holds however the
        // enum is encoded.
        Assert.True(JsonNode.DeepEquals(JsonSerializer.SerializeToNode(RestoPaymentMethod.TRANSFER), body["paymentMethod"]));
        Assert.True(DebtLedgerRefreshState.Pending);
        // After a successful payment the view model has fetched tracking again and cleared the
        // amount input.
        Assert.Equal(40000, vm.RemainingDebtAmount);
        Assert.Equal(string.Empty, vm.PaymentAmount);
    }

    [Fact]
    public async Task The_kitchen_list_loads_with_the_stored_sort_choice_and_an_invalid_choice_is_not_kept()
    {
        Server.Seed("POST", "/api/v1/kitchen_accepted_orders_v3/*", new[] { new { orderId = "k1" } });
        // The sort choice is saved under the kitchen key and then read back as the value passed to
        // the request.
        KitchenOrderSortStorage.Set(KitchenOrderSortStorage.KEY_DON_BEP, MerchantOrderSortType.JALNORO_RECEIVE_TIME);

        var orders = await new DineInService(Auth).GetKitchenAcceptedOrdersV3Async(showReadyOrder: false,
            sortType: KitchenOrderSortStorage.Get(KitchenOrderSortStorage.KEY_DON_BEP));

        Assert.Equal("k1", Assert.Single(orders!).orderId);
        var body = Sent("POST", "kitchen_accepted_orders_v3");
        // The sort type is posted as its name string.
        Assert.Equal("JALNORO_RECEIVE_TIME", body["sortType"]!.GetValue<string>());
        Assert.False(body["showReadyOrder"]!.GetValue<bool>());
        // Storing an unknown value does not keep it, and it does not leave the earlier valid
        // choice in place either: Get now returns null.
        KitchenOrderSortStorage.Set(KitchenOrderSortStorage.KEY_DON_BEP, "BY_NAME");
        Assert.Null(KitchenOrderSortStorage.Get(KitchenOrderSortStorage.KEY_DON_BEP));
    }

    [Fact]
    public async Task Kitchen_marks_dishes_and_a_whole_order_ready()
    {
        Server.Seed("POST", "/api/v1/resto_mark_dish_ready", new { success = true });
        // The whole-order endpoint fails with 500 while the dish endpoint succeeds.
        Server.Seed("POST", "/api/v1/kitchen_resto_mark_ready", 500, "{}");
        var orders = new OrderService(Auth);

        var dishes = await orders.RestoMarkDishesReadyAsync(new RestoOrderDishReadyRequest
        {
            orderId = "o1",
            restoOrderDishIdToReadyMap = { [11] = true, [12] = false },
            restoOrderDishIdToReadyQuantityMap = { [11] = 2, [12] = 1 }
        });
        var whole = await orders.KitchenRestoMarkOrderReadyAsync(new RestoOrderReadyRequest { orderId = "o1", ready = true });

        Assert.True(dishes!.success);
        var body = Sent("POST", "resto_mark_dish_ready");
        // Integer dictionary keys arrive as string property names. A dish can carry a ready
        // quantity while its ready flag is false.
        Assert.True(body["restoOrderDishIdToReadyMap"]!["11"]!.GetValue<bool>());
        Assert.False(body["restoOrderDishIdToReadyMap"]!["12"]!.GetValue<bool>());
        Assert.Equal(1, body["restoOrderDishIdToReadyQuantityMap"]!["12"]!.GetValue<int>());
        Assert.True(Sent("POST", "kitchen_resto_mark_ready")["ready"]!.GetValue<bool>());
        // The failed call still posted ready = true but returns null.
        Assert.Null(whole);
    }

    [Fact]
    public void The_table_map_groups_orders_by_table_and_puts_orders_without_a_table_first()
    {
        var tables = new[] { new RestoTable { id = 1, name = "Bàn 1" }, new RestoTable { id = 2, name = "Bàn 2" } };
        var orders = new[]
        {
            new MerchantOrder { orderId = "a", serviceType = "Bàn 1" },
            new MerchantOrder { orderId = "b", serviceType = "" },
            new MerchantOrder { orderId = "c", serviceType = "Bàn 1" },
        };

        // Orders are matched to tables by serviceType equal to the table name. An empty
        // serviceType lands in a group with IdTable -1 that comes first. Each group keeps the
        // input order (a before c), and table 2 is still listed although it has no orders.
        var map = TableMapOrdersDialogVM.GroupOrdersByTable(tables, orders);

        Assert.Equal(new long[] { -1, 1, 2 }, map.Select(t => t.IdTable));
        Assert.Equal(new[] { "b" }, map[0].Orders.Select(o => o.orderId));
        Assert.Equal(new[] { "a", "c" }, map[1].Orders.Select(o => o.orderId));
        Assert.True(map[1].IsOccupied);
        Assert.False(map[2].IsOccupied);
    }

    [Fact]
    public async Task Merging_posts_the_selected_orders_of_the_filtered_table()
    {
        Server.Seed("POST", "/api/v1/resto_accepted_orders_v2/*", new[]
        {
            new { orderId = "a", displayOrderId = "#1", serviceType = "Bàn 1" },
            new { orderId = "b", displayOrderId = "#2", serviceType = "Bàn 2" },
            new { orderId = "c", displayOrderId = "#3", serviceType = "Bàn 1" },
        });
        Server.Seed("POST", "/resto_mgnt/v1/combine_resto_orders_V2", new { orderId = "m" });
        var merged = false;
        // OnMergeSuccess is the hook the test uses to see that the merge completed.
        var vm = new GopDonDialogVM(new OrderService(Auth), "TaiQuan", new DineInService(Auth)) { OnMergeSuccess = () => merged = true };

        await vm.LoadOrdersAsync();
        // Choosing the Bàn 1 filter and applying it leaves only a and c visible, so select-all
        // picks just those two.
        vm.ServiceFilters.Single(f => f.ServiceType == "Bàn 1").IsSelected = true;
        vm.ApplyServiceFilterCommand.Execute(null);
        vm.SelectAllCommand.Execute(null);
        Assert.True(vm.CanMerge);
        await vm.MergeOrdersCommand.ExecuteAsync(null);

        Assert.True(merged);
        // The posted ids come as c then a, the reverse of the server's list; the test pins that
        // order.
        Assert.Equal(new[] { "c", "a" }, Sent("POST", "combine_resto_orders_V2")["orderIds"]!.AsArray().Select(n => n!.GetValue<string>()));
    }

    [Fact]
    public async Task A_shift_listener_whose_first_read_fails_tries_again_and_hears_later_changes_only()
    {
        Server.SetDb("resto_shift/42", JsonNode.Parse("""{"action":"START_SHIFT","updatedAt":1}"""));
        var events = new BlockingCollection<string?>();
        // The first read goes to a port where nothing listens; the database is reachable after that.
        Ralvelia.Config.AppConfig.FirebaseDatabaseUrl = "http://127.0.0.1:1";
        using var service = new FirebaseRestoShiftService();
        service.StartListening(42, a => events.Add(a));
        // Restored right after StartListening returns. The listener only reaches the server
        // through the retry that follows the failed first read.
        Ralvelia.Config.AppConfig.FirebaseDatabaseUrl = Server.BaseUrl;
        // Retries take longer, so the wait allows up to 300 × 50 ms = 15 s for the stream to open.
        for (var i = 0; i < 300 && !Server.Requests.Any(r => r.Headers.TryGetValue("Accept", out var a) && a.Contains("event-stream")); i++)
            await Task.Delay(50);

        Server.SetDb("resto_shift/42", JsonNode.Parse("""{"action":"CLOSED_SHIFT","updatedAt":2}"""));

        // Only the later change arrives. The START_SHIFT read on retry is treated as initial
        // state, not as an event.
        Assert.True(events.TryTake(out var first, 5000));
        Assert.Equal("CLOSED_SHIFT", first);
        Assert.False(events.TryTake(out _, 300));
    }

    [Fact]
    public async Task Scrolling_to_the_end_after_a_date_edit_lists_the_new_range_from_its_first_page()
    {
        // Each call returns 50 items whose ids are built as startDate/page/index, with 120 records
        // in total. More pages exist, and every item shows which range and page produced it.
        Server.SeedHandler("POST", "/api/v1/merchant/debt_list/*", r =>
        {
            var sent = JsonNode.Parse(r.Body)!;
            var from = sent["startDate"]!.GetValue<string>();
            var page = sent["page"]!.GetValue<int>();
            return (200, JsonSerializer.Serialize(new
            {
                items = Enumerable.Range(0, 50).Select(i => new { orderId = $"{from}/{page}/{i}", remainingDebtAmount = 1000.0 }),
                totalRecords = 120, remainingDebtAmount = 120000.0
            }));
        });
        // Its constructor starts a WPF timer; the date list needs only what is set here.
        var vm = (DebtLedgerPageVM)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(DebtLedgerPageVM));
        // Sets private fields by name. A renamed field makes GetField return null and the ! fails
        // the test.
        void Set(string field, object value) =>
            typeof(DebtLedgerPageVM).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(vm, value);
        Set("_debtService", new DebtService(Auth));
        Set("_dateItemsCache", new List<DebtListItem>());
        Set("_phoneItemsCache", new List<DebtListItem>());
        Set("_displayItems", new System.Collections.ObjectModel.ObservableCollection<DebtListItem>());
        vm.StartDate = new DateTime(2026, 1, 1);
        vm.EndDate = new DateTime(2026, 1, 31);
        // Refresh fetches page 0 of the first range, which gives 50 items.
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(50, vm.DisplayItems.Count);

        // The start date changes without a refresh.
        vm.StartDate = new DateTime(2026, 1, 10);
        await vm.LoadMoreCommand.ExecuteAsync(null);

        // Loading more must then restart at page 0 of the edited range and replace the list, not
        // append: the count stays 50 and every id begins with the new start date and page 0.
        Assert.Equal(0, Sent("POST", "debt_list")["page"]!.GetValue<int>());
        Assert.Equal(50, vm.DisplayItems.Count);
        Assert.All(vm.DisplayItems, item => Assert.StartsWith("2026-01-10/0/", item.orderId));
    }
}
