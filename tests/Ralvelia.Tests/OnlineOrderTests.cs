using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Tests;

/// <summary>Online orders (new, future, history, detail, delivery) against the backend stand-in.</summary>
[Collection("backend")]
public class OnlineOrderTests : BackendTest
{
    /// <summary>
    /// The fixed token means every authorized request should carry "Bearer t".
    /// </summary>
    private sealed class Token : IAuthService
    {
        public Task<string> GetTokenAsync() => Task.FromResult("t");
    }

    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own OrderService.
    /// </summary>
    private readonly OrderService _orders;

    public OnlineOrderTests() => _orders = new OrderService(new Token());

    [Fact]
    public async Task New_orders_are_fetched_then_searched_by_display_or_merged_ids()
    {
        // The trailing * lets the seed answer whatever the service appends to the route.
        Server.Seed("POST", "/api/v1/accepted_orders_v3/*", new object[]
        {
            new { orderId = "o1", displayOrderId = "GF-101", orderSource = "GRAB", orderStatus = "MOI", orderSurcharges = new[] { new { originalSurchargeId = 123456789 } } },
            new { orderId = "o2", displayOrderId = "WEB-7", orderSource = "WEBSITE", orderStatus = "MOI", fromOriginalOrderIds = "WEB-3,WEB-4" },
        });

        var fetched = await _orders.GetAcceptedOrdersAsync();
        // The list page's view model builds DispatcherTimers in its constructor; its search rule does not need them.
        var vm = (DonHangMoiPageVM)RuntimeHelpers.GetUninitializedObject(typeof(DonHangMoiPageVM));
        // The constructor did not run, so both collections are set here; setting
        // SearchingOrderCode below refilters FilteredOrders from Orders.
        vm.Orders = new ObservableCollection<MerchantOrder>(fetched);
        vm.FilteredOrders = new ObservableCollection<MerchantOrder>();

        // "web-4" matches o2 only through its fromOriginalOrderIds list, and it matches regardless
        // of case.
        vm.SearchingOrderCode = "web-4";
        Assert.Equal("WEB-7", Assert.Single(vm.FilteredOrders).displayOrderId);
        vm.SearchingOrderCode = "nothing";
        Assert.True(vm.IsSearchEmpty);
        vm.SearchingOrderCode = "";
        Assert.Equal(2, vm.FilteredOrders.Count);
        // Last is given only part of the path here, as in later tests.
        Assert.Equal("Bearer t", Server.Last("POST", "/accepted_orders_v3/")!.Headers["Authorization"]);
        // The large surcharge id must come through without loss.
        Assert.Equal("123456789", fetched[0].orderSurcharges[0].originalSurchargeId.ToString());
    }

    [Fact]
    public async Task A_web_order_is_approved_unless_the_answer_is_false()
    {
        // A "true" body approves; a "false" body, an object with success false and an empty id all
        // do not.
        Server.Seed("POST", "/api/v1/approve_web_order/w1", 200, "true");
        Server.Seed("POST", "/api/v1/approve_web_order/w2", 200, "false");
        Server.Seed("POST", "/api/v1/approve_web_order/w3", 200, "{\"success\":false}");

        Assert.True(await _orders.ApproveWebOrderAsync("w1"));
        Assert.False(await _orders.ApproveWebOrderAsync("w2"));
        Assert.False(await _orders.ApproveWebOrderAsync("w3"));
        Assert.False(await _orders.ApproveWebOrderAsync(""));
        // Three requests for four calls shows the empty id returns false without calling the
        // server.
        Assert.Equal(3, Server.Requests.Count);
    }

