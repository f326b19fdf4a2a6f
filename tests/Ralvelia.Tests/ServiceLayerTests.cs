using System.Text.Json.Nodes;
using Ralvelia.Actions;
using Ralvelia.Models;
using Ralvelia.Models.Debt;
using Ralvelia.Services;
using Ralvelia.State;

namespace Ralvelia.Tests;

/// <summary>Each service job against the backend stand-in, signed in as user 7 with token "tok".</summary>
[Collection("backend")]
public class ServiceLayerTests : BackendTest
{
    private readonly IAuthService _auth = new AuthServiceImpl();

    public ServiceLayerTests()
    {
        GlobalCurrentUserActions.UpdateCurrentUser(new AuthenticationResponse { userid = 7, accessToken = "tok", email = "a@b.vn" });
    }

    public override void Dispose()
    {
        GlobalCurrentUserActions.UpdateCurrentUser(null);
        base.Dispose();
    }

    private string Bearer(string method, string path) => Server.Last(method, path)!.Headers["Authorization"];

    [Fact]
    public async Task Accepted_orders_are_loaded_with_the_token_and_a_failure_gives_an_empty_list()
    {
        Server.Seed("POST", "/api/v1/accepted_orders_v3/*", 200, "[{\"orderId\":\"A1\"},{\"orderId\":\"A2\"}]");
        var orders = await new OrderService(_auth).GetAcceptedOrdersAsync();
        Assert.Equal(new[] { "A1", "A2" }, orders.Select(o => o.orderId));
        Assert.Equal("Bearer tok", Bearer("POST", "/api/v1/accepted_orders_v3/"));

        Server.Seed("POST", "/api/v1/accepted_orders_v3/*", 500, "");
        Assert.Empty(await new OrderService(_auth).GetAcceptedOrdersAsync());
    }

    [Fact]
    public async Task A_web_order_approval_is_refused_only_by_an_explicit_false()
    {
        var orders = new OrderService(_auth);
        Server.Seed("POST", "/api/v1/approve_web_order/W1", 200, "{\"success\":true}");
        Assert.True(await orders.ApproveWebOrderAsync("W1"));
        Server.Seed("POST", "/api/v1/approve_web_order/W1", 200, "{\"success\":false}");
        Assert.False(await orders.ApproveWebOrderAsync("W1"));
        Server.Seed("POST", "/api/v1/approve_web_order/W1", 200, "");
        Assert.True(await orders.ApproveWebOrderAsync("W1"));
        Server.Seed("POST", "/api/v1/approve_web_order/W1", 409, "{}");
        Assert.False(await orders.ApproveWebOrderAsync("W1"));
    }

    [Fact]
    public async Task The_dine_in_menu_is_read_from_the_restaurant_host()
    {
        Server.Seed("GET", "/resto_mgnt/v1/order_resto_categories", 200,
            "{\"categoryDishes\":[{},{}],\"tables\":[{}],\"isTurnOnShift\":true}");
        var menu = await new DineInService(_auth).GetMenuAsync();
        Assert.Equal(2, menu.categoryDishes.Count);
        Assert.True(menu.isTurnOnShift);
    }

    [Fact]
    public async Task The_debt_list_posts_its_date_range()
    {
        Server.Seed("POST", "/api/v1/merchant/debt_list/*", 200,
            "{\"items\":[{\"displayOrderId\":\"D1\",\"remainingDebtAmount\":50000}],\"totalRecords\":1,\"remainingDebtAmount\":50000}");
        var list = await new DebtService(_auth).GetDebtListAsync(new DebtListRequest { startDate = "2026-12-01", endDate = "2026-12-14", page = 1, limit = 20 });
        Assert.Equal("D1", list!.items.Single().displayOrderId);
        Assert.Contains("\"startDate\":\"2026-12-01\"", Server.Last("POST", "/debt_list/")!.Body);
    }

    [Fact]
    public async Task The_stock_list_reads_the_kind_asked_for()
    {
        Server.Seed("GET", "/resto_inventory_mgnt/v1/resto_inventory_cook_conversion/*", 200,
            "[{\"id\":1,\"name\":\"Nước dùng\",\"unit\":\"l\",\"remainingQuantity\":3.5}]");
        var items = await new InventoryService(_auth).GetInventoryItemsAsync("cook");
        Assert.Equal("Nước dùng", items!.Single().Name);
        Assert.Equal(3.5, items[0].RemainingQuantity);
    }

