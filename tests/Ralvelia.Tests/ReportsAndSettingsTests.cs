/*
 * Tests notifications, sales reports, the admin PIN, internal accounts and partner settings
 * against the recorded test backend, signed in as user 7 with token "tok". Most tests seed a route
 * with `Server.Seed` or `SeedHandler`, call a service or view model, then read the recorded
 * request back through `Server.Last` and the `Body` helper. The shared report state and the
 * signed-in user are static, so `Dispose` clears both before the base class. That way the next
 * test in the "backend" collection starts clean.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ralvelia.Actions;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.ViewModels.DrawerViewModels;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Tests;

/// <summary>
/// Notifications, sales reports, the admin PIN, account and partner settings, signed in as user 7
/// with token "tok". Most of their view models' commands show WPF dialogs (or hold the WPF page
/// navigator), which cannot load here: those jobs are run through the services the view models
/// call. General settings and the password change live wholly in such commands and have no test.
/// </summary>
[Collection("backend")]
public class ReportsAndSettingsTests : BackendTest
{
    /// <summary>
    /// Starts every test signed in without an admin PIN; the PIN test signs in again with one.
    /// </summary>
    public ReportsAndSettingsTests() => SignIn(haveAdminPinCode: false);

    public override void Dispose()
    {
        // Report state and the current user are static singletons, so they are reset here or they
        // would leak into later tests of the collection.
        ReportState.Instance.Reset();
        GlobalCurrentUserActions.UpdateCurrentUser(null);
        base.Dispose();
    }

    private static void SignIn(bool haveAdminPinCode) =>
        GlobalCurrentUserActions.UpdateCurrentUser(new AuthenticationResponse
        {
            userid = 7, accessToken = "tok", email = "chu@quan.vn", haveAdminPinCode = haveAdminPinCode
        });

    /// <summary>
    /// Parses the body of a recorded request, which the caller must know was made; a null request
    /// fails on the `!`.
    /// </summary>
    private static JsonNode Body(Backend.RecordedRequest? r) => JsonNode.Parse(r!.Body)!;

    /// <summary>
    /// Builds one notice in the server's shape: every id divisible by 3 is marked read, so ids 1 to
    /// 55 hold 18 read and 37 unread notices.
    /// </summary>
    private static object Notice(int id) =>
        new { notificationId = id, subject = $"TB {id}", alreadyRead = id % 3 == 0, createdDate = "2025-03-01T08:00:00" };

    [Fact]
    public async Task The_unread_badge_counts_every_page_and_a_notification_counts_read_only_when_the_server_agrees()
    {
        // 55 notices, every third one read; the server claims 3 pages but the short second page ends the count.
        Server.SeedHandler("GET", "/notification_mgnt/v1/find_notifications/*", r =>
        {
            // The first page holds ids 1–50 and any later page holds 51–55, whatever page number
            // is asked.
            var ids = r.Query.StartsWith("page=0") ? Enumerable.Range(1, 50) : Enumerable.Range(51, 5);
            // `totalPages` says 3, but the count must stop after the second page, which came back
            // shorter than the page size of 50.
            return (200, JsonSerializer.Serialize(new { content = ids.Select(Notice), totalPages = 3 }));
        });
        // Both mark-as-read routes answer 200, so the result must follow the body ("true" or
        // "false"), not the status.
        Server.Seed("GET", "/notification_mgnt/v1/mark_notification_as_read/11/*", 200, "true");
        Server.Seed("GET", "/notification_mgnt/v1/mark_notification_as_read/12/*", 200, "false");
        // Built with a real `AuthServiceImpl`, whose bearer token comes from the signed-in user.
        var notices = new NotificationService(new AuthServiceImpl());

        // 50 − 16 read on page 0, plus 5 − 2 read on page 1, gives 34 + 3 = 37 unread.
        Assert.Equal(37, await notices.CountUnreadNotificationsAsync());
        // Only two page requests: a third one would mean `totalPages` was trusted over the short
        // page.
        Assert.Equal(new[] { "page=0&size=50", "page=1&size=50" }, Server.Requests.Select(r => r.Query));

        Assert.True(await notices.MarkNotificationAsReadAsync(11));
        // The mark-as-read call carries the signed-in user's token as a bearer header.
        Assert.Equal("Bearer tok", Server.Last("GET", "/mark_notification_as_read/11/")!.Headers["Authorization"]);
        Assert.False(await notices.MarkNotificationAsReadAsync(12));
    }

    [Fact]
    public async Task A_report_is_created_for_the_chosen_period_and_its_summary_asked_for_by_its_id()
    {
        // The report is created still processing, so the summary must be asked for separately by
        // its id.
        Server.Seed("POST", "/resto_report/v1/create_report_sales/*", new { id = 5, status = "PROCESSING" });
        Server.Seed("POST", "/resto_report/v1/get_report_summary/*", 200,
            "{\"tongDoanhThuRong\":1500000,\"reportSales\":{\"id\":5,\"status\":\"COMPLETED\"}}");
        // The YESTERDAY option's range starts at midnight yesterday and ends at 23:59:59 the same
        // day.
        var (from, to) = ReportTypeOptionFactory.BuildDoanhThuList().Single(o => o.Value == ReportTypeOptionFactory.YESTERDAY).GetDateRange();

        // ReportState.StartReportAsync (create, then poll) can show an error dialog, so it cannot load
        // here: the two service calls it polls with run on their own.
        var created = await ReportService.CreateReportSalesAsync(from, to);
        // The summary is looked up from the created report, whose id 5 must reach the request
        // body.
        var summary = await ReportService.GetReportSummaryAsync(created!);

        Assert.False(created!.IsCompleted);
        Assert.True(summary!.reportSales!.IsCompleted);
        Assert.Equal(1500000m, summary.tongDoanhThuRong);
        var sent = Body(Server.Last("POST", "create_report_sales"));
        // Dates go out through `ToJsDateJson`, so the expected values are built with the same
        // function rather than as literal strings.
        Assert.Equal(ReportService.ToJsDateJson(DateTime.Today.AddDays(-1)), (string)sent["fromDate"]!);
        Assert.Equal(ReportService.ToJsDateJson(DateTime.Today.AddDays(-1).AddHours(23).AddMinutes(59).AddSeconds(59)), (string)sent["toDate"]!);
        // The summary request names the report by `reportSalesId`, taken from the created report.
        Assert.Equal(5, (int)Body(Server.Last("POST", "get_report_summary"))["reportSalesId"]!);
        Assert.Equal("Bearer tok", Server.Last("POST", "create_report_sales")!.Headers["Authorization"]);

        // A refused creation gives no report to poll.
        Server.Seed("POST", "/resto_report/v1/create_report_sales/*", 500, "");
        // A 500 from the create route gives null rather than an exception, and the caller treats
        // null as nothing to poll.
        Assert.Null(await ReportService.CreateReportSalesAsync(from, to));
    }

    [Fact]
    public async Task Report_emails_name_the_finished_report_and_the_tax_ledger_goes_to_the_accountant()
    {
        // Each email route answers differently: revenue succeeds, dishes fails with 500, and the
        // tax ledger succeeds.
        Server.Seed("POST", "/resto_report/v1/send_revenue_report_email/*", 200, "true");
        Server.Seed("POST", "/resto_report/v1/send_dishes_report_email/*", 500, "");
        Server.Seed("POST", "/resto_report/v1/send_invoice_report_tax_format/*", 200, "true");
        // `status` is a raw `JsonElement`, so it is built by parsing a JSON string literal.
        var report = new ReportSales { id = 5, status = JsonDocument.Parse("\"COMPLETED\"").RootElement };

        Assert.True(await ReportService.SendRevenueReportEmailAsync(report));
        var sent = Body(Server.Last("POST", "send_revenue_report_email"));
        Assert.Equal(5, (int)sent["reportSalesId"]!);
        // The email request echoes the report's id and its status string back to the server.
        Assert.Equal("COMPLETED", (string)sent["status"]!);
        // A 500 from the dishes route becomes false.
        Assert.False(await ReportService.SendDishesReportEmailAsync(report));

        // The ledger DTO carries its dates as ready-made strings, which are sent unchanged.
        var dto = new ReportInvoiceForUserTaxFormatDto { accountantEmail = "ketoan@quan.vn", startDate = "2025-01-01T05:00:00.000Z", endDate = "2025-03-31T16:59:59.999Z" };
        Assert.True(await ReportService.SendInvoiceReportTaxFormatAsync(dto));
        Assert.Equal("ketoan@quan.vn", (string)Body(Server.Last("POST", "send_invoice_report_tax_format"))["accountantEmail"]!);

        // Signed out, nothing is sent.
        GlobalCurrentUserActions.UpdateCurrentUser(null);
        // Earlier requests are cleared, so the emptiness check below sees only what was sent after
        // signing out.
        Server.ClearRequests();
        // With no current user the service returns false before any request is made.
        Assert.False(await ReportService.SendRevenueReportEmailAsync(report));
        Assert.Empty(Server.Requests);
    }

    [Fact]
    public async Task The_admin_pin_unlocks_a_locked_report_only_when_the_server_accepts_it()
    {
        // Signs in again so the user has an admin PIN, which makes the report view model start
        // locked.
        SignIn(haveAdminPinCode: true);
        // The fake server accepts only one PIN; any other value gets "false" with status 200.
        Server.SeedHandler("POST", "/resto_report/v1/verify_admin_pin_code/*",
            r => (200, (string?)Body(r)["adminPinCode"] == "2468" ? "true" : "false"));
        var vm = new BaoCaoSoDoanhThuVM();
        var raised = new List<string?>();
        // Records property change names, to prove the view is told about the unlock and not just
        // that the flag changed.
        vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        Assert.True(vm.IsLocked);

        // With the PIN still empty, the command only sets a message and never calls the server.
        await vm.PinCodeVM.UnlockCommand.ExecuteAsync(null);
        Assert.Equal("Vui lòng nhập mã pin quản trị.", vm.PinCodeVM.StatusMessage);
        Assert.Null(Server.Last("POST", "verify_admin_pin_code"));

        vm.PinCodeVM.AdminPinCode = "1111";
        // A wrong PIN sets a retry message and leaves the view locked.
        await vm.PinCodeVM.UnlockCommand.ExecuteAsync(null);
        Assert.Equal("Mã pin quản trị chưa chính xác. Vui lòng thử lại.", vm.PinCodeVM.StatusMessage);
        Assert.True(vm.IsLocked);

        vm.PinCodeVM.AdminPinCode = "2468";
        // The accepted PIN marks the user's PIN as verified in the global state, unlocks the view
        // and clears the entry box.
        await vm.PinCodeVM.UnlockCommand.ExecuteAsync(null);
        Assert.True(GlobalCurrentUserState.Instance.VerifiedAdminPinCode);
        Assert.True(vm.IsUnlocked);
        Assert.Contains(nameof(vm.IsUnlocked), raised);
        Assert.Equal("", vm.PinCodeVM.AdminPinCode);
    }

    [Fact]
    public async Task Changing_the_admin_pin_sends_the_password_and_both_pins_and_a_refusal_is_false()
    {
        // The handler checks only `currentPassword`, so the PIN fields are not judged here.
        Server.SeedHandler("POST", "/resto_report/v1/change_admin_pin_code/*",
            r => (200, (string?)Body(r)["currentPassword"] == "pw" ? "true" : "false"));

        // A refused change returns false, and all three fields still reach the body unchanged.
        Assert.False(await ReportService.ChangeAdminPinCodeAsync(new ChangeAdminPinCodeDto { currentPassword = "sai", currentAdminPinCode = "1111", newAdminPinCode = "2222" }));
        var sent = Body(Server.Last("POST", "change_admin_pin_code"));
        Assert.Equal(("sai", "1111", "2222"), ((string)sent["currentPassword"]!, (string)sent["currentAdminPinCode"]!, (string)sent["newAdminPinCode"]!));
        // The current PIN is left null here and the change still succeeds, so that field is not
        // required on the client side.
        Assert.True(await ReportService.ChangeAdminPinCodeAsync(new ChangeAdminPinCodeDto { currentPassword = "pw", newAdminPinCode = "2222" }));
    }

    [Fact]
    public async Task An_internal_account_is_signed_up_then_its_email_code_verified_and_refusals_are_told_apart()
    {
        const string signup = "/merchant_internal_account/v1/internal_account/signup/*";
        // A 200 with body "OK" counts as a successful signup.
        Server.Seed("POST", signup, 200, "OK");
        // Padded inputs test trimming: username, email and name are trimmed, the password is not.
        Assert.True((await InternalAccountService.SignUpInternalAccountAsync(" thu_ngan ", " tn@quan.vn ", " pw ", " Thu Ngân ", "tok")).Success);
        var sent = Body(Server.Last("POST", "internal_account/signup"));
        Assert.Equal(("thu_ngan", "tn@quan.vn", " pw ", "Thu Ngân"), ((string)sent["username"]!, (string)sent["email"]!, (string)sent["password"]!, (string)sent["name"]!));

        // Error codes are read from a 200 body as well as from a 400 JSON `error` field, and a 403
        // means the feature is not enabled.
        Server.Seed("POST", signup, 200, "DUPLICATED_EMAIL");
        Assert.Equal(InternalAccountService.SignUpErrorCode.DuplicatedEmail, (await InternalAccountService.SignUpInternalAccountAsync("a", "b@c.vn", "p", "n", "tok")).ErrorCode);
        Server.Seed("POST", signup, 400, "{\"error\":\"DUPLICATED_USER_NAME\"}");
        Assert.Equal(InternalAccountService.SignUpErrorCode.DuplicatedUserName, (await InternalAccountService.SignUpInternalAccountAsync("a", "b@c.vn", "p", "n", "tok")).ErrorCode);
        Server.Seed("POST", signup, 403, "");
        Assert.Equal(InternalAccountService.SignUpErrorCode.FeatureNotEnabled, (await InternalAccountService.SignUpInternalAccountAsync("a", "b@c.vn", "p", "n", "tok")).ErrorCode);

        Server.SeedHandler("POST", "/merchant_internal_account/v1/internal_account/verify_email/*",
            r => (200, (string?)Body(r)["emailVerifyCode"] == "123456" ? "true" : "false"));
        // Both the email and the code are trimmed: " 123456 " only matches the handler's exact
        // "123456" after trimming.
        Assert.True((await InternalAccountService.VerifyInternalAccountEmailAsync(" tn@quan.vn ", " 123456 ", "tok")).Success);
        Assert.Equal("tn@quan.vn", (string)Body(Server.Last("POST", "verify_email"))["email"]!);
        // A "false" answer to verification becomes `InvalidOrExpiredCode`.
        Assert.Equal(InternalAccountService.VerifyErrorCode.InvalidOrExpiredCode, (await InternalAccountService.VerifyInternalAccountEmailAsync("tn@quan.vn", "000000", "tok")).ErrorCode);
    }

    [Fact]
    public void The_ShopeeFood_partner_token_is_read_from_the_web_sign_in_cookie()
    {
        // ShopeeFood's partner token is the "token" of the sign-in cookie's JWT payload.
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"token\":\"partner-123\",\"exp\":1}")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Only the middle segment is decoded; the header and signature are never checked.
        Assert.Equal("partner-123", ShopeePartnerTokenHelper.TryExtractInnerTokenFromCookieJwt($"eyJhbGciOiJIUzI1NiJ9.{payload}.sig"));
        // A value without three dot-separated parts gives null.
        Assert.Null(ShopeePartnerTokenHelper.TryExtractInnerTokenFromCookieJwt("not-a-jwt"));
        // A middle segment that is not valid base64url gives null instead of throwing.
        Assert.Null(ShopeePartnerTokenHelper.TryExtractInnerTokenFromCookieJwt("a.!!!.c"));
    }

    [Fact]
    public async Task Paid_partner_features_that_are_off_load_no_connectors()
    {
        // All three partner features are switched off before the view models are created and
        // initialised.
        FeatureActions.SetAllowTiktokShopFeature(false);
        FeatureActions.SetAllowShopeeFeature(false);
        FeatureActions.SetAllowXanhNgonFeature(false);
        var tiktok = new TiktokShopSettingsVM();
        var shopee = new ShopeeSettingsVM();
        var xanh = new XanhSettingsVM();

        await tiktok.InitializeAsync();
        await shopee.InitializeAsync();
        await xanh.InitializeAsync();

        Assert.False(tiktok.AllowTiktokShopFeature || shopee.AllowShopeeFeature || xanh.AllowXanhNgonFeature);
        // With the features off, initialising the three views makes no request at all.
        Assert.Empty(Server.Requests);
    }

    [Fact]
    public void Report_periods_cover_whole_days_and_travel_as_utc_js_dates()
    {
        var revenue = ReportTypeOptionFactory.BuildDoanhThuList();
        // The revenue list holds 9 period options; the item-sales list below leaves out the
        // last-30-days option.
        Assert.Equal(9, revenue.Count);
        Assert.DoesNotContain(ReportTypeOptionFactory.BuildMonBanRaList(), o => o.Value == ReportTypeOptionFactory.LAST_30_DAYS);
        var week = revenue.Single(o => o.Value == ReportTypeOptionFactory.LAST_7_DAYS);
        // Last 7 days runs from today − 6 at midnight to today at 23:59:59, counting today as the
        // seventh day.
        Assert.Equal((DateTime.Today.AddDays(-6), DateTime.Today.AddHours(23).AddMinutes(59).AddSeconds(59)), week.GetDateRange());
        // The option also carries an estimated wait of 3 to 7 minutes.
        Assert.Equal((3, 7), (week.StartEstimateMinute, week.EndEstimateMinute));
        // The MINUS3_TODAY option is labelled with the date three days ago, in dd/MM/yyyy form
        // with invariant culture.
        Assert.Equal(DateTime.Today.AddDays(-3).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), revenue.Single(o => o.Value == "MINUS3_TODAY").Label);

        var end = new DateTime(2025, 3, 31, 23, 59, 59, 999, DateTimeKind.Local);
        // `ToJsDateJson` converts local time to UTC and keeps milliseconds, ending in ".999Z" for
        // the last moment of a day.
        var json = ReportService.ToJsDateJson(end);
        Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.999Z$", json);
        // Parsing back with `RoundtripKind` recovers the same instant in UTC, so no time is lost
        // in the conversion.
        Assert.Equal(end.ToUniversalTime(), DateTime.Parse(json, null, System.Globalization.DateTimeStyles.RoundtripKind));

        // `ParseJsonDate` takes an ISO date string or epoch milliseconds (returned as local time),
        // and gives null for a missing value or an unreadable string.
        Assert.Equal(new DateTime(2025, 3, 5), ReportService.ParseJsonDate(JsonDocument.Parse("\"2025-03-05\"").RootElement));
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1741132800000).LocalDateTime, ReportService.ParseJsonDate(JsonDocument.Parse("1741132800000").RootElement));
        Assert.Null(ReportService.ParseJsonDate(null));
        Assert.Null(ReportService.ParseJsonDate(JsonDocument.Parse("\"không phải ngày\"").RootElement));
    }

    [Fact]
    public void The_ledger_takes_month_and_quarter_presets_ending_at_most_93_days_after_the_start_and_a_valid_email()
    {
        var vm = new BaoCaoSoDoanhThuVM();
        var firstOfMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        // Last month runs from the 1st of the previous month to the day before the 1st of this
        // one.
        vm.ApplyPresetCommand.Execute(BaoCaoSoDoanhThuVM.PresetLastMonth);
        Assert.Equal((firstOfMonth.AddMonths(-1), firstOfMonth.AddDays(-1)), (vm.StartDate, vm.EndDate));
        Assert.Equal(BaoCaoSoDoanhThuVM.PresetLastMonth, vm.ActivePreset);
        vm.ApplyPresetCommand.Execute(BaoCaoSoDoanhThuVM.PresetLastQuarter);
        Assert.Equal(1, vm.StartDate.Day);
        // The last-quarter preset starts on the 1st of January, April, July or October and ends
        // the day before three months later.
        Assert.Equal(0, (vm.StartDate.Month - 1) % 3);
        Assert.Equal(vm.StartDate.AddMonths(3).AddDays(-1), vm.EndDate);
        Assert.False(vm.IsRangeInvalid);

        // Setting the dates by hand clears `ActivePreset` to "".
        vm.EndDate = DateTime.Today;
        vm.StartDate = DateTime.Today.AddDays(-93);
        // Both ends are counted: today − 93 to today is 94 days, which is still within the limit.
        Assert.Equal((94, false, ""), (vm.DayCount, vm.IsRangeInvalid, vm.ActivePreset));
        // One more day back gives 95 days, which breaks the 93-day limit and is reported with the
        // day count.
        vm.StartDate = DateTime.Today.AddDays(-94);
        Assert.True(vm.IsRangeInvalid);
        Assert.Equal("95 ngày, vượt quá giới hạn 93 ngày", vm.RangeSummaryText);
        // A start date after the end date gets its own message, replacing the day count.
        vm.StartDate = DateTime.Today.AddDays(1);
        Assert.Equal("Ngày kết thúc phải sau ngày bắt đầu", vm.RangeSummaryText);

        // The accountant email starts as the signed-in user's email.
        Assert.Equal("chu@quan.vn", vm.AccountantEmail);
        vm.AccountantEmail = "ketoan@";
        Assert.Equal("Email không hợp lệ", vm.EmailError);
        // A malformed email sets an error and disables export, while an empty email is allowed.
        Assert.False(vm.ExportReportCommand.CanExecute(null));
        vm.AccountantEmail = "";
        Assert.True(vm.ExportReportCommand.CanExecute(null));
    }

    [Fact]
    public async Task A_befood_store_list_answered_after_the_connector_changed_fills_only_the_cache_and_a_failed_one_clears_the_list()
    {
        // The ShopeeFood page runs the same store loading, but its connector switch stops WPF
        // timers, so it cannot run here.
        using var late = new ManualResetEventSlim();
        // Builds a store-list reply in which each store's id and name are the same given string.
        static string Stores(string a, string b) =>
            $$"""[{"storeId":"{{a}}","merchantName":"{{a}}"},{"storeId":"{{b}}","merchantName":"{{b}}"}]""";
        Server.SeedHandler("POST", "/api/partner/v2/befood_stores", r =>
        {
            // Connector A's answer is held until `late` is set (at most 5 s), so it arrives after
            // the switch to B.
            if (r.Body.Contains("\"connectorId\":\"A\"")) { late.Wait(5000); return (200, Stores("A1", "A2")); }
            // Any connector other than A or B gets a 500, which covers C.
            return r.Body.Contains("\"connectorId\":\"B\"") ? (200, Stores("B1", "B2")) : (500, """{"message":"down"}""");
        });
        MerchantConnector Connector(string id) => new() { connectorId = id, merchantId = "m" + id };
        var vm = new BefoodSettingsVM();
        int StoreRequests() => Server.Requests.Count(r => r.Path.EndsWith("befood_stores"));
        // Polls every 20 ms for at most 250 rounds, about 5 s, and returns either way; the asserts
        // decide the outcome.
        async Task WaitFor(Func<bool> done) { for (var i = 0; i < 250 && !done(); i++) await Task.Delay(20); }

        vm.SelectedConnector = Connector("A");
        // Waits until A's request is actually in flight before switching connectors.
        await WaitFor(() => StoreRequests() == 1);
        vm.SelectedConnector = Connector("B");
        await WaitFor(() => vm.BefoodStores.Count == 2);
        // Releases A's held answer only after B's list is shown, so A's reply is the stale one.
        late.Set();
        await WaitFor(() => !vm.IsLoadingBefoodStores);
        // Gives the late reply time to land, so the asserts below would see it if it overwrote the
        // list.
        await Task.Delay(300);

        // The list still shows B's stores and the first one is selected, so the stale answer for A
        // did not replace it.
        Assert.Equal(new[] { "B1", "B2" }, vm.BefoodStores.Select(s => s.Value));
        Assert.Equal("B1", vm.SelectedBefoodStoreId);

        // The late answer was kept for its own connector, so going back to it asks nothing more.
        vm.SelectedConnector = Connector("A");
        // Switching back to A fills the list at once from A's cached answer, and the request count
        // stays at 2.
        Assert.Equal(new[] { "A1", "A2" }, vm.BefoodStores.Select(s => s.Value));
        Assert.Equal(2, StoreRequests());

        // A connector whose store list cannot be read shows none, not the last connector's.
        vm.SelectedConnector = Connector("C");
        // C's failed load empties the list and clears the selection instead of leaving B's stores
        // shown.
        await WaitFor(() => StoreRequests() == 3 && vm.BefoodStores.Count == 0);
        Assert.Empty(vm.BefoodStores);
        Assert.Null(vm.SelectedBefoodStoreId);
    }
}
