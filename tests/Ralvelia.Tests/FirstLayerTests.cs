using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Models.Debt;
using Ralvelia.Models.Enum;
using Ralvelia.Models.Inventory;

namespace Ralvelia.Tests;

[Collection("backend")]
public class ApiClientTests : BackendTest
{
    /// <summary>
    /// Record equality lets the asserts compare parsed replies by value, and the lowercase
    /// parameter names are the keys that appear in the serialized request body checked below.
    /// </summary>
    private record Echo(string? name, int count);

    [Fact]
    public async Task Get_post_put_delete_reach_the_server_and_parse_the_reply()
    {
        // Seed takes either an object to serve as JSON or a status code with raw body text.
        Server.Seed("GET", "/things/1", new { name = "một", count = 2 });
        Server.Seed("POST", "/things", new { name = "new", count = 1 });
        // The "true" body must parse as bool, and the empty 204 reply must still count as success
        // for a string reply type.
        Server.Seed("PUT", "/things/1", 200, "true");
        Server.Seed("DELETE", "/things/1", 204, "");

        // Headers are passed per call; Server.Last returns the newest request recorded for a
        // method and path, which is how the Authorization value is seen arriving.
        var get = await ApiClient.GetAsync<Echo>(Server.BaseUrl + "/things/1", new() { ["Authorization"] = "Bearer t" });
        var post = await ApiClient.PostAsync<Echo, Echo>(Server.BaseUrl + "/things", new Echo("new", 1));
        var put = await ApiClient.PutAsync<Echo, bool>(Server.BaseUrl + "/things/1", new Echo("x", 3));
        var delete = await ApiClient.DeleteAsync<string>(Server.BaseUrl + "/things/1");

        Assert.True(get.Success);
        Assert.Equal(new Echo("một", 2), get.Data);
        Assert.Equal("Bearer t", Server.Last("GET", "/things/1")!.Headers["Authorization"]);
        Assert.Equal(new Echo("new", 1), post.Data);
        // The exact string pins compact output and property order, not just the values.
        Assert.Equal("{\"name\":\"new\",\"count\":1}", Server.Last("POST", "/things")!.Body);
        Assert.True(put.Success && put.Data);
        Assert.True(delete.Success);
        Assert.Equal(204, delete.StatusCode);
    }

    [Fact]
    public async Task A_call_s_headers_do_not_ride_along_on_the_next_call()
    {
        Server.Seed("GET", "/things/1", new { name = "a", count = 1 });

        await ApiClient.GetAsync<Echo>(Server.BaseUrl + "/things/1", new() { ["Authorization"] = "Bearer store-token" });
        await ApiClient.GetAsync<Echo>(Server.BaseUrl + "/things/1");

        // Requests[^1] is the second call, so this proves the first call's header was not kept on
        // the client.
        Assert.False(Server.Requests[^1].Headers.ContainsKey("Authorization"));
    }

    [Fact]
    public async Task An_http_error_keeps_the_status_and_the_raw_body()
    {
        // The two statuses produce different messages: 500 gets a fixed text with the raw body
        // kept in RawErrorJson, while 409 gets a generic text that embeds the body.
        Server.Seed("GET", "/broken", 500, "{\"message\":\"boom\"}");
        Server.Seed("POST", "/conflict", 409, "taken");

        var get = await ApiClient.GetAsync<Echo>(Server.BaseUrl + "/broken");
        var post = await ApiClient.PostAsync<Echo, Echo>(Server.BaseUrl + "/conflict", new Echo("a", 1));

        Assert.False(get.Success);
        Assert.Equal(500, get.StatusCode);
        Assert.Equal("500 Server Error", get.Error);
        Assert.Equal("{\"message\":\"boom\"}", get.RawErrorJson);
        Assert.Equal("HTTP 409 Unexpected Error: taken", post.Error);
    }

