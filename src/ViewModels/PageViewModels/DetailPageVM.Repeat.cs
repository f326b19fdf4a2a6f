using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Ralvelia.Helper;
using Ralvelia.Helper.Language;
using Ralvelia.Config;
using Ralvelia.Logger;
using Ralvelia.Models;
using Ralvelia.Models.Constants;
using Ralvelia.Models.DTO.Request;
using Ralvelia.Models.DTO.Response;
using Ralvelia.Models.Enum;
using Ralvelia.Navigation;
using Ralvelia.Security;
using Ralvelia.Services;
using Ralvelia.Services.Printer;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using QRCoder;
using SystemProcess = System.Diagnostics.Process;

namespace Ralvelia.ViewModels.PageViewModels;

/// <summary>
/// View model for the Detail page.
/// </summary>
public partial class DetailPageVM : ObservableObject
{
    // ------------------------------
    // Loading & Show State
    // ------------------------------

    [RelayCommand]
    private void ToggleLoyaltyQrExpanded()
    {
        IsLoyaltyQrExpanded = !IsLoyaltyQrExpanded;
    }

    [RelayCommand]
    private void OpenLoyaltyQrLink()
    {
        if (MerchantOrderObj?.OrderLoyaltyQrAndLink == null || string.IsNullOrWhiteSpace(MerchantOrderObj.OrderLoyaltyQrAndLink.Value)) return;
        try { SystemProcess.Start(new System.Diagnostics.ProcessStartInfo { FileName = MerchantOrderObj.OrderLoyaltyQrAndLink.Value, UseShellExecute = true }); }
        catch (Exception ex) { Logs.Error($"[MQTT SNACKBAR] OpenLoyaltyQrLink: {ex.Message}"); }
    }

    /// <summary>
    /// Prints the QR PNG at store-paper layout (60/80mm across print modal + QR print sites).
    /// Same template as feedback QR for consistent retail stickers / receipt ends.
    /// </summary>
    [RelayCommand]
    private async Task PrintLoyaltyQr()
    {
        // The IsPrintingQRCode flag is shared with PrintFeedbackQr. While either QR print is
        // running, a second press of either command returns here without queuing another print
        // job.
        if (IsPrintingQRCode) return;
        try
        {
            var loyaltyLink = MerchantOrderObj?.OrderLoyaltyQrAndLink;
            // The loyalty link's own QR image is used first. If it is missing or blank, the
            // order's QrStoreUrl is used instead. Either value may still be null at this point.
            string? rawPngUrl =
                loyaltyLink != null
                && !string.IsNullOrWhiteSpace(loyaltyLink.QrCode)
                    ? loyaltyLink.QrCode
                    : (MerchantOrderObj?.QrStoreUrl);
            var trimmed = rawPngUrl?.Trim();
            // A non-blank URL is trimmed and passed through the R2 slash repair. If the repair
            // returns null, the trimmed text is kept, so a URL the helper cannot handle still gets
            // printed as is. If no URL exists at all, the source falls back to a retail feedback
            // payload built from the feedback link, and then to a merchant-name URL.
            var pngSrc = !string.IsNullOrWhiteSpace(trimmed)
                ? (QrHelper.RepairCloudflareR2ProtocolSlashes(trimmed) ?? trimmed)
                : (QrHelper.BuildRetailStoreFeedbackQrPayload(
                        MerchantOrderObj?.OrderFeedbackQrAndLink?.Value,
                        MerchantOrderObj?.MerchantUniqueName) ??
                    QrHelper.BuildGalviVoFeedbackUrl(MerchantOrderObj?.MerchantUniqueName));
            // Both fallback builders can return null, for example when the order has no merchant
            // unique name. The snackbar then tells the user there is no QR to print.
            if (string.IsNullOrWhiteSpace(pngSrc))
            {
                NotificationHelper.ShowSnackbar(Strings.NoRetailStoreFeedbackQr);
                return;
            }
            // The flag is raised only after every early return. Those returns therefore never
            // leave the print buttons stuck in the busy state.
            IsPrintingQRCode = true;
            try
            {
                var png = await ImageHelper.CreateStorePaperQrPngForPrintAsync(pngSrc);
                // The second tuple element is discarded. Only the printed and skipped counts, plus
                // the names of the skipped printers, drive the message.
                var (printedCount, _, skippedCount, skippedNames) = await _printerService.PrintImageToAllPrintersAsync(png);

                // Three outcomes are possible. At least one printer printed (skipped printers are
                // listed as out of paper), every printer skipped, or no printers at all. For
                // example, with 2 printed and 1 skipped, the snackbar shows the count of 2 and
                // names the skipped printer.
                if (printedCount > 0)
                {
                    var resultMessage = $"Đã in QR cảm ơn lên {printedCount} máy in.";
                    if (skippedCount > 0)
                        resultMessage += $"\nMáy in bỏ qua (không có giấy): {string.Join(", ", skippedNames)}";
                    NotificationHelper.ShowSnackbar(resultMessage, printedCount, skippedCount);
                    return;
                }

                if (skippedCount > 0)
                {
                    NotificationHelper.ShowSnackbar($"Đã hết giấy trên tất cả máy in. Máy in bỏ qua: {string.Join(", ", skippedNames)}");
                    return;
                }

                NotificationHelper.ShowSnackbar(Strings.ErrorNoPrintersFound);
            }
            finally
            {
                IsPrintingQRCode = false;
            }
        }
        catch (Exception ex)
        {
            // The inner finally has already cleared the flag for failures that happen during
            // printing. This line also covers exceptions thrown before the inner try, such as a
            // failure inside the QrHelper builders.
            IsPrintingQRCode = false;
            Logs.Error($"PrintLoyaltyQrPng: {ex.Message}");
            NotificationHelper.ShowSnackbar(Strings.ErrorOccurred + ex.Message);
        }
    }

