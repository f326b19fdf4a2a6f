using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.ViewModels.DrawerViewModels;
using Ralvelia.ViewModels.PageViewModels;
using Xunit;

namespace Ralvelia.Tests;

/// <summary>
/// Printing without WPF: the markup the receipts, kitchen tickets, cancel slips and labels are
/// rendered from, raw ESC/POS sent to a printer stand-in, marking printed on the backend, and the
/// printer settings pages' load and save. (Rendering markup to raster needs WPF, so it is not run.)
/// </summary>
[Collection("backend")]
public class PrintingTests : BackendTest
{
    /// <summary>
    /// The line-break token the markup builders put between lines. Assertions append it to a
    /// fragment to pin that the fragment ends a line: "DK1" + NL matches only where a line ends in
    /// the display id.
    /// </summary>
    private const string NL = "@@NL@@";

    /// <summary>
    /// Stub auth that always yields the same token, which is why the marking test can expect the
    /// header "Bearer tok".
    /// </summary>
    private sealed class Token : IAuthService
    {
        public Task<string> GetTokenAsync() => Task.FromResult("tok");
    }

    /// <summary>A network printer on 127.0.0.1 that keeps every byte it is sent.</summary>
    private sealed class PrinterStandIn : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Collects bytes from every connection in arrival order. It is locked on each access
        /// because AcceptAsync writes from a pool thread while ReceivedAsync reads from the test.
        /// </summary>
        private readonly MemoryStream _bytes = new();

        /// <summary>
        /// Start runs before the constructor returns, so a client connecting right after
        /// construction finds a listener.
        /// </summary>
        public PrinterStandIn()
        {
            _listener.Start();
            // The accept loop runs unawaited; its own catch absorbs the exception that Stop
            // causes.
            _ = AcceptAsync();
        }

        /// <summary>
        /// Returned as a string because the setting types store the port as text.
        /// </summary>
        public string Port => ((IPEndPoint)_listener.LocalEndpoint).Port.ToString();