    [Fact]
    public async Task An_unreachable_host_fails_with_status_zero()
    {
        // Binding port 0 makes the OS pick a free port; stopping the listener right away leaves
        // that port with nothing listening, so the connection is refused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var res = await ApiClient.GetAsync<Echo>($"http://127.0.0.1:{port}/nothing");

        Assert.False(res.Success);
        Assert.Equal(0, res.StatusCode);
        // With no HTTP reply there is no status, so the status code stays 0 and the error text
        // carries the exception prefix.
        Assert.StartsWith("Exception:", res.Error);
    }

    [Fact]
    public async Task A_2xx_reply_that_is_not_json_fails_for_a_model_type()
    {
        // The fourth argument sets the reply's content type.
        Server.Seed("GET", "/plain", 200, "ok", "text/plain");

        var res = await ApiClient.GetAsync<Echo>(Server.BaseUrl + "/plain");

        Assert.False(res.Success);
        Assert.Equal("Response is not valid JSON format", res.Error);
    }

    [Fact]
    public async Task A_save_with_an_empty_or_plain_2xx_reply_succeeds_when_no_model_is_expected()
    {
        // Compared with the Echo case above, an object reply type lets both an empty body and a
        // non-JSON body count as success.
        Server.Seed("POST", "/save_resto_dish", 200, "");
        Server.Seed("POST", "/save_resto_cash_topup", 200, "OK", "text/plain");

        var empty = await ApiClient.PostAsync<object, object>(Server.BaseUrl + "/save_resto_dish", new { id = 1 });
        var plain = await ApiClient.PostAsync<object, object>(Server.BaseUrl + "/save_resto_cash_topup", new { amount = 5 });

        Assert.True(empty.Success);
        Assert.True(plain.Success);
    }

    [Fact]
    public async Task A_multipart_post_keeps_its_boundary_and_parts()
    {
        Server.Seed("POST", "/upload", 200, "\"ok\"");
        // This calls LoggingHttpClient directly rather than going through ApiClient.
        using var client = new Ralvelia.Utils.LoggingHttpClient();
        using var form = new MultipartFormDataContent { { new StringContent("photo"), "file", "checkin.jpg" } };
        // The boundary parameter may be quoted, so the quotes are trimmed here and stripped from
        // the received header too.
        var boundary = form.Headers.ContentType!.Parameters.Single(p => p.Name == "boundary").Value!.Trim('"');

        await client.PostAsync(Server.BaseUrl + "/upload", form);

        var sent = Server.Last("POST", "/upload")!;
        Assert.Contains("boundary=" + boundary, sent.Headers["Content-Type"].Replace("\"", ""));
        Assert.Contains("--" + boundary, sent.Body);
        Assert.Contains("photo", sent.Body);
    }
}

[Collection("backend")]
public class ConfigServiceTests
{
    [Fact]
    public void Saved_settings_load_back_and_a_broken_file_falls_back_to_defaults()
    {
        // ConfigService is static: Save writes the values changed on Config, and the next Load
        // reads them back from disk.
        ConfigService.Load();
        ConfigService.Config.User.UserEmail = "a@b.vn";
        ConfigService.Config.User.LoggedIn = true;
        ConfigService.Config.Entered.EnteredUserName = "quan1";
        ConfigService.Save();

        ConfigService.Load();
        Assert.Equal("a@b.vn", ConfigService.Config.User.UserEmail);
        Assert.True(ConfigService.Config.User.LoggedIn);
        Assert.Equal("quan1", ConfigService.Config.Entered.EnteredUserName);

        var path = Path.Combine(AppEnvironment.RoamingFolder, "config.json");
        // After malformed JSON, Load falls back to default values, and the assert on the file
        // shows the defaults are written back in indented form.
        File.WriteAllText(path, "{ not json");
        ConfigService.Load();
        Assert.Equal("", ConfigService.Config.User.UserEmail);
        Assert.False(ConfigService.Config.User.LoggedIn);
        Assert.Contains("\"UserEmail\": \"\"", File.ReadAllText(path));
    }
}