    /// <summary>
    /// Partner sources use v2 routes that end with the order id and connectorIdx, RESTO and WEBSITE
    /// share one route without the connector, and KDLRY has no route.
    /// </summary>
    [Theory]
    [InlineData(MerchantOrderSource.GRAB, "/api/partner/v2/grab_mark_ready/o9/3")]
    [InlineData(MerchantOrderSource.SPF, "/api/partner/v2/spf_mark_ready/o9/3")]
    [InlineData(MerchantOrderSource.BEFOOD, "/api/partner/v2/befood_mark_ready/o9/3")]
    [InlineData(MerchantOrderSource.XANH, "/api/partner/v2/xanh_mark_ready/o9/3")]
    [InlineData(MerchantOrderSource.RESTO, "/api/v1/resto_mark_ready/o9")]
    [InlineData(MerchantOrderSource.WEBSITE, "/api/v1/resto_mark_ready/o9")]
    [InlineData(MerchantOrderSource.KDLRY, null)]
    public async Task Marking_ready_goes_to_the_route_of_the_order_source(MerchantOrderSource source, string? path)
    {
        // This one GET seed answers any path, so the single recorded request shows which route was
        // chosen; for KDLRY there is none, so Path is null and the call returns false.
        Server.Seed("GET", "/*", 200, "true");

        var ok = await _orders.MarkOrderReadyAsync(new MerchantOrder { orderId = "o9", connectorIdx = "3", orderSource = source });

        Assert.Equal(path != null, ok);
        Assert.Equal(path, Server.Requests.SingleOrDefault()?.Path);
    }

    [Fact]
    public async Task Cancelled_orders_are_fetched_and_marked_notified()
    {
        // The status strings must read into their enums.
        Server.Seed("GET", "/api/v1/just_canceled_orders", new[] { new { orderId = "c1", orderStatus = "DA_HUY", canceledPrintStatus = "CHUA_IN" } });
        Server.Seed("POST", "/api/v1/orders/canceled_notified/c1", 200, "");

        var cancelled = Assert.Single(await _orders.GetJustCanceledOrdersAsync());

        Assert.Equal(PrintStatus.CHUA_IN, cancelled.canceledPrintStatus);
        // An empty 200 body counts as marked.
        Assert.True(await _orders.MarkCanceledNotifiedAsync(cancelled.orderId));
        Assert.NotNull(Server.Last("POST", "/canceled_notified/c1"));
    }

    [Fact]
    public async Task Future_orders_come_with_their_counts()
    {
        Server.Seed("POST", "/api/v1/future_orders_v4/*", new
        {
            orders = new[] { new { orderId = "f1", displayOrderId = "WEB-9", orderSource = "WEBSITE" } },
            countUnreadNotifications = 2,
            countNewEnterReceipts = 1,
        });

        var future = await _orders.GetFutureOrdersAsync();

        Assert.Equal("WEB-9", Assert.Single(future!.orders).displayOrderId);
        Assert.Equal(2, future.countUnreadNotifications);
        Assert.Equal(1, future.countNewEnterReceipts);
    }

    [Fact]
    public async Task History_is_asked_for_the_picked_day_or_for_today()
    {
        // A picked day goes to the by-date route with a query of the form date=yyyy-MM-dd, and
        // null goes to the plain history route.
        Server.Seed("GET", "/api/v1/orders_history_by_date_v3/*", new { grabAdsFee = 5000, orders = new[] { new { orderId = "h1" } } });
        Server.Seed("GET", "/api/v1/orders_history_v3/*", new { orders = Array.Empty<object>() });

        var day = await _orders.GetOrderHistoryAsync(new DateTime(2026, 1, 5));
        var today = await _orders.GetOrderHistoryAsync(null);

        Assert.Equal(5000, day!.grabAdsFee);
        Assert.Equal("h1", Assert.Single(day.orders).orderId);
        Assert.Equal("date=2026-01-05", Server.Last("GET", "/orders_history_by_date_v3/")!.Query);
        Assert.Empty(today!.orders);
    }

    [Fact]
    public async Task Detail_payment_status_and_grab_preparation_time_use_their_routes()
    {
        // The detail lookup is a GET under resto_mgnt, and the preparation-time change is a POST
        // of the DTO.
        Server.Seed("GET", "/resto_mgnt/v1/resto_order_as_merchant_order/r1", new { orderId = "r1", restoPaymentStatus = "PAID" });
        Server.Seed("POST", "/api/partner/v2/grab_adjust_opt", new { orderId = "g1", mexOPT = new { submittedOPTFromMex = 560 } });

        var paid = await _orders.GetOrderPaymentStatusAsync("r1");
        var adjusted = await _orders.GrabAdjustOptAsync(new GrabAdjustOptDto { orderId = "g1", connectorIdx = "2", adjustmentOPTInSec = 560 });

        Assert.Equal("PAID", paid!.restoPaymentStatus);
        Assert.Equal(560, adjusted!.mexOPT.submittedOPTFromMex);
        // The exact body pins property order, and connectorIdx stays a string.
        Assert.Equal("{\"orderId\":\"g1\",\"connectorIdx\":\"2\",\"adjustmentOPTInSec\":560}", Server.Last("POST", "/grab_adjust_opt")!.Body);
    }

