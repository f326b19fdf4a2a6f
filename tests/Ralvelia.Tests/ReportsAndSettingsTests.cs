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
/// with token "tok". The confirmation, success and error dialogs need WPF, which these tests do
/// not have: a job that ends in a dialog is run through <see cref="Settle"/> and what it sent and
/// changed is asserted.
/// </summary>
[Collection("backend")]
public class ReportsAndSettingsTests : BackendTest
{
    public ReportsAndSettingsTests() => SignIn(haveAdminPinCode: false);

    public override void Dispose()
    {
        ReportState.Instance.Reset();
        CountOrderState.Instance.ThongBaoChuaDocCount = 0;
        FeatureActions.SetAllowTiktokShopFeature(false);
        FeatureActions.SetAllowShopeeFeature(false);
        FeatureActions.SetAllowXanhNgonFeature(false);
        var empty = new Dictionary<string, bool>();
        GlobalCurrentUserState.Instance.UpdateAllMerchantConnections(empty, empty, empty, empty, empty, empty, empty, empty, empty);
        GlobalCurrentUserActions.UpdateCurrentUser(null);
        base.Dispose();
    }

    private static void SignIn(bool haveAdminPinCode) =>
        GlobalCurrentUserActions.UpdateCurrentUser(new AuthenticationResponse
        {
            userid = 7, accessToken = "tok", email = "chu@quan.vn", haveAdminPinCode = haveAdminPinCode
        });

    private static JsonNode Body(Backend.RecordedRequest? r) => JsonNode.Parse(r!.Body)!;

    private static async Task Settle(Func<Task> job)
    {
        try { await job(); }
        catch (Exception) { /* the closing dialog cannot open without WPF */ }
    }

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 250 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    private static object Notice(int id) =>
        new { notificationId = id, subject = $"TB {id}", alreadyRead = id % 3 == 0, createdDate = "2025-03-01T08:00:00" };

    [Fact]
    public async Task Notifications_come_a_page_at_a_time_filter_to_unread_and_reading_one_lowers_the_badge()
    {
        // 11 notices, 3, 6 and 9 read; the badge count asks for 50 at once.
        Server.SeedHandler("GET", "/notification_mgnt/v1/find_notifications/*", r =>
        {
            var ids = r.Query.Contains("size=50") ? Enumerable.Range(1, 11)
                : r.Query.StartsWith("page=0") ? Enumerable.Range(1, 10) : new[] { 11 };
            return (200, JsonSerializer.Serialize(new { content = ids.Select(Notice), totalPages = r.Query.Contains("size=50") ? 1 : 2 }));
        });
        Server.Seed("GET", "/notification_mgnt/v1/mark_notification_as_read/*", 200, "true");
        var vm = new ThongBaoPageVM(null!, new NotificationService(new AuthServiceImpl()));

        await vm.InitializeAsync();
        Assert.Equal(10, vm.Notifications.Count);
        Assert.True(vm.HasMore);
        Assert.Equal(8, CountOrderState.Instance.ThongBaoChuaDocCount);
        Assert.Equal("Bearer tok", Server.Last("GET", "find_notifications")!.Headers["Authorization"]);

        vm.SetFilterCommand.Execute(ThongBaoFilterKind.Unread);
        Assert.Equal(7, vm.Notifications.Count);
        await vm.LoadMoreCommand.ExecuteAsync(null);
        Assert.Equal("page=1&size=10", Server.Last("GET", "find_notifications")!.Query);
        Assert.False(vm.HasMore);

        await vm.MarkAsReadAsync(vm.Notifications.Single(n => n.NotificationId == 11));
        Assert.Contains("/mark_notification_as_read/11/", Server.Last("GET", "mark_notification_as_read")!.Path);
        Assert.Equal(7, CountOrderState.Instance.ThongBaoChuaDocCount);
        Assert.DoesNotContain(vm.Notifications, n => n.NotificationId == 11);

        // A notice already read is not sent again.
        vm.SetFilterCommand.Execute(ThongBaoFilterKind.All);
        var before = Server.Requests.Count;
        await vm.MarkAsReadAsync(vm.Notifications.Single(n => n.NotificationId == 3));
        Assert.Equal(before, Server.Requests.Count);
    }