    [Fact]
    public async Task Attendance_history_asks_for_the_employee_and_day()
    {
        Server.Seed("GET", "/employee/v1/attendance_history", 200,
            "{\"records\":[{\"id\":1,\"checkInTime\":\"2026-12-14T08:00:00\",\"status\":\"NORMAL\"}]}");
        var history = await new AttendanceService(_auth).GetAttendanceHistoryAsync(12, new DateTime(2026, 12, 14, 15, 30, 0));
        Assert.Single(history!.Records);
        Assert.Equal("employeeId=12&selectedDate=2026-12-14", Server.Last("GET", "attendance_history")!.Query);
    }

    [Fact]
    public async Task Active_employees_come_as_a_page_or_as_a_bare_list()
    {
        Server.Seed("GET", "/employee/v1/active_employees", 200, "{\"content\":[{\"id\":1,\"name\":\"An\"}],\"totalElements\":21,\"totalPages\":2}");
        var page = await new AttendanceService(_auth).GetActiveEmployeesAsync(0);
        Assert.Equal(2, page!.TotalPages);

        Server.Seed("GET", "/employee/v1/active_employees", 200, "[{\"id\":1,\"name\":\"An\"},{\"id\":2,\"name\":\"Bình\"}]");
        var list = await new AttendanceService(_auth).GetActiveEmployeesAsync(0);
        Assert.Equal(new[] { "An", "Bình" }, list!.Content.Select(e => e.Name));
        Assert.Equal(1, list.TotalPages);
    }

    [Fact]
    public async Task A_loyalty_wallet_is_found_by_phone_and_a_blank_phone_asks_nothing()
    {
        Server.Seed("POST", "/crm_mgnt/v1/find_loyalty_wallet/*", 200, "{\"id\":3,\"customerPhone\":\"0901234567\",\"totalPoint\":120}");
        var wallet = await new CrmLoyaltyService(_auth).FindLoyaltyWalletAsync("0901234567");
        Assert.Equal(120m, wallet!.TotalPoint);

        Server.ClearRequests();
        Assert.Null(await new CrmLoyaltyService(_auth).FindLoyaltyWalletAsync("  "));
        Assert.Empty(Server.Requests);
    }

    [Fact]
    public async Task Notifications_are_paged()
    {
        Server.Seed("GET", "/notification_mgnt/v1/find_notifications/*", 200, "{\"content\":[{},{},{}],\"totalElements\":3,\"totalPages\":1}");
        var page = await new NotificationService(_auth).FindNotificationsAsync(2, 3);
        Assert.Equal(3, page.Content.Count);
        Assert.Equal("page=2&size=3", Server.Last("GET", "find_notifications")!.Query);
    }

    [Fact]
    public async Task Website_reviews_are_read_by_date_range()
    {
        Server.Seed("POST", "/crm_mgnt/v1/*", 200, "{\"reviews\":[{}],\"page\":1,\"totalElements\":1,\"totalPages\":1}");
        var result = await new WebsiteReviewService(_auth).GetWebsiteReviewsAsync("2026-12-01", "2026-12-14", 1, 10);
        Assert.Single(result.Reviews);
        Assert.Contains("\"fromDate\":\"2026-12-01\"", Server.Last("POST", "/crm_mgnt/v1/")!.Body);
    }

    [Fact]
    public async Task The_billing_listener_reports_a_new_table_request_but_not_the_one_already_waiting()
    {
        Server.SetDb("resto_billing_requests/7/Ban 1", JsonNode.Parse("{\"requestedAt\":100}"));
        var heard = new TaskCompletionSource<(string, long?)>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var listener = new FirebaseBillingRequestService();
        listener.StartListening(7, (table, at) => heard.TrySetResult((table, at)));

        await Task.Delay(300);
        Server.SetDb("resto_billing_requests/7/Ban 2", JsonNode.Parse("{\"requestedAt\":200}"));

        var done = await Task.WhenAny(heard.Task, Task.Delay(10000));
        Assert.Same(heard.Task, done);
        Assert.Equal(("Ban 2", (long?)200), heard.Task.Result);
    }
}
