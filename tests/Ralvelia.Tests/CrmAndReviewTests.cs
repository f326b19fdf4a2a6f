using System.Text.Json;
using System.Text.Json.Nodes;
using Ralvelia.Actions;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.ViewModels.PageViewModels;
using Ralvelia.ViewModels.PageViewModels.Crm;

namespace Ralvelia.Tests;

/// <summary>
/// CRM and review jobs against the backend stand-in, signed in with token "tok". View models that
/// hold an IPageNavigationService (its generic methods are constrained to WPF's UserControl) or
/// end in a WPF dialog cannot load without WPF, so those jobs go through the services they call.
/// </summary>
[Collection("backend")]
public class CrmAndReviewTests : BackendTest
{
    /// <summary>
    /// A real AuthServiceImpl rather than a fixed-token fake. The "Bearer tok" headers checked
    /// below come from the user set in the constructor.
    /// </summary>
    private readonly IAuthService _auth = new AuthServiceImpl();

    public CrmAndReviewTests()
    {
        GlobalCurrentUserActions.UpdateCurrentUser(new AuthenticationResponse { userid = 7, accessToken = "tok" });
    }

    public override void Dispose()
    {
        // Clears the global user before the base class tears down, so it does not leak into other
        // tests in the collection.
        GlobalCurrentUserActions.UpdateCurrentUser(null);
        base.Dispose();
    }

    /// <summary>
    /// A new service on every access; tests share only what the server recorded, not a service
    /// instance.
    /// </summary>
    private CrmManagementService Crm => new(_auth);

    private JsonNode LastBody(string method, string path) => JsonNode.Parse(Server.Last(method, path)!.Body)!;

    /// <summary>
    /// Polls every 20 ms for at most 250 rounds, about 5 seconds, then asserts. A condition that is
    /// never met fails the test instead of hanging it.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 250 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    /// <summary>
    /// Clone detaches the element from its JsonDocument, so it stays usable without keeping the
    /// document alive.
    /// </summary>
    private static JsonElement Json(string raw) => JsonDocument.Parse(raw).RootElement.Clone();

    /// <summary>
    /// Tier thresholds used by two tests: new member up to 1000 points, then 5000, 10000 and 20000
    /// for the next tiers. Only GRAB orders may be exchanged.
    /// </summary>
    private const string TierConfig = """
        {"id":4,"amountSource":10000,"pointTarget":1,"newMemberMaxPoint":1000,"hangDongMaxPoint":5000,
         "hangBacMaxPoint":10000,"hangVangMaxPoint":20000,"allowExchangeOrderSources":["GRAB"]}
        """;

    [Fact]
    public async Task Hub_reads_its_balance_card_from_the_current_credit_with_or_without_a_record()
    {
        // 1250000 must be formatted with dots as the thousands separator and a trailing "₫".
        Server.Seed("GET", "/crm_mgnt/v1/credit/current/*", new { id = 3, balanceAmount = 1250000 });
        var credit = await Crm.GetCurrentCreditAsync();
        Assert.Equal(((long?)3, "1.250.000 ₫"), (credit.Data!.Id, CrmFormat.FormatVnd(credit.Data.BalanceAmount)));
        Assert.Equal("Bearer tok", Server.Last("GET", "credit/current")!.Headers["Authorization"]);

        // An empty 200 answer means the store has no credit record: success with null data. A 500
        // answer is a failure with an error text.
        Server.Seed("GET", "/crm_mgnt/v1/credit/current/*", 200, "");
        var none = await Crm.GetCurrentCreditAsync();
        Assert.True(none.Success);
        Assert.Null(none.Data);

        Server.Seed("GET", "/crm_mgnt/v1/credit/current/*", 500, "");
        var failed = await Crm.GetCurrentCreditAsync();
        Assert.Equal((false, "Chưa tải được số dư"), (failed.Success, failed.Error));
    }

    [Fact]
    public async Task Customer_analysis_sends_the_bucket_range_and_rows_show_bucket_sources_and_last_order()
    {
        // One customer has five orders over sources GRAB, RESTO, GRAB, SHOPEE, SPF, XANH, which is
        // five distinct sources. Three are shown (SHOPEE as its raw code) and the other two become
        // "+2".
        Server.Seed("POST", "/crm_mgnt/v1/report_customer/*", 200, """
            [{"customerPhone":"0901234567","orderCount":5,"totalRecords":120,"customerDetails":{"name":" Lan Anh "},"lastOrderTime":"2025-04-16T10:00:00",
              "relatedOrders":[{"orderSource":"GRAB"},{"orderSource":"RESTO"},{"orderSource":"GRAB"},{"orderSource":"SHOPEE"},{"orderSource":"SPF"},{"orderSource":"XANH"}]}]
            """);
        Server.Seed("POST", "/crm_mgnt/v1/report_customer_not_order_recently/*", 200, "[]");
        Server.Seed("POST", "/crm_mgnt/v1/report_customer_analysis/*", new { newCustomerCount = 30, oldCustomerCount = 90 });
        var bucket = CrmFormat.OrderBuckets.Single(b => b.Id == "4-9");

        // Bucket "4-9" supplies 4 and 9 as fromOrderCount and toOrderCount. Passing 50 must give
        // both offset and limit 50.
        var list = await Crm.ReportCustomersAsync(new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), "", 50, bucket.From, bucket.To);
        var body = LastBody("POST", "report_customer/");
        Assert.Equal(("2025-03-01", "2025-03-31", 50, 50, 4, 9), ((string)body["fromDate"]!, (string)body["toDate"]!,
            (int)body["offset"]!, (int)body["limit"]!, (int)body["fromOrderCount"]!, (int)body["toOrderCount"]!));
        var row = new CrmCustomerRowVM(list.Data!.Single());
        // The name is trimmed and gives initials "LA". The phone is grouped 4-3-3. Five orders
        // pick the 4-9 bucket's colour, and the last order time shows as dd/MM/yyyy.
        Assert.Equal(("Lan Anh", "0901 234 567", "LA", bucket.Color, "5 đơn", "+2", "16/04/2025"),
            (row.Name, row.Phone, row.Initials, row.BucketColor, row.OrderText, row.MoreSources, row.LastOrderDate));
        Assert.Equal(new[] { "GrabFood", "Tại quán", "SHOPEE" }, row.Sources.Select(s => s.Label));
        Assert.Equal(120, list.Data![0].TotalRecords);