    [Fact]
    public async Task A_report_is_created_for_the_chosen_period_and_polled_until_the_server_completes_it()
    {
        Server.Seed("POST", "/resto_report/v1/create_report_sales/*", new { id = 5, status = "PROCESSING" });
        var polls = 0;
        Server.SeedHandler("POST", "/resto_report/v1/get_report_summary/*", _ => ++polls < 2
            ? (200, "{\"reportSales\":{\"id\":5,\"status\":\"PROCESSING\"}}")
            : (200, "{\"tongDoanhThuRong\":1500000,\"reportSales\":{\"id\":5,\"status\":\"COMPLETED\"}}"));
        var yesterday = ReportTypeOptionFactory.BuildDoanhThuList().Single(o => o.Value == ReportTypeOptionFactory.YESTERDAY);

        await ReportState.Instance.StartReportAsync(yesterday);

        var state = ReportState.Instance;
        Assert.False(state.IsLoading);
        Assert.Equal(2, polls);
        Assert.True(state.ReportSalesSummary!.reportSales!.IsCompleted);
        Assert.Equal(1500000m, state.ReportSalesSummary.tongDoanhThuRong);
        var created = Body(Server.Last("POST", "create_report_sales"));
        Assert.Equal(ReportService.ToJsDateJson(DateTime.Today.AddDays(-1).AddHours(12)), (string)created["fromDate"]!);
        Assert.Equal(ReportService.ToJsDateJson(DateTime.Today.AddDays(-1).AddHours(23).AddMinutes(59).AddSeconds(59)), (string)created["toDate"]!);
        Assert.Equal(5, (int)Body(Server.Last("POST", "get_report_summary"))["reportSalesId"]!);
        Assert.Equal("Bearer tok", Server.Last("POST", "create_report_sales")!.Headers["Authorization"]);

        // A refused creation ends the wait with no summary.
        Server.Seed("POST", "/resto_report/v1/create_report_sales/*", 500, "");
        await ReportState.Instance.StartReportAsync(yesterday);
        Assert.False(state.IsLoading);
        Assert.Null(state.ReportSalesSummary);
    }

    [Fact]
    public async Task Report_emails_name_the_finished_report_and_the_tax_ledger_goes_to_the_accountant()
    {
        Server.Seed("POST", "/resto_report/v1/send_revenue_report_email/*", 200, "true");
        Server.Seed("POST", "/resto_report/v1/send_dishes_report_email/*", 500, "");
        Server.Seed("POST", "/resto_report/v1/send_invoice_report_tax_format/*", 200, "true");
        var report = new ReportSales { id = 5, status = JsonDocument.Parse("\"COMPLETED\"").RootElement };

        Assert.True(await ReportService.SendRevenueReportEmailAsync(report));
        var sent = Body(Server.Last("POST", "send_revenue_report_email"));
        Assert.Equal(5, (int)sent["reportSalesId"]!);
        Assert.Equal("COMPLETED", (string)sent["status"]!);
        Assert.False(await ReportService.SendDishesReportEmailAsync(report));

        var dto = new ReportInvoiceForUserTaxFormatDto { accountantEmail = "ketoan@quan.vn", startDate = "2025-01-01T05:00:00.000Z", endDate = "2025-03-31T16:59:59.999Z" };
        Assert.True(await ReportService.SendInvoiceReportTaxFormatAsync(dto));
        Assert.Equal("ketoan@quan.vn", (string)Body(Server.Last("POST", "send_invoice_report_tax_format"))["accountantEmail"]!);

        // Signed out, nothing is sent.
        GlobalCurrentUserActions.UpdateCurrentUser(null);
        Server.ClearRequests();
        Assert.False(await ReportService.SendRevenueReportEmailAsync(report));
        Assert.Empty(Server.Requests);
    }

