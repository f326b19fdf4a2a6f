/*
 * Sends the dine-in page's cart to the server and drives what follows: editing one cart dish,
 * creating a temporary order, paying, printing a provisional bill, reprinting an edited order, and
 * sending or cancelling customer print requests. PayOrder and CreateOrUpdateOrderAsync follow one
 * path. They validate every customer's cart on currentTable and, after a Yes/No prompt, clamp
 * quantities to stock. They then build a RestoPosPayment from currentOrder, the account profile
 * and partner details, post it with CreatePayment, reload the table, and print according to the
 * POS printing mode. All commands share currentTable, currentSelectedCustomer, currentOrder and
 * SelectedDish. The three order-writing commands end in finally blocks that reopen the
 * split-quantity view and clear the selection on every exit path.
 */
using Ralvelia.Common;
using Ralvelia.Common.Utils;
using Ralvelia.DialogHost;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.Services.DapperModels;
using Ralvelia.Services.Http;
using Ralvelia.Services.Sync;
using Ralvelia.Settings;
using Ralvelia.Stores;
using Ralvelia.ViewModels.DialogViewModels;
using Ralvelia.ViewModels.MainWindowViewModels;
using Ralvelia.Views.MainWindowViews.Dialogs;
using Ralvelia.Views.MainWindowViews.Dialogs.ModifierDialogViews;
using Ralvelia.Views.MainWindowViews.PopupContentViews;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using static Ralvelia.Common.Utils.QrImageHelper;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace Ralvelia.ViewModels.PageViewModels;

public partial class TaiQuanPageVM : ObservableObject
{
    /// <summary>
    /// Update Dish, Option, Custom text, promo
    /// </summary>
    [RelayCommand]
    public async Task EditCartItem(RestoOrderDish dish)
    {
        // Any exception from the steps below, including one thrown by UpdateDish, becomes an error
        // notification instead of escaping the relay command.
        try
        {

            // Recomputes the dish's option and discount totals before cloning, so the copy starts
            // from current sums.
            dish.UpdateSumPriceOptionsAndDiscounts();
            SelectedDish = dish;
            // Cập nhật IsSelected cho tất cả
            foreach (var item in currentTable.customers.SelectMany(x => x.dishesCart))
                item.IsSelected = false;
            // After every dish of every customer is unmarked, only the dish being edited is marked
            // selected.
            SelectedDish.IsSelected = true;
            // The slot is captured before editing so the edited copy can go back into the same
            // place. IndexOf gives -1 when the dish is not in the selected customer's cart, and
            // the replacement below is then skipped.
            var originalIndex = currentSelectedCustomer.dishesCart.IndexOf(SelectedDish);
            // The edit works on a clone, so the cart entry stays unchanged until UpdateDish
            // returns; only then is the copy swapped in.
            var deepCopy = dish.Clone();
            try
            {
                // Fetches the full dish from the partner service. A null result leaves the clone
                // with the data it already had.
                var fullDish = (await _verifyDishPartner.VerifyDish(dish.dish))?.result;
                if (fullDish is not null)
                {
                    // Only these five fields are overwritten; the clone keeps its own quantity,
                    // price and other cart values.
                    deepCopy.dish.shoppingCategories = fullDish.shoppingCategories;
                    deepCopy.dish.optionsGroups = fullDish.optionsGroups;
                    deepCopy.dish.promoData = fullDish.promoData;
                    deepCopy.dish.appPrinter = fullDish.appPrinter;
                    deepCopy.dish.allowSalesWhenInventoryZero = fullDish.allowSalesWhenInventoryZero;
                }
            }
            catch (Exception ex)
            {
                // A failed fetch is logged, and the edit continues with the clone's own data
                // instead of stopping.
                WindowMain.modelMain?.WriteLogWithDate("Lỗi khi lấy dữ liệu đầy đủ món!");
                // Puts the full exception text on the clipboard.
                System.Windows.Clipboard.SetText(ex.ToString());
            }
            // Runs the dish edit on the clone in editing mode; the cart is changed only after this
            // await completes.
            await UpdateDish(deepCopy, isEditing: true);
            // The bounds check is repeated because the cart may have changed during the awaits.
            // For example, a saved index of 3 with a cart that now holds 3 items fails, and the
            // original dish stays in place.
            if (originalIndex >= 0 && originalIndex < currentSelectedCustomer.dishesCart.Count)
            {
                // 2. Thay thế tại vị trí đó
                currentSelectedCustomer.dishesCart[originalIndex] = deepCopy;
                // SelectedDish must point at the copy, since the original object is no longer in
                // the cart.
                SelectedDish = deepCopy;
                // Cập nhật IsSelected cho tất cả
                foreach (var item in currentTable.customers.SelectMany(x => x.dishesCart))
                    item.IsSelected = false;
                SelectedDish.IsSelected = true;
            }
            // 3. Kích hoạt thay đổi
            OnPropertyChanged(nameof(currentTable));
        }
        catch (Exception ex)
        {
            // Errors thrown anywhere in the edit are shown with the exception message.
            TaiQuanNotifyUiSafe("Lỗi sửa món", $"Không thể sửa món: {ex.Message}", MessageType.Error);
        }
    }