        // The top bucket (10+) has no upper bound, so toOrderCount must be left out of the body.
        var top = CrmFormat.OrderBuckets.Last();
        await Crm.ReportInactiveCustomersAsync(30, "0901", 0, top.From, top.To);
        body = LastBody("POST", "report_customer_not_order_recently");
        Assert.Equal((30, "0901", 10, false), ((int)body["daysNotOrdered"]!, (string)body["customerPhone"]!,
            (int)body["fromOrderCount"]!, body.AsObject().ContainsKey("toOrderCount")));

        var counts = (await Crm.ReportCustomerCountAsync(new DateTime(2025, 3, 1), new DateTime(2025, 3, 31))).Data!;
        Assert.Equal((30, 90), (counts.NewCustomerCount, counts.OldCustomerCount));
    }

    [Fact]
    public async Task Loyalty_side_panel_names_the_customer_and_tells_no_wallet_from_a_failed_lookup()
    {
        // The wallet is at the top tier while the tier configuration fails with 500. The card
        // still shows, with no progress bar and an empty legend, and the transaction list is
        // empty.
        Server.Seed("POST", "/crm_mgnt/v1/find_loyalty_wallet/*", new { customerPhone = "0901234567", totalPoint = 25000, crmLoyaltyLevelType = "HANG_KIM_CUONG" });
        Server.Seed("GET", "/crm_mgnt/v1/crm_loyalty_point_configuration/*", 500, "");
        Server.Seed("POST", "/crm_mgnt/v1/loyalty_point_transactions/*", 200, """{"content":[],"totalElements":0,"last":true}""");
        var panel = new LoyaltyWalletPanelVM(Crm, "0901234567", " Lan ");

        panel.Reload();
        await Until(() => !panel.WalletLoading && !panel.TxLoading);
        Assert.Equal(("Lan  0901 234 567", "Hạng Kim Cương", "Đã đạt hạng cao nhất", false, true),
            (panel.WhoText, panel.TierName, panel.ProgressText, panel.ShowProgressBar, panel.ShowWalletCard));
        Assert.Empty(panel.TierLegend);
        Assert.True(panel.ShowTxEmpty);

        // An empty JSON object means the customer has no wallet, which differs from a failed
        // lookup. A 500 answer shows the error state instead.
        Server.Seed("POST", "/crm_mgnt/v1/find_loyalty_wallet/*", 200, "{}");
        panel.Reload();
        await Until(() => !panel.WalletLoading && !panel.TxLoading);
        Assert.Equal((true, false), (panel.ShowNoWallet, panel.ShowWalletError));

        Server.Seed("POST", "/crm_mgnt/v1/find_loyalty_wallet/*", 500, "");
        panel.Reload();
        await Until(() => !panel.WalletLoading && !panel.TxLoading);
        Assert.Equal((true, false, "Không tải được điểm thưởng của khách"), (panel.ShowWalletError, panel.ShowNoWallet, panel.WalletError));
    }

    [Fact]
    public async Task A_blank_phone_asks_for_no_loyalty_wallet()
    {
        // A phone of only spaces returns null without any request being made.
        Assert.Null(await new CrmLoyaltyService(_auth).FindLoyaltyWalletAsync("  "));
        Assert.Empty(Server.Requests);
    }

    [Fact]
    public async Task Point_lookup_shows_tier_card_progress_and_history()
    {
        // 1500 points in the Đồng tier. With TierConfig, Bạc starts at 5001, so 5001 − 1500 = 3501
        // remain. The bar ratio is (1500 − 1001) / (5001 − 1001) = 499/4000. The first two steps
        // count as reached.
        Server.Seed("POST", "/crm_mgnt/v1/find_loyalty_wallet/*", new { customerPhone = "0901234567", totalPoint = 1500, crmLoyaltyLevelType = "HANG_DONG" });
        Server.Seed("GET", "/crm_mgnt/v1/crm_loyalty_point_configuration/*", 200, TierConfig);
        // Page 0 returns two of three transactions with last false; any later page returns the
        // third with last true.
        Server.SeedHandler("POST", "/crm_mgnt/v1/loyalty_point_transactions/*", r => (200, r.Body.Contains("\"page\":0")
            ? """{"content":[{"description":"Đơn 123","point":15,"orderSource":"GRAB"},{"orderId":"X9","point":-100}],"totalElements":3,"last":false}"""
            : """{"content":[{"point":5}],"totalElements":3,"last":true}"""));
        var vm = new CrmTraCuuDiemPageVM(Crm);

        // A partial phone only sets a hint; no panel is made and no lookup is sent.
        vm.Draft = "0901 23";
        vm.SearchCommand.Execute(null);
        Assert.Equal("Nhập đủ số điện thoại của khách", vm.Hint);
        Assert.Null(vm.Panel);

        vm.Draft = "0901 234 567";
        vm.SearchCommand.Execute(null);
        var panel = vm.Panel!;
        await Until(() => panel.ShowWalletCard && !panel.TxLoading);
        // The spaces typed in the phone are removed before it is sent as phoneNumber.
        Assert.Equal("0901234567", (string)LastBody("POST", "find_loyalty_wallet")["phoneNumber"]!);
        Assert.Equal(("Hạng Đồng", "1.500", "0901 234 567"), (panel.TierName, panel.PointsText, panel.WhoText));
        Assert.Equal("Còn 3.501 điểm để lên Hạng Bạc", panel.ProgressText);
        Assert.Equal(499d / 4000, panel.ProgressRatio, 6);
        Assert.Equal(new[] { true, true, false, false, false }, panel.Steps.Select(s => s.Reached));
        Assert.Equal("1.001 – 5.000 điểm", panel.TierLegend.Single(t => t.IsCurrent).RangeText);
        Assert.Equal("Từ 20.001 điểm", panel.TierLegend.Last().RangeText);
        Assert.Equal(new[] { "+15", "-100" }, panel.Transactions.Select(t => t.PointText));

        // Loading more asks for page 1 and appends, giving 2 + 1 = 3 rows.
        await panel.LoadMoreCommand.ExecuteAsync(null);
        Assert.Equal(1, (int)LastBody("POST", "loyalty_point_transactions")["page"]!);
        Assert.Equal(3, panel.Transactions.Count);
    }

    [Fact]
    public async Task Tier_config_is_read_checked_against_the_tier_rule_and_saved_back()
    {
        Server.Seed("GET", "/crm_mgnt/v1/crm_loyalty_point_configuration/*", 200, TierConfig);
        Server.Seed("POST", "/crm_mgnt/v1/save_crm_loyalty_point_configuration/*", 200, "true");

        var config = (await Crm.GetLoyaltyConfigurationAsync()).Data!;
        Assert.Equal(((long?)4, 10000L, 5000L, "GRAB"),
            (config.Id, config.AmountSource, config.HangDongMaxPoint, string.Join(",", config.AllowExchangeOrderSources)));
        // ParseDigits keeps only digits, so "100.000 ₫" becomes 100000. A Đồng threshold of 900 is
        // not above the new-member 1000 and is refused; 6000 lies between 1000 and the Bạc 10000
        // and passes.
        config.AmountSource = CrmFormat.ParseDigits("100.000 ₫");
        config.HangDongMaxPoint = CrmFormat.ParseDigits("900");
        Assert.Equal("Mốc điểm Hạng Đồng phải lớn hơn mốc Thành viên mới", CrmFormat.ValidateLoyaltyConfig(config));
        config.HangDongMaxPoint = CrmFormat.ParseDigits("6.000");
        config.AllowExchangeOrderSources.Add("RESTO");
        Assert.Null(CrmFormat.ValidateLoyaltyConfig(config));

        Assert.True((await Crm.SaveLoyaltyConfigurationAsync(config)).Success);
        var body = LastBody("POST", "save_crm_loyalty_point_configuration");
        Assert.Equal((4, 100000, 6000), ((int)body["id"]!, (int)body["amountSource"]!, (int)body["hangDongMaxPoint"]!));
        Assert.Equal(new[] { "GRAB", "RESTO" }, body["allowExchangeOrderSources"]!.AsArray().Select(s => (string)s!));

        // A 200 answer of "false" counts as a failed save, and 428 gives the CRM-subscription
        // text.
        Server.Seed("POST", "/crm_mgnt/v1/save_crm_loyalty_point_configuration/*", 200, "false");
        var rejected = await Crm.SaveLoyaltyConfigurationAsync(config);
        Assert.Equal((false, "Chưa lưu được cấu hình, vui lòng thử lại"), (rejected.Success, rejected.Error));
        Server.Seed("POST", "/crm_mgnt/v1/save_crm_loyalty_point_configuration/*", 428, "");
        Assert.Equal("Gói cước hiện tại chưa bao gồm tính năng CRM.", (await Crm.SaveLoyaltyConfigurationAsync(config)).Error);
    }

    [Fact]
    public async Task Exchange_programmes_list_in_order_the_editor_validates_and_posts_a_free_dish_and_delete_goes_by_id()
    {
        // The programmes arrive out of order and must be listed by sortIndex. The first has no
        // "available" key yet counts as active, while the second is marked unavailable, giving 1
        // of 2.
        Server.Seed("GET", "/crm_mgnt/v1/crm_loyalty_point_exchange_dishes_mgt/*", 200, """
            [{"id":2,"name":"Tặng trà","rewardType":"FREE_DISH_PROGRAM","specificDishIds":[7],"pointPrice":50,"sortIndex":2,"available":false},
             {"id":1,"name":"Giảm 10%","rewardType":"DISCOUNT","restoDiscountType":"PERCENT","amount":10,"maxAmount":50000,"pointPrice":100,"sortIndex":1,"numberOfDaysValid":30}]
            """);
        // The dish charged by time usage must not appear in the picker: only the category row and
        // the tea dish do.
        Server.Seed("GET", "/resto_mgnt/v1/resto_categories", 200, """
            [{"restoCategory":{"name":"Đồ uống"},"restoDishes":[{"id":7,"name":"Trà đào","price":35000},{"id":8,"name":"Bida giờ","chargingByTimeUsage":true}]}]
            """);
        var page = new CrmChuongTrinhDoiDiemPageVM(Crm);

        page.OnNavigatedTo();
        await Until(() => !page.IsLoading);
        Assert.Equal(new[] { "Giảm 10%", "Tặng trà" }, page.Programs.Select(p => p.Name));
        Assert.Equal(("Giảm 10% (tối đa 50.000 ₫)", "Tặng 1 món"), (page.Programs[0].RewardText, page.Programs[1].RewardText));
        Assert.Equal(("1", " / 2"), (page.ActiveCountText, page.TotalCountText));

        page.CreateCommand.Execute(null);
        var form = page.Editor!;
        // Saving an empty form flags name, points and amount, shows the general error, and sends
        // no request.
        await form.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Vui lòng kiểm tra lại các ô được tô đỏ", form.Error);
        Assert.True(form.NameInvalid && form.PointInvalid && form.AmountInvalid);
        Assert.Null(Server.Last("POST", "save_crm_loyalty_point_exchange_dish"));

        // Switching to a free-dish reward starts loading the menu in the background, which the
        // test waits for before opening the picker.
        form.IsFreeDishSelected = true;
        await Until(() => page.Menu != null);
        form.Name = " Tặng trà đào ";
        form.PointPriceText = "1.200";
        form.OpenDishPickerCommand.Execute(null);
        Assert.Equal(new[] { "Đồ uống", "Trà đào" }, form.DishRows.Select(r => r.IsCategory ? r.CategoryName : r.Name));
        form.SelectDishCommand.Execute(form.DishRows[1]);
        Assert.Equal(("Trà đào", false), (form.GiftName, form.IsPickingDish));

        Server.Seed("POST", "/crm_mgnt/v1/save_crm_loyalty_point_exchange_dish/*", 400, """{"message":"Tên chương trình đã tồn tại"}""");
        await form.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Tên chương trình đã tồn tại", form.Error);
        var body = LastBody("POST", "save_crm_loyalty_point_exchange_dish");
        // The name is trimmed, "1.200" becomes 1200, and the single chosen dish id is sent.
        // numberOfDaysValid is 30 though the test never set it, and amount is omitted.
        Assert.Equal(("Tặng trà đào", 1200, "FREE_DISH_PROGRAM", "FREE_DISH", 7, 30),
            ((string)body["name"]!, (int)body["pointPrice"]!, (string)body["rewardType"]!, (string)body["salesProgramType"]!,
             (int)body["specificDishIds"]![0]!, (int)body["numberOfDaysValid"]!));
        Assert.Null(body["amount"]);

        // Delete is a GET with the programme id in the path; more path follows the id, hence the
        // StartsWith check.
        Server.Seed("GET", "/crm_mgnt/v1/delete_crm_loyalty_point_exchange_dish/*", 200, "true");
        Assert.True((await Crm.DeleteExchangeProgramAsync(2)).Success);
        Assert.StartsWith("/crm_mgnt/v1/delete_crm_loyalty_point_exchange_dish/2/", Server.Last("GET", "delete_crm")!.Path);
        // A "false" answer to the availability toggle gives a failure, and the id is sent inside
        // the dishIds array.
        Server.Seed("POST", "/crm_mgnt/v1/mark_crm_loyalty_point_dishes_available/*", 200, "false");
        var toggled = await Crm.MarkExchangeProgramAvailableAsync(2, true);
        Assert.Equal((false, "Chưa cập nhật được trạng thái"), (toggled.Success, toggled.Error));
        Assert.Equal(2, (int)LastBody("POST", "mark_crm_loyalty_point_dishes_available")["dishIds"]![0]!);
    }

    [Fact]
    public async Task Zns_credit_history_and_message_history_page_and_show_the_selected_message()
    {
        // A balance of 0 must raise the empty-balance warning.
        Server.Seed("GET", "/crm_mgnt/v1/credit/current/*", new { id = 1, balanceAmount = 0 });
        Server.SeedHandler("POST", "/crm_mgnt/v1/credit/transactions-v2/*", r => (200, r.Body.Contains("\"page\":0")
            ? """{"content":[{"transactionAmount":-1000,"transactionType":"WITHDRAW","createdDate":"2025-04-16T10:00:00"}],"totalElements":2,"last":false}"""
            : """{"content":[{"transactionAmount":50000,"transactionType":"DEPOSIT","description":"Nạp qua chuyển khoản"}],"totalElements":2,"last":true}"""));
        var zns = new CrmSoDuZnsPageVM(Crm) { FromDate = new DateTime(2025, 4, 1), ToDate = new DateTime(2025, 4, 16) };

        zns.OnNavigatedTo();
        await Until(() => !zns.IsLoading && !zns.CreditLoading);
        Assert.True(zns.ShowEmptyBalanceWarning);
        var first = LastBody("POST", "transactions-v2");
        Assert.Equal(CrmFormat.ToJsIsoString(new DateTime(2025, 4, 1)), (string)first["fromDateTime"]!);
        // The range is sent from the start of FromDate to the last millisecond of ToDate: 17 April
        // minus 1 ms.
        Assert.Equal(CrmFormat.ToJsIsoString(new DateTime(2025, 4, 17).AddMilliseconds(-1)), (string)first["toDateTime"]!);
        Assert.Equal(("Trừ tiền gửi tin", "16/04/2025", "10:00"), (zns.Transactions[0].Title, zns.Transactions[0].DateText, zns.Transactions[0].TimeText));

        await zns.LoadMoreCommand.ExecuteAsync(null);
        // The second page already answers last true, so the second LoadMore sends nothing. That
        // leaves only two transaction requests in all.
        await zns.LoadMoreCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "-1.000 ₫", "+50.000 ₫" }, zns.Transactions.Select(t => t.AmountText));
        Assert.Equal(2, Server.Requests.Count(r => r.Path.Contains("transactions-v2")));

        // Page 0 holds two of three messages, one succeeded (error 0) and one failed with a quota
        // message; any later page holds the third.
        Server.SeedHandler("POST", "/crm_mgnt/v1/crm_zalo_messages/*", r => (200, r.Query.Contains("page=0")
            ? """
              {"content":[{"receiverPhone":"84901234567","templateId":12,"sentTime":"2025-04-16T10:00:00",
                           "content":"{\"template_data\":{\"name\":\"Lan\",\"order\":\"#1\"}}","response":"{\"error\":0,\"message\":\"Success\"}"},
                          {"receiverPhone":"0900000000","response":"{\"error\":-124,\"message\":\"Quota exceeded\"}"}],
               "totalElements":3,"last":false}
              """
            : """{"content":[{"receiverPhone":"0911111111"}],"totalElements":3,"last":true}"""));
        var messages = new CrmLichSuTinNhanPageVM(Crm);

        messages.OnNavigatedTo();
        await Until(() => !messages.IsLoading);
        Assert.Equal("page=0&size=20", Server.Last("POST", "crm_zalo_messages")!.Query);
        var selected = messages.SelectedMessage!;
        // The first message is selected on load. Its 84-prefixed phone is shown in local form, and
        // its preview joins the template_data values.
        Assert.Equal(("0901 234 567", true, "Lan  /  #1", "Mẫu #12"), (selected.Phone, selected.Success, selected.PreviewText, selected.TemplateText));
        Assert.True(selected.IsSelected);
        // Selecting another message deselects the first, and the reason comes from the failed
        // answer's message.
        messages.SelectMessageCommand.Execute(messages.Messages[1]);
        Assert.Equal("Quota exceeded", messages.SelectedMessage!.Reason);
        Assert.False(selected.IsSelected);

        await messages.LoadMoreCommand.ExecuteAsync(null);
        Assert.Equal(3, messages.Messages.Count);
        Assert.StartsWith("page=1", Server.Last("POST", "crm_zalo_messages")!.Query);
    }

    [Fact]
    public async Task Driver_reviews_of_an_order_are_searched_created_edited_and_deleted()
    {
        // A rating of 4.4 must give RatingInt 4.
        Server.Seed("POST", "/driver_review_from_mer/v1/search_driver_review/*", 200, """[{"id":5,"rating":4.4,"comment":"Giao nhanh"}]""");
        var reviews = new MerchantReviewService(_auth);

        var found = await reviews.SearchDriverReviewsAsync(new SearchDriverReviewFromMerchantDto { orderId = "O1", orderSource = "GRAB" });
        Assert.Equal((5L, 4), (found.Single().id!.Value, found.Single().RatingInt));
        Assert.Equal("GRAB", (string)LastBody("POST", "search_driver_review")["orderSource"]!);
        Assert.Equal("Bearer tok", Server.Last("POST", "search_driver_review")!.Headers["Authorization"]);

        Server.Seed("POST", "/driver_review_from_mer/v1/save_driver_review/*", 200, """{"id":6,"rating":5,"comment":"ok"}""");
        Assert.Equal(6L, (await reviews.SaveDriverReviewAsync(new DriverReviewFromMerchant { orderId = "O1", rating = 5, comment = "ok" }))!.id);
        // A new review has no id, and none may be sent, so the server assigns one (6 here).
        Assert.False(LastBody("POST", "save_driver_review").AsObject().ContainsKey("id"));
        // An empty 200 answer to an edit returns the very object passed in, while a 500 answer
        // returns null.
        Server.Seed("POST", "/driver_review_from_mer/v1/save_driver_review/*", 200, "");
        var edited = new DriverReviewFromMerchant { id = 5, orderId = "O1", rating = 3, comment = "Chậm" };
        Assert.Same(edited, await reviews.SaveDriverReviewAsync(edited));
        Assert.Equal(5, (int)LastBody("POST", "save_driver_review")["id"]!);
        Server.Seed("POST", "/driver_review_from_mer/v1/save_driver_review/*", 500, "");
        Assert.Null(await reviews.SaveDriverReviewAsync(edited));

        // Deletes are GETs with the id in the path and a "true"/"false" answer body.
        Server.Seed("GET", "/driver_review_from_mer/v1/delete_driver_review/*", 200, "true");
        Assert.True(await reviews.DeleteDriverReviewAsync("5"));
        Assert.StartsWith("/driver_review_from_mer/v1/delete_driver_review/5/", Server.Last("GET", "delete_driver_review")!.Path);
        Server.Seed("GET", "/cust_review_from_mer/v1/delete_customer_review/*", 200, "false");
        Assert.False(await reviews.DeleteCustomerReviewAsync("9"));
    }

    [Fact]
    public async Task Community_ratings_of_a_customer_show_the_average_breakdown_and_page_to_the_end()
    {
        var order = new MerchantOrder { orderId = "O1" };
        order.customer.mobileNumber = "0901234567";
        // Page 0 returns 10 reviews and later pages 3, out of 13 in total. The rating map holds
        // three 5.0 and one 4.0.
        Server.SeedHandler("POST", "/cust_review_from_mer/v1/search_all_customer_review/*", r => (200, JsonSerializer.Serialize(new
        {
            reviews = Enumerable.Range(0, r.Body.Contains("\"page\":0") ? 10 : 3).Select(i => new { merchantName = "Quán " + i, rating = 5, comment = "tốt" }),
            totalElements = 13,
            ratingCountMap = new Dictionary<string, int> { ["5.0"] = 3, ["4.0"] = 1 },
        })));
        var vm = new CustomerExternalReviewsPageVM(new MerchantReviewService(_auth));

        vm.Load(order);
        await Until(() => !vm.InitialLoading);
        Assert.Equal("0901234567", (string)LastBody("POST", "search_all_customer_review")["customerPhone"]!);
        // The average is (3 × 5 + 4) / 4 = 4.75, shown as "4.8". TotalReviews is 4 from the map,
        // not the 13 elements. The breakdown runs 5 to 1 stars: 75, 25, 0, 0, 0.
        Assert.Equal(("4.8", 4), (vm.AverageRatingDisplay, vm.TotalReviews));
        Assert.Equal(new[] { 75d, 25, 0, 0, 0 }, vm.RatingBreakdown.Select(b => b.Percent));
        Assert.True(vm.ShowLoadMore);

        // The second page brings the rows to 10 + 3 = 13, which hides "load more" and shows the
        // end message.
        await vm.LoadMoreCommand.ExecuteAsync(null);
        Assert.Equal(13, vm.Rows.Count);
        Assert.Equal((false, true), (vm.ShowLoadMore, vm.ShowEndAllMessage));
    }

    [Fact]
    public async Task Food_app_reviews_are_read_per_app_with_paging_and_an_error_answer_gives_the_message()
    {
        Server.Seed("POST", "/crm_mgnt/v1/get_grab_reviews/*", new { reviews = new[] { new { reviewID = "g1", rating = 5.0 }, new { reviewID = "g2", rating = 4.0 } } });
        Server.Seed("POST", "/crm_mgnt/v1/get_spf_reviews/*", new { reviews = Array.Empty<object>() });
        Server.Seed("POST", "/crm_mgnt/v1/get_kdelivery_reviews/*", new { reviews = new[] { new { reviewID = "k1", rating = 3.0 } }, hasNextPage = true });
        Server.Seed("POST", "/crm_mgnt/v1/get_xanh_reviews/*", 428, "");
        Server.Seed("POST", "/crm_mgnt/v1/get_befood_reviews/*", 400, """{"errorMessage":"Chưa kết nối Befood"}""");
        Server.Seed("POST", "/crm_mgnt/v1/get_food_app_review_detail/*", 200,
            """{"reviewID":"g1","comment":"Ngon","rating":5,"relatedMerchantOrders":[{"orderId":"O9","displayOrderId":"#9"}]}""");
        var service = new FoodAppReviewService(_auth);

        var grab = await service.GetGrabReviewsAsync("2025-04-10", "2025-04-16");
        Assert.Equal(new[] { "g1", "g2" }, grab.Reviews.Select(r => r.ReviewID));
        Assert.Equal("2025-04-10", (string)LastBody("POST", "get_grab_reviews")["fromDate"]!);

        // The SPF request must carry the connector set here, keyed by its connectorIdx "3". This
        // global connector list is not reset in Dispose.
        GlobalCurrentUserActions.UpdateConnectorsSpf([new MerchantConnector { connectorIdx = "3" }]);
        Assert.Empty((await service.GetSpfReviewsAsync()).Reviews);
        Assert.True(LastBody("POST", "get_spf_reviews")["connectorToPrefetchOrderJson"]!.AsObject().ContainsKey("3"));

        var kdelivery = await service.GetKDeliveryReviewsAsync(2);
        Assert.Equal((2, 20), ((int)LastBody("POST", "get_kdelivery_reviews")["page"]!, (int)LastBody("POST", "get_kdelivery_reviews")["pageSize"]!));
        Assert.Equal((true, 1), (kdelivery.HasNextPage, kdelivery.Reviews.Count));

        // 428 gives no reviews and the CRM-subscription text, while Befood's 400 passes its own
        // errorMessage through.
        var xanh = await service.GetXanhReviewsAsync(1);
        Assert.Equal((0, "Gói cước hiện tại chưa bao gồm tính năng CRM."), (xanh.Reviews.Count, xanh.ErrorMessage));
        Assert.Equal("Chưa kết nối Befood", (await service.GetBefoodReviewsAsync(1)).ErrorMessage);

        var detail = await service.GetReviewDetailAsync(grab.Reviews[0]);
        Assert.Equal("g1", (string)LastBody("POST", "get_food_app_review_detail")["reviewID"]!);
        Assert.Equal(("Ngon", "#9"), (detail.Comment, detail.RelatedMerchantOrders!.Single().displayOrderId));
        // A 500 answer to the detail request gives null.
        Server.Seed("POST", "/crm_mgnt/v1/get_food_app_review_detail/*", 500, "");
        Assert.Null(await service.GetReviewDetailAsync(grab.Reviews[0]));
    }

    [Fact]
    public async Task Website_reviews_page_a_reply_is_posted_and_a_428_answer_gives_the_subscription_text()
    {
        Server.Seed("POST", "/crm_mgnt/v1/get_resto_feedback_reviews/*", 200, """
            {"reviews":[{"id":11,"customerName":"Lan","rating":4,"comment":"Ngon"},{"id":12,"rating":5,"replyContent":"Cảm ơn"}],
             "page":0,"pageSize":20,"totalElements":2,"totalPages":1}
            """);
        var service = new WebsiteReviewService(_auth);

        var page = await service.GetWebsiteReviewsAsync("2025-04-10", "2025-04-16", 0, 20);
        Assert.Equal(("2025-04-10", 20), ((string)LastBody("POST", "get_resto_feedback_reviews")["fromDate"]!, (int)LastBody("POST", "get_resto_feedback_reviews")["pageSize"]!));
        // Page 0 of 1 with 2 loaded means no more pages. Only the review without replyContent
        // offers a reply button.
        Assert.Equal((2, false, true, false), (page.Reviews.Count, page.HasMore(2), page.Reviews[0].ShowReplyButton, page.Reviews[1].ShowReplyButton));

        Server.Seed("POST", "/crm_mgnt/v1/reply_resto_feedback/*", 200, """{"id":11,"replyContent":"Cảm ơn bạn","replyDate":"2025-04-16T03:00:00Z"}""");
        var reply = await service.ReplyAsync(11, "Cảm ơn bạn");
        var body = LastBody("POST", "reply_resto_feedback");
        Assert.Equal((11, "Cảm ơn bạn"), ((int)body["feedbackId"]!, (string)body["replyContent"]!));
        Assert.Equal((true, "Cảm ơn bạn"), (reply.Success, reply.Review!.ReplyContent));

        // 428 without a body gives the default website-package text; with an errorMessage, that
        // message is shown trimmed.
        Server.Seed("POST", "/crm_mgnt/v1/reply_resto_feedback/*", 428, "");
        var lapsed = await service.ReplyAsync(11, "Sửa lại");
        Assert.Equal((false, "Cần gói website còn hạn để phản hồi đánh giá"), (lapsed.Success, lapsed.ErrorMessage));
        Server.Seed("POST", "/crm_mgnt/v1/reply_resto_feedback/*", 428, """{"errorMessage":" Gói website đã hết hạn "}""");
        Assert.Equal("Gói website đã hết hạn", (await service.ReplyAsync(11, "Sửa lại")).ErrorMessage);

        Server.Seed("POST", "/crm_mgnt/v1/delete_resto_feedback_reply/*", 200, "{}");
        Assert.True((await service.DeleteReplyAsync(11)).Success);
        Assert.Equal(11, (int)LastBody("POST", "delete_resto_feedback_reply")["feedbackId"]!);
    }

    [Fact]
    public void Crm_format_groups_numbers_the_vietnamese_way_and_reads_digits_phones_and_dates()
    {
        Assert.Equal(("1.234.567", "12,5", "100.000 ₫", "0 ₫"),
            (CrmFormat.FormatNumber(1234567), CrmFormat.FormatNumber(12.5m), CrmFormat.FormatVnd(100000), CrmFormat.FormatVnd(null)));
        // Zero formats as an empty input, and ParseDigits of text with no digits gives 0.
        Assert.Equal(("", "5.000", 100000L, 0L),
            (CrmFormat.FormatInput(0), CrmFormat.FormatInput(5000), CrmFormat.ParseDigits("100.000 ₫"), CrmFormat.ParseDigits("abc")));
        // A leading 84 becomes 0 and the rest is grouped, a blank phone shows a dash, and a "+"
        // number is only trimmed. Initials take the first and last words; with a blank name they
        // fall back to the phone's last two digits.
        Assert.Equal(("0901 234 567", "—", "+1 555", "NL", "67"),
            (CrmFormat.FormatPhone("84901234567"), CrmFormat.FormatPhone(" "), CrmFormat.FormatPhone(" +1 555 "),
             CrmFormat.Initials("nguyễn thị lan", null), CrmFormat.Initials(" ", "0901234567")));

        // ParseDate takes an ISO string, an array of [year, month, day, hour, minute], or epoch
        // milliseconds converted to local time. Unreadable text and null give null.
        var at = new DateTime(2025, 4, 16, 10, 30, 0);
        Assert.Equal(at, CrmFormat.ParseDate(Json("\"2025-04-16T10:30:00\"")));
        Assert.Equal(at, CrmFormat.ParseDate(Json("[2025,4,16,10,30]")));
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1744799400000).LocalDateTime, CrmFormat.ParseDate(Json("1744799400000")));
        Assert.Null(CrmFormat.ParseDate(Json("\"soon\"")));
        Assert.Null(CrmFormat.ParseDate(null));
        // ToApiDate drops the time of day; ToJsIsoString writes UTC with milliseconds and a "Z".
        Assert.Equal(("2025-04-01", "2025-04-01T07:00:00.000Z"),
            (CrmFormat.ToApiDate(new DateTime(2025, 4, 1, 23, 0, 0)), CrmFormat.ToJsIsoString(new DateTime(2025, 4, 1, 7, 0, 0, DateTimeKind.Utc))));
    }

    [Fact]
    public void Crm_format_maps_errors_buckets_tiers_rewards_and_zalo_answers()
    {
        const string sub = "Gói cước hiện tại chưa bao gồm tính năng CRM.";
        // 428 always maps to the subscription text, and so does a 400 whose error names a missing
        // CRM subscription. A 400 message passes through. A 500 message and a non-JSON body both
        // give the caller's fallback.
        Assert.Equal(sub, CrmFormat.ExtractError(428, "", "x"));
        Assert.Equal(sub, CrmFormat.ExtractError(400, """{"error":"There is no valid subscription for CRM"}""", "x"));
        Assert.Equal("Số điện thoại sai", CrmFormat.ExtractError(400, """{"message":"Số điện thoại sai"}""", "x"));
        Assert.Equal("x", CrmFormat.ExtractError(500, """{"message":"NullPointerException"}""", "x"));
        Assert.Equal("x", CrmFormat.ExtractError(404, "not json", "x"));

        // Counts 0 and 1 share bucket "1", and 4 and 9 both fall in "4-9".
        Assert.Equal(new[] { "1", "1", "2-3", "4-9", "4-9", "10+" }, new[] { 0, 1, 3, 4, 9, 10 }.Select(n => CrmFormat.BucketOf(n).Id));

        var cfg = new CrmLoyaltyPointConfiguration();
        // Tier names match regardless of case, and null maps to index 0.
        Assert.Equal((3, 0), (CrmFormat.TierIndexOf("hang_vang"), CrmFormat.TierIndexOf(null)));
        Assert.Null(CrmFormat.NextTierProgress(30000, 4, cfg));
        // Index 4 is the top tier, so there is no next one. From 0 points in a default
        // configuration the first step is Đồng at 1001 points, with ratio 0.
        var start = CrmFormat.NextTierProgress(0, 0, cfg)!;
        Assert.Equal(("Hạng Đồng", 1001m, 0d), (start.NextTier.Name, start.Remaining, start.Ratio));
        Assert.Null(CrmFormat.ValidateLoyaltyConfig(cfg));
        Assert.Equal("Số điểm quy đổi phải lớn hơn 0", CrmFormat.ValidateLoyaltyConfig(new CrmLoyaltyPointConfiguration { PointTarget = 0 }));
        Assert.Equal("Mốc điểm Hạng Bạc phải lớn hơn mốc Hạng Đồng", CrmFormat.ValidateLoyaltyConfig(new CrmLoyaltyPointConfiguration { HangBacMaxPoint = 5000 }));
        Assert.Equal("Mốc điểm Thành viên mới phải lớn hơn 0", CrmFormat.ValidateLoyaltyConfig(new CrmLoyaltyPointConfiguration { NewMemberMaxPoint = 0 }));

        // A fixed amount, a shipping discount and a free-dish programme give their own texts; the
        // dish count comes from SpecificDishIds, so two ids give 2.
        Assert.Equal(("Giảm 20.000 ₫", "Giảm ship 15.000 ₫", "Tặng 2 món"),
            (CrmFormat.RewardValueText(new CrmLoyaltyPointExchangeDishDto { Amount = 20000, RestoDiscountType = "TOTAL_AMOUNT" }),
             CrmFormat.RewardValueText(new CrmLoyaltyPointExchangeDishDto { Amount = 15000, IsShippingDiscount = true }),
             CrmFormat.RewardValueText(new CrmLoyaltyPointExchangeDishDto { RewardType = CrmRewardType.FREE_DISH_PROGRAM, SpecificDishIds = [1, 2] })));
        // Known types match regardless of case, an unknown code is shown as it is, and null gets a
        // generic label.
        Assert.Equal(("Nạp tiền", "ZNS_X", "Giao dịch"),
            (CrmFormat.TransactionTypeLabel("deposit"), CrmFormat.TransactionTypeLabel("ZNS_X"), CrmFormat.TransactionTypeLabel(null)));

        // Error 0 means success. A body that is not JSON becomes a failure whose reason is the
        // trimmed text.
        Assert.Equal(new CrmMessageStatus(true, "Success"), CrmFormat.ParseMessageStatus("""{"error":0,"message":"Success"}"""));
        Assert.Equal(new CrmMessageStatus(false, ""), CrmFormat.ParseMessageStatus(null));
        Assert.Equal(new CrmMessageStatus(false, "timeout"), CrmFormat.ParseMessageStatus(" timeout "));
        // A flat JSON object gives one pair per key, with numbers as text. Plain text gives a
        // single pair under a fixed label.
        Assert.Equal(new[] { new CrmKeyValue("a", "1"), new CrmKeyValue("b", "2") }, CrmFormat.ParseMessageContent("""{"a":"1","b":2}"""));
        Assert.Equal(new[] { new CrmKeyValue("Nội dung", "xin chào") }, CrmFormat.ParseMessageContent("xin chào"));
    }

    [Fact]
    public async Task Community_ratings_of_an_earlier_customer_arriving_late_do_not_replace_the_next_customers()
    {
        using var earlierAnswers = new SemaphoreSlim(0);
        Server.SeedHandler("POST", "/cust_review_from_mer/v1/search_all_customer_review/*", r =>
        {
            // Only the earlier customer's request is held, for up to 5 seconds, on the server's
            // thread, so the test itself keeps running.
            var earlier = r.Body.Contains("0901111111");
            if (earlier) earlierAnswers.Wait(5000);
            return (200, JsonSerializer.Serialize(new
            {
                reviews = new[] { new { merchantName = earlier ? "Quán A" : "Quán B", rating = 5, comment = "tốt" } },
                totalElements = 1,
            }));
        });
        var first = new MerchantOrder { orderId = "O1" };
        first.customer.mobileNumber = "0901111111";
        var next = new MerchantOrder { orderId = "O2" };
        next.customer.mobileNumber = "0902222222";
        var vm = new CustomerExternalReviewsPageVM(new MerchantReviewService(_auth));

        vm.Load(first);
        // Waits until the earlier customer's request has reached the server before switching to
        // the next customer.
        await Until(() => Server.Requests.Count == 1);
        vm.Load(next);
        await Until(() => !vm.InitialLoading);
        earlierAnswers.Release();
        // Gives the released late answer time to reach the view model before its rows and phone
        // are checked.
        await Task.Delay(500);

        Assert.Equal(new[] { "Quán B" }, vm.Rows.Select(r => r.merchantName));
        Assert.Equal("0902222222", vm.CustomerPhoneDisplay);
    }

    [Fact]
    public async Task Food_app_reviews_of_a_tab_left_while_loading_stay_out_of_the_next_tab()
    {
        using var grabAnswers = new SemaphoreSlim(0);
        Server.SeedHandler("POST", "/crm_mgnt/v1/get_grab_reviews/*", _ =>
        {
            grabAnswers.Wait(5000);
            return (200, """{"reviews":[{"reviewID":"g1","rating":5.0}]}""");
        });
        Server.Seed("POST", "/crm_mgnt/v1/get_kdelivery_reviews/*", new { reviews = new[] { new { reviewID = "k1", rating = 3.0 } }, hasNextPage = false });
        // Its constructor needs WPF here; the view model is made without it and given what the load uses.
        var vm = (ReviewFromFoodAppPageVM)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(ReviewFromFoodAppPageVM));
        // Sets a private field by name and throws if that field does not exist, so renaming one of
        // these fields breaks this test.
        void Set(string field, object value) =>
            typeof(ReviewFromFoodAppPageVM).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(vm, value);
        Set("_reviewService", new FoodAppReviewService(_auth));
        // These collections would otherwise be null, because the constructor did not run. The
        // caches are keyed by tab index.
        Set("<Reviews>k__BackingField", new System.Collections.ObjectModel.ObservableCollection<Ralvelia.Models.FoodAppReview.MerchantOrderReview>());
        Set("_cache", new Dictionary<int, List<Ralvelia.Models.FoodAppReview.MerchantOrderReview>>());
        Set("_loaded", new Dictionary<int, bool>());
        Set("_errorCache", new Dictionary<int, string?>());

        // The Grab load of tab 0 starts without being awaited, and its answer stays blocked until
        // released.
        var grab = vm.LoadCurrentTabCommand.ExecuteAsync(null);
        await Until(() => Server.Last("POST", "get_grab_reviews") != null);
        // Tab 2 loads the KDelivery reviews while the Grab answer is still held.
        vm.SwitchTabCommand.Execute(2);
        await Until(() => vm.Reviews.Count == 1);
        grabAnswers.Release();
        await grab;

        Assert.Equal(new[] { "k1" }, vm.Reviews.Select(r => r.ReviewID));
        // Going back to tab 0 shows the late Grab result, so it was kept for its own tab rather
        // than shown on tab 2.
        vm.SwitchTabCommand.Execute(0);
        Assert.Equal(new[] { "g1" }, vm.Reviews.Select(r => r.ReviewID));
    }
}