    [Fact]
    public async Task The_admin_pin_unlocks_a_locked_report_only_when_the_server_accepts_it()
    {
        SignIn(haveAdminPinCode: true);
        Server.SeedHandler("POST", "/resto_report/v1/verify_admin_pin_code/*",
            r => (200, (string?)Body(r)["adminPinCode"] == "2468" ? "true" : "false"));
        var vm = new BaoCaoSoDoanhThuVM();
        var raised = new List<string?>();
        vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        Assert.True(vm.IsLocked);

        await vm.PinCodeVM.UnlockCommand.ExecuteAsync(null);
        Assert.Equal("Vui lòng nhập mã pin quản trị.", vm.PinCodeVM.StatusMessage);
        Assert.Null(Server.Last("POST", "verify_admin_pin_code"));

        vm.PinCodeVM.AdminPinCode = "1111";
        await vm.PinCodeVM.UnlockCommand.ExecuteAsync(null);
        Assert.Equal("Mã pin quản trị chưa chính xác. Vui lòng thử lại.", vm.PinCodeVM.StatusMessage);
        Assert.True(vm.IsLocked);

        vm.PinCodeVM.AdminPinCode = "2468";
        await vm.PinCodeVM.UnlockCommand.ExecuteAsync(null);
        Assert.True(GlobalCurrentUserState.Instance.VerifiedAdminPinCode);
        Assert.True(vm.IsUnlocked);
        Assert.Contains(nameof(vm.IsUnlocked), raised);
        Assert.Equal("", vm.PinCodeVM.AdminPinCode);
    }

    [Fact]
    public async Task Changing_the_admin_pin_sends_the_password_and_both_pins_and_a_refusal_is_shown()
    {
        Server.SeedHandler("POST", "/resto_report/v1/change_admin_pin_code/*",
            r => (200, (string?)Body(r)["currentPassword"] == "pw" ? "true" : "false"));
        var vm = new ChangeAdminPinCodeVM(() => { }, () => { }) { CurrentPassword = "sai", CurrentAdminPinCode = "1111" };

        await vm.ChangeAdminPinCodeCommand.ExecuteAsync(null);
        Assert.Equal("Vui lòng nhập mã pin quản trị mới.", vm.StatusMessage);
        Assert.Null(Server.Last("POST", "change_admin_pin_code"));

        vm.NewAdminPinCode = "2222";
        await vm.ChangeAdminPinCodeCommand.ExecuteAsync(null);
        Assert.Equal("Mật khẩu hoặc mã pin hiện tại không đúng. Vui lòng kiểm tra và thử lại.", vm.StatusMessage);
        var sent = Body(Server.Last("POST", "change_admin_pin_code"));
        Assert.Equal(("sai", "1111", "2222"), ((string)sent["currentPassword"]!, (string)sent["currentAdminPinCode"]!, (string)sent["newAdminPinCode"]!));
        Assert.False(vm.IsSubmitting);

        Assert.True(await ReportService.ChangeAdminPinCodeAsync(new ChangeAdminPinCodeDto { currentPassword = "pw", newAdminPinCode = "2222" }));
    }

    [Fact]
    public async Task A_new_password_goes_to_the_server_only_when_its_confirmation_matches()
    {
        Server.Seed("POST", "/auth/v1/change_password", 200, "OK");
        var vm = new ChangePasswordVM(null!, () => { }) { CurrentPassword = "cu", NewPassword = "moi1", ConfirmNewPassword = "moi2" };

        await vm.ChangePasswordCommand.ExecuteAsync(null);
        Assert.Equal("Mật khẩu xác nhận không trùng khớp.", vm.StatusMessage);
        Assert.False(vm.IsConfirmNewPasswordValid);
        Assert.Null(Server.Last("POST", "change_password"));

        vm.ConfirmNewPassword = "moi1";
        await Settle(() => vm.ChangePasswordCommand.ExecuteAsync(null));
        var sent = Server.Last("POST", "/auth/v1/change_password")!;
        Assert.Equal("Bearer tok", sent.Headers["Authorization"]);
        Assert.Equal(("cu", "moi1", "moi1"), ((string)Body(sent)["currentPassword"]!, (string)Body(sent)["newPassword"]!, (string)Body(sent)["confirmNewPassword"]!));
        Assert.False(vm.IsSubmitting);
    }

