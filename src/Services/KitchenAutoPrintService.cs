/*
 * Decides which incoming orders still need a kitchen ticket and prints one on the main printer and
 * on each additional printer. StartAsync filters orders inside a lock against shared static sets.
 * It builds one job per order and printer, keyed by order id plus printer key, marks the order
 * pending and hands the batch to RunAsync. RunAsync prints each job through PrintJobAsync, which
 * records either a success or one more failure. Only when every job is settled and at least one
 * printed is the order marked done and reported through MarkOrderKitchenPrintedAsync.
 * PrintEditedKitchenTicketsAsync uses the same semaphore but records no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.State;
using Ralvelia.Utils;

namespace Ralvelia.Services
{
    /// <summary>
    /// Auto-print cho phiếu BẾP (kitchen ticket).
    /// Có retry (3 attempts, JobKey, FailedAttempts, …) để không bị duplicate
    /// hay mất phiếu khi mạng rớt.
    /// </summary>
    public static class KitchenAutoPrintService
    {
        /// <summary>
        /// Every read and write of the sets and dictionary below happens inside lock(Sync), so
        /// concurrent StartAsync calls and running batches see a consistent view.
        /// </summary>
        private static readonly object Sync = new();
        /// <summary>
        /// Orders that are fully settled and printed somewhere. Nothing in this class removes
        /// entries, so StartAsync skips these orders for the life of the process.
        /// </summary>
        private static readonly HashSet<string> DoneOrderIds = new();
        /// <summary>
        /// Job keys such as "A1_main" or "A1_add7" that printed successfully. A key in this set is
        /// never planned again.
        /// </summary>
        private static readonly HashSet<string> PrintedJobKeys = new();
        /// <summary>
        /// Orders printed on at least one printer. Marking an order done requires this as well as
        /// every job being settled.
        /// </summary>
        private static readonly HashSet<string> PrintedOrderIds = new();
        /// <summary>
        /// Orders planned in a running or queued batch. A second StartAsync call cannot plan them
        /// again until RunAsync's finally removes them.
        /// </summary>
        private static readonly HashSet<string> PendingOrderIds = new();
        /// <summary>
        /// Failure count per job key, increased once per failed PrintJobAsync call, which itself
        /// may make several connection tries. At MaxAttempts the job is no longer planned, and a
        /// success removes the entry.
        /// </summary>
        private static readonly Dictionary<string, int> FailedAttempts = new();
        /// <summary>
        /// A single slot, so only one auto-print batch or edit reprint talks to printers at a time.
        /// </summary>
        private static readonly SemaphoreSlim Queue = new(1, 1);

        private const int MaxAttempts = 3;
        private const int WaitAfterPrintedMs = 500;
        private const int LanConnectAttempts = 4;
        private const int LanRetryDelayMs = 700;
        private const int MaxCooldownMs = 3000;

        private sealed record KitchenJob(
            string JobKey,
            PrinterSetting Setting,
            bool IsAddition);

        /// <summary>
        /// A candidate printer. Key becomes the job-key suffix, and IsAddition is passed down so
        /// connection errors can name the printer kind.
        /// </summary>
        private sealed record PrinterEntry(
            string Key,
            PrinterSetting Setting,
            bool IsAddition);

        /// <summary>
        /// Đơn mới cho phiếu BẾP: bỏ qua đơn tạm, đơn marketplace và đơn gộp.
        /// Có thêm check [PendingPayment], [Cancel] để không in nhầm.
        /// </summary>
        private static bool IsNewOrderForKitchen(MerchantOrder order)
        {
            if (order == null || string.IsNullOrEmpty(order.orderId))
                return false;
            if (order.temporaryOrder == true) return false;
            if (Helper.IsMarketplaceOrder(order.orderSource)) return false;
            if (order.isMergedOrder == true) return false;
            if (!string.IsNullOrEmpty(order.mergedOrderId)) return false;
            if (Helper.IsPendingPayment(order.restoPaymentStatus)) return false;
            if (Helper.IsCancelOrder(order.orderStatus)) return false;
            // An order whose own printKitchenStatus already says printed is skipped, even if this
            // process never printed it.
            if (order.printKitchenStatus == PrintStatus.DA_IN) return false;
            return true;
        }

        /// <summary>
        /// Resto and website orders follow autoPrintKitchenBillResto, while every other source
        /// follows autoPrintKitchenBill. A null setting yields false.
        /// </summary>
        private static bool IsKitchenAutoPrintOn(PrinterSetting setting, MerchantOrder order)
        {
            if (!Helper.IsOrderAtRestoOrWebsite(order.orderSource))
                return setting?.autoPrintKitchenBill == true;
            return setting?.autoPrintKitchenBillResto == true;
        }

        /// <summary>
        /// A cheap pre-check: it returns true if any flag is set on the main setting or on any
        /// non-null addition. It ignores order source and ip, which are checked per job later.
        /// </summary>
        public static bool HasKitchenAutoPrint(
            PrinterSetting printerSetting,
            IEnumerable<AdditionPrinterSetting> additionPrinterSettings)
        {
            if (printerSetting?.autoPrintKitchenBill == true
                || printerSetting?.autoPrintKitchenBillResto == true)
                return true;

            return additionPrinterSettings?.Any(s =>
                    s != null
                    && (s.autoPrintKitchenBill == true
                        || s.autoPrintKitchenBillResto == true)) == true;
        }

        /// <summary>
        /// Plan print cho tất cả đơn mới trong <paramref name="orders"/>.
        /// Dùng <paramref name="waitFor"/> nếu muốn chờ task cha hoàn thành trước.
        /// </summary>
        public static Task StartAsync(
            IPrinterService printerService,
            IEnumerable<MerchantOrder> orders,
            Task waitFor = null,
            Action<MerchantOrder> onOrderMarked = null)
        {
            // Null orders are dropped and the list is materialized so it is enumerated only once.
            var inputOrders = orders?.Where(o => o != null).ToList();
            var state = GlobalCurrentUserState.Instance;
            if (printerService == null
                || inputOrders == null
                || inputOrders.Count == 0
                || !HasKitchenAutoPrint(state.PrinterSetting, state.AdditionPrinterSettings))
                return Task.CompletedTask;

            if (Helper.IsAutoPrintOff())
                return Task.CompletedTask;

            // The main printer is keyed "main" and each addition "add" plus its id. For example,
            // order "A1" with addition id 7 yields job keys "A1_main" and "A1_add7".
            var printerEntries = new List<PrinterEntry>();
            if (state.PrinterSetting != null)
                printerEntries.Add(new PrinterEntry("main", state.PrinterSetting, false));
            foreach (var addition in state.AdditionPrinterSettings ?? Enumerable.Empty<AdditionPrinterSetting>())
                if (addition != null)
                    printerEntries.Add(new PrinterEntry(
                        "add" + addition.id.ToString(),
                        addition.AsPrinterSetting(),
                        true));

            var orderJobs = new List<(MerchantOrder Order, List<KitchenJob> Jobs)>();
            // Filtering and adding to PendingOrderIds happen in one lock, so a concurrent call
            // cannot plan the same order in between.
            lock (Sync)
            {
                foreach (var order in inputOrders.Where(IsNewOrderForKitchen))
                {
                    if (DoneOrderIds.Contains(order.orderId)
                        || PendingOrderIds.Contains(order.orderId))
                        continue;

                    var jobs = new List<KitchenJob>();
                    foreach (var entry in printerEntries)
                    {
                        var jobKey = order.orderId + "_" + entry.Key;
                        // A job needs auto-print on for this order's source, a non-blank ip, no
                        // earlier success, and fewer than three recorded failures. After failure
                        // counts 0, 1 and 2 it is still planned; at 3 it is skipped.
                        if (IsKitchenAutoPrintOn(entry.Setting, order)
                            && !string.IsNullOrWhiteSpace(entry.Setting.ip)
                            && !PrintedJobKeys.Contains(jobKey)
                            && FailedAttempts.GetValueOrDefault(jobKey) < MaxAttempts)
                            jobs.Add(new KitchenJob(jobKey, entry.Setting, entry.IsAddition));
                    }
                    // Orders with no eligible job are not marked pending and may be reconsidered
                    // by later calls.
                    if (jobs.Count > 0)
                    {
                        PendingOrderIds.Add(order.orderId);
                        orderJobs.Add((order, jobs));
                    }
                }
            }

            if (orderJobs.Count == 0)
                return Task.CompletedTask;

            var option = new PrinterOption
            {
                restoDishConfigurations = state.RestoDishConfigurations?.ToList()
                                          ?? new List<RestoDishConfigurationDto>(),
                restoElectronicInvoiceConfigurationDto = state.RestoElectronicInvoiceConfigurationDto,
            };
            return RunAsync(printerService, orderJobs, option, waitFor, onOrderMarked);
        }

        private static async Task RunAsync(
            IPrinterService printerService,
            List<(MerchantOrder Order, List<KitchenJob> Jobs)> orderJobs,
            PrinterOption option,
            Task waitFor,
            Action<MerchantOrder> onOrderMarked)
        {
            // Any fault or cancellation of waitFor is ignored, so printing still runs after it
            // ends.
            if (waitFor != null)
            {
                try { await waitFor; } catch { /* bất kể lỗi task cha, vẫn tiếp tục */ }
            }

            await Queue.WaitAsync();
            try
            {
                foreach (var (order, jobs) in orderJobs)
                {
                    // An exception for one order is swallowed so the remaining orders in the batch
                    // still print.
                    try
                    {
                        foreach (var job in jobs)
                            await PrintJobAsync(order, job, option);

                        bool allJobsProcessed;
                        bool printedOnAnyPrinter;
                        lock (Sync)
                        {
                            // A job is settled once it has printed or has used up MaxAttempts. If
                            // main prints and add7 fails for the third time, the order is done. If
                            // add7 has failed only once, the order stays open and a later
                            // StartAsync retries only add7. If every job runs out of attempts
                            // without any print, no job passes the planning filter, so the order
                            // is never planned again.
                            allJobsProcessed = jobs.All(job =>
                                PrintedJobKeys.Contains(job.JobKey)
                                || FailedAttempts.GetValueOrDefault(job.JobKey) >= MaxAttempts);
                            printedOnAnyPrinter = PrintedOrderIds.Contains(order.orderId);
                            if (allJobsProcessed && printedOnAnyPrinter)
                                DoneOrderIds.Add(order.orderId);
                        }

                        // The order is already in DoneOrderIds before this call, so a false result
                        // from MarkOrderKitchenPrintedAsync does not cause a reprint. The callback
                        // runs only when the call returns true.
                        if (allJobsProcessed && printedOnAnyPrinter && await printerService
                                .MarkOrderKitchenPrintedAsync(order))
                        {
                            onOrderMarked?.Invoke(order);
                        }
                    }
                    catch (Exception)
                    {
                        // swallow
                    }
                    finally
                    {
                        // Runs whatever the outcome so the order can be planned again if it is not
                        // done.
                        lock (Sync) PendingOrderIds.Remove(order.orderId);
                    }
                }
            }
            finally
            {
                Queue.Release();
            }
        }

        /// <summary>
        /// Clamps waitTimeBeforeClosed to between 500 and 3000 ms. Null gives 500, 1200 stays 1200,
        /// and 5000 becomes 3000.
        /// </summary>
        private static int GetCooldownMs(PrinterSetting setting)
            => Math.Min(MaxCooldownMs,
                Math.Max(WaitAfterPrintedMs, setting?.waitTimeBeforeClosed ?? 0));

        private static async Task<bool> PrintWithRetryAsync(
            PrinterSetting setting,
            MerchantOrder order,
            PrinterOption option,
            bool isAddition,
            bool showAlerts)
        {
            var printerType = setting.printerType ?? PrinterType.XPRINTER;
            var isLanAttemptAllowed = !HelperForPrinter.IsBluetoothPrinter(printerType)
                                      && !HelperForPrinter.IsUsbXPrinter(printerType);

            // Bluetooth and USB XPrinter printers get a single try, while every other type gets
            // four connection tries.
            var attempts = isLanAttemptAllowed ? LanConnectAttempts : 1;
            // Không có món bếp (ticket null = không cần in) → thành công, không retry.
            if (!string.IsNullOrWhiteSpace(setting.ip)
                && KitchenPrinter.BuildTicket(order, setting, option) == null)
                return true;

            // The cooldown comes after the empty-ticket check, so an order with nothing to print
            // for this printer returns at once without waiting.
            await Task.Delay(GetCooldownMs(setting));

            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                // The backoff grows linearly: 700 ms before try 2, 1400 before try 3 and 2100
                // before try 4.
                if (attempt > 1)
                    await Task.Delay(LanRetryDelayMs * (attempt - 1));

                try
                {
                    // The last argument enables the connection-error dialog only on the final try,
                    // so a failing call shows it at most once.
                    if (await KitchenPrinter.PrintAsync(
                            setting, order, option, isAddition, showAlerts,
                            attempt == attempts))
                        return true;
                }
                catch (Exception)
                {
                    /* attempt failed */
                }
            }
            return false;
        }

        /// <summary>
        /// One try of one job. Success marks both the job and the order as printed and clears the
        /// failure count, while failure or an exception adds one to the count.
        /// </summary>
        private static async Task PrintJobAsync(MerchantOrder order, KitchenJob job, PrinterOption option)
        {
            var isSuccess = false;
            try
            {
                isSuccess = await PrintWithRetryAsync(job.Setting, order, option, job.IsAddition, false);
            }
            catch (Exception)
            {
                // counted as a failed attempt
            }

            lock (Sync)
            {
                if (isSuccess)
                {
                    PrintedJobKeys.Add(job.JobKey);
                    PrintedOrderIds.Add(order.orderId);
                    FailedAttempts.Remove(job.JobKey);
                }
                else
                {
                    FailedAttempts[job.JobKey] =
                        FailedAttempts.GetValueOrDefault(job.JobKey) + 1;
                }
            }

            // The pause follows every job, whether or not it printed, before the next printer is
            // used.
            await Task.Delay(WaitAfterPrintedMs);
        }

        /// <summary>
        /// Đơn vừa được nhân viên sửa món → in lại phiếu bếp (chỉ hiện các món thay
        /// đổi). Không đụng cờ `printKitchenStatus`.
        /// </summary>
        public static async Task PrintEditedKitchenTicketsAsync(
            MerchantOrder merchantOrder,
            PrinterSetting printerSetting,
            IEnumerable<AdditionPrinterSetting> additionPrinterSettings,
            PrinterOption printerOption)
        {
            if (merchantOrder == null)
                return;

            // Danh sách máy in nhận phiếu bếp: máy chính + các máy phụ.
            var jobs = new List<(PrinterSetting setting, bool isAddition)>();
            if (printerSetting != null)
                jobs.Add((printerSetting, false));
            foreach (var addition in additionPrinterSettings ?? Enumerable.Empty<AdditionPrinterSetting>())
                if (addition != null)
                    jobs.Add((addition.AsPrinterSetting(), true));

            // isPrintOnlyChangeDish makes BuildTicket keep only edited items and print the
            // quantity difference, so an item changed from 2 to 5 prints 3. Dish configurations
            // come from the caller's option, then from global state, then from an empty list.
            var option = new PrinterOption
            {
                isHidePhoneNumber = printerOption?.isHidePhoneNumber ?? false,
                restoDishConfigurations = printerOption?.restoDishConfigurations
                                          ?? GlobalCurrentUserState.Instance.RestoDishConfigurations?.ToList()
                                          ?? new List<RestoDishConfigurationDto>(),
                restoElectronicInvoiceConfigurationDto = printerOption?.restoElectronicInvoiceConfigurationDto,
                isPrintOnlyChangeDish = true
            };

            // This shares Queue with RunAsync, so an edit reprint waits for any running auto-print
            // batch.
            await Queue.WaitAsync();
            try
            {
                foreach (var (setting, isAddition) in jobs)
                {
                    // A printer with a blank ip is skipped. No job keys or failure counts are kept
                    // here, so each call prints again.
                    if (string.IsNullOrWhiteSpace(setting?.ip))
                        continue;
                    try
                    {
                        // With showAlerts on, PrintAsync may show message boxes, and the result is
                        // ignored.
                        await PrintWithRetryAsync(
                            setting,
                            merchantOrder,
                            option,
                            isAddition,
                            showAlerts: true);
                    }
                    catch (Exception)
                    {
                        /* already retried */
                    }
                    await Task.Delay(WaitAfterPrintedMs);
                }
            }
            finally
            {
                Queue.Release();
            }
        }
    }
}