    [RelayCommand]
    private void ToggleInvoiceQrExpanded()
    {
        IsInvoiceQrExpanded = !IsInvoiceQrExpanded;
    }

    [RelayCommand]
    private void ToggleFeedbackExpanded()
    {
        IsFeedbackExpanded = !IsFeedbackExpanded;
    }

    [RelayCommand]
    private void OpenFeedbackQrLink()
    {
        try
        {
            // A non-blank feedback link is opened first. Only when it is missing is the
            // merchant-name URL tried.
            var link = MerchantOrderObj?.OrderFeedbackQrAndLink?.Value;
            if (!string.IsNullOrWhiteSpace(link))
            {
                SystemProcess.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = link.Trim(),
                    UseShellExecute = true
                });
                return;
            }

            var merchantFallback = QrHelper.BuildGalviVoFeedbackUrl(MerchantOrderObj?.MerchantUniqueName);
            // A null result means no fallback URL could be built from the merchant unique name, so
            // the user is told there is no feedback QR.
            if (merchantFallback == null)
            {
                NotificationHelper.ShowSnackbar(Strings.NoRetailStoreFeedbackQr);
                return;
            }

            SystemProcess.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = merchantFallback,
                UseShellExecute = true
            });
        }
        catch
        {
            // ignore (PC browser failure)
        }
    }

    [RelayCommand]
    private async Task PrintFeedbackQr()
    {
        // This uses the same shared guard as PrintLoyaltyQr. Only one QR print of either kind runs
        // at a time.
        if (IsPrintingQRCode) return;
        try
        {
            // Prefer the product feedback QR image whenever OrderFeedbackQrAndLink.Value is set.
            // QrStoreUrl is for other retail layouts — do not substitute the merchant redirect PNG here.
            var feedbackLink = MerchantOrderObj?.OrderFeedbackQrAndLink;
            // The feedback QR image is printed only when the feedback link Value is non-blank. If
            // Value is blank, a QrCode on the same link is ignored and the result is null. When
            // Value is set but QrCode is blank, the link URL itself becomes the PNG source.
            var preferredFeedbackImageUrl = feedbackLink != null && !string.IsNullOrWhiteSpace(feedbackLink.Value)
                ? (string.IsNullOrWhiteSpace(feedbackLink.QrCode) ? feedbackLink.Value : feedbackLink.QrCode)
                : null;

            string? pngSrc = preferredFeedbackImageUrl;

            // The repair runs even when pngSrc is null. The null-coalesce keeps the original value
            // whenever the helper returns null, and the blank check below catches the null case.
            pngSrc = (QrHelper.RepairCloudflareR2ProtocolSlashes(pngSrc) ?? pngSrc);

            // Unlike the loyalty print, there is no fallback to QrStoreUrl or a merchant-built URL
            // here. A missing feedback link always ends in the snackbar.
            if (string.IsNullOrWhiteSpace(pngSrc))
            {
                NotificationHelper.ShowSnackbar(Strings.NoRetailStoreFeedbackQr);
                return;
            }

            IsPrintingQRCode = true;
            try
            {
                // Regenerate store-paper PNG at print time — editor-loaded bitmaps can drop rounded corners in WriteableBitmap IndexedData.
                var png = await ImageHelper.CreateStorePaperQrPngForPrintAsync(pngSrc);
                var (printedCount, _, skippedCount, skippedNames) = await _printerService.PrintImageToAllPrintersAsync(png);

                if (printedCount > 0)
                {
                    var resultMessage = $"Đã in QR feedback lên {printedCount} máy in.";
                    if (skippedCount > 0)
                    {
                        resultMessage += $"\nMáy in bỏ qua (không có giấy): {string.Join(", ", skippedNames)}";
                    }
                    NotificationHelper.ShowSnackbar(resultMessage, printedCount, skippedCount);
                    return;
                }

                if (skippedCount > 0)
                {
                    NotificationHelper.ShowSnackbar($"Đã hết giấy trên tất cả máy in. Máy in bỏ qua: {string.Join(", ", skippedNames)}");
                    return;
                }

                NotificationHelper.ShowSnackbar(Strings.ErrorNoPrintersFound);
            }
            finally
            {
                IsPrintingQRCode = false;
            }
        }
        catch (Exception ex)
        {
            // This catches exceptions raised outside the inner try block. Clearing the flag again
            // is harmless because the inner finally may already have reset it.
            IsPrintingQRCode = false;
            Logs.Error($"PrintFeedbackQrPng: {ex.Message}");
            NotificationHelper.ShowSnackbar(Strings.ErrorOccurred + ex.Message);
        }
    }

    [RelayCommand]
    private void OpenInvoiceQrLink()
    {
        // The link is opened only when the invoice exists and has a view URL. Otherwise the
        // command does nothing and shows no message.
        if (MerchantOrderObj?.ElectronicInvoice == null || string.IsNullOrWhiteSpace(MerchantOrderObj.ElectronicInvoice.InvoiceViewUrl)) return;
        try { SystemProcess.Start(new System.Diagnostics.ProcessStartInfo { FileName = MerchantOrderObj.ElectronicInvoice.InvoiceViewUrl, UseShellExecute = true }); }
        catch { /* ignore on browser failure */ }
    }

    [RelayCommand]
    private void NavigateDriverReview() => _ = NavigateDriverReviewAsync();

    private async Task NavigateDriverReviewAsync()
    {
        try
        {
            var userData = AppSettingsModel.Instance.UserDataObject;
            if (userData == null)
            {
                NotificationHelper.ShowSnackbar("Không tìm thấy thông tin người dùng!");
                return;
            }

            // Login2 and OtpKey2 fall back to empty strings, so the encryption and token calls
            // always receive non-null input. The same pair of values is sent as performerId and
            // tokenEncrypted in the other performer requests.
            string login2 = EncryptionHelper.Encrypt(userData.Login2 ?? "");
            string otpToken2 = EncryptionHelper.GenerateOtpToken(userData.Login2 ?? "", userData.OtpKey2 ?? "");

            // The same environment key, "typeReviewDriverOrCustomer", feeds both the driver and
            // the customer review URLs. Only the first argument, "driver" or "customer", tells
            // them apart.
            string platformType = AppEnvironment.Select("typeReviewDriverOrCustomer");
            string platformReviewUrl = ReviewNavigationHelper.BuildPlatformReviewUrl(
                "driver",
                MerchantOrderObj?.OrderCardUuid,
                MerchantOrderObj?.MerchantOrderUniqueName,
                login2,
                otpToken2,
                platformType
            );

            var popup = new Views.Components.Popup.ReviewPlatformWebViewPopup(platformReviewUrl, "Bình luận tài xế");
            var mainWindow = System.Windows.Application.Current.MainWindow;
            // The main window is minimised while the modal web view is open. It is then restored
            // and activated after ShowDialog returns. The null checks let the popup still open
            // without an owner when there is no main window.
            if (mainWindow != null)
            {
                popup.Owner = mainWindow;
                mainWindow.WindowState = System.Windows.WindowState.Minimized;
            }
            // ShowDialog blocks until the popup closes, so the restore below runs only after the
            // user dismisses it.
            popup.ShowDialog();
            if (mainWindow != null)
            {
                mainWindow.WindowState = System.Windows.WindowState.Normal;
                mainWindow.Activate();
            }
        }
        catch (Exception ex)
        {
            Logs.Error($"NavigateDriverReview: {ex.Message}");
            NotificationHelper.ShowSnackbar($"Lỗi mở trang đánh giá tài xế: {ex.Message}");
        }
    }

    [RelayCommand]
    private void NavigateCustomerReview() => _ = NavigateCustomerReviewAsync();

    private async Task NavigateCustomerReviewAsync()
    {
        try
        {
            var userData = AppSettingsModel.Instance.UserDataObject;
            if (userData == null)
            {
                NotificationHelper.ShowSnackbar("Không tìm thấy thông tin người dùng!");
                return;
            }

            string login2 = EncryptionHelper.Encrypt(userData.Login2 ?? "");
            string otpToken2 = EncryptionHelper.GenerateOtpToken(userData.Login2 ?? "", userData.OtpKey2 ?? "");

            string platformType = AppEnvironment.Select("typeReviewDriverOrCustomer");
            string platformReviewUrl = ReviewNavigationHelper.BuildPlatformReviewUrl(
                "customer",
                MerchantOrderObj?.OrderCardUuid,
                MerchantOrderObj?.MerchantOrderUniqueName,
                login2,
                otpToken2,
                platformType
            );

            var popup = new Views.Components.Popup.ReviewPlatformWebViewPopup(platformReviewUrl, "Bình luận khách hàng");
            var mainWindow = System.Windows.Application.Current.MainWindow;
            if (mainWindow != null)
            {
                popup.Owner = mainWindow;
                mainWindow.WindowState = System.Windows.WindowState.Minimized;
            }
            popup.ShowDialog();
            if (mainWindow != null)
            {
                mainWindow.WindowState = System.Windows.WindowState.Normal;
                mainWindow.Activate();
            }
        }
        catch (Exception ex)
        {
            Logs.Error($"NavigateCustomerReview: {ex.Message}");
            NotificationHelper.ShowSnackbar($"Lỗi mở trang đánh giá khách hàng: {ex.Message}");
        }
    }

    [RelayCommand]
    private void NavigateInvoiceInfo() => _ = NavigateInvoiceInfoAsync();

    private async Task NavigateInvoiceInfoAsync()
    {
        await ShowInvoiceInfoModalAsync();
    }

    private async Task ShowInvoiceInfoModalAsync()
    {
        try
        {
            IsInvoiceInfoModalVisible = true;
            Logs.Debug("ShowInvoiceInfoModalAsync: IsInvoiceInfoModalVisible set to true");
        }
        catch (Exception ex)
        {
            Logs.Error($"ShowInvoiceInfoModalAsync: {ex.Message}");
            NotificationHelper.ShowSnackbar($"Lỗi mở thông tin hóa đơn: {ex.Message}");
        }
    }

    [RelayCommand]
    private void CloseInvoiceInfoModal()
    {
        IsInvoiceInfoModalVisible = false;
    }

    [RelayCommand]
    private void OpenInvoiceViewerUrl()
    {
        try
        {
            var invoice = MerchantOrderObj?.ElectronicInvoice;
            if (invoice == null)
            {
                NotificationHelper.ShowSnackbar("Không có thông tin hóa đơn!");
                return;
            }

            // Nếu tự phát hành hóa đơn thì không cần API xử lý thông tin phát hành hóa đơn
            if (invoice.IsInvoiceAutoSigned)
            {
                NotificationHelper.ShowSnackbar("Tự phát hành hóa đơn không cần API xử lý thông tin");
                return;
            }

            // Ưu tiên InvoiceViewUrlCorrection nếu có, fallback về InvoiceViewUrl
            var urlToUse = !string.IsNullOrWhiteSpace(invoice.InvoiceViewUrlCorrection) 
                ? invoice.InvoiceViewUrlCorrection 
                : invoice.InvoiceViewUrl;

            if (string.IsNullOrWhiteSpace(urlToUse))
            {
                NotificationHelper.ShowSnackbar("Không có URL API hợp lệ!");
                return;
            }

            // Mở URL API trong PC (browser)
            SystemProcess.Start(new ProcessStartInfo { FileName = urlToUse, UseShellExecute = true });
            // The modal closes only after the browser launch returns without throwing. If the
            // launch fails, the catch runs and the modal stays visible.
            IsInvoiceInfoModalVisible = false;
        }
        catch (Exception ex)
        {
            Logs.Error($"OpenInvoiceViewerUrl: {ex.Message}");
            NotificationHelper.ShowSnackbar($"Lỗi mở trang hóa đơn: {ex.Message}");
        }
    }

    [RelayCommand]
    private void NavigateCustomerAnalysis() => _ = NavigateCustomerAnalysisAsync();

    private async Task NavigateCustomerAnalysisAsync()
    {
        try
        {
            // The customer's logging reference is the lookup key. Without it, no review summary
            // request is sent.
            string customerRef = MerchantOrderObj?.CustomerBasicInfo?.CustomerLoggingReference ?? "";
            if (string.IsNullOrWhiteSpace(customerRef))
            {
                NotificationHelper.ShowSnackbar("Không tìm thấy thông tin khách hàng!");
                return;
            }

            var userData = AppSettingsModel.Instance.UserDataObject;
            if (userData == null)
            {
                NotificationHelper.ShowSnackbar("Không tìm thấy thông tin người dùng!");
                return;
            }

            string login2 = EncryptionHelper.Encrypt(userData.Login2 ?? "");
            string otpToken2 = EncryptionHelper.GenerateOtpToken(userData.Login2 ?? "", userData.OtpKey2 ?? "");

            var performerInfo = new Dictionary<string, object?>
            {
                { "performerId", login2 },
                { "tokenEncrypted", otpToken2 }
            };
            var request = new ReviewSummaryRequest
            {
                ReferenceId = customerRef,
                IdType = "customer",
                PerformerInfo = performerInfo
            };

            // A failed response shows the server message if there is one, or a generic text
            // otherwise, and no popup opens.
            var response = await _orderService.GetReviewSummaryAsync(request);
            if (!response.IsSuccess)
            {
                NotificationHelper.ShowSnackbar(response.Message ?? "Có lỗi xảy ra khi kiểm tra dữ liệu review!");
                return;
            }

            var reviewCount = response.Data?.Result?.ReviewCount ?? 0;
            var reviewSummaries = response.Data?.Result?.ReviewSummaries;

            // Nếu reviewCount = 0 hoặc reviewSummaries null/empty thì hiển thị thông báo
            bool noDataFound = reviewCount == 0 ||
                               reviewSummaries == null ||
                               reviewSummaries.Count == 0;

            if (noDataFound)
            {
                NotificationHelper.ShowSnackbar("Không tìm thấy dữ liệu lưu trữ khách hàng");
                return;
            }

            // Hiển thị popup phân tích khách hàng
            var popup = new Views.Components.Popup.ReviewAnalysisPopup(reviewSummaries ?? new List<ReviewSummaryItem>());
            var mainWindow = System.Windows.Application.Current.MainWindow;
            if (mainWindow != null)
            {
                popup.Owner = mainWindow;
                mainWindow.WindowState = System.Windows.WindowState.Minimized;
            }
            popup.ShowDialog();
            if (mainWindow != null)
            {
                mainWindow.WindowState = System.Windows.WindowState.Normal;
                mainWindow.Activate();
            }
        }
        catch (Exception ex)
        {
            Logs.Error($"NavigateCustomerAnalysis: {ex.Message}");
            NotificationHelper.ShowSnackbar($"Lỗi kiểm tra review khách hàng: {ex.Message}");
        }
    }

    #region Grab Timer Opt Adjust

    [RelayCommand]
    private void GrabOptDecrease() => UpdateGrabOptButtons(GrabOptDisplayTotalSeconds - 1);

    [RelayCommand]
    private void GrabOptIncrease() => UpdateGrabOptButtons(GrabOptDisplayTotalSeconds + 1);

    [RelayCommand]
    private async Task ConfirmGrabAdjustOpt() => await ConfirmOrderOptAvailableTimeAsync();

    #endregion

    // ------------------------------
    // Action Buttons
    // ------------------------------

    [RelayCommand]
    private void OpenWebLink(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;
        try
        {
            var text = url.Trim();
            if (
                !text.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !text.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            )
            {
                if (text.Contains('.', StringComparison.Ordinal)
                    && !text.Contains(' ', StringComparison.Ordinal))
                    text = $"https://{text}";
                else
                    return;
            }

            SystemProcess.Start(
                new ProcessStartInfo
                {
                    FileName = text,
                    UseShellExecute = true
                }
            );
        }
        catch
        {
            // ignore PC browser failure
        }
    }

    [RelayCommand]
    private void OpenGrabSupportLink() =>
        OpenWebLink(MerchantOrderObj?.DeliveryExternal?.GrabDeliveryOption?.SupportLink);

    [RelayCommand]
    private async Task CancelDeliveryPartner()
    {
        if (MerchantOrderObj == null)
        {
            NotificationHelper.ShowSnackbar("Không có thông tin đơn hàng để hủy hướng dẫn!");
            return;
        }

        // This blocks a second cancel request while one is still in flight.
        if (IsCancelingDeliveryPartner)
            return;

        // Credentials come from UserCredentialsStore here, not from AppSettingsModel as in the
        // review commands.
        if (!UserCredentialsStore.TryGet(out var userData) || userData == null)
        {
            NotificationHelper.ShowSnackbar("Không có thông tin đăng nhập!");
            return;
        }

        string deliveryItemUuid = MerchantOrderObj.DeliveryItemUuid ?? "";
        // The delivery item UUID is required by the cancel request, so an order without one is
        // never sent.
        if (string.IsNullOrWhiteSpace(deliveryItemUuid))
        {
            NotificationHelper.ShowSnackbar("Không có mã hướng dẫn đối tác để hủy!");
            return;
        }

        try
        {
            // The busy flag is set inside the try block. The finally clears it after either the
            // success path or the failure path.
            IsCancelingDeliveryPartner = true;

            string login2 = EncryptionHelper.Encrypt(userData.Login2 ?? "");
            string otpToken2 = EncryptionHelper.GenerateOtpToken(userData.Login2 ?? "", userData.OtpKey2 ?? "");

            var request = new Models.DTO.Request.OrderDeliveryExternalGrabCancelUpdateRequest
            {
                MerchantOrderCardUuid = MerchantOrderObj.OrderCardUuid ?? "",
                DeliveryItemUuid = deliveryItemUuid,
                PerformerInfo = new Dictionary<string, object?>
                {
                    { "performerId", login2 },
                    { "tokenEncrypted", otpToken2 }
                }
            };

            var response = await _orderService.CancelOrderDeliveryPartnerUpdateAsync(request);
            if (response.IsSuccess)
            {
                NotificationHelper.ShowSnackbar(
                    !string.IsNullOrWhiteSpace(response.Message)
                        ? response.Message
                        : "Hủy hướng dẫn đối tác thành công!",
                    durationSeconds: 2);
                // The order is reloaded only after a successful cancel, so the delivery state
                // shown on screen reflects the server. The snackbar stays up for 2 seconds.
                await LoadMerchantOrderObjAsync();
            }
            else
            {
                // A failed cancel keeps the current order data and shows the server message, or a
                // default text if there is none.
                NotificationHelper.ShowSnackbar(response.Message ?? "Hủy hướng dẫn đối tác thất bại!");
            }
        }
        catch (Exception ex)
        {
            Logs.Error($"CancelDeliveryPartner: {ex.Message}");
            NotificationHelper.ShowSnackbar("Lỗi hủy hướng dẫn đối tác: " + ex.Message);
        }
        finally
        {
            IsCancelingDeliveryPartner = false;
        }
    }
}
