/*
 * Drives a settings drawer for linking a selected Xanh connector to the signed-in account, and for
 * unlinking it. InitializeAsync reads a feature flag and, when the flag is on, loads connectors
 * from the server and selects the first one, which fills the phone and merchant-name fields.
 * Linking takes two steps: SendOtpAsync posts the phone and connector, keeps the step-1 response
 * and switches to the OTP step, then ConfirmOtpAsync posts the four-digit code. After confirmation
 * or disconnection, the Xanh entry in the shared GlobalCurrentUserState connection map is replaced
 * with an updated copy. The badge properties read that map, so they must be re-notified after each
 * update.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.DrawerViewModels;

/// <summary>
/// Tích hợp đối tác Xanh.
/// </summary>
public partial class XanhSettingsVM : ObservableObject
{
    /// <summary>
    /// Called to leave the drawer; when it is null, leaving is a no-op.
    /// </summary>
    private readonly Action? _navigateBack;

    /// <summary>
    /// Starts true but is overwritten from FeatureState in InitializeAsync before anything loads.
    /// </summary>
    [ObservableProperty]
    private bool allowXanhNgonFeature = true;

    [ObservableProperty]
    private ObservableCollection<MerchantConnector> connectors = new();

    [ObservableProperty]
    private MerchantConnector? selectedConnector;

    /// <summary>
    /// Seeded from the selected connector's login key, and editable by the user before sending the
    /// OTP.
    /// </summary>
    [ObservableProperty]
    private string phoneNumber = string.Empty;

    [ObservableProperty]
    private string merchantNameDisplay = string.Empty;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private bool isSubmitting;

    /// <summary>
    /// Set false only by SendOtpAsync on a blank phone, and set back to true as soon as a non-blank
    /// value is typed.
    /// </summary>
    [ObservableProperty]
    private bool isPhoneNumberValid = true;

    /// <summary>
    /// While true, the exit and back actions return to step 1 instead of leaving the drawer.
    /// </summary>
    [ObservableProperty]
    private bool isOtpStep;

    [ObservableProperty]
    private string otp = string.Empty;

    [ObservableProperty]
    private bool guideExpanded = true;

    /// <summary>
    /// Holds the step-1 response whose connector is posted in step 2; ClearOtpStep resets it to
    /// null.
    /// </summary>
    private XanhConnectStep1Result? _step1Result;

    /// <summary>True khi có chọn quán và tài khoản trong global đã bật Xanh cho connectorId đó.</summary>
    public bool ShowConnectedBadge =>
        SelectedConnector != null && IsXanhConnected(SelectedConnector.connectorId);

    /// <summary>
    /// Exactly one of the two badges is true for any state, e.g. with no selection only this one
    /// shows.
    /// </summary>
    public bool ShowDisconnectedBadge =>
        SelectedConnector == null || !IsXanhConnected(SelectedConnector.connectorId);

    /// <summary>Link guide từ state.</summary>
    public string UserGuideLink => GlobalCurrentUserState.Instance.User_guide_link;

    /// <summary>Raised when «Xem hướng dẫn» asks the View to scroll to the first guide paragraph.</summary>
    public event Action? ScrollToGuideSectionRequested;

    /// <summary>Không có Xanh trong hệ thống (danh sách rỗng).</summary>
    public bool ShowNoConnectorsHint => Connectors.Count == 0;

    /// <summary>Dòng merchant_name dưới dropdown.</summary>
    public bool ShowMerchantNameCaption => !string.IsNullOrWhiteSpace(MerchantNameDisplay);

    /// <summary>
    /// Re-raised from the IsLoading and IsSubmitting change hooks, because it has no backing field
    /// of its own.
    /// </summary>
    public bool CanFormActions => !IsSubmitting && !IsLoading;

    /// <summary>
    /// The trimmed phone captured when step 1 succeeded, so later edits to PhoneNumber do not
    /// change what step 2 sends.
    /// </summary>
    private string _phoneParamForOtp = string.Empty;

    public XanhSettingsVM(Action? navigateBack = null)
    {
        _navigateBack = navigateBack;
    }

    public Task InitializeAsync()
    {
        // When the feature is off, no request is made and the connector list stays empty.
        AllowXanhNgonFeature = FeatureState.Instance.AllowXanhNgonFeature;
        if (AllowXanhNgonFeature)
            return LoadConnectorsAsync();
        return Task.CompletedTask;
    }

    partial void OnConnectorsChanged(ObservableCollection<MerchantConnector> value)
    {
        // This fires only when the whole collection is replaced, as LoadConnectorsAsync does, and
        // not when items are added in place.
        OnPropertyChanged(nameof(ShowNoConnectorsHint));
    }

    partial void OnSelectedConnectorChanged(MerchantConnector? value)
    {
        // Clearing the selection also blanks the phone and caption, so no stale values stay from
        // the previous connector.
        if (value == null)
        {
            PhoneNumber = string.Empty;
            MerchantNameDisplay = string.Empty;
        }
        else
        {
            PhoneNumber = value.connectorLoginKey?.Trim() ?? string.Empty;
            MerchantNameDisplay = value.merchantName?.Trim() ?? string.Empty;
        }

        // The badges depend on the selected connector id, so they are recomputed on every
        // selection change.
        NotifyConnectionDisplay();
    }

    partial void OnPhoneNumberChanged(string value)
    {
        // A blank value leaves the flag unchanged, so an error shown earlier stays until real
        // input arrives.
        if (!string.IsNullOrWhiteSpace(value))
            IsPhoneNumberValid = true;
    }

    partial void OnIsLoadingChanged(bool value) => NotifyFormActions();

    partial void OnIsSubmittingChanged(bool value) => NotifyFormActions();

    private static string Key(MerchantConnector c) => c.connectorId ?? string.Empty;

    private static bool IsXanhConnected(string connectorId)
    {
        // A null or empty id, a missing map, a missing key or a stored false all count as not
        // connected.
        if (string.IsNullOrEmpty(connectorId))
            return false;
        var dict = GlobalCurrentUserState.Instance.Xanh_connected;
        return dict != null && dict.TryGetValue(connectorId, out var v) && v;
    }

    private void NotifyConnectionDisplay()
    {
        OnPropertyChanged(nameof(ShowConnectedBadge));
        OnPropertyChanged(nameof(ShowDisconnectedBadge));
        OnPropertyChanged(nameof(ShowMerchantNameCaption));
    }

    private void NotifyFormActions()
    {
        OnPropertyChanged(nameof(CanFormActions));
    }

    /// <summary>
    /// Returns a new map so the shared one is never mutated in place, e.g. source {a:true} with
    /// ("b", false) gives a new {a:true, b:false}. An empty id returns the shared map itself, which
    /// may be null.
    /// </summary>
    private static Dictionary<string, bool> CloneWithXanhUpdate(string connectorId, bool connected)
    {
        if (string.IsNullOrEmpty(connectorId))
            return GlobalCurrentUserState.Instance.Xanh_connected;
        var source = GlobalCurrentUserState.Instance.Xanh_connected;
        var dict = source != null ? new Dictionary<string, bool>(source) : new Dictionary<string, bool>();
        dict[connectorId] = connected;
        return dict;
    }

    /// <summary>
    /// Builds a separate copy for request bodies, including its own HeadersMap; a null map becomes
    /// an empty one.
    /// </summary>
    private static MerchantConnector CloneForPost(MerchantConnector c) =>
        new()
        {
            connectorId = c.connectorId,
            connectorIdx = c.connectorIdx,
            connectorName = c.connectorName,
            connectorLoginKey = c.connectorLoginKey,
            merchantName = c.merchantName,
            merchantId = c.merchantId,
            merchantTokenKey = c.merchantTokenKey,
            restaurantId = c.restaurantId,
            restaurantUser = c.restaurantUser,
            url = c.url,
            HeadersMap = c.HeadersMap != null
                ? new Dictionary<string, string>(c.HeadersMap)
                : new Dictionary<string, string>(),
        };

    private async Task LoadConnectorsAsync()
    {
        // IsLoading disables the form actions until the finally block runs, even on early return
        // or exception.
        IsLoading = true;
        try
        {
            var token = GlobalCurrentUserState.Instance.User?.JwtToken;
            if (string.IsNullOrEmpty(token))
            {
                // Without a token, no request is sent and the list keeps its previous contents.
                await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.", "Lỗi");
                return;
            }

            var headers = new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + token
            };

            var result =
                await ApiClient.GetAsync<List<MerchantConnector>>(
                    AppConfig.ServerBaseUrl + "/api/partner/v2/xanh_connectors", headers);

            if (result.Success && result.Data != null)
            {
                // Replacing the collection, rather than filling it, triggers OnConnectorsChanged
                // and updates the empty-list hint.
                Connectors = new ObservableCollection<MerchantConnector>(result.Data);
                if (Connectors.Count > 0)
                    SelectedConnector = Connectors[0];
            }
            else
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Không thể kết nối hệ thống để lấy thông tin các quán Xanh cần kết nối.", "Lỗi");
            }
        }
        catch (Exception)
        {
            await MaterialDialogHelper.ShowErrorAsync(
                "Không thể kết nối hệ thống để lấy thông tin các quán Xanh cần kết nối.", "Lỗi");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task OpenUserGuideAsync()
    {
        var url = UserGuideLink;
        if (string.IsNullOrWhiteSpace(url))
            return;
        try
        {
            // UseShellExecute is required for a URL to open in the default browser instead of
            // being started as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Link không hợp lệ hoặc không mở được trình duyệt.
        }
    }

    [RelayCommand]
    private void ShowUserGuideSection()
    {
        // The section is expanded before the event is raised, so the view scrolls to content that
        // is visible.
        GuideExpanded = true;
        ScrollToGuideSectionRequested?.Invoke();
    }

    /// <summary>Expand / thu gọn.</summary>
    [RelayCommand]
    private void ToggleGuideExpanded()
    {
        GuideExpanded = !GuideExpanded;
    }

    [RelayCommand]
    private void Thoat()
    {
        // In the OTP step, exiting means going back to step 1; only step 1 calls the navigation
        // callback.
        if (IsOtpStep)
        {
            BackFromOtp();
            return;
        }

        _navigateBack?.Invoke();
    }

    [RelayCommand]
    private void BackFromOtp() => ClearOtpStep();

    /// <summary>Khi đang bước OTP: quay về bước 1 thay vì thoát hẳn.</summary>
    public bool TryInterceptBackToStep1()
    {
        // Returns true when the back press was handled here, so the view should not navigate away.
        if (!IsOtpStep)
            return false;
        ClearOtpStep();
        return true;
    }

    /// <summary>
    /// Resets every piece of OTP state together, so a later ConfirmOtpAsync cannot reuse an older
    /// step-1 response or phone.
    /// </summary>
    private void ClearOtpStep()
    {
        IsOtpStep = false;
        _step1Result = null;
        _phoneParamForOtp = string.Empty;
        Otp = string.Empty;
    }

    [RelayCommand]
    private void OpenRegisterPage()
    {
        try
        {
            // Opens a fixed registration address in the browser; failures are swallowed like those
            // of the user guide link.
            Process.Start(new ProcessStartInfo("https://account.jalnoro.co/") { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Không mở được trình duyệt (giống UserGuide).
        }
    }

    [RelayCommand]
    private async Task SendOtpAsync()
    {
        // The phone is trimmed before validation and sending, e.g. " 0901 " is sent as "0901".
        var phone = (PhoneNumber ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(phone))
        {
            IsPhoneNumberValid = false;
            await MaterialDialogHelper.ShowErrorAsync("Vui lòng nhập số điện thoại.", "Lỗi");
            return;
        }

        IsPhoneNumberValid = true;

        if (SelectedConnector is null)
        {
            await MaterialDialogHelper.ShowErrorAsync("Bạn phải chọn một quán cần kết nối", "Lỗi");
            return;
        }

        // The payload is built before IsSubmitting is set; a copy of the connector is sent, so
        // later edits to the selection do not affect it.
        var payload = new XanhConnectStep1Dto
        {
            phone_number = phone,
            connector = CloneForPost(SelectedConnector)
        };

        IsSubmitting = true;
        try
        {
            var token = GlobalCurrentUserState.Instance.User?.JwtToken;
            if (string.IsNullOrEmpty(token))
            {
                await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.", "Lỗi");
                return;
            }

            var headers = new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + token
            };

            var result = await ApiClient.PostAsync<XanhConnectStep1Dto, XanhConnectStep1Result>(
                AppConfig.ServerBaseUrl + "/api/partner/v2/connect_xanh_by_connector_step1", payload, headers);

            // A transport failure or empty body shows a generic error; a body with success false
            // shows the login-specific error instead.
            if (!result.Success || result.Data is null)
            {
                await MaterialDialogHelper.ShowErrorAsync("Không thể kết nối với Xanh, xin vui lòng thử lại sau.", "Lỗi");
                return;
            }

            var data = result.Data;
            if (data.success)
            {
                // Only a successful step 1 stores the response and phone and moves to the OTP
                // step; any earlier OTP text is cleared.
                _step1Result = data;
                _phoneParamForOtp = payload.phone_number;
                Otp = string.Empty;
                IsOtpStep = true;
            }
            else
            {
                await MaterialDialogHelper.ShowErrorAsync("Không thể đăng nhập với số điện thoại này, xin vui lòng thử lại.", "Lỗi");
            }
        }
        catch (Exception)
        {
            await MaterialDialogHelper.ShowErrorAsync("Không thể kết nối với Xanh, xin vui lòng thử lại sau.", "Lỗi");
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmOtpAsync()
    {
        // Without a step-1 response there is nothing to confirm, so the view drops back to step 1.
        if (_step1Result is null)
        {
            await MaterialDialogHelper.ShowErrorAsync("Phiên hết hạn, vui lòng thử lại từ đầu.", "Lỗi");
            IsOtpStep = false;
            return;
        }

        var normalized = (Otp ?? string.Empty).Trim();
        // The trimmed code must be exactly four characters matching \d, e.g. " 1234 " passes while
        // "123" or "12a4" are rejected before any request.
        if (normalized.Length != 4 || !Regex.IsMatch(normalized, "^\\d{4}$"))
        {
            await MaterialDialogHelper.ShowErrorAsync("OTP chưa đúng", "Lỗi");
            return;
        }

        var payload = new XanhConnectStep2Dto
        {
            phone = _phoneParamForOtp,
            otp = normalized,
            connector = CloneForPost(_step1Result.connector)
        };

        IsSubmitting = true;
        try
        {
            var token = GlobalCurrentUserState.Instance.User?.JwtToken;
            if (string.IsNullOrEmpty(token))
            {
                await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.", "Lỗi");
                return;
            }

            var headers = new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + token
            };

            var result = await ApiClient.PostAsync<XanhConnectStep2Dto, MerchantConnectResult>(
                AppConfig.ServerBaseUrl + "/api/partner/v2/connect_xanh_by_connector_step2", payload, headers);

            if (!result.Success || result.Data is null)
            {
                await MaterialDialogHelper.ShowErrorAsync("Không thể kết nối với Xanh, xin vui lòng thử lại sau.", "Lỗi");
                return;
            }

            var parsed = result.Data;
            // Server có thể ghi partner_connections xong rồi mới trả false — vẫn cần cập nhật cache local cho đúng quán.
            var connectorId = payload.connector.connectorId;
            // Without an id there is no key to update, so the method stops here and leaves the OTP
            // step open.
            if (string.IsNullOrEmpty(connectorId))
                return;

            var g = GlobalCurrentUserState.Instance;
            // The other platforms' maps are passed back unchanged; only the Xanh map, the seventh
            // argument, is replaced with the updated copy.
            g.UpdateAllMerchantConnections(
                g.Grab_connected,
                g.Spf_connected,
                g.Kdelivery_connected,
                g.Baemin_connected,
                g.Gojek_connected,
                g.Befood_connected,
                CloneWithXanhUpdate(connectorId, parsed.connected),
                g.Shopee_connected);
            // The badges read the global map, so they must be re-raised after it is replaced.
            NotifyConnectionDisplay();

            if (parsed.connected)
            {
                // On success, the OTP state is cleared before leaving so the drawer does not
                // reopen in the OTP step.
                ClearOtpStep();
                _navigateBack?.Invoke();
            }
            else
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Không thể xác nhận OTP bạn cung cấp, vui lòng thử lại.",
                    "Lỗi");
            }
        }
        catch (Exception)
        {
            await MaterialDialogHelper.ShowErrorAsync("Không thể kết nối với Xanh, xin vui lòng thử lại sau.", "Lỗi");
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmDisconnectAsync()
    {
        if (SelectedConnector is null)
        {
            await MaterialDialogHelper.ShowErrorAsync("Bạn phải chọn một quán cần kết nối", "Lỗi");
            return;
        }

        var go = await MaterialDialogHelper.ShowConfirmYesNoAsync(
            "Bạn có chắc muốn ngắt kết nối với Xanh Merchant?",
            "Xác nhận",
            "Đồng ý",
            "Không");
        // Anything other than an explicit yes cancels without a request.
        if (go != true)
            return;

        // The body is copied once after confirmation, and its id is the one later cleared in the
        // shared map.
        var postBody = CloneForPost(SelectedConnector);
        IsSubmitting = true;
        try
        {
            var token = GlobalCurrentUserState.Instance.User?.JwtToken;
            if (string.IsNullOrEmpty(token))
            {
                await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.", "Lỗi");
                return;
            }

            var headers = new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + token
            };

            var result = await ApiClient.PostAsync<MerchantConnector, bool>(
                AppConfig.ServerBaseUrl + "/api/partner/v2/disconnect_xanh_by_connector",
                postBody,
                headers);

            // Success requires both a completed request and a true result from the server.
            if (result.Success && result.Data)
            {
                var id = postBody.connectorId;
                if (!string.IsNullOrEmpty(id))
                {
                    var g = GlobalCurrentUserState.Instance;
                    g.UpdateAllMerchantConnections(
                        g.Grab_connected,
                        g.Spf_connected,
                        g.Kdelivery_connected,
                        g.Baemin_connected,
                        g.Gojek_connected,
                        g.Befood_connected,
                        CloneWithXanhUpdate(id, false),
                        g.Shopee_connected);
                }

                // Navigation happens even when the id is empty and the shared map was not updated.
                _navigateBack?.Invoke();
            }
            else
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Không thể ngắt kết nối với Xanh Merchant, xin vui lòng thử lại sau.",
                    "Lỗi");
            }
        }
        catch (Exception)
        {
            await MaterialDialogHelper.ShowErrorAsync(
                "Không thể ngắt kết nối với Xanh Merchant, xin vui lòng thử lại sau.",
                "Lỗi");
        }
        finally
        {
            IsSubmitting = false;
        }
    }
}