    /// <summary>
    /// Tạo mới đơn tạm (Tạo Order)
    /// </summary>
    [RelayCommand]
    public async Task CreateTempOrderAsync()
    {
        // Validation failures return early, but the finally block still runs, so the UI is
        // restored on those paths too.
        try
        {
            // Closes the hover popup before validation so it does not stay over the page while the
            // order is sent.
            CloseHoverPopup();
            // A table with no customers cannot produce an order.
            if (currentTable.customers.Count() <= 0)
            {
                TaiQuanNotifyUiSafe("Thiếu món", "Chọn 1 khách để tạo order", MessageType.Error);
                return;
            }
            // Flattens all customers' carts; at least one dish across the whole table is required.
            if (currentTable.customers.SelectMany(x => x.dishesCart).Count() <= 0)
            {
                TaiQuanNotifyUiSafe("Thiếu món", "Chọn 1 món để tạo order", MessageType.Error);
                return;
            }

            // Lưu danh sách order hiện tại để so sánh sau
            var currentOrders1 = currentTable.customers.SelectMany(x => x.dishesCart).ToList();

            // Gọi API và tải lại
            await PostOrderTempAsync(true);
            // RESET thông tin khách hàng vãng lai
            CurrentSelectedCustomerName = "Khách hàng vãng lai";
            // Clears the guest count together with the walk-in name reset above, so the next order
            // starts without a quantity.
            CurrentSelectedCustomerQuantity = null;
            // Lấy table mới nhất
            var freshTable = GetFreshTable();

            // Tìm order MỚI (chưa từng có trong lần load trước)
            var allNewOrders = freshTable.customers.SelectMany(x => x.dishesCart).ToList();
            // A dish counts as new when its recordId was absent from the snapshot taken before
            // posting. For example, snapshot ids {11, 12} and fresh ids {11, 12, 13, 14} give 2
            // new dishes.
            var newOrders = allNewOrders.Where(newOrder => !currentOrders1.Any(oldOrder => oldOrder.recordId == newOrder.recordId)).ToList();

            // Thông báo kết quả
            if (newOrders.Count == 0)
            {
                // When no new dishes come back, this is reported as a failure even though the
                // request was sent; the total shows the fresh table's count.
                TaiQuanNotifyUiSafe("Tạo Order thất bại", $"Đã gửi yêu cầu :  Nhưng không nhận được món mới từ server.\nTổng order hiện tại: {allNewOrders.Count}", MessageType.Error);
            }
            else
            {
                // The success message gives both the number of new dishes and the fresh total.
                TaiQuanNotifyUiSafe("Tạo Order thành công", $"Thêm {newOrders.Count} món mới\nTổng order hiện tại: {allNewOrders.Count}", MessageType.Success);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from posting or reloading end here, and then the finally block runs.
            TaiQuanNotifyUiSafe("Tạo đơn tạm", $"Lỗi tạo đơn tạm: {ex.Message}", MessageType.Error);
        }
        finally
        {

            // Runs on success, on failure and on early returns, so the split cart and table map
            // stay open and the selection is cleared in every case.
            KeepSplitCartAndTableMapOpenAfterReload();
            OpenDetailSplitTableQuantityAfterOrderIfNeeded();
            ClearSelectedAndUnCheckAll();

        }
    }

    /// <summary>
    /// Thanh toán đơn
    /// </summary>
    [RelayCommand]
    public async Task PayOrder()
    {

        // Any exception, including one from CreatePayment or printing setup, ends in a payment
        // error notification, and the finally block then restores the split view.
        try
        {
            CloseHoverPopup();
            // Payment stops here when the split-selection check for this write returns false; the
            // check uses the split-cart write timeout.
            if (!await EnsureTaiQuanCustomerSplitSelectionForHttpWriteAsync("thanh toán", WriteTimeoutSecondsForSplitCartHttpWrites()).ConfigureAwait(true))
                return;
            if (currentTable.customers.Count() <= 0)
            {
                TaiQuanNotifyUiSafe("Thiếu món", "Chọn 1 khách ăn", MessageType.Error);
                return;
            }
            if (currentTable.customers.SelectMany(x => x.dishesCart).Count() <= 0)
            {
                TaiQuanNotifyUiSafe("Thiếu món", "Chọn 1 món để thanh toán", MessageType.Error);
                // An empty cart is reported twice, once as a notification and once as a modal
                // message box.
                MessageBox.Show("Chọn 1 món để thanh toán");
                return;
            }
            var restoOrderDish = currentTable.customers.SelectMany(x => x.dishesCart);

            // dishchecking,
            var hasDishChecking = restoOrderDish.Any(x => string.Equals(x.dish.unit, DishUnitConstants.Checking, StringComparison.OrdinalIgnoreCase));
            // Any dish whose unit equals the Checking unit, compared case-insensitively, blocks
            // payment until the user changes the unit.
            if (hasDishChecking)
            {
                // refuse
                MessageBox.Show("Vui lòng đổi đơn vị thành món thường", "Báo lỗi", MessageBoxButton.OK);
                return;
            }

            // dishquantity 
            var dishExceedsInventory = restoOrderDish.FirstOrDefault(x =>
                x.quantity > x.dish.quantity);
            // Only the first dish over stock is named in the prompt, but Yes clamps every dish
            // above its stock. For example, 5 ordered with 3 in stock becomes 3. Any other answer
            // cancels the payment.
            if (dishExceedsInventory != null)
            {
                var result = MessageBox.Show(
                    $"Món {dishExceedsInventory.dish.name} số lượng thanh toán quá số lượng tồn, có muốn bán nốt số lượng tồn không",
                    "Món quá số lượng tồn",
                    MessageBoxButton.YesNo);
                if (result != MessageBoxResult.Yes)
                    return;
                foreach (var dish in restoOrderDish)
                {
                    if (dish.quantity > dish.dish.quantity)
                    {
                        dish.quantity = dish.dish.quantity;
                    }
                }
            }

            // The fresh table is read after clamping; its dishes become the payment lines below.
            var freshTable = GetFreshTable();
            // The webview id is captured before the awaits so the payment body uses the id current
            // when payment started.
            int currentWebviewId = PosWebViewHandler.WebviewId;
            var posPayment = new RestoPosPayment();
            var currentUserInfo = AppSettings.CurrentAccountProfile;

            // A payment needs a loaded order; without one the method stops with both a
            // notification and a message box.
            if (currentOrder == null)
            {
                TaiQuanNotifyUiSafe("Đơn order rỗng", "Đơn order rỗng, ko thanh toán được", MessageType.Error);
                MessageBox.Show("Đơn order rỗng, ko thanh toán được");
                return;
            }

            // The merchant id for the partner lookup comes from the current instant id.
            long merchantId = InstantMerchantIds.ResolveMerchantIdForApi(AppSettings.CurrentInstantId);
            var partner = await zedsPartner.GetPartnerDetail(merchantId);

            // Both branches set the partner, the payment history and a customer book that holds
            // only the table id. A booked order also carries its direct affiliate code as the
            // referral code.
            if (currentOrder?.customerBookId is not null)
            {
                posPayment.referralCode = currentOrder?.customerDirectAffiliateCode;
                var partnerRes = await zedsPartner.GetPartnerDetail(merchantId);
                posPayment.partner = partnerRes?.result;
                partner = partnerRes;
                posPayment.paymentHistory = currentOrder?.paymentHistory;
                posPayment.customerBook = new RestoCustomerBook() { restoTableId = currentTable?.id };
            }
            else
            {
                posPayment.partner = partner?.result;
                posPayment.paymentHistory = currentOrder?.paymentHistory;
                posPayment.customerBook = new RestoCustomerBook()
                {
                    restoTableId = currentTable?.id
                };
            }

            // 22/01/2026
            posPayment.isCompanyAccount = AppSettings.CurrentAccountProfile.isCompanyAccount;
            // Company tax code, address and name come from the logged-in account, not from the
            // order.
            posPayment.taxCodeAccount = AppSettings.CurrentAccountProfile.taxCode;
            posPayment.companyAddressAccount = AppSettings.CurrentAccountProfile.companyAddress;
            posPayment.companyNameAccount = AppSettings.CurrentAccountProfile.companyName;

            // The order's own tax code is sent separately from the account's tax code.
            posPayment.taxCode = currentOrder?.taxCode;
            // Uses the account's printer when the API is connected and that printer is not blank.
            // Otherwise it falls back to the partner's printer, which may be null.
            posPayment.position = new RestoPosition()
            {
                appPrinter = ApiStatus.IsConnected && !string.IsNullOrWhiteSpace(currentUserInfo.appPrinter)
                    ? currentUserInfo.appPrinter
                    : posPayment.partner?.appPrinter
            };
            // The voucher type name comes from PaymentModuleViewModel and is also the preferred
            // label passed to the selection step below.
            posPayment.paymentVoucherTypeName = PaymentModuleViewModel.PaymentVoucherTypeName;
            posPayment.merchant = new Merchant() { name = AppSettings.CurrentClientName };
            posPayment.endCustomerOrders = currentOrder.endCustomerOrders;
            posPayment.webviewId = currentWebviewId;
            posPayment.cashier = new newUser() { id = currentUserInfo.id.ToString() };
            posPayment.createDate = DateTime.Now;
            posPayment.eInvoiceType = currentOrder?.eInvoiceType;
            posPayment.customerCarePartner = currentOrder?.customerCarePartner;
            var preferredThang = PaymentModuleViewModel.PaymentVoucherTypeName;
            // Applies the saved online voucher and printer selections to the body. The preferred
            // printer profile comes from the customer book just created, which sets only
            // restoTableId.
            ThangPhieuOnlineSettings.ApplySelectionsToPosPayment(posPayment, GetCurrentAddPrinterSettings(), preferredThangLabel: preferredThang,
                        preferredPrinterProfileId: posPayment.customerBook?.currentAddPrinterId);
            // Type 1 marks this body as a payment; CreateOrUpdateOrderAsync sends type 2 for a
            // payment request.
            posPayment.type = 1;
            // createdDate is set here as well as createDate above; both take the current local
            // time.
            posPayment.createdDate = DateTime.Now;
            posPayment.resBankAccount = currentOrder?.resBankAccount;
            posPayment.signer = currentOrder?.signer;
            // Each dish in the refused-print list gets addPrinterRemoved = 1 before posting; the
            // same list supplies the printed item list further down.
            var refusedDish = GetRefusedPrintDishesForAllZones();
            foreach (var dish in refusedDish)
            {
                dish.addPrinterRemoved = 1;
            }

            // Payment lines are taken from the fresh table, while restoTable is the current table
            // object.
            var restoOrderDishs = freshTable.customers.SelectMany(c => c.dishesCart).ToList();
            posPayment.restoOrderDishs = restoOrderDishs;
            posPayment.restoTable = currentTable;
            posPayment.signImageBase64 = ThangPhieuOnlineSettings.TryGetRelativeSignPathForPaymentBody();
            // Writes a diagnostic copy of the payment body before it is posted.
            ThangPhieuPosPaymentBodyDebugLogger.AppendPostCheckoutBodyDiagnosticText(posPayment,
                "WriteLog_ThangPhieuPosPayment",
                "PayOrder: WriteLog_ThangPhieuPosPayment");

            // Log voucher info for debugging
            var voucherInfo = refusedDish.Where(d => d.restoOrderDiscounts != null && d.restoOrderDiscounts.Any(vd => vd.discount?.voucher != null));
            // Only writes debug output; it does not affect the payment.
            if (voucherInfo.Any())
            {
                System.Diagnostics.Debug.WriteLine($"[PayOrder] Có voucher trong {voucherInfo.Count()} món ăn");
            }

            // The table is reloaded right after posting and before the result is checked, so the
            // page shows server state after both success and a 400 response.
            var res = (await _posPayment.CreatePayment(posPayment));
            await HandleCurrentTableChangedAsync(currentTable);

            // A 400 response ends the flow. The notification appears when
            // paymentNotSuccessfulSilentUntilUtc is MinValue or at least 3 seconds have passed
            // since it. For example, with that time at 10:00:00, a failure at 10:00:02 is silent
            // and one at 10:00:04 is shown.
            if (res?.code == 400)
            {
                if (paymentNotSuccessfulSilentUntilUtc == DateTime.MinValue ||
                    (DateTime.UtcNow - paymentNotSuccessfulSilentUntilUtc).TotalSeconds >= 3)
                    TaiQuanNotifyUiSafe("Thanh toán thất bại", $"{res.message}", MessageType.Error);
                return;
            }

            // Resolves the QR link from the response for the bill preview.
            string qrLink = await ResolvePaymentSuccessQrLinkAsync(res);

            // Builds the printer data. Items come from the refused list and are labelled in stock
            // when the dish's stock is above 0. The total is the sum of priceWithoutTax × quantity
            // over the payment lines; for example, 2 × 30000 + 1 × 15000 = 75000.
            var paymentInfo = new
            {
                items = refusedDish.Select(d => new
                {
                    name = d.dish?.name,
                    id = d.dish?.id,
                    quantity = d.quantity,
                    price = d.price,
                    unit = d.unit,
                    note = d.note,
                    available = (d.dish?.quantity ?? 0) > 0 ? "Còn hàng" : "Hết hàng"
                }),
                total = restoOrderDishs.Sum(r => r.priceWithoutTax * (decimal)r.quantity),
                code = res?.code,
                message = res?.message
            };
            // Serialized once as indented JSON and shared by whichever print branch runs.
            var strPaymentInfo = JsonConvert.SerializeObject(paymentInfo, Formatting.Indented);

            // The completed order is fetched before the preview opens; if the fetch fails the
            // preview receives the empty instance.
            var completedOrder = new RestoCompletedOrderResponse();
            // The completed order is fetched only when the response carries an order; a fetch
            // error goes to debug output only.
            if (res?.result?.order is not null)
            {
                try
                {
                    completedOrder = await _restoPosPaymentService.GetCompletedOrdersResponse(res.result.order.id);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[PayOrder] GetCompletedOrdersResponse: {ex.Message}");
                }
            }
            // The bill preview opens in every printing mode except Auto, compared
            // case-insensitively.
            bool showInvoicePopup = !string.Equals(AppSettings.PosPrintingMode, PosPrintingMode.Auto, StringComparison.OrdinalIgnoreCase);
            if (showInvoicePopup)  
                OpenBilldPreview(qrLink, completedOrder);
            // The success sound is started without awaiting it.
            _ = PlayOrMuteMp3Async(TaiQuanOrderMp3SoundType.PaymentSuccessful);

            // Auto POS / Ask POS / Manual mode — in background (fire-and-forget) to avoid blocking payment flow.
            // This allows UI to close and SignalR to update while printing happens in parallel.
            if (res?.code != 400 && new[] { PosPrintingMode.Auto, PosPrintingMode.Ask, PosPrintingMode.Manual }
                    .Contains(AppSettings.PosPrintingMode, StringComparer.OrdinalIgnoreCase))
            {
                // The mode is copied so the background job keeps its branch even if the setting
                // changes while it runs.
                var posPrintingModeSnapshot = AppSettings.PosPrintingMode;
                string? groupKitchen = null;
                // Printing runs in the background with skipRestart set, and errors go only to
                // debug output, so the method moves on to clearing the table without waiting.
                _ = RunFireAndForgetAsync(skipRestart: true,
                async () =>
                {
                    if (string.Equals(posPrintingModeSnapshot, PosPrintingMode.Auto, StringComparison.OrdinalIgnoreCase))
                        groupKitchen = await PrintOrderForAutoPosModeAsync(strPaymentInfo, showDebugWindow: false, freshTable);
                    else if (string.Equals(posPrintingModeSnapshot, PosPrintingMode.Ask, StringComparison.OrdinalIgnoreCase))
                        groupKitchen = await PrintOrderForAskPosModeAsync(strPaymentInfo, showDebugWindow: false, freshTable);
                    else
                        groupKitchen = await PrintOrderForManualModeAsync(strPaymentInfo, res, showDebugWindow: false, freshTable);
                },
                onError: ex =>
                {
                    System.Diagnostics.Debug.WriteLine($"[Payment Printing Error] {ex.Message}");
                });
            }
            else
            {
                // Handle unknown mode in background
                var posPrintingModeSnapshot = AppSettings.PosPrintingMode;
                // For any other mode, nothing is printed; the job only records a warning and sets
                // the last POS payload and response status text.
                _ = RunFireAndForgetAsync(skipRestart: true,
                async () =>
                {
                    LoggerService.Instance.Warning($"Unknown POS printing mode '{posPrintingModeSnapshot}', skipping POS direct print. PosHtmlToImage will handle printing.");
                    System.Diagnostics.Debug.WriteLine($"[Payment Printing] Unknown POS mode: {posPrintingModeSnapshot}, skipping POS");
                    ApiStatus.LastPosPayload = "Unknown POS printing mode, skipping POS direct print. PosHtmlToImage will handle printing.";
                    ApiStatus.LastPosResponse = "Payment completed successfully. POS printing skipped due to unknown mode.";
                    await Task.CompletedTask;
                },
                onError: ex =>
                {
                    System.Diagnostics.Debug.WriteLine($"[Payment Printing Error] {ex.Message}");
                });
            }
            // Empties the table's customers; this is reached only when the payment was not
            // rejected with 400 and nothing threw.
            currentTable.customers.Clear();

        }
        catch (Exception ex)
        {
            TaiQuanNotifyUiSafe("Thanh toán", $"Lỗi thanh toán: {ex.Message}", MessageType.Error);
        }
        finally
        {

            // Runs after every outcome, including validation returns and the 400 return.
            OpenDetailSplitTableQuantityAfterOrderIfNeeded();
            ClearSelectedAndUnCheckAll();
        }
    }


    /// <summary>
    /// Tạo mới đơn tạm (Update Order)
    /// </summary>
    [RelayCommand]
    public async Task CreateOrUpdateOrderAsync()
    {

        // The context is gathered before any validation and uses null-safe access, so the debug
        // output cannot throw even when no table or order is loaded.
        var pageContext = new
        {
            Timestamp = DateTime.Now,
            RestaurantID = RestaurantId,
            BranchID = currentSelectedBranch?.id,
            BranchName = currentSelectedBranch?.name,
            Table = currentTable?.name,
            Customers = currentTable?.customers?.Count ?? 0,
            CurrentOrderId = currentOrder?.id,
            CurrentOrderDishes = currentOrder?.restoOrderDishes?.Count ?? 0
        };

        System.Diagnostics.Debug.WriteLine($"[DEBUG CreateOrUpdateOrderAsync] ========== CONTEXT DEBUG ==========");
        System.Diagnostics.Debug.WriteLine($"[DEBUG CreateOrUpdateOrderAsync] Thời điểm: {pageContext.Timestamp}");
        System.Diagnostics.Debug.WriteLine($"[DEBUG CreateOrUpdateOrderAsync] Nhà hàng: {pageContext.RestaurantID}");
        System.Diagnostics.Debug.WriteLine($"[DEBUG CreateOrUpdateOrderAsync] Chi nhánh: {pageContext.BranchID} ({pageContext.BranchName})");
        System.Diagnostics.Debug.WriteLine($"[DEBUG CreateOrUpdateOrderAsync] Bàn: {pageContext.Table}");
        System.Diagnostics.Debug.WriteLine($"[DEBUG CreateOrUpdateOrderAsync] Khách hàng: {pageContext.Customers}");
        System.Diagnostics.Debug.WriteLine($"[DEBUG CreateOrUpdateOrderAsync] Order hiện tại: {pageContext.CurrentOrderId}");
        System.Diagnostics.Debug.WriteLine($"[DEBUG CreateOrUpdateOrderAsync] Số món trong order: {pageContext.CurrentOrderDishes}");
        System.Diagnostics.Debug.WriteLine($"[DEBUG CreateOrUpdateOrderAsync] ====================================");

        try
        {
            CloseHoverPopup();
            // Same split-selection check as in PayOrder, labelled for the provisional bill.
            if (!await EnsureTaiQuanCustomerSplitSelectionForHttpWriteAsync("in phiếu tạm tính", WriteTimeoutSecondsForSplitCartHttpWrites())
                    .ConfigureAwait(true))
                return;
            if (currentTable.customers.Count() <= 0)
            {
                TaiQuanNotifyUiSafe("Chọn 1 khách", "Chọn 1 khách để in Tạm tính.", MessageType.Error);
                return;
            }
            if (currentTable.customers.SelectMany(x => x.dishesCart).Count() <= 0)
            {
                TaiQuanNotifyUiSafe("Chọn 1 món", "Chọn 1 món để in Tạm tính.", MessageType.Error);
                return;
            }
            var restoOrderDish = currentTable.customers.SelectMany(x => x.dishesCart);

            // dishchecking,
            var hasDishChecking = restoOrderDish.Any(x => string.Equals(x.dish.unit, DishUnitConstants.Checking, StringComparison.OrdinalIgnoreCase));
            // Same Checking-unit rule as payment: the provisional bill is refused until the unit
            // is changed.
            if (hasDishChecking)
            {
                // refuse
                MessageBox.Show("Vui lòng đổi đơn vị thành món thường", "Báo lỗi", MessageBoxButton.OK);
                return;
            }

            // dishquantity 
            var dishExceedsInventory = restoOrderDish.FirstOrDefault(x =>
                x.quantity > x.dish.quantity);
            // Same clamp as payment: Yes lowers every dish above stock to its stock, and any other
            // answer cancels.
            if (dishExceedsInventory != null)
            {
                var result = MessageBox.Show(
                    $"Món {dishExceedsInventory.dish.name} số lượng tính tạm quá số lượng tồn, có muốn tính nốt số lượng tồn không",
                    "Món quá số lượng tồn",
                    MessageBoxButton.YesNo);
                if (result != MessageBoxResult.Yes)
                    return;
                foreach (var dish in restoOrderDish)
                {
                    if (dish.quantity > dish.dish.quantity)
                    {
                        dish.quantity = dish.dish.quantity;
                    }
                }
            }


            // Captured before the order is posted, so later awaits cannot change the id that is
            // sent.
            var currentWebviewId = PosWebViewHandler.WebviewId;
            try
            {
                // The order is saved before the payment request. Only a partner exception with
                // code "409" is handled here; any other exception goes to the outer catch.
                await PostOrder(true);
            }
            catch (partnerApiException pex) when (string.Equals(pex.Code, "409", StringComparison.OrdinalIgnoreCase))
            {
                // When the leftover open order cannot be dismissed, the table is refreshed in the
                // background, the exception is reported and the method stops. When it is
                // dismissed, the flow continues as if the post had worked.
                if (!await TryDismissOrphanOpenOrderAfterCreateConflictAsync(pex))
                {
                    StartBackgroundTableDataRefresh();
                    await HandlePartnerApiExceptionAsync(pex);
                    return;
                }
            }

            // Read after posting, so the payment lines include the records the server just saved.
            var freshTable = GetFreshTable();
            string? qrLink = null;
            var userInfo = AppSettings.CurrentAccountProfile;
            var restoOrderDishs = freshTable.customers.SelectMany(c => c.dishesCart).ToList();
            var posPayment = new RestoPosPayment();

            // A missing order stops the request with a notification only, unlike PayOrder, which
            // also shows a message box.
            if (currentOrder == null)
            {
                TaiQuanNotifyUiSafe("Đơn order rỗng", "Đơn order rỗng, ko thanh toán được.", MessageType.Error);
                return;
            }

            // The merchant id and partner lookup are the same as in PayOrder.
            long merchantId = InstantMerchantIds.ResolveMerchantIdForApi(AppSettings.CurrentInstantId);
            var partner = await zedsPartner.GetPartnerDetail(merchantId);

            // Same branching as in PayOrder: a booked order adds the referral code, and both
            // branches set the partner, history and a table-only customer book.
            if (currentOrder?.customerBookId is not null)
            {
                posPayment.referralCode = currentOrder?.customerDirectAffiliateCode;
                var partnerRes = await zedsPartner.GetPartnerDetail(merchantId);
                posPayment.partner = partnerRes?.result;
                partner = partnerRes;
                posPayment.paymentHistory = currentOrder?.paymentHistory;
                posPayment.customerBook = new RestoCustomerBook() { restoTableId = currentTable?.id };
            }
            else
            {
                posPayment.paymentHistory = currentOrder?.paymentHistory;
                posPayment.partner = partner?.result;
                posPayment.customerBook = new RestoCustomerBook()
                {
                    restoTableId = currentTable?.id
                };
            }
            // 22/01/2026
            posPayment.isCompanyAccount = AppSettings.CurrentAccountProfile.isCompanyAccount;
            posPayment.taxCodeAccount = AppSettings.CurrentAccountProfile.taxCode;
            posPayment.companyAddressAccount = AppSettings.CurrentAccountProfile.companyAddress;
            posPayment.companyNameAccount = AppSettings.CurrentAccountProfile.companyName;

            // currentOrder is non-null past the check above, so these reads use it directly.
            posPayment.taxCode = currentOrder.taxCode;
            // Printer choice is the same as in payment: the account printer when connected and not
            // blank, otherwise the partner's printer.
            posPayment.position = new RestoPosition()
            {
                appPrinter = ApiStatus.IsConnected && !string.IsNullOrWhiteSpace(userInfo.appPrinter)
                    ? userInfo.appPrinter
                    : posPayment.partner?.appPrinter
            };
            posPayment.paymentVoucherTypeName = PaymentModuleViewModel.PaymentVoucherTypeName;
            posPayment.merchant = new Merchant() { name = AppSettings.CurrentClientName };
            posPayment.endCustomerOrders = currentOrder.endCustomerOrders;
            posPayment.webviewId = currentWebviewId;
            posPayment.cashier = new newUser() { id = userInfo.id.ToString() };
            posPayment.createDate = DateTime.Now;
            posPayment.eInvoiceType = currentOrder.eInvoiceType;
            posPayment.customerCarePartner = currentOrder?.customerCarePartner;
            var preferredThang = PaymentModuleViewModel.PaymentVoucherTypeName;
            ThangPhieuOnlineSettings.ApplySelectionsToPosPayment(posPayment, GetCurrentAddPrinterSettings(), preferredThangLabel: preferredThang,
                        preferredPrinterProfileId: posPayment.customerBook?.currentAddPrinterId);
            // type = 2  (request payment)
            posPayment.type = 2;
            // The remaining fields are filled the same way as in PayOrder.
            posPayment.createdDate = DateTime.Now;
            posPayment.resBankAccount = currentOrder?.resBankAccount;
            posPayment.signer = currentOrder?.signer;
            // Refused-print dishes are flagged before posting, and the list also supplies the
            // printed items below.
            var refusedDish = GetRefusedPrintDishesForAllZones();
            foreach (var dish in refusedDish)
            {
                dish.addPrinterRemoved = 1;
            }
            posPayment.restoOrderDishs = restoOrderDishs;
            posPayment.restoTable = currentTable;
            // Only relative path in JSON; POS uses GET /api/cdn/image or local file for base64.
            posPayment.signImageBase64 = ThangPhieuOnlineSettings.TryGetRelativeSignPathForPaymentBody();
            ThangPhieuPosPaymentBodyDebugLogger.AppendPostCheckoutBodyDiagnosticText(posPayment,
                "WriteLog_ThangPhieuPosPayment",
                "CreateOrUpdateOrderAsync: WriteLog_ThangPhieuPosPayment (before CreatePayment)");

            // Debug log payment request details
            System.Diagnostics.Debug.WriteLine($"[PAYMENT REQUEST DEBUG] ========== CreatePayment Request Payload ==========");
            System.Diagnostics.Debug.WriteLine($"[PAYMENT REQUEST DEBUG] BaseUrl: {ServiceLocator.ApiService.BaseUrl}");
            System.Diagnostics.Debug.WriteLine($"[PAYMENT REQUEST DEBUG] webviewId: {posPayment.webviewId}");
            System.Diagnostics.Debug.WriteLine($"[PAYMENT REQUEST DEBUG] cashier.id: {posPayment.cashier?.id}");
            System.Diagnostics.Debug.WriteLine($"[PAYMENT REQUEST DEBUG] restoTable (partner.id): {posPayment.restoTable?.id}");
            System.Diagnostics.Debug.WriteLine($"[PAYMENT REQUEST DEBUG] ============================================");
            // Posts the type 2 body; the table reload below happens before the response is
            // examined.
            var res = (await _posPayment.CreatePayment(posPayment));


            await HandleCurrentTableChangedAsync(currentTable);
            // A null response ends the method silently, after the reload.
            if (res == null)
                return;
            var main = WindowMain.modelMain;
            // The QR link is resolved only when the main window model exists, the partner API is
            // connected or the app is closing, and the response is not a 400.
            if (main != null && (partnerApiService.IsConnected || _isAppClosing) && res.code != 400)
            {
                qrLink = await ResolvePaymentSuccessQrLinkAsync(res);
            }

            // Auto POS / Ask POS / Manual mode logic
            try
            {
                // Unlike PayOrder, the mode is read once from
                // ThangPhieuOnlineSettings.EffectivePosPrintingMode rather than from AppSettings.
                var currentPosMode = ThangPhieuOnlineSettings.EffectivePosPrintingMode;
                System.Diagnostics.Debug.WriteLine($"[POS Printing] Switch: Mode='{currentPosMode}'");

                string? groupKitchen = null;
                try
                {
                    // The preview opens only for Ask or Manual and only when the response is not
                    // 400. No completed order is passed, unlike in payment.
                    bool showInvoicePopup = res.code != 400
                        && !string.Equals(currentPosMode, PosPrintingMode.Auto, StringComparison.OrdinalIgnoreCase)
                        && new[] { PosPrintingMode.Ask, PosPrintingMode.Manual }
                            .Contains(currentPosMode, StringComparer.OrdinalIgnoreCase);
                    if (showInvoicePopup)
                        OpenBilldPreview(qrLink);

                    // Print POS receipt after opening popup so popup is shown first
                    if (res.code != 400 && new[] { PosPrintingMode.Auto, PosPrintingMode.Ask, PosPrintingMode.Manual }
                            .Contains(currentPosMode, StringComparer.OrdinalIgnoreCase))
                    {
                        // All three branches are awaited, not run in the background, and send the
                        // same compact JSON with action "printorder"; Manual also receives the
                        // response.
                        if (string.Equals(currentPosMode, PosPrintingMode.Auto, StringComparison.OrdinalIgnoreCase))
                        {
                            groupKitchen = await PrintOrderForAutoPosModeAsync(
                                JsonConvert.SerializeObject(new
                                {
                                    items = refusedDish.Select(d => new
                                    {
                                        name = d.dish?.name,
                                        id = d.dish?.id,
                                        quantity = d.quantity,
                                        price = d.price,
                                        unit = d.unit,
                                        note = d.note,
                                        available = (d.dish?.quantity ?? 0) > 0 ? "Còn hàng" : "Hết hàng"
                                    }),
                                    total = restoOrderDishs.Sum(r => r.priceWithoutTax * (decimal)r.quantity),
                                    action = "printorder"
                                }),
                                showDebugWindow: false,
                                freshTable);
                        }
                        else if (string.Equals(currentPosMode, PosPrintingMode.Ask, StringComparison.OrdinalIgnoreCase))
                        {
                            groupKitchen = await PrintOrderForAskPosModeAsync(
                                JsonConvert.SerializeObject(new
                                {
                                    items = refusedDish.Select(d => new
                                    {
                                        name = d.dish?.name,
                                        id = d.dish?.id,
                                        quantity = d.quantity,
                                        price = d.price,
                                        unit = d.unit,
                                        note = d.note,
                                        available = (d.dish?.quantity ?? 0) > 0 ? "Còn hàng" : "Hết hàng"
                                    }),
                                    total = restoOrderDishs.Sum(r => r.priceWithoutTax * (decimal)r.quantity),
                                    action = "printorder"
                                }),
                                showDebugWindow: false,
                                freshTable);
                        }
                        else
                        {
                            groupKitchen = await PrintOrderForManualModeAsync(
                                JsonConvert.SerializeObject(new
                                {
                                    items = refusedDish.Select(d => new
                                    {
                                        name = d.dish?.name,
                                        id = d.dish?.id,
                                        quantity = d.quantity,
                                        price = d.price,
                                        unit = d.unit,
                                        note = d.note,
                                        available = (d.dish?.quantity ?? 0) > 0 ? "Còn hàng" : "Hết hàng"
                                    }),
                                    total = restoOrderDishs.Sum(r => r.priceWithoutTax * (decimal)r.quantity),
                                    action = "printorder"
                                }),
                                res,
                                showDebugWindow: false,
                                freshTable);
                        }
                    }
                    else if (res.code != 400)
                    {
                        // An unrecognized mode only logs and sets the last POS status text; a 400
                        // response skips this as well.
                        LoggerService.Instance.Warning($"Unknown POS printing mode '{currentPosMode}', skipping POS direct print. PosHtmlToImage will handle printing.");
                        System.Diagnostics.Debug.WriteLine($"[POS Printing] Unknown mode: {currentPosMode}, skipping POS");
                        ApiStatus.LastPosPayload = "Unknown POS printing mode, skipping POS direct print. PosHtmlToImage will handle printing.";
                        ApiStatus.LastPosResponse = "Order created successfully. POS printing skipped due to unknown mode.";
                    }
                }
                catch (Exception ex)
                {
                    // A printing or preview error is shown together with the server's message; the
                    // surrounding catch only writes debug output.
                    var msg1 = $"Order thất bại {ex.Message}, {res.message}";
                    TaiQuanNotifyUiSafe("Order thất bại", msg1, MessageType.Error);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[POS Printing] Error: {ex.Message}");
            }
        }
        catch (Exception ex)
        {
            // The error box is suppressed while the app is closing.
            if (!_isAppClosing)
                await MessageBoxHelperCustom.ShowErrorAsync($"Lỗi Update Order: {ex.Message}", "Lỗi");
        }
        finally
        {
            // Runs on every exit, including the 409 return and the null-response return.
            OpenDetailSplitTableQuantityAfterOrderIfNeeded();
            ClearSelectedAndUnCheckAll();
        }
    }

    // ===========================================================================
    // CONFIRM TAIQUAN EDITED AFTER SAVE COMMAND (RELAY)
    // ===========================================================================
    /// <summary>
    /// Close TaiQuan print edited after save modal command
    /// </summary>
    [RelayCommand]
    public void CloseTaiQuanPrintEditedAfterSaveModal()
    {
        // Hides the modal, clears its detail rows, then raises the header again so it reflects the
        // emptied details.
        ShowTaiQuanPrintEditedAfterSaveModal = false;
        taiQuanPrintEditedAfterSaveDetails.Clear();
        RaiseTaiQuanPrintEditedAfterSaveHeader();
    }

    /// <summary>
    /// Confirm TaiQuan print edited after save command
    /// </summary>
    [RelayCommand]
    public async Task ConfirmTaiQuanPrintEditedAfterSaveAsync()
    {
        try
        {
            // The web-ready flag is reset before the option check, so it stays false even when
            // nothing is printed.
            taiQuanPrintEditedAfterSavePrintWebReady = false;
            // At least one option must be selected.
            var options = TaiQuanPrintEditedAfterSaveOptions.Where(x => x.IsSelected).ToList();
            if (options.Count <= 0)
            {
                TaiQuanNotifyUiSafe("Thiếu tùy chọn", "Chọn 1 tùy chọn để in", MessageType.Error);
                return;
            }

            // Only ids above 0 are sent, although any selected option satisfies the check above.
            // For example, selecting ids 0 and 5 sends [5], and selecting only id 0 sends an empty
            // array.
            var optionIds = options.Where(o => o.Id > 0).Select(o => o.Id).ToArray();
            // Neither the print request nor the completion step is awaited, so this catch sees
            // only errors raised before they start.
            _ = RunFireAndForgetAsync(skipRestart: true,
            async () =>
            {
                await _restoOrderService.PrintTemporaryOrder(currentOrder.id, optionIds: optionIds);
            });

            // The completion step starts alongside the print request and gets the same order id
            // and option ids.
            _ = TaiQuanCompleteTaiQuanPrintEditedAfterSaveAsync(currentOrder.id, optionIds);
        }
        catch (Exception ex)
        {
            // Only reports errors raised while the options are read or the two tasks are started.
            TaiQuanNotifyUiSafe("In đơn đã chỉnh sửa", $"Lỗi: {ex.Message}", MessageType.Error);
        }
    }

    /// <summary>
    /// Confirm request print order command
    /// </summary>
    [RelayCommand]
    public async Task ConfirmRequestPrintOrderAsync()
    {
        try
        {
            // A print request needs a positive order id held locally.
            if (currentOrder?.id is null || currentOrder.id <= 0)
            {
                TaiQuanNotifyUiSafe(
                    "Yêu cầu in",
                    "Không có mã đơn hàng trong bộ nhớ cục bộ. "
                    + "Thử làm mới bàn hoặc chọn đơn khác, rồi thử lại.",
                    MessageType.Error);
                return;
            }

            // Collects distinct ids of customers ticked for price check that have an id; a null
            // customer list gives an empty list.
            var selectedPersons = currentTable.customers
                ?.Where(x => x.isCheckingPrices && x.id.HasValue)
                .Select(x => x.id.Value)
                .Distinct()
                .ToList() ?? new();
            // At least one ticked customer with an id is required.
            if (selectedPersons.Count == 0)
            {
                TaiQuanNotifyUiSafe(
                    "Yêu cầu in",
                    "Phải chọn ít nhất một người ăn (dấu +) thì mới gửi yêu cầu in.",
                    MessageType.Error);
                return;
            }

            // Anything but Yes from the timed confirmation cancels.
            var result = await WaitFiveSecondsForConfirm();
            if (result != MessageBoxResult.Yes)
                return;

            // Print-all means every customer was selected. For example, 3 customers with 3 ticked
            // ids gives true, but if one of the 3 has no id, only 2 ids are counted and the result
            // is false.
            var isPrintAll = currentTable.customers.Count == selectedPersons.Count;
            // The dialog closes before the request, so it is already hidden if the request throws.
            IsRequestPrintOrderDialogOpen = false;
            await _restoOrderService.RequestPrintOrder(currentOrder.id, isPrintAll, selectedPersons);

            // Price-check ticks are cleared only after the request succeeds.
            UnCheckPricesCustomer();
        }
        catch (Exception ex)
        {
            // Failures are shown both as a notification and, unless the app is closing, as an
            // error box.
            TaiQuanNotifyUiSafe("Yêu cầu in", $"Lỗi: {ex.Message}", MessageType.Error);
            if (!_isAppClosing)
                await MessageBoxHelperCustom.ShowErrorAsync($"Lỗi Update Order: {ex.Message}", "Lỗi");
        }
    }

    /// <summary>
    /// Cancel request print order command
    /// </summary>
    [RelayCommand]
    public async Task CancelRequestPrintOrderAsync()
    {
        try
        {
            // Cancelling also needs a positive local order id.
            if (currentOrder?.id is null || currentOrder.id <= 0)
            {
                TaiQuanNotifyUiSafe(
                    "Hủy yêu cầu in",
                    "Không có mã đơn hàng trong bộ nhớ cục bộ. "
                    + "Thử làm mới bàn hoặc chọn đơn khác, rồi thử lại.",
                    MessageType.Error);
                return;
            }

            // Anything but Yes from the timed confirmation cancels.
            var result = await WaitFiveSecondsForConfirm();
            if (result != MessageBoxResult.Yes)
                return;

            // The dialog closes before the cancel request is sent.
            IsRequestPrintOrderDialogOpen = false;
            await _restoOrderService.CancelPrintOrder(currentOrder.id);

            // Ticks are cleared only after the cancel succeeds.
            UnCheckPricesCustomer();
        }
        catch (Exception ex)
        {
            // Failures are shown as a notification and, unless the app is closing, as an error
            // box.
            TaiQuanNotifyUiSafe("Hủy yêu cầu in", $"Lỗi: {ex.Message}", MessageType.Error);
            if (!_isAppClosing)
                await MessageBoxHelperCustom.ShowErrorAsync($"Lỗi Update Order: {ex.Message}", "Lỗi");
        }
    }
}