    [Fact]
    public async Task A_delivery_is_quoted_for_the_picked_address_and_booked()
    {
        // The delivery flow uses three routes: discounts when the info loads, then a quote, then
        // the booking.
        Server.Seed("GET", "/resto_dlvr/v1/delivery_discounts/*", new[] { new { code = "SHIP10" } });
        Server.Seed("POST", "/resto_dlvr/v1/get_quote/*", new { quotes = new[] { new { amount = 25000, distance = 3200.0 } } });
        Server.Seed("POST", "/resto_dlvr/v1/create_delivery/*", new { orderId = "r1", displayOrderId = "TQ-7" });
        var info = new RestoOrderDeliveryInfo
        {
            restoStore = new RestoStore { name = "Quán", phoneNumber = "0912345678", address = "1 Lê Lợi", addressLat = 10.7, addressLong = 106.7 },
            restoOrder = new RestoOrder
            {
                id = 7, orderId = "r1", customerName = "An", customerPhone = "0987654321", totalAmount = 100000,
                deliveryAddress = "2 Hai Bà Trưng", deliveryLat = 10.78, deliveryLong = 106.70, restoPaymentType = "RESTO_CASH",
                restoOrderDishes = { new RestoOrderDish { name = "Phở", quantity = 2, price = 50000 } },
            },
        };
        // The page's view model holds the WPF page navigator, so its constructor cannot run here: it is
        // made without it and handed the order service; quoting and booking then run as on the page.
        var vm = (OrderDeliveryPageVM)RuntimeHelpers.GetUninitializedObject(typeof(OrderDeliveryPageVM));
        typeof(OrderDeliveryPageVM).GetField("_orderService", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(vm, _orders);
        vm.QuoteRows = new ObservableCollection<DeliveryQuoteDisplayRow>();

        vm.LoadDeliveryInfo(new OrderDeliveryNavigationParameter { SourcePage = "DonHangMoi", RestoOrderDeliveryInfo = info });
        // The loop waits up to 100 × 50 ms for the load started by LoadDeliveryInfo to finish and
        // fill DeliveryDiscounts.
        for (var i = 0; i < 100 && (vm.IsLoading || vm.DeliveryDiscounts.Count == 0); i++) await Task.Delay(50);
        // Picking a drop-off replaces the order's address, so the quote below must carry the
        // picked address and the fetched discount code as promoCode.
        vm.HandleLocationResult(new SelectLocationResultParameter
        {
            LocationType = SelectLocationType.DROPOFF,
            SelectedAddress = new AddressLocation { address = "5 Pasteur", location = new AddressCoordinate { latitude = 10.77, longitude = 106.69 } },
        });
        await vm.CheckPriceCommand.ExecuteAsync(null);

        var quote = Server.Last("POST", "/get_quote/")!.Body;
        Assert.Contains("\"address\":\"5 Pasteur\"", quote);
        Assert.Contains("\"promoCode\":\"SHIP10\"", quote);
        // A successful quote fills the quote rows and shows the reminder modal.
        Assert.True(vm.HasQuotes && vm.IsRemindModalVisible);

        // The only quote row is booked; the fee 25000 plus the order total 100000 gives the 125000
        // asserted below.
        await vm.PlaceDeliveryOrderCommand.ExecuteAsync(Assert.Single(vm.QuoteRows));

        var booking = Server.Last("POST", "/create_delivery/r1/")!.Body;
        Assert.Contains("\"selectedShippingQuoteAmount\":25000", booking);
        // Cash on delivery collects the order total plus the chosen fee (the order has no "Phí ship" line).
        Assert.Contains("\"amount\":125000", booking);
        // The page then goes back through the WPF navigator, which cannot load here, so its closing message is not checked.
    }

    [Fact]
    public async Task A_delivery_address_without_coordinates_is_not_quoted()
    {
        Server.Seed("GET", "/resto_dlvr/v1/delivery_discounts/*", new[] { new { code = "SHIP10" } });
        Server.Seed("POST", "/resto_dlvr/v1/get_quote/*", new { quotes = new[] { new { amount = 25000, distance = 3200.0 } } });
        // Same as above, but the order has no delivery coordinates and no drop-off is picked.
        var info = new RestoOrderDeliveryInfo
        {
            restoStore = new RestoStore { name = "Quán", phoneNumber = "0912345678", address = "1 Lê Lợi", addressLat = 10.7, addressLong = 106.7 },
            restoOrder = new RestoOrder
            {
                id = 7, orderId = "r1", customerName = "An", customerPhone = "0987654321", totalAmount = 100000,
                deliveryAddress = "2 Hai Bà Trưng", restoPaymentType = "RESTO_CASH",
                restoOrderDishes = { new RestoOrderDish { name = "Phở", quantity = 2, price = 50000 } },
            },
        };
        var vm = (OrderDeliveryPageVM)RuntimeHelpers.GetUninitializedObject(typeof(OrderDeliveryPageVM));
        typeof(OrderDeliveryPageVM).GetField("_orderService", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(vm, _orders);
        vm.QuoteRows = new ObservableCollection<DeliveryQuoteDisplayRow>();

        vm.LoadDeliveryInfo(new OrderDeliveryNavigationParameter { SourcePage = "DonHangMoi", RestoOrderDeliveryInfo = info });
        for (var i = 0; i < 100 && (vm.IsLoading || vm.DeliveryDiscounts.Count == 0); i++) await Task.Delay(50);
        await vm.CheckPriceCommand.ExecuteAsync(null);

        // The address is judged invalid and no quote request is sent.
        Assert.False(vm.IsDropoffAddressValid);
        Assert.Null(Server.Last("POST", "/get_quote/"));
    }

    [Fact]
    public void A_grab_preparation_time_grows_by_one_allowed_step_per_press()
    {
        // The detail page's view model needs WPF services in its constructor; the adjuster only
        // needs the order and the time shown, as the order's load leaves them.
        var vm = (DetailPageVM)RuntimeHelpers.GetUninitializedObject(typeof(DetailPageVM));
        vm.MerchantOrderObj = new MerchantOrder { mexOPT = new MerchantOrderMexOPT { submittedOPTFromMex = 300, remainEditableOPTInSec = 120, maximumAdditionOPT = 60, maximumSubtractionOPT = 60 } };
        // The private field name must match, and its value is the 300 s the order's load would
        // leave.
        typeof(DetailPageVM).GetField("_grabOptDisplayTotalSeconds", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(vm, 300);
        // Set by hand as the order's load would set it.
        vm.GrabOptIncreaseEnabled = true;

        vm.GrabOptIncreaseCommand.Execute(null);

        // From 300 s, one press gives 360 s, within the 60 s addition limit, and it is shown as
        // minutes:seconds.
        Assert.Equal("6:00", vm.GrabOptTimeDisplay);
    }
}

/// <summary>The rules the online-order tabs rest on, without the backend.</summary>
public class OnlineOrderRuleTests
{
    /// <summary>LichSuPageVM subscribes through WPF's weak-event manager in its constructor; its rules do not need it.</summary>
    private static LichSuPageVM HistoryPage(params MerchantOrder[] orders)
    {
        // The constructor is skipped; only the two collections the filter reads are set.
        var vm = (LichSuPageVM)RuntimeHelpers.GetUninitializedObject(typeof(LichSuPageVM));
        vm.Orders = new ObservableCollection<MerchantOrder>(orders);
        vm.FilteredOrders = new ObservableCollection<MerchantOrder>();
        return vm;
    }

    [Fact]
    public void History_filter_keeps_the_chosen_source_or_status_then_the_searched_code()
    {
        var vm = HistoryPage(
            new MerchantOrder { displayOrderId = "GF-1", orderSource = MerchantOrderSource.GRAB, orderStatus = MerchantOrderStatus.HOAN_THANH },
            new MerchantOrder { displayOrderId = "SPF-2", orderSource = MerchantOrderSource.SPF, orderStatus = MerchantOrderStatus.DA_HUY },
            new MerchantOrder { displayOrderId = "TQ-3", orderSource = MerchantOrderSource.RESTO, orderStatus = MerchantOrderStatus.HOAN_THANH },
            new MerchantOrder { displayOrderId = "WEB-4", orderSource = MerchantOrderSource.WEBSITE, orderStatus = MerchantOrderStatus.HOAN_THANH });

        // Setting OrderSourceFilter refilters, so each call reads the result for that filter.
        string[] Shown(string filter)
        {
            vm.OrderSourceFilter = filter;
            return vm.FilteredOrders.Select(o => o.displayOrderId).ToArray();
        }

        Assert.Equal(new[] { "GF-1" }, Shown("GRAB"));
        // Source names filter by orderSource, while Cancel_Order and Completed_Order filter by
        // status, DA_HUY and HOAN_THANH.
        Assert.Equal(new[] { "SPF-2" }, Shown("Cancel_Order"));
        Assert.Equal(new[] { "GF-1", "TQ-3", "WEB-4" }, Shown("Completed_Order"));
        Assert.Equal(new[] { "WEB-4" }, Shown("WEBSITE"));
        // The search code is kept across filter changes and combined with them, without regard to
        // case; under GRAB nothing matches "tq", so IsSearchEmpty turns true.
        vm.SearchingOrderCode = "tq";
        Assert.Equal(new[] { "TQ-3" }, Shown("All"));
        Assert.Empty(Shown("GRAB"));
        Assert.True(vm.IsSearchEmpty);
    }

    [Fact]
    public void The_history_day_is_kept_within_the_last_30_days()
    {
        var vm = HistoryPage();

        // A day older than 30 days is raised to 30 days back, the time of day is dropped, and a
        // future day is lowered to today.
        vm.SelectedHistoryDate = DateTime.Today.AddDays(-45);
        Assert.Equal(DateTime.Today.AddDays(-30), vm.SelectedHistoryDate);
        vm.SelectedHistoryDate = DateTime.Today.AddDays(-3).AddHours(15);
        Assert.Equal(DateTime.Today.AddDays(-3), vm.SelectedHistoryDate);
        vm.SelectedHistoryDate = DateTime.Today.AddDays(2);
        Assert.Equal(DateTime.Today, vm.SelectedHistoryDate);
    }

    [Fact]
    public void The_external_board_shows_waiting_cooking_cooked_ready_and_done()
    {
        // The order has items of 2 + 1, giving the total of 3 asserted below.
        var order = new MerchantOrder { printStatus = PrintStatus.CHUA_IN, orderStatus = MerchantOrderStatus.MOI, items = { new MerchantOrderItem { quantity = 2 }, new MerchantOrderItem { quantity = 1 } } };
        string Status(bool canConfirm) => ExternalViewerPageVM.GetStatusInfo(order, canConfirm).Text;

        // A new order with canConfirm true is waiting, and with false it is cooking; a
        // kitchenReadyTime, SAN_SANG or HOAN_THANH then take over as shown.
        Assert.Equal("Chờ", Status(true));
        Assert.Equal("Đang làm", Status(false));
        Assert.Equal(3, ExternalViewerPageVM.GetTotalItems(order));
        order.kitchenReadyTime = DateTime.Now;
        Assert.Equal("Bếp làm xong", Status(true));
        Assert.True(ExternalViewerPageVM.IsReady(order));
        order.kitchenReadyTime = null;
        order.orderStatus = MerchantOrderStatus.SAN_SANG;
        Assert.Equal("Sẵn sàng", Status(true));
        order.orderStatus = MerchantOrderStatus.HOAN_THANH;
        Assert.Equal("Xong", Status(false));
        Assert.False(ExternalViewerPageVM.IsReady(order));
    }
}

/// <summary>The ShopeeFood client-mode connection check, against the backend stand-in.</summary>
[Collection("backend")]
public class OnlineOrderLinkTests : BackendTest
{
    [Fact]
    public async Task The_spf_client_check_keys_each_connector_by_its_id()
    {
        // The server reply says c1 is connected; the expected false shows the client-mode result
        // does not come from that reply, and it is keyed by connectorId rather than connectorIdx.
        Server.Seed("GET", "/api/partner/v2/merchant_connection_status_v2/*", new { spf_connected = new Dictionary<string, bool> { ["c1"] = true } });
        // No merchant token: the client check finds the connector not connected without calling SPF.
        var connectors = new ObservableCollection<MerchantConnector> { new() { connectorId = "c1", connectorIdx = "1" } };

        var status = await HelperForSPF.UpdateMerchantConnectionStatus(true, connectors, 1, false, 0, false, false, false, false, 0, false,
            new Dictionary<string, bool> { ["c1"] = true }, false);

        Assert.Equal(new Dictionary<string, bool> { ["c1"] = false }, status!.spf_connected);
    }
}

/// <summary>What the order tabs hear from outside: partner cancellations and an expired subscription.</summary>
[Collection("backend")]
public class OrderTabSignalTests : BackendTest
{
    private sealed class Token : IAuthService
    {
        public Task<string> GetTokenAsync() => Task.FromResult("t");
    }

    /// <summary>
    /// Polls up to 400 × 20 ms, then asserts, so a timeout fails with the condition still false.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 400 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    [Fact]
    public async Task The_spf_listener_reports_a_new_cancel_but_not_one_already_there_nor_another_status()
    {
        // This entry exists before listening starts and must not be reported.
        Server.SetDb("7_spf", System.Text.Json.Nodes.JsonNode.Parse("""{"o1":{"status":"cancel","connectorIdx":"2","updatedAt":1}}"""));
        var seen = new List<(string, string)>();
        using var listener = new FirebaseSpfCancellationService();

        // The callback may run on another thread, so the list is locked.
        listener.StartListening(7, (id, connector) => { lock (seen) seen.Add((id, connector)); });
        // Two reads of the path mean the listener has its first snapshot before the changes below
        // are made.
        await Until(() => Server.Requests.Count(r => r.Path.Contains("7_spf")) >= 2);
        // A non-cancel status is ignored, while an upper-case CANCEL is still reported, with its
        // own connectorIdx.
        Server.SetDb("7_spf/o2", System.Text.Json.Nodes.JsonNode.Parse("""{"status":"ready","connectorIdx":"2","updatedAt":2}"""));
        Server.SetDb("7_spf/o3", System.Text.Json.Nodes.JsonNode.Parse("""{"status":"CANCEL","connectorIdx":"5","updatedAt":3}"""));
        await Until(() => { lock (seen) return seen.Count > 0; });

        Assert.Equal([("o3", "5")], seen);
    }

    /// <summary>
    /// DonHangMoiPageVM stops every order tab on this status; its check shows a MessageBox through
    /// Application.Current, so it cannot load here: the status is checked as the service hands it on.
    /// </summary>
    [Fact]
    public async Task No_valid_subscription_reaches_the_order_tabs_as_428_with_no_configuration()
    {
        // A 428 reply with a message body.
        Server.Seed("GET", "/api/v1/all_general_configuration", 428, """{"message":"no valid subscription"}""");

        var result = await new SettingsService(new Token()).GetAllGeneralConfigurationExAsync();

        // The status is handed on with no data, and the request carried the token.
        Assert.Equal(428, result.HttpStatusCode);
        Assert.Null(result.Data);
        Assert.Equal("Bearer t", Server.Last("GET", "all_general_configuration")!.Headers["Authorization"]);
    }

    [Fact]
    public async Task The_spf_listener_whose_first_read_fails_tries_again_and_reports_a_later_cancel()
    {
        Server.SetDb("7_spf", System.Text.Json.Nodes.JsonNode.Parse("""{"o1":{"status":"cancel","connectorIdx":"2","updatedAt":1}}"""));
        var seen = new List<(string, string)>();
        // The first read goes to a port where nothing listens; the database is reachable after that.
        Ralvelia.Config.AppConfig.FirebaseDatabaseUrl = "http://127.0.0.1:1";
        using var listener = new FirebaseSpfCancellationService();

        listener.StartListening(7, (id, connector) => { lock (seen) seen.Add((id, connector)); });
        Ralvelia.Config.AppConfig.FirebaseDatabaseUrl = Server.BaseUrl;
        for (var i = 0; i < 300 && Server.Requests.Count(r => r.Path.Contains("7_spf")) < 2; i++) await Task.Delay(50);
        Server.SetDb("7_spf/o3", System.Text.Json.Nodes.JsonNode.Parse("""{"status":"cancel","connectorIdx":"5","updatedAt":3}"""));
        await Until(() => { lock (seen) return seen.Count > 0; });

        // Only the later cancel is reported; o1, present at the baseline, is not.
        Assert.Equal([("o3", "5")], seen);
    }
}