    [Fact]
    public async Task An_internal_account_is_signed_up_then_its_email_code_verified_and_refusals_are_told_apart()
    {
        const string signup = "/merchant_internal_account/v1/internal_account/signup/*";
        Server.Seed("POST", signup, 200, "OK");
        Assert.True((await InternalAccountService.SignUpInternalAccountAsync(" thu_ngan ", " tn@quan.vn ", " pw ", " Thu Ngân ", "tok")).Success);
        var sent = Body(Server.Last("POST", "internal_account/signup"));
        Assert.Equal(("thu_ngan", "tn@quan.vn", " pw ", "Thu Ngân"), ((string)sent["username"]!, (string)sent["email"]!, (string)sent["password"]!, (string)sent["name"]!));

        Server.Seed("POST", signup, 200, "DUPLICATED_EMAIL");
        Assert.Equal(InternalAccountService.SignUpErrorCode.DuplicatedEmail, (await InternalAccountService.SignUpInternalAccountAsync("a", "b@c.vn", "p", "n", "tok")).ErrorCode);
        Server.Seed("POST", signup, 400, "{\"error\":\"DUPLICATED_USER_NAME\"}");
        Assert.Equal(InternalAccountService.SignUpErrorCode.DuplicatedUserName, (await InternalAccountService.SignUpInternalAccountAsync("a", "b@c.vn", "p", "n", "tok")).ErrorCode);
        Server.Seed("POST", signup, 403, "");
        Assert.Equal(InternalAccountService.SignUpErrorCode.FeatureNotEnabled, (await InternalAccountService.SignUpInternalAccountAsync("a", "b@c.vn", "p", "n", "tok")).ErrorCode);

        Server.SeedHandler("POST", "/merchant_internal_account/v1/internal_account/verify_email/*",
            r => (200, (string?)Body(r)["emailVerifyCode"] == "123456" ? "true" : "false"));
        Assert.True((await InternalAccountService.VerifyInternalAccountEmailAsync(" tn@quan.vn ", " 123456 ", "tok")).Success);
        Assert.Equal("tn@quan.vn", (string)Body(Server.Last("POST", "verify_email"))["email"]!);
        Assert.Equal(InternalAccountService.VerifyErrorCode.InvalidOrExpiredCode, (await InternalAccountService.VerifyInternalAccountEmailAsync("tn@quan.vn", "000000", "tok")).ErrorCode);

        // The form refuses a malformed e-mail before anything is sent.
        Server.ClearRequests();
        var form = new CreateInternalAccountVM(null) { Username = "u", Email = "khong-phai-email", Password = "p", Name = "n" };
        await form.CreateAccountCommand.ExecuteAsync(null);
        Assert.False(form.IsEmailValid);
        Assert.Empty(Server.Requests);
    }

    [Fact]
    public async Task General_settings_are_loaded_and_saved_as_edited()
    {
        Server.Seed("GET", "/api/partner/v1/general_settings",
            new[] { new { id = 1, key_label = "Chiết khấu Grab", key_text = "%", key_value = "20", source = "GRAB" } });
        Server.Seed("POST", "/api/partner/v1/save_general_settings", 200, "OK");
        var vm = new GeneralSettingsVM();

        await vm.InitializeAsync();
        var grab = Assert.Single(vm.Settings);
        Assert.Equal("20", grab.key_value);
        grab.key_value = "25";
        await Settle(() => vm.SaveSettingsCommand.ExecuteAsync(null));

        var saved = Body(Server.Last("POST", "save_general_settings")).AsArray();
        Assert.Equal(("GRAB", "25"), ((string)saved[0]!["source"]!, (string)saved[0]!["key_value"]!));
        Assert.Equal("Bearer tok", Server.Last("POST", "save_general_settings")!.Headers["Authorization"]);
    }

    [Fact]
    public async Task Grab_connects_the_connector_chosen_for_the_web_sign_in_with_its_cookie_and_lists_its_stores()
    {
        Server.Seed("GET", "/api/partner/v2/grab_connectors",
            new[] { new { connectorId = "g1", connectorIdx = "1", connectorName = "Grab 1", connectorLoginKey = "chu_quan", merchantId = "m0" } });
        Server.Seed("POST", "/api/partner/v2/connect_grab_by_connector", new
        {
            connected = true,
            stores = new[] { new { merchantId = "m1", merchantName = "Quán A" }, new { merchantId = "m2", merchantName = "Quán B" } }
        });
        var vm = new GrabSettingsVM();
        await vm.InitializeAsync();

        await vm.OpenGrabWebLoginCommand.ExecuteAsync(null);
        Assert.True(vm.ShowGrabWebView);
        await Settle(() => vm.HandleGrabCookieFromWebAsync("sid=abc; tk=1", vm.WebLoginConnectorId));

        var sent = Body(Server.Last("POST", "connect_grab_by_connector"));
        Assert.Equal(("sid=abc; tk=1", "chu_quan", "m0", "g1"),
            ((string)sent["cookie"]!, (string)sent["username"]!, (string)sent["merchantId"]!, (string)sent["connector"]!["connectorId"]!));
        Assert.True(GlobalCurrentUserState.Instance.Grab_connected!["g1"]);
        Assert.True(vm.ShowConnectedBadge && vm.ShowStorePicker);
        Assert.Equal("m1", vm.SelectedStoreId);
    }

