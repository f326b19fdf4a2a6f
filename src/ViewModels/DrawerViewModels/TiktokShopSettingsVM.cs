/*
 * Drives the TikTok Shop connection screen. It loads the user's TikTok connectors from the server,
 * keeps one selected, and exposes derived flags that the view binds to. Connecting posts an
 * initiate request, shows the returned auth URL as a QR image with a countdown, and then polls the
 * connector list until the selected connector reports connected or the countdown reaches zero.
 * Disconnecting posts the connector back and reloads the list. Every server call needs a bearer
 * header built from the global user's JWT, and the two polling timers are shared state that
 * several paths tear down through StopPolling.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;

namespace Ralvelia.ViewModels.DrawerViewModels;

/// <summary>
/// ViewModel cho trang Thiết lập kết nối TikTok Shop.
/// 
/// Trang thiết lập kết nối TikTok: bộ chọn shop theo catalog connector v2, empty/loading/error, guide
/// link, khối trạng thái «Đang kết nối» + cảnh báo ủy quyền lại, QR dialog + link auth + polling +
/// ngắt kết nối.
/// </summary>
public partial class TiktokShopSettingsVM : ObservableObject
{
    /// <summary>
    /// Seconds between polls while waiting for authorization. Each tick refetches the whole
    /// connector list, not a single status.
    /// </summary>
    private const int POLL_INTERVAL_SECONDS = 3;
    /// <summary>TTL mặc định FE tính đếm ngược khi BE không trả TTL.</summary>
    private const int DEFAULT_CONNECT_TTL_SECONDS = 600;
    /// <summary>
    /// Invoked by Thoat after polling stops. When null, exiting only stops polling.
    /// </summary>
    private readonly Action? _navigateBack;

    /// <summary>
    /// Copied from FeatureState in InitializeAsync. When false, no connectors are loaded.
    /// </summary>
    [ObservableProperty]
    private bool allowTiktokShopFeature = true;

    /// <summary>
    /// ApplyConnectors replaces this collection instead of mutating it, so the generated change
    /// hook fires and ShowNoConnectorsHint is re-raised. Adding items in place would not refresh
    /// that hint.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<MerchantConnector> connectors = [];

    /// <summary>
    /// Moving the selection to a different connectorId stops any running poll before the value is
    /// assigned.
    /// </summary>
    [ObservableProperty]
    private MerchantConnector? selectedConnector;

    [ObservableProperty]
    private bool isLoading = false;

    [ObservableProperty]
    private bool isSubmitting = false;

    [ObservableProperty]
    private bool guideExpanded = true;

    [ObservableProperty]
    private bool isInitiating = false;

    [ObservableProperty]
    private bool qrDialogVisible = false;

    /// <summary>
    /// Holds auth_url and ttl for the current connect session. Setting it regenerates QrCodeImage,
    /// and setting it to null clears the image.
    /// </summary>
    [ObservableProperty]
    private TiktokShopConnectInitiateResult? initiateData;

    [ObservableProperty]
    private BitmapImage? qrCodeImage;

    [ObservableProperty]
    private bool isPolling = false;

    [ObservableProperty]
    private string pollingStatus = string.Empty;

    /// <summary>
    /// Seconds left on the QR code, decremented once a second by the TTL timer. QrValid, TtlDisplay
    /// and ShowAuthLinkActions are re-raised whenever it changes.
    /// </summary>
    [ObservableProperty]
    private int ttlRemaining = 0;

    [ObservableProperty]
    private bool successVisible = false;

    /// <summary>
    /// Created in StartPolling and nulled in StopPolling, always together with _ttlTimer.
    /// </summary>
    private DispatcherTimer? _pollTimer;
    private DispatcherTimer? _ttlTimer;
    /// <summary>
    /// Re-entry guard for CheckConnectedAsync. Timer ticks and app activation can overlap with a
    /// request still in flight, so a second check returns at once.
    /// </summary>
    private bool _isPollChecking;

    /// <summary>
    /// Connection state comes only from additionalInfo.connected. A null connector or missing info
    /// counts as not connected.
    /// </summary>
    public bool IsConnected => IsConnectorConnected(SelectedConnector);

    public string ConnectedMerchantName => SelectedConnector?.merchantName ?? string.Empty;

    public bool ShowConnectedMerchantName => !string.IsNullOrWhiteSpace(ConnectedMerchantName);

    public bool ShowReauthorizeWarning =>
        IsConnected && SelectedConnector?.additionalInfo?.reauthorizeRequired == true;

    public bool ShowConnectButton => !IsConnected;

    /// <summary>
    /// This does not depend on IsConnected. It is re-raised both from NotifyConnectionDisplay and
    /// when IsInitiating changes.
    /// </summary>
    public bool CanConnect => !IsInitiating && SelectedConnector is not null;

    public bool QrValid => TtlRemaining > 0;

    public bool ShowAuthLinkActions =>
        QrValid && !string.IsNullOrEmpty(InitiateData?.auth_url);

    /// <summary>
    /// Minutes and zero-padded seconds, e.g. 125 → "2:05". Zero or less gives an empty string so
    /// nothing is shown.
    /// </summary>
    public string TtlDisplay => TtlRemaining <= 0
        ? string.Empty
        : $"{TtlRemaining / 60}:{(TtlRemaining % 60):D2}";

    public string UserGuideLink =>
        GlobalCurrentUserState.Instance.User_guide_link;

    /// <summary>
    /// These computed properties raise no change on their own. Each is re-raised by the partial
    /// hook of the field it reads.
    /// </summary>
    public bool ShowNoConnectorsHint => Connectors.Count == 0;

    public bool CanFormActions => !IsSubmitting && !IsLoading;

    /// <summary>
    /// Raised by ShowUserGuideSection so the view can scroll, since the view model holds no
    /// reference to the view.
    /// </summary>
    public event Action? ScrollToGuideSectionRequested;

    public TiktokShopSettingsVM(Action? navigateBack = null)
    {
        _navigateBack = navigateBack;
    }

    /// <summary>
    /// Reloads the list and tries to keep the previously selected connector by id. When the feature
    /// is disabled it returns a completed task and leaves the list untouched.
    /// </summary>
    public Task InitializeAsync()
    {
        AllowTiktokShopFeature = FeatureState.Instance.AllowTiktokShopFeature;
        return AllowTiktokShopFeature
            ? LoadConnectorsAsync(SelectedConnector?.connectorId)
            : Task.CompletedTask;
    }

    partial void OnConnectorsChanged(ObservableCollection<MerchantConnector> value)
    {
        OnPropertyChanged(nameof(ShowNoConnectorsHint));
    }

    /// <summary>
    /// Runs before assignment, so SelectedConnector still holds the old value. The comparison is by
    /// connectorId, so reselecting the same id after a reload does not stop an active poll.
    /// </summary>
    partial void OnSelectedConnectorChanging(MerchantConnector? value)
    {
        if (value?.connectorId != SelectedConnector?.connectorId)
            StopPolling();
    }

    partial void OnSelectedConnectorChanged(MerchantConnector? value)
    {
        NotifyConnectionDisplay();
    }

    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanFormActions));
    }

    partial void OnIsSubmittingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanFormActions));
    }

    partial void OnIsInitiatingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanConnect));
    }

    partial void OnInitiateDataChanged(TiktokShopConnectInitiateResult? value)
    {
        QrCodeImage = value is not null ? GenerateQrBitmapImage(value.auth_url) : null;
        OnPropertyChanged(nameof(ShowAuthLinkActions));
    }

    partial void OnTtlRemainingChanged(int value)
    {
        OnPropertyChanged(nameof(QrValid));
        OnPropertyChanged(nameof(TtlDisplay));
        OnPropertyChanged(nameof(ShowAuthLinkActions));
    }

    /// <summary>
    /// Shared by the IsConnected flag, the poll check and the global-state map, so all three agree
    /// on what connected means.
    /// </summary>
    private static bool IsConnectorConnected(MerchantConnector? connector) =>
        connector?.additionalInfo?.connected == true;

    private void NotifyConnectionDisplay()
    {
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(ConnectedMerchantName));
        OnPropertyChanged(nameof(ShowConnectedMerchantName));
        OnPropertyChanged(nameof(ShowReauthorizeWarning));
        OnPropertyChanged(nameof(ShowConnectButton));
        OnPropertyChanged(nameof(CanConnect));
    }

    /// <summary>
    /// Encodes the text at error-correction level Q with 8 pixels per module as PNG bytes, then
    /// decodes them into a BitmapImage. Returns null for empty input or any failure, which leaves
    /// the dialog without an image while the link actions still work.
    /// </summary>
    private static BitmapImage? GenerateQrBitmapImage(string? qrData)
    {
        if (string.IsNullOrEmpty(qrData))
            return null;

        try
        {
            using var generator = new QRCodeGenerator();
            using QRCodeData qrCodeData = generator.CreateQrCode(qrData, QRCodeGenerator.ECCLevel.Q);
            using var qrCode = new PngByteQRCode(qrCodeData);
            byte[] imgBytes = qrCode.GetGraphic(8);

            var bitmap = new BitmapImage();
            using (var ms = new MemoryStream(imgBytes))
            {
                bitmap.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed right after.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
            }
            // Freezing makes the bitmap immutable and usable from any thread.
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null when there is no user or the token is empty. Every caller treats null as an
    /// expired session.
    /// </summary>
    private static Dictionary<string, string>? GetAuthHeaders()
    {
        string? jwt = GlobalCurrentUserState.Instance.User?.JwtToken;
        if (string.IsNullOrEmpty(jwt))
            return null;

        return new Dictionary<string, string> { { "Authorization", "Bearer " + jwt } };
    }

    private static Task<ApiResponse<List<MerchantConnector>>> GetConnectorsAsync(
        Dictionary<string, string> headers)
    {
        string url = $"{AppConfig.ServerBaseUrl}/api/partner/v2/tiktok_connectors";
        return ApiClient.GetAsync<List<MerchantConnector>>(url, headers);
    }

    /// <summary>
    /// Selects the connector with the requested id, else the first one, else null for an empty
    /// list. For example, with [A, B], id "B" selects B and id "Z" selects A. It then publishes a
    /// per-connector connected map to global state and passes the other platforms' flags through
    /// unchanged. Connectors with an empty id are left out of that map.
    /// </summary>
    private void ApplyConnectors(List<MerchantConnector> list, string? connectorIdToSelect)
    {
        Connectors = new ObservableCollection<MerchantConnector>(list);
        SelectedConnector = Connectors.FirstOrDefault(c => c.connectorId == connectorIdToSelect)
            ?? Connectors.FirstOrDefault();
        // Raised explicitly so the bindings refresh even when the selection assignment is not
        // counted as a change.
        NotifyConnectionDisplay();

        var tiktokByConnector = new Dictionary<string, bool>();
        foreach (MerchantConnector c in list)
        {
            if (!string.IsNullOrEmpty(c.connectorId))
                tiktokByConnector[c.connectorId] = IsConnectorConnected(c);
        }

        GlobalCurrentUserState state = GlobalCurrentUserState.Instance;
        state.UpdateAllMerchantConnections(
            state.Grab_connected,
            state.Spf_connected,
            state.Kdelivery_connected,
            state.Baemin_connected,
            state.Gojek_connected,
            state.Befood_connected,
            state.Xanh_connected,
            state.Shopee_connected,
            tiktokByConnector);
    }

    /// <summary>
    /// Failures are reported only as error dialogs and leave the current list and selection as they
    /// were. IsLoading is reset in finally on every path, early returns included.
    /// </summary>
    private async Task LoadConnectorsAsync(string? connectorIdToSelect = null)
    {
        IsLoading = true;
        try
        {
            Dictionary<string, string>? headers = GetAuthHeaders();
            if (headers is null)
            {
                await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.", "Lỗi");
                return;
            }

            ApiResponse<List<MerchantConnector>> resp = await GetConnectorsAsync(headers);
            if (!resp.Success || resp.Data is null)
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Không thể kết nối hệ thống để lấy thông tin các shop TikTok cần kết nối.",
                    "Lỗi");
                return;
            }

            ApplyConnectors(resp.Data, connectorIdToSelect);
        }
        catch
        {
            await MaterialDialogHelper.ShowErrorAsync(
                "Không thể kết nối hệ thống để lấy thông tin các shop TikTok cần kết nối.",
                "Lỗi");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Safe to call repeatedly. It does not reset TtlRemaining or PollingStatus, so callers set the
    /// status text afterwards.
    /// </summary>
    private void StopPolling()
    {
        _pollTimer?.Stop();
        _pollTimer = null;
        _ttlTimer?.Stop();
        _ttlTimer = null;
        IsPolling = false;
    }

    /// <summary>
    /// TtlRemaining must already be set, because the countdown starts from its current value.
    /// connectorId is captured in the tick closure, so the poll keeps checking the connector chosen
    /// at initiation.
    /// </summary>
    private void StartPolling(string connectorId)
    {
        StopPolling();
        IsPolling = true;
        PollingStatus = "Chờ xác nhận...";

        // Đếm ngược TTL UI: TTL được tính từ lúc BE khởi tạo phiên.
        _ttlTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _ttlTimer.Tick += (_, _) =>
        {
            // Clamped so the value never goes below zero. Reaching zero stops both timers and
            // shows the expiry message, e.g. a 600-second session expires after about 600 ticks.
            TtlRemaining = Math.Max(0, TtlRemaining - 1);
            if (TtlRemaining <= 0)
            {
                StopPolling();
                PollingStatus = "Mã QR đã hết hạn. Vui lòng thử lại.";
            }
        };
        _ttlTimer.Start();

        _pollTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(POLL_INTERVAL_SECONDS),
        };
        // The async handler's exceptions are swallowed inside CheckConnectedAsync, so a failed
        // request never escapes the timer.
        _pollTimer.Tick += async (_, _) => await CheckConnectedAsync(connectorId);
        _pollTimer.Start();
    }

    private async Task CheckConnectedAsync(string connectorId)
    {
        if (_isPollChecking) return;
        _isPollChecking = true;
        try
        {
            Dictionary<string, string>? headers = GetAuthHeaders();
            if (headers is null) return;

            ApiResponse<List<MerchantConnector>> resp = await GetConnectorsAsync(headers);
            // IsPolling is checked again after the await, because closing, expiry or a selection
            // change may have stopped polling meanwhile. A late response is then ignored.
            if (!IsPolling || !resp.Success || resp.Data is null)
                return;

            MerchantConnector? match = resp.Data.FirstOrDefault(c => c.connectorId == connectorId);
            if (IsConnectorConnected(match))
            {
                // Timers stop first, then the dialog is cleared. ApplyConnectors reselects by id
                // and updates global state, and only then is the success banner shown.
                StopPolling();
                QrDialogVisible = false;
                InitiateData = null;
                PollingStatus = string.Empty;
                ApplyConnectors(resp.Data, connectorId);
                SuccessVisible = true;
            }
        }
        catch
        {
            // Giữ polling, thử lại lần sau.
        }
        finally
        {
            _isPollChecking = false;
        }
    }

    /// <summary>Gọi từ Window.Activated khi app lấy lại focus.</summary>
    public void OnAppActivated()
    {
        // Gives an immediate check when the user returns from the browser instead of waiting for
        // the next tick. A selection change stops polling, so the current selection is the polled
        // connector.
        if (IsPolling && SelectedConnector is not null)
            _ = CheckConnectedAsync(SelectedConnector.connectorId);
    }

    /// <summary>Thông điệp thân thiện theo status và body JSON lỗi.</summary>
    private static string GetInitiateErrorMessage(int statusCode, string? rawErrorJson)
    {
        // Stays empty when the body is blank, not JSON, not an object, or has a non-string "error"
        // field. In those cases only the status code decides the message.
        string bodyError = string.Empty;
        if (!string.IsNullOrWhiteSpace(rawErrorJson))
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(rawErrorJson);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("error", out JsonElement errEl)
                    && errEl.ValueKind == JsonValueKind.String)
                {
                    bodyError = errEl.GetString() ?? string.Empty;
                }
            }
            catch (JsonException)
            {
                // Ignore parse issues — use status-only mapping.
            }
        }

        // Checked first, so it takes precedence. A 428 whose body says "Invalid connector" still
        // gets the subscription message.
        if (statusCode == 428
            || bodyError.StartsWith(
                "There is no valid subscription",
                StringComparison.Ordinal))
        {
            return "Gói cước hiện tại chưa bao gồm kết nối TikTok Shop.";
        }

        if (bodyError == "Invalid connector")
            return "Không tìm thấy thông tin cổng kết nối.";

        if (bodyError == "TikTok integration is not configured")
        {
            return "Hệ thống chưa sẵn sàng kết nối TikTok Shop. Vui lòng liên hệ bộ phận hỗ trợ JALNORO.";
        }

        return "Không thể tạo mã QR kết nối. Vui lòng thử lại.";
    }

    /// <summary>
    /// The generated command runs the initiate flow. Validation errors surface as dialogs before
    /// any request is sent.
    /// </summary>
    [RelayCommand]
    private async Task InitiateConnectAsync()
    {
        MerchantConnector? connector = SelectedConnector;
        if (connector is null)
        {
            await MaterialDialogHelper.ShowErrorAsync("Vui lòng chọn quán cần kết nối trước.", "Lỗi");
            return;
        }

        // connectorIdx is what the initiate endpoint receives, while connectorId is what polling
        // matches against. Both must be present for the flow to work.
        if (string.IsNullOrEmpty(connector.connectorIdx))
        {
            await MaterialDialogHelper.ShowErrorAsync(
                "Không tìm thấy thông tin cổng kết nối.", "Lỗi");
            return;
        }

        try
        {
            // Set inside try so finally always clears it. While it is true, CanConnect is false.
            IsInitiating = true;
            Dictionary<string, string>? headers = GetAuthHeaders();
            if (headers is null)
            {
                await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.", "Lỗi");
                return;
            }

            string url = $"{AppConfig.ServerBaseUrl}/api/partner/v3/tiktok_connect_initiate";
            var payload = new
            {
                connector_idx = connector.connectorIdx,
            };

            ApiResponse<TiktokShopConnectInitiateResult> resp =
                await ApiClient.PostAsync<object, TiktokShopConnectInitiateResult>(
                    url, payload, headers);

            if (!resp.Success)
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    GetInitiateErrorMessage(resp.StatusCode, resp.RawErrorJson),
                    "Lỗi");
                return;
            }

            TiktokShopConnectInitiateResult? data = resp.Data;
            if (data is null || string.IsNullOrEmpty(data.auth_url))
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Không thể tạo mã QR kết nối. Vui lòng thử lại.", "Lỗi");
                return;
            }

            InitiateData = data;
            // A ttl of zero or less falls back to the 600-second default, so the countdown always
            // starts positive.
            TtlRemaining = data.ttl > 0 ? data.ttl : DEFAULT_CONNECT_TTL_SECONDS;
            QrDialogVisible = true;
            // Polling starts only after the dialog data and TTL are in place, so the first tick
            // already has a valid countdown.
            StartPolling(connector.connectorId);
        }
        catch
        {
            await MaterialDialogHelper.ShowErrorAsync(
                "Không thể tạo mã QR kết nối. Vui lòng thử lại.", "Lỗi");
        }
        finally
        {
            IsInitiating = false;
        }
    }

    /// <summary>
    /// The URL is opened through the shell so the default browser handles it. The error dialog is
    /// not awaited because this command is synchronous.
    /// </summary>
    [RelayCommand]
    private void OpenAuthLink()
    {
        string? link = InitiateData?.auth_url;
        if (string.IsNullOrEmpty(link))
            return;

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = link,
                UseShellExecute = true,
            });
        }
        catch
        {
            _ = MaterialDialogHelper.ShowErrorAsync(
                "Không thể mở link kết nối. Vui lòng sao chép link và mở bằng trình duyệt.",
                "Lỗi");
        }
    }

    /// <summary>
    /// Success shows a five-second toast. Clipboard failures are swallowed so the QR and status
    /// stay usable.
    /// </summary>
    [RelayCommand]
    private void CopyAuthLink()
    {
        string? link = InitiateData?.auth_url;
        if (string.IsNullOrEmpty(link))
            return;

        try
        {
            Clipboard.SetText(link);
            MaterialDialogHelper.ShowSuccessToast("Đã sao chép link kết nối", 5000);
        }
        catch
        {
            // Clipboard có thể bị chặn trên máy bàn domain; UI vẫn giữ QR/status.
        }
    }

    /// <summary>
    /// Stops polling and clears the session before reloading. The reload keeps the same connector
    /// selected and refreshes its state, since it may or may not have connected.
    /// </summary>
    [RelayCommand]
    private async Task CloseQrDialogAsync()
    {
        StopPolling();
        QrDialogVisible = false;
        InitiateData = null;
        PollingStatus = string.Empty;

        // Đóng thủ công: refresh danh sách vì phiên có thể vẫn chưa kết nối.
        await LoadConnectorsAsync(SelectedConnector?.connectorId);
    }

    /// <summary>
    /// A dismissed confirmation (null) counts as no. The whole connector object is posted, and
    /// success needs both a successful response and a true body. The reload afterwards keeps that
    /// connector selected.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmDisconnectAsync()
    {
        MerchantConnector? connector = SelectedConnector;
        if (connector is null)
        {
            await MaterialDialogHelper.ShowErrorAsync(
                "Bạn phải chọn một quán cần kết nối", "Lỗi");
            return;
        }

        bool? confirmed = await MaterialDialogHelper.ShowConfirmYesNoAsync(
            "Bạn có chắc muốn ngắt kết nối với TikTok Shop?", "Xác nhận", "Đồng ý", "Không");
        if (confirmed != true)
            return;

        IsSubmitting = true;
        try
        {
            Dictionary<string, string>? headers = GetAuthHeaders();
            if (headers is null)
            {
                await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.", "Lỗi");
                return;
            }

            string disconnectUrl =
                $"{AppConfig.ServerBaseUrl}/api/partner/v2/disconnect_tiktok_by_connector";
            ApiResponse<bool> resp = await ApiClient.PostAsync<MerchantConnector, bool>(
                disconnectUrl, connector, headers);

            if (!resp.Success || !resp.Data)
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Không thể ngắt kết nối với TikTok Shop, xin vui lòng thử lại sau.",
                    "Lỗi");
                return;
            }

            // Any earlier connect-success banner is hidden so it does not sit next to the
            // disconnected state.
            SuccessVisible = false;
            await LoadConnectorsAsync(connector.connectorId);
        }
        catch
        {
            await MaterialDialogHelper.ShowErrorAsync(
                "Không thể ngắt kết nối với TikTok Shop, xin vui lòng thử lại sau.",
                "Lỗi");
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    /// <summary>
    /// Only hides the banner. Connection state is left as it is.
    /// </summary>
    [RelayCommand]
    private void DismissSuccess()
    {
        SuccessVisible = false;
    }

    /// <summary>
    /// Does nothing when the global user state holds no guide link. Launch failures are ignored.
    /// </summary>
    [RelayCommand]
    private void OpenUserGuide()
    {
        string link = UserGuideLink;
        if (string.IsNullOrWhiteSpace(link)) return;
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = link,
                UseShellExecute = true,
            });
        }
        catch
        {
            // Trình duyệt có thể bị chặn; bỏ qua im lặng.
        }
    }

    /// <summary>
    /// The section is expanded before the event fires, so it is visible when the view scrolls to
    /// it.
    /// </summary>
    [RelayCommand]
    private void ShowUserGuideSection()
    {
        GuideExpanded = true;
        ScrollToGuideSectionRequested?.Invoke();
    }

    [RelayCommand]
    private void ToggleGuideExpanded()
    {
        GuideExpanded = !GuideExpanded;
    }

    /// <summary>
    /// Opens a fixed registration page in the default browser. Launch failures are ignored.
    /// </summary>
    [RelayCommand]
    private void OpenRegisterPage()
    {
        const string url = "https://account.jalnoro.example/";
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
        }
        catch
        {
            // Trình duyệt có thể bị chặn; bỏ qua im lặng.
        }
    }

    /// <summary>
    /// Polling stops before navigation so no timer keeps calling the server after the page is left.
    /// </summary>
    [RelayCommand]
    private void Thoat()
    {
        StopPolling();
        _navigateBack?.Invoke();
    }

    /// <summary>Dọn polling khi màn hình unload.</summary>
    public void Cleanup() => StopPolling();
}