        /// <summary>
        /// Serves one connection at a time. It reads until the client closes its side (ReadAsync
        /// returns 0), then accepts the next. The loop ends only when Stop makes the pending accept
        /// throw.
        /// </summary>
        private async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    using var client = await _listener.AcceptTcpClientAsync();
                    var stream = client.GetStream();
                    var buffer = new byte[4096];
                    int n;
                    while ((n = await stream.ReadAsync(buffer)) > 0)
                        lock (_bytes) _bytes.Write(buffer, 0, n);
                }
            }
            catch (Exception) { /* stopped */ }
        }

        /// <summary>
        /// Polls every 20 ms, at most 100 times, until atLeast bytes have arrived, then returns a
        /// copy. On timeout it returns whatever came. For example, ReceivedAsync(1) on a printer
        /// that got nothing returns an empty array after about two seconds, which is how the drawer
        /// test proves silence.
        /// </summary>
        public async Task<byte[]> ReceivedAsync(int atLeast)
        {
            for (var i = 0; i < 100; i++)
            {
                lock (_bytes) if (_bytes.Length >= atLeast) return _bytes.ToArray();
                await Task.Delay(20);
            }
            lock (_bytes) return _bytes.ToArray();
        }

        /// <summary>
        /// Stopping the listener faults the pending accept, ending AcceptAsync through its catch.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }

    private static readonly byte[] DrawerKick = { 0x1B, 0x70, 0x00, 0x19, 0xFA };

    /// <summary>
    /// The display id is always "D" plus the id, which is why assertions look for "DK1", "DC1",
    /// "DB1" and so on.
    /// </summary>
    private static MerchantOrder Order(string id, params MerchantOrderItem[] items) => new()
    {
        orderId = id,
        displayOrderId = "D" + id,
        orderSource = MerchantOrderSource.RESTO,
        items = items.ToList(),
    };

    /// <summary>
    /// Quantity is a double so half portions can be expressed. Price lands in fare.original_price.
    /// Names starting with "++" are shown by the tests below to print as toppings of the dish
    /// before them.
    /// </summary>
    private static MerchantOrderItem Item(string name, double qty, decimal price = 0, string unit = "", string comment = "") =>
        new() { name = name, quantity = qty, unit = unit, comment = comment, fare = new MerchantOrderItemFee { original_price = price } };

    private static PrinterService Printers() => new(null!, new Token());

    /// <summary>A bill or label printer whose every call throws, as a print call does when it fails.</summary>
    public class ThrowingPrinter : DispatchProxy
    {
        /// <summary>
        /// Throws synchronously from every member, so any call on the proxy fails before a Task is
        /// even returned.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => throw new IOException("printer unreachable");
    }

    /// <summary>
    /// xUnit disposes each test's instance after the test. The singleton outlives it, so printer
    /// settings are cleared here, and the extra printers are reset to a new empty collection rather
    /// than to null.
    /// </summary>
    public override void Dispose()
    {
        var state = GlobalCurrentUserState.Instance;
        state.PrinterSetting = null!;
        state.PrinterLabelSetting = null!;
        state.AdditionPrinterSettings = new();
        base.Dispose();
    }

    // ── Job 6: open the cash drawer ──────────────────────────────────────

    [Fact]
    public async Task Opening_the_cash_drawer_sends_the_kick_to_the_configured_printer()
    {
        using var printer = new PrinterStandIn();
        // The main printer allows the drawer, so no fallback to extra printers is needed and the
        // extras argument is null.
        var setting = new PrinterSetting { ip = "127.0.0.1", port = printer.Port, printerType = PrinterType.XPRINTER, allowOpenCashDrawer = true };

        var opened = await Printers().OpenCashDrawerOnlyAsync(setting, null!);

        Assert.True(opened);
        // The whole buffer, taken once it holds at least five bytes, must equal the kick, so
        // nothing else was sent ahead of it.
        Assert.Equal(DrawerKick, await printer.ReceivedAsync(DrawerKick.Length));
    }

    [Fact]
    public async Task The_drawer_falls_back_to_the_first_extra_printer_that_allows_it_and_skips_unsupported_types()
    {
        using var main = new PrinterStandIn();
        using var extra = new PrinterStandIn();
        var mainOff = new PrinterSetting { ip = "127.0.0.1", port = main.Port, printerType = PrinterType.XPRINTER, allowOpenCashDrawer = false };
        var extras = new[]
        {
            new AdditionPrinterSetting { ip = "127.0.0.1", port = main.Port, printerType = "XPRINTER", allowOpenCashDrawer = false },
            new AdditionPrinterSetting { ip = "127.0.0.1", port = extra.Port, printerType = "XPRINTER", allowOpenCashDrawer = true },
        };
        var epson = new PrinterSetting { ip = "127.0.0.1", port = main.Port, printerType = PrinterType.EPSON_PRINTER, allowOpenCashDrawer = true };

        Assert.True(await Printers().OpenCashDrawerOnlyAsync(mainOff, extras));
        Assert.Equal(DrawerKick, await extra.ReceivedAsync(DrawerKick.Length));
        Assert.False(await Printers().OpenCashDrawerOnlyAsync(epson, null!));
        // A setting with no ip returns false.
        Assert.False(await Printers().OpenCashDrawerOnlyAsync(new PrinterSetting { allowOpenCashDrawer = true, port = main.Port }, null!));
        // Main must have received nothing across all three calls; this waits the full poll time.
        Assert.Empty(await main.ReceivedAsync(1));
    }

    // ── Jobs 1, 4, 5: marking printed on the backend ─────────────────────

    [Fact]
    public async Task Marking_printed_reports_to_the_backend_and_updates_the_order_only_when_accepted()
    {
        var calls = 0;
        // The first request gets 500 and every later one 200, so an accepted mark takes exactly
        // two requests.
        Server.SeedHandler("POST", "/api/v1/orders/printed/O1", _ => ++calls == 1 ? (500, "{}") : (200, "\"ok\""));
        Server.Seed("POST", "/api/v1/orders/printed_label_V2/O1", 200, "\"ok\"");
        Server.Seed("POST", "/api/v1/orders/printed_kitchen/O1", 200, "\"ok\"");
        Server.Seed("POST", "/api/v1/orders/printed_kitchen/O2", 500, "{}");
        // The counts start at 2 and 1 so that increments, or their absence, are visible.
        var order = new MerchantOrder { orderId = "O1", printStatus = PrintStatus.CHUA_IN, printBillCount = 2, printLabelStatus = PrintStatus.CHUA_IN, printLabelCount = 1 };

        await Printers().MarkOrderPrintedAsync(order);
        Assert.Equal(2, calls); // the first server failed, the second accepted
        Assert.Equal(PrintStatus.DA_IN, order.printStatus);
        // The accepted mark raises the bill count from 2 to 3.
        Assert.Equal(3, order.printBillCount);
        Assert.Equal("Bearer tok", Server.Last("POST", "/printed/O1")!.Headers["Authorization"]);

        // A label that is not the last of its batch marks the order but does not count.
        await new LabelPrinterService(new Token()).MarkOrderLabelPrintedAsync(order, isLastLabelToPrint: false);
        Assert.Equal(PrintStatus.DA_IN, order.printLabelStatus);
        Assert.Equal(1, order.printLabelCount);
        // The flag travels as a one-field JSON body.
        Assert.Equal("{\"isLastLabelToPrint\":false}", Server.Last("POST", "/printed_label_V2/O1")!.Body);

        Assert.True(await Printers().MarkOrderKitchenPrintedAsync(order));
        Assert.Equal(PrintStatus.DA_IN, order.printKitchenStatus);

        var refused = new MerchantOrder { orderId = "O2" };
        // A refused kitchen mark returns false and leaves the status null.
        Assert.False(await Printers().MarkOrderKitchenPrintedAsync(refused));
        Assert.Null(refused.printKitchenStatus);
        // The refused mark was attempted twice before giving up, both answered 500.
        Assert.Equal(2, Server.Requests.Count(r => r.Path.EndsWith("/printed_kitchen/O2")));
    }

    // ── Job 5: kitchen tickets ───────────────────────────────────────────

    [Fact]
    public void A_kitchen_ticket_lists_dishes_with_toppings_notes_and_units_and_a_supplement_only_the_change()
    {
        var setting = new PrinterSetting { id = 1, ip = "127.0.0.1", printerWidthMM = 80 };
        var pho = Item("Pho bo", 2, unit: "Bat", comment: "it hanh");
        // Pho bo has quantity 2. Trung, also at 2, prints bare, while Quay at 4 prints with "x4".
        // Tra da has no unit and no toppings.
        var order = Order("K1", pho, Item("++Trung", 2), Item("++Quay", 4), Item("Tra da", 1));
        order.orderNote = "giao nhanh";

        // BuildTicket makes the ticket model and BuildXPrinterTableContent turns it into markup;
        // both take the same setting.
        var content = KitchenPrinter.BuildXPrinterTableContent(KitchenPrinter.BuildTicket(order, setting, new PrinterOption()), setting);

        // Each markup line is a bracketed list of style flags, the text, then NL.
        Assert.StartsWith("[C,B,XL]PHIẾU CHẾ BIẾN" + NL, content);
        Assert.Contains("DK1" + NL, content);
        Assert.Contains("Ghi chú từ khách hàng: giao nhanh" + NL, content);
        // The header row gives three column widths summing to 100, each with its alignment,
        // followed by the cells separated by @@TD@@.
        Assert.Contains("[TB,B,BL]62:L;22:C;16:C@@TD@@Tên món@@TD@@ĐVT@@TD@@SL" + NL, content);
        // Toppings and the customer note are packed into the dish's first cell, split by @@BR@@.
        // {b} and {i} are inline tags.
        Assert.Contains("[TB,BL]62:L;22:C;16:C@@TD@@{b}Pho bo@@BR@@+ Trung@@BR@@+ Quay x4@@BR@@{b}{i}* it hanh@@TD@@Bat@@TD@@{b}2" + NL, content);
        // With no unit, the middle cell stays empty but keeps its separators.
        Assert.Contains("@@TD@@{b}Tra da@@TD@@@@TD@@{b}1" + NL, content);

        // Quantity rises from 2 to 5, so the supplement must print only the difference: 5 − 2 = 3.
        pho.editedState = DishEditState.ITEM_EDITED;
        pho.quantity = 5;
        pho.oldQuantity = 2;
        var supplement = KitchenPrinter.BuildTicket(order, setting, new PrinterOption { isPrintOnlyChangeDish = true });
        Assert.Equal("BỔ SUNG", supplement.Subtitle);
        // Only one row is built, for the edited dish.
        Assert.Equal("3", Assert.Single(supplement.Items).Quantity);

        // An order with no items yields null rather than an empty ticket, so callers must check
        // for null.
        Assert.Null(KitchenPrinter.BuildTicket(Order("K2"), setting, new PrinterOption()));
    }

    [Fact]
    public async Task Kitchen_auto_print_handles_new_orders_once_and_marks_them_on_the_backend()
    {
        // The wildcard answers the kitchen mark for any order id.
        Server.Seed("POST", "/api/v1/orders/printed_kitchen/*", 200, "\"ok\"");
        var state = GlobalCurrentUserState.Instance;
        state.PrinterSetting = new PrinterSetting { ip = "127.0.0.1", port = "9", autoPrintKitchenBill = true, autoPrintKitchenBillResto = true };
        var fresh = Order("KA1");                                   // nothing for the kitchen: handled without printing
        var done = Order("KA2");
        done.printKitchenStatus = PrintStatus.DA_IN;                // already printed elsewhere
        var marked = new List<MerchantOrder>();

        await KitchenAutoPrintService.StartAsync(Printers(), new[] { fresh, done }, onOrderMarked: marked.Add);
        await KitchenAutoPrintService.StartAsync(Printers(), new[] { fresh });

        Assert.Same(fresh, Assert.Single(marked));
        Assert.Equal(PrintStatus.DA_IN, fresh.printKitchenStatus);
        // Exactly one kitchen mark reached the server across both runs: fresh from the first run,
        // and never done.
        Assert.Single(Server.Requests, r => r.Path.Contains("printed_kitchen"));

        // With both main flags off and the only extra off, there is no kitchen auto print. One
        // extra with the resto flag turns it on, and AsPrinterSetting carries that flag over.
        state.PrinterSetting.autoPrintKitchenBill = state.PrinterSetting.autoPrintKitchenBillResto = false;
        Assert.False(KitchenAutoPrintService.HasKitchenAutoPrint(state.PrinterSetting,
            new[] { new AdditionPrinterSetting { autoPrintKitchenBill = false } }));
        var extra = new AdditionPrinterSetting { printerType = "XPRINTER", autoPrintKitchenBillResto = true };
        Assert.True(KitchenAutoPrintService.HasKitchenAutoPrint(state.PrinterSetting, new[] { extra }));
        Assert.True(extra.AsPrinterSetting().autoPrintKitchenBillResto);
    }

    [Fact]
    public async Task A_dine_in_auto_print_that_throws_is_tried_again_on_the_next_tick()
    {
        // The POS view model builds WPF timers in its constructor; its print queues do not need them.
        var vm = (TaiQuanPageVM)RuntimeHelpers.GetUninitializedObject(typeof(TaiQuanPageVM));
        // Writes a private field by name. A renamed field makes GetField return null and SetValue
        // throw, failing the test here.
        void Set(string field, object value) => typeof(TaiQuanPageVM).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(vm, value);
        // The view model's sets of order ids already handled by auto print, kept as locals so the
        // test can inspect them afterwards.
        var billKeys = new HashSet<string>();
        var labelKeys = new HashSet<string>();
        Set("_autoPrintedOrderIds", billKeys);
        Set("_autoPrintedLabelOrderIds", labelKeys);
        // GetUninitializedObject skips constructors and field initializers, so every field the two
        // queue handlers use must be set by hand, including these single-slot semaphores.
        Set("_taiQuanPrintSemaphore", new SemaphoreSlim(1, 1));
        Set("_taiQuanLabelPrintSemaphore", new SemaphoreSlim(1, 1));
        // Both print services are replaced by throwing proxies, so every print attempt fails.
        Set("_printerService", DispatchProxy.Create<IPrinterService, ThrowingPrinter>());
        Set("_labelPrinterService", DispatchProxy.Create<ILabelPrinterService, ThrowingPrinter>());
        var state = GlobalCurrentUserState.Instance;
        state.PrinterSetting = new PrinterSetting { ip = "127.0.0.1" };
        state.PrinterLabelSetting = new PrinterLabelSetting { ip = "127.0.0.1" };

        // Invokes each private handler by name with a one-order list and awaits its Task. An
        // exception escaping the handler would fail the test here.
        foreach (var queue in new[] { "HandleTaiQuanOrderPrintQueueAsync", "HandleTaiQuanLabelPrintQueueAsync" })
            await (Task)typeof(TaiQuanPageVM).GetMethod(queue, BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(vm, new object[] { new List<MerchantOrder> { Order("TQ1") } })!;

        // A failed print leaves the order id unrecorded in both sets, so the next tick picks the
        // order up again.
        Assert.Empty(billKeys);
        Assert.Empty(labelKeys);
    }

    // ── Job 2: cancel slips ──────────────────────────────────────────────

    [Fact]
    public void A_cancel_slip_names_the_order_and_its_cancel_time()
    {
        var order = Order("C1");
        // Only the hour and minute of this time are expected on the slip.
        order.canceledTime = new DateTime(2025, 3, 21, 14, 5, 0);

        // The width decides the heading's flags: at 58 mm the heading also carries XL, at 80 mm it
        // does not.
        var wide = new XPrinter().BuildCanceledBillContent(order, new PrinterSetting { printerWidthMM = 80 });
        var narrow = new XPrinter().BuildCanceledBillContent(order, new PrinterSetting { printerWidthMM = 58 });

        Assert.StartsWith("[B]Đơn hàng bị huỷ" + NL, wide);
        Assert.Contains("DC1" + NL, wide);
        Assert.Contains("Thời gian huỷ: 14:05", wide);
        Assert.StartsWith("[B,XL]Đơn hàng bị huỷ" + NL, narrow);
        // Without canceledTime the time line is left out entirely.
        Assert.DoesNotContain("Thời gian huỷ", new XPrinter().BuildCanceledBillContent(Order("C2"), new PrinterSetting()));
    }

    // ── Job 1: labels ────────────────────────────────────────────────────

    [Fact]
    public void Labels_print_one_per_portion_with_the_count_the_dish_and_its_toppings()
    {
        var setting = new PrinterLabelSetting { id = 3, ip = "127.0.0.1", labelSize = "L", printerWidthMM = 50, printerHeightMM = 30 };
        // Tra sua at quantity 2 plus Banh mi at 1 gives three portions, hence three labels
        // numbered 1/3 to 3/3. The topping at quantity 1 is printed on the second label and not on
        // Banh mi's.
        var order = Order("L1", Item("Tra sua", 2, price: 60000, comment: "it da"), Item("++Tran chau", 1, price: 10000), Item("Banh mi", 1, price: 20000));

        var labels = new XPrinterLabel().BuildBillContent(order, setting, new Dictionary<string, string>(), null);

        Assert.Equal(3, labels.Count);
        Assert.Contains("DL1(1/3)", labels[0]);
        Assert.Contains("DL1(2/3)", labels[1]);
        Assert.Contains("DL1(3/3)", labels[2]);
        Assert.Contains("[B,L]Tra sua" + NL, labels[0]);
        Assert.Contains("Tran chau (x1)", labels[1]);
        Assert.Contains("Ghi chú: it da", labels[0]);
        Assert.DoesNotContain("Tran chau", labels[2]);
        // Every label ends with a footer line.
        Assert.All(labels, l => Assert.Contains("[FOOTER,B,L]", l));

        // Once only Banh mi is marked added, the changed-only build yields a single label.
        order.items[2].editedState = DishEditState.ITEM_ADDED;
        var changedOnly = new XPrinterLabel().BuildBillContent(order, setting, new Dictionary<string, string>(), null, isPrintOnlyChangeDish: true);
        Assert.Contains("Banh mi", Assert.Single(changedOnly));
    }

    // ── Job 7: printer settings ──────────────────────────────────────────

    [Fact]
    public async Task Bill_printer_settings_load_from_the_server_and_save_back()
    {
        // printerType arrives as a string and is mapped to the enum. The bill count shows as the
        // text "2".
        Server.Seed("GET", "/api/v1/printer_settings", new { id = 7, ip = "192.168.1.50", port = "9100", printerType = "XPRINTER", autoPrint = true, printerWidthMM = 58, numberPrintedBills = 2, billHeader = "Xin chao" });
        // The save handler echoes the posted body back as its response.
        Server.SeedHandler("POST", "/api/v1/save_printer_settings", r => (200, r.Body));
        var vm = new PrinterSettingsVM(null!, new Token());

        await vm.LoadAsync();
        Assert.Equal(PrinterType.XPRINTER, vm.SelectedPrinterType);
        Assert.Equal("192.168.1.50", vm.Ip);
        Assert.Equal(58, vm.PrinterWidthMM);
        Assert.Equal("2", vm.NumberPrintedBillsText);

        vm.AllowOpenCashDrawer = true;
        vm.NumberPrintedBillsText = "3";
        await vm.SaveCommand.ExecuteAsync(null);

        // The saved body keeps the loaded id and ip, and carries the count parsed from the text
        // "3" into the number 3.
        var sent = JsonNode.Parse(Server.Last("POST", "save_printer_settings")!.Body)!;
        Assert.Equal(7, (int)sent["id"]!);
        Assert.Equal("192.168.1.50", (string)sent["ip"]!);
        Assert.Equal(3, (int)sent["numberPrintedBills"]!);
        Assert.True((bool)sent["allowOpenCashDrawer"]!);
        // A successful save also updates the shared singleton's setting.
        Assert.True(GlobalCurrentUserState.Instance.PrinterSetting.allowOpenCashDrawer);
        Assert.Equal("Cài đặt máy in đã được lưu lại.", vm.StatusMessage);

        // Choosing Bluetooth clears the address; saving without one is refused locally.
        vm.SelectedPrinterType = PrinterType.BLUETOOH_PRINTER;
        await vm.SaveCommand.ExecuteAsync(null);
        // Still one save request in total, so the second save did not reach the server.
        Assert.Single(Server.Requests, r => r.Path.EndsWith("save_printer_settings"));
        Assert.Equal("Vui lòng nhập địa chỉ MAC máy in bluetooth.", vm.StatusMessage);
    }

    [Fact]
    public async Task Label_printer_settings_load_their_size_and_margins_and_save_back()
    {
        Server.Seed("GET", "/api/v1/printer_label_settings", new { id = 4, ip = "10.0.0.9", port = "9100", printerLabelType = "ETHERNET_XPRINTER", printerWidthMM = 40, printerHeightMM = 30, spaceLeft = 2, spaceTop = 3, labelSize = "L" });
        Server.SeedHandler("POST", "/api/v1/save_printer_label_settings", r => (200, r.Body));
        var vm = new LabelPrinterSettingsVM(new Token());

        await vm.LoadAsync();
        // The loaded width and height become the dimension key "40_30".
        Assert.Equal("40_30", vm.SelectedLabelDimension);
        Assert.Equal("2", vm.SpaceLeft); // the stored margins win over the size's preset
        Assert.Equal("10.0.0.9", vm.Ip);

        vm.SelectedLabelDimension = "60_40"; // a size picked by hand applies its preset margins
        await vm.SaveCommand.ExecuteAsync(null);

        var sent = JsonNode.Parse(Server.Last("POST", "save_printer_label_settings")!.Body)!;
        Assert.Equal(60, (int)sent["printerWidthMM"]!);
        Assert.Equal(40, (int)sent["printerHeightMM"]!);
        // 4 is the top margin from the 60_40 preset, which replaced the stored margins when the
        // size was picked.
        Assert.Equal(4, (int)sent["spaceTop"]!);
        // The type loaded as printerLabelType is sent back under the key printerLabelTypeEnum.
        Assert.Equal("ETHERNET_XPRINTER", (string)sent["printerLabelTypeEnum"]!);
        Assert.Equal("L", (string)sent["labelSize"]!);
        Assert.Equal(60, GlobalCurrentUserState.Instance.PrinterLabelSetting.printerWidthMM);
    }

    // ── Job 1: the bill (rendering it to the printer's raster needs WPF, so its markup is checked) ──

    [Fact]
    public void A_bill_carries_the_header_the_order_its_dishes_and_the_total()
    {
        var setting = new PrinterSetting { ip = "127.0.0.1", printerWidthMM = 80, billHeader = "Quan Ngon\r\n\r\n12 Le Loi" };
        var order = Order("B1", Item("Pho bo", 2), Item("++Trung", 2), Item("Tra da", 1));
        // Only Pho bo has a price; the topping and Tra da keep price 0.
        order.items[0].fare = new MerchantOrderItemFee { original_price = 100000, discount_price = 100000 };
        order.subTotalDisplay = order.totalDisplay = 100000;

        var bill = new XPrinter().BuildBillContent(order, setting, new PrinterOption(), null!, new Dictionary<string, string>());

        Assert.StartsWith("[C,B]Quan Ngon" + NL + "[C,B]12 Le Loi" + NL + "[C]**********" + NL, bill);
        Assert.Contains("[B,XL]Tại quán-DB1" + NL, bill);
        Assert.Contains("3 món" + NL, bill);
        // Amounts print with comma thousands separators and a trailing space after the
        // right-aligned amount.
        Assert.Contains("[B,S]2 x Pho bo[R]100,000 " + NL, bill);
        Assert.Contains("[B]1 x Tra da" + NL, bill); // no price: a free dish prints without an amount
        Assert.Contains("[B,S]Tổng (tạm tính)[B,R]100,000" + NL, bill);
        Assert.Contains("Tổng còn lại[B,R,L]100,000" + NL, bill);
    }

    [Fact]
    public async Task The_print_request_listener_whose_first_read_fails_tries_again_and_reports_a_later_request()
    {
        Server.SetDb("printing_requests/7/orders/o1", JsonNode.Parse("""{"newDishToPrintAt":1}"""));
        // Blocking so TryTake can wait with a timeout while the callback adds from another thread.
        var heard = new System.Collections.Concurrent.BlockingCollection<string>();
        // The first read goes to a port where nothing listens; the database is reachable after that.
        Ralvelia.Config.AppConfig.FirebaseDatabaseUrl = "http://127.0.0.1:1";
        using var listener = new FirebasePrintingRequestService();
        listener.StartListening(7, heard.Add);
        Ralvelia.Config.AppConfig.FirebaseDatabaseUrl = Server.BaseUrl;
        // Waits, up to 300 × 50 ms = 15 s, until the server has seen two reads under
        // printing_requests before adding o2.
        for (var i = 0; i < 300 && Server.Requests.Count(r => r.Path.Contains("printing_requests")) < 2; i++)
            await Task.Delay(50);

        Server.SetDb("printing_requests/7/orders/o2", JsonNode.Parse("""{"newDishToPrintAt":2}"""));

        // The first and only report must be o2 within five seconds; nothing else may follow within
        // 300 ms.
        Assert.True(heard.TryTake(out var first, 5000));
        Assert.Equal("o2", first);
        Assert.False(heard.TryTake(out _, 300));
    }

    [Fact]
    public void A_bill_of_changed_dishes_only_is_not_built_when_no_dish_was_changed()
    {
        var setting = new PrinterSetting { ip = "127.0.0.1", printerWidthMM = 80 };
        var order = Order("B2", Item("Pho bo", 2), Item("Tra da", 1));
        var changedOnly = new PrinterOption { isPrintOnlyChangeDish = true };

        // With no dish edited, the changed-only build returns an empty string, not a bill.
        Assert.Equal(string.Empty, new XPrinter().BuildBillContent(order, setting, changedOnly, null!, new Dictionary<string, string>()));

        order.items[1].editedState = DishEditState.ITEM_ADDED;
        var bill = new XPrinter().BuildBillContent(order, setting, changedOnly, null!, new Dictionary<string, string>());
        Assert.Contains("Tra da", bill);
        Assert.DoesNotContain("Pho bo", bill);
    }

    [Fact]
    public void Labels_are_built_for_a_dish_with_a_half_portion_topping()
    {
        var setting = new PrinterLabelSetting { id = 3, ip = "127.0.0.1", labelSize = "L", printerWidthMM = 50, printerHeightMM = 30 };
        // Under a dish of quantity 1, a topping at 0.5 still yields one label, and the topping is
        // printed on it.
        var order = Order("L2", Item("Tra sua", 1, price: 60000), Item("++Tran chau", 0.5, price: 5000));

        var labels = new XPrinterLabel().BuildBillContent(order, setting, new Dictionary<string, string>(), null);

        Assert.Contains("Tran chau", Assert.Single(labels));
    }

    [Fact]
    public async Task A_failed_printer_settings_load_is_told_to_the_user()
    {
        // Both settings endpoints fail with 500, so each view model must set a user-facing status
        // message instead of throwing.
        Server.Seed("GET", "/api/v1/printer_settings", 500, """{"message":"down"}""");
        Server.Seed("GET", "/api/v1/printer_label_settings", 500, """{"message":"down"}""");
        var bill = new PrinterSettingsVM(null!, new Token());
        var label = new LabelPrinterSettingsVM(new Token());

        await bill.LoadAsync();
        await label.LoadAsync();

        Assert.Equal("Không thể tải cài đặt máy in, vui lòng liên hệ kỹ thuật.", bill.StatusMessage);
        Assert.Equal("Không thể tải cài đặt máy in tem, vui lòng liên hệ kỹ thuật.", label.StatusMessage);
    }

    [Fact]
    public async Task An_extra_printer_opened_after_another_saves_only_its_own_settings()
    {
        // The echo is wrapped in a JSON array, so the response is a list of the posted settings.
        Server.SeedHandler("POST", "/api/v1/save_addition_printer_settings", r => (200, "[" + r.Body + "]"));
        var vm = new AdditionPrinterSettingsVM(new Token());

        // The first connector has stored settings. The second has none, so opening it after the
        // first must not carry over retryIfFailed, the image width or the wait time.
        vm.SelectedConnector = new AdditionPrinterConnector
        {
            connectorId = 1, connectorName = "Bếp",
            additionPrinterSetting = new AdditionPrinterSetting { id = 3, printerType = "XPRINTER", ip = "10.0.0.5", retryIfFailed = true, receiptImageWidth = 500, waitTimeBetweenBills = 2 }
        };
        vm.OpenSettingsCommand.Execute(null);
        vm.SelectedConnector = new AdditionPrinterConnector { connectorId = 2, connectorName = "Quầy" };
        vm.OpenSettingsCommand.Execute(null);
        vm.SelectedPrinterType = PrinterType.XPRINTER;
        vm.Ip = "10.0.0.6";
        await vm.SaveCommand.ExecuteAsync(null);

        var sent = JsonNode.Parse(Server.Last("POST", "save_addition_printer_settings")!.Body)!;
        // The connector index comes from the currently selected connector, 2.
        Assert.Equal(2, (int)sent["connectorIdx"]!);
        Assert.False((bool)sent["retryIfFailed"]!);
        // The JsonNode indexer gives null both for a missing key and for JSON null, so either
        // passes.
        Assert.Null(sent["receiptImageWidth"]);
        Assert.Null(sent["waitTimeBetweenBills"]);

        // A stored setting without a printer type asks for one instead of saving the last type.
        vm.SelectedConnector = new AdditionPrinterConnector
        {
            connectorId = 3, connectorName = "Bar",
            additionPrinterSetting = new AdditionPrinterSetting { id = 4, printerType = "", ip = "10.0.0.7" }
        };
        vm.OpenSettingsCommand.Execute(null);
        await vm.SaveCommand.ExecuteAsync(null);
        // Still one save request in total: with an empty stored type and none picked, the save is
        // refused locally.
        Assert.Single(Server.Requests, r => r.Path.EndsWith("save_addition_printer_settings"));
        Assert.Equal("Vui lòng chọn loại máy in.", vm.StatusMessage);
    }
}