public class JsonConverterTests
{
    /// <summary>
    /// Default options are used here, so converters must be attached to the model types for these
    /// reads to pass.
    /// </summary>
    private static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json)!;

    [Fact]
    public void Order_amounts_and_payment_fields_read_null_nan_and_unknown_values_tolerantly()
    {
        // Expected: null reads as 0, a numeric string is parsed, "NaN" becomes 0f, a known enum
        // name maps to its value and an unknown name gives null.
        var order = Read<MerchantOrder>("{\"totalDisplay\":null,\"subTotalDisplay\":\"12500\",\"merchantFeePercent\":\"NaN\","
            + "\"prepaidRestoPaymentType\":\"RESTO_CARD\",\"paymentMethod\":\"BITCOIN\"}");
        Assert.Equal(0m, order.totalDisplay);
        Assert.Equal(12500m, order.subTotalDisplay);
        Assert.Equal(0f, order.merchantFeePercent);
        Assert.Equal(RestoPaymentType.RESTO_CARD, order.prepaidRestoPaymentType);
        Assert.Null(order.paymentMethod);

        // Enum fields also accept numbers: 2 is expected to read as CASH, and the out-of-range 7
        // reads as null.
        var numeric = Read<MerchantOrder>("{\"paymentMethod\":2,\"prepaidRestoPaymentType\":7}");
        Assert.Equal(RestoPaymentMethod.CASH, numeric.paymentMethod);
        Assert.Null(numeric.prepaidRestoPaymentType);
    }

    [Fact]
    public void Ids_coordinates_and_role_names_read_from_strings_or_numbers()
    {
        // A numeric string id parses to long and a non-numeric one gives null; the coordinates
        // below read the same way, with an empty string giving null.
        Assert.Equal(42L, Read<RestoOrderOptionItem>("{\"groupId\":\"42\"}").groupId);
        Assert.Null(Read<RestoOrderOptionItem>("{\"groupId\":\"abc\"}").groupId);

        var contact = Read<ContactBook>("{\"latitude\":\"10.7769\",\"longitude\":\"\"}");
        Assert.Equal(10.7769, contact.latitude);
        Assert.Null(contact.longitude);

        Assert.Equal("CASHIER", Read<AuthenticationResponse>("{\"staffRole\":\"CASHIER\"}").staffRole);
        // A numeric role is turned into its name, so staffRole is always a string.
        Assert.Equal("KITCHEN", Read<AuthenticationResponse>("{\"staffRole\":2}").staffRole);
    }

    [Fact]
    public void Debt_payment_type_travels_as_its_number()
    {
        var json = JsonSerializer.Serialize(new DebtPaymentRequest { paymentType = RestoPaymentType.RESTO_CARD });
        // The enum is written as its number, yet reading still accepts the name.
        Assert.Contains("\"paymentType\":1", json);
        Assert.Equal(RestoPaymentType.RESTO_CARD, Read<DebtPaymentRequest>("{\"paymentType\":\"RESTO_CARD\"}").paymentType);
    }

    [Fact]
    public void Deduction_history_reads_flexible_bools_and_numbers()
    {
        // The JSON names differ from the C# property names, so the model maps them: "true" and 1
        // read as true, null as false, and for the numbers null gives 0 while an empty string
        // gives null.
        var item = Read<InventoryDeductionHistoryItem>("{\"isConversion\":\"true\",\"isCookConversion\":1,\"isRawIngredient\":null,"
            + "\"beforeReducedInventoryQuantity\":\"3.5\",\"reducedInventoryQuantity\":null,\"disposeQuantity\":\"\",\"disposePrice\":\"1200\"}");
        Assert.True(item.IsConversion);
        Assert.True(item.IsCookConversion);
        Assert.False(item.IsRawIngredient);
        Assert.Equal(3.5, item.BeforeQuantity);
        Assert.Equal(0, item.DeductedQuantity);
        Assert.Null(item.DisposeQuantity);
        Assert.Equal(1200, item.DisposePrice);
    }
}