    [Fact]
    public async Task KDelivery_and_ShopeeFood_tokens_from_their_web_sign_in_connect_the_chosen_connector()
    {
        Server.Seed("GET", "/api/partner/v2/kdelivery_connectors", new[] { new { connectorId = "k1", connectorName = "DeliveryK 1" } });
        Server.Seed("POST", "/api/partner/v2/connect_kdelivery_by_connector", new { connected = true });
        var kdelivery = new KDeliverySettingsVM();
        await kdelivery.InitializeAsync();

        await Settle(() => kdelivery.HandleKDeliveryTokenFromWebAsync("\"kd-token\""));
        Assert.Equal("kd-token", (string)Body(Server.Last("POST", "connect_kdelivery_by_connector"))["password"]!);
        Assert.True(GlobalCurrentUserState.Instance.Kdelivery_connected!["k1"]);

        // ShopeeFood's partner token is the "token" of the sign-in cookie's JWT payload.
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"token\":\"partner-123\",\"exp\":1}")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal("partner-123", ShopeePartnerTokenHelper.TryExtractInnerTokenFromCookieJwt($"eyJhbGciOiJIUzI1NiJ9.{payload}.sig"));
        Assert.Null(ShopeePartnerTokenHelper.TryExtractInnerTokenFromCookieJwt("not-a-jwt"));
        Assert.Null(ShopeePartnerTokenHelper.TryExtractInnerTokenFromCookieJwt("a.!!!.c"));
    }

    [Fact]
    public async Task Befood_connects_the_account_of_the_chosen_store()
    {
        Server.Seed("GET", "/api/partner/v2/befood_connectors", new[] { new { connectorId = "b1", connectorName = "Befood 1", merchantId = "bm" } });
        Server.Seed("POST", "/api/partner/v2/befood_stores", new[]
        {
            new { storeId = "101", merchantId = "bm", merchantName = "Quán A" },
            new { storeId = "102", merchantId = "bm", merchantName = "Quán B" }
        });
        Server.Seed("POST", "/api/partner/v2/connect_befood_by_connector_v2", new { connected = true });
        var vm = new BefoodSettingsVM();
        await vm.InitializeAsync();
        await Until(() => vm.BefoodStores.Count == 2);

        vm.SelectedBefoodStoreId = "102";
        vm.Username = "chu_quan";
        vm.Password = "pw";
        await Settle(() => vm.ConnectCommand.ExecuteAsync(null));

        var sent = Body(Server.Last("POST", "connect_befood_by_connector_v2"));
        Assert.Equal(("chu_quan", "pw", 102L, "Quán B"),
            ((string)sent["username"]!, (string)sent["password"]!, (long)sent["storeId"]!, (string)sent["storeName"]!));
        Assert.True(GlobalCurrentUserState.Instance.Befood_connected!["b1"]);
    }

    [Fact]
    public async Task Xanh_connects_with_the_phone_then_the_four_digit_otp()
    {
        FeatureActions.SetAllowXanhNgonFeature(true);
        Server.Seed("GET", "/api/partner/v2/xanh_connectors", new[] { new { connectorId = "x1", connectorName = "Xanh 1", connectorLoginKey = " 0901234567 " } });
        Server.Seed("POST", "/api/partner/v2/connect_xanh_by_connector_step1", new { success = true, connector = new { connectorId = "x1" } });
        Server.Seed("POST", "/api/partner/v2/connect_xanh_by_connector_step2", new { connected = true });
        var left = false;
        var vm = new XanhSettingsVM(() => left = true);
        await vm.InitializeAsync();
        Assert.Equal("0901234567", vm.PhoneNumber);

        await vm.SendOtpCommand.ExecuteAsync(null);
        Assert.True(vm.IsOtpStep);
        Assert.Equal("0901234567", (string)Body(Server.Last("POST", "step1"))["phone_number"]!);

        vm.Otp = "4321";
        await vm.ConfirmOtpCommand.ExecuteAsync(null);
        var sent = Body(Server.Last("POST", "step2"));
        Assert.Equal(("0901234567", "4321", "x1"), ((string)sent["phone"]!, (string)sent["otp"]!, (string)sent["connector"]!["connectorId"]!));
        Assert.True(GlobalCurrentUserState.Instance.Xanh_connected!["x1"]);
        Assert.False(vm.IsOtpStep);
        Assert.True(left);
    }

    [Fact]
    public async Task Paid_partner_features_that_are_off_load_no_connectors()
    {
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
        Assert.Empty(Server.Requests);
    }

    [Fact]
    public void Report_periods_cover_whole_days_and_travel_as_utc_js_dates()
    {
        var revenue = ReportTypeOptionFactory.BuildDoanhThuList();
        Assert.Equal(9, revenue.Count);
        Assert.DoesNotContain(ReportTypeOptionFactory.BuildMonBanRaList(), o => o.Value == ReportTypeOptionFactory.LAST_30_DAYS);
        var week = revenue.Single(o => o.Value == ReportTypeOptionFactory.LAST_7_DAYS);
        Assert.Equal((DateTime.Today.AddDays(-6).AddHours(12), DateTime.Today.AddHours(23).AddMinutes(59).AddSeconds(59)), week.GetDateRange());
        Assert.Equal((3, 7), (week.StartEstimateMinute, week.EndEstimateMinute));
        Assert.Equal(DateTime.Today.AddDays(-3).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), revenue.Single(o => o.Value == "MINUS3_TODAY").Label);

        var end = new DateTime(2025, 3, 31, 23, 59, 59, 999, DateTimeKind.Local);
        var json = ReportService.ToJsDateJson(end);
        Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.999Z$", json);
        Assert.Equal(end.ToUniversalTime(), DateTime.Parse(json, null, System.Globalization.DateTimeStyles.RoundtripKind));

        Assert.Equal(new DateTime(2025, 3, 5), ReportService.ParseJsonDate(JsonDocument.Parse("\"2025-03-05\"").RootElement));
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1741132800000).LocalDateTime, ReportService.ParseJsonDate(JsonDocument.Parse("1741132800000").RootElement));
        Assert.Null(ReportService.ParseJsonDate(null));
        Assert.Null(ReportService.ParseJsonDate(JsonDocument.Parse("\"không phải ngày\"").RootElement));
    }

    [Fact]
    public void The_ledger_takes_month_and_quarter_presets_at_most_93_days_and_a_valid_email()
    {
        var vm = new BaoCaoSoDoanhThuVM();
        var firstOfMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        vm.ApplyPresetCommand.Execute(BaoCaoSoDoanhThuVM.PresetLastMonth);
        Assert.Equal((firstOfMonth.AddMonths(-1), firstOfMonth.AddDays(-1)), (vm.StartDate, vm.EndDate));
        Assert.Equal(BaoCaoSoDoanhThuVM.PresetLastMonth, vm.ActivePreset);
        vm.ApplyPresetCommand.Execute(BaoCaoSoDoanhThuVM.PresetLastQuarter);
        Assert.Equal(1, vm.StartDate.Day);
        Assert.Equal(0, (vm.StartDate.Month - 1) % 3);
        Assert.Equal(vm.StartDate.AddMonths(3).AddDays(-1), vm.EndDate);
        Assert.False(vm.IsRangeInvalid);

        vm.EndDate = DateTime.Today;
        vm.StartDate = DateTime.Today.AddDays(-92);
        Assert.Equal((93, false, ""), (vm.DayCount, vm.IsRangeInvalid, vm.ActivePreset));
        vm.StartDate = DateTime.Today.AddDays(-93);
        Assert.True(vm.IsRangeInvalid);
        Assert.Equal("94 ngày, vượt quá giới hạn 93 ngày", vm.RangeSummaryText);
        vm.StartDate = DateTime.Today.AddDays(1);
        Assert.Equal("Ngày kết thúc phải sau ngày bắt đầu", vm.RangeSummaryText);

        Assert.Equal("chu@quan.vn", vm.AccountantEmail);
        vm.AccountantEmail = "ketoan@";
        Assert.Equal("Email không hợp lệ", vm.EmailError);
        Assert.False(vm.ExportReportCommand.CanExecute(null));
        vm.AccountantEmail = "";
        Assert.True(vm.ExportReportCommand.CanExecute(null));
    }
}
