/*
 * Drives the Shopee connection settings panel: it loads the user's merchant connectors from the
 * server, lets the user pick one, and connects it through a QR code or link or disconnects it.
 * Connecting posts an initiate request, shows the returned auth_url as a QR image, then runs two
 * dispatcher timers, a one-second countdown of the link's lifetime and a three-second poll that
 * refetches the connector list until the chosen connector reports connected. The commands share
 * the timers, the poll guard and the observable state, and StopPolling tears the timers down.
 * Derived properties get their change notifications from hand-written hooks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Ralvelia.Models;
using Ralvelia.Config;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;

namespace Ralvelia.ViewModels.DrawerViewModels
{
    public partial class ShopeeSettingsVM : ObservableObject
    {
        /// <summary>
        /// Seconds between poll requests; with the default 600-second lifetime this allows at most
        /// about 200 polls per QR code.
        /// </summary>
        private const int POLL_INTERVAL_SECONDS = 3;
        /// <summary>
        /// Used when the initiate response carries a ttl of zero or less, giving a 10:00 countdown.
        /// </summary>
        private const int DEFAULT_CONNECT_TTL_SECONDS = 600;

        /// <summary>
        /// Optional callback invoked by Thoat; when null, leaving just stops polling.
        /// </summary>
        private readonly Action _navigateBack;

        public ShopeeSettingsVM(Action navigateBack = null)
        {
            _navigateBack = navigateBack;
        }

        // ── Observable Properties ─────────────────────────────────────

        [ObservableProperty] private bool allowShopeeFeature = true;
        /// <summary>
        /// Replaced wholesale by ApplyConnectors, so OnConnectorsChanged is what refreshes
        /// ShowNoConnectorsHint.
        /// </summary>
        [ObservableProperty] private ObservableCollection<MerchantConnector> connectors = new();
        [ObservableProperty] private MerchantConnector selectedConnector;
        [ObservableProperty] private bool isLoading;
        [ObservableProperty] private bool isSubmitting;
        [ObservableProperty] private bool guideExpanded = true;

        // QR dialog
        [ObservableProperty] private bool isInitiating;
        [ObservableProperty] private bool qrDialogVisible;
        [ObservableProperty] private ShopeeConnectInitiateResult initiateData;
        [ObservableProperty] private BitmapImage qrCodeImage;
        [ObservableProperty] private bool isPolling;
        [ObservableProperty] private string pollingStatus = string.Empty;
        /// <summary>
        /// Seconds left on the current QR code; set by InitiateConnectAsync before polling starts
        /// and counted down by the one-second timer.
        /// </summary>
        [ObservableProperty] private int ttlRemaining;

        // Success
        [ObservableProperty] private bool successVisible;

        // Timers
        private DispatcherTimer _pollTimer;
        private DispatcherTimer _ttlTimer;
        /// <summary>
        /// Set while a poll request is in flight so timer ticks and OnAppActivated do not run
        /// overlapping checks.
        /// </summary>
        private bool _isPollChecking;

        public bool IsConnected => IsConnectorConnected(SelectedConnector);
        public string ConnectedMerchantName => SelectedConnector?.merchantName ?? string.Empty;
        public bool ShowConnectedMerchantName => !string.IsNullOrWhiteSpace(ConnectedMerchantName);
        /// <summary>
        /// True when the selected connector is connected but has no restaurantId.
        /// </summary>
        public bool ShowMainAccountWarning => IsConnected && string.IsNullOrWhiteSpace(SelectedConnector?.restaurantId);
        public bool ShowConnectButton => !IsConnected;
        public bool CanConnect => !IsInitiating && SelectedConnector != null;
        public bool QrValid => TtlRemaining > 0;
        public bool ShowAuthLinkActions => QrValid && !string.IsNullOrEmpty(InitiateData?.auth_url);

        /// <summary>
        /// Minutes and zero-padded seconds, e.g. 125 gives 2:05 and 600 gives 10:00; empty once the
        /// countdown reaches zero.
        /// </summary>
        public string TtlDisplay =>
            TtlRemaining <= 0
                ? string.Empty
                : $"{TtlRemaining / 60}:{TtlRemaining % 60:D2}";

        public string UserGuideLink => GlobalCurrentUserState.Instance.User_guide_link;

        public bool ShowNoConnectorsHint => Connectors.Count == 0;

        public bool CanFormActions => !IsSubmitting && !IsLoading;

        public event Action ScrollToGuideSectionRequested;

        // ── Property change hooks ─────────────────────────────────────

        partial void OnConnectorsChanged(ObservableCollection<MerchantConnector> value) =>
            OnPropertyChanged(nameof(ShowNoConnectorsHint));

        /// <summary>
        /// Runs before the new value is stored, so SelectedConnector is still the old one;
        /// switching to a different connectorId abandons any running QR poll, while reselecting the
        /// same id, as a reload through ApplyConnectors does, keeps it going.
        /// </summary>
        partial void OnSelectedConnectorChanging(MerchantConnector value)
        {
            if (value?.connectorId != SelectedConnector?.connectorId)
                StopPolling();
        }

        partial void OnSelectedConnectorChanged(MerchantConnector value) => NotifyConnectionDisplay();

        partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(CanFormActions));

        partial void OnIsSubmittingChanged(bool value) => OnPropertyChanged(nameof(CanFormActions));

        partial void OnIsInitiatingChanged(bool value) => OnPropertyChanged(nameof(CanConnect));

        /// <summary>
        /// Regenerates the QR bitmap from the new auth_url, or clears it when the data is cleared;
        /// a failed generation also leaves it null.
        /// </summary>
        partial void OnInitiateDataChanged(ShopeeConnectInitiateResult value)
        {
            QrCodeImage = value != null ? GenerateQrBitmapImage(value.auth_url) : null;
            OnPropertyChanged(nameof(ShowAuthLinkActions));
        }

        partial void OnTtlRemainingChanged(int value)
        {
            OnPropertyChanged(nameof(QrValid));
            OnPropertyChanged(nameof(TtlDisplay));
            OnPropertyChanged(nameof(ShowAuthLinkActions));
        }

        // ── Init ──────────────────────────────────────────────────────

        public Task InitializeAsync()
        {
            // Refreshes the feature flag from global state on each call; when it is off no request
            // is made.
            AllowShopeeFeature = FeatureState.Instance.AllowShopeeFeature;
            // Passes the current selection's id so a reload keeps the same connector selected if
            // it still exists.
            return AllowShopeeFeature
                ? LoadConnectorsAsync(SelectedConnector?.connectorId)
                : Task.CompletedTask;
        }

        /// <summary>
        /// A null connector, null additionalInfo or a false flag all count as not connected.
        /// </summary>
        private static bool IsConnectorConnected(MerchantConnector connector) =>
            connector?.additionalInfo?.connected == true;

        /// <summary>
        /// These properties are computed from SelectedConnector and have no hooks of their own, so
        /// they are raised here together.
        /// </summary>
        private void NotifyConnectionDisplay()
        {
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(ConnectedMerchantName));
            OnPropertyChanged(nameof(ShowConnectedMerchantName));
            OnPropertyChanged(nameof(ShowMainAccountWarning));
            OnPropertyChanged(nameof(ShowConnectButton));
            OnPropertyChanged(nameof(CanConnect));
        }

        // ── QR helpers ────────────────────────────────────────────────

        private static BitmapImage GenerateQrBitmapImage(string qrData)
        {
            // Empty data yields no image instead of an exception.
            if (string.IsNullOrEmpty(qrData)) return null;

            try
            {
                using var qrGenerator = new QRCodeGenerator();
                // ECC level Q lets the code still scan with roughly a quarter of its modules
                // damaged.
                using var qrCodeData = qrGenerator.CreateQrCode(qrData, QRCodeGenerator.ECCLevel.Q);
                using var pngQrCode = new PngByteQRCode(qrCodeData);

                // Eight pixels per module, black on white, with the quiet-zone border drawn,
                // returned as PNG bytes.
                byte[] graphicBytes = pngQrCode.GetGraphic(
                    pixelsPerModule: 8,
                    darkColorRgba:   new byte[] { 0, 0, 0 },
                    lightColorRgba:  new byte[] { 255, 255, 255 },
                    drawQuietZones:  true
                );

                var image = new BitmapImage();
                using (var stream = new System.IO.MemoryStream(graphicBytes))
                {
                    image.BeginInit();
                    // OnLoad reads the whole stream during EndInit, which is what allows the
                    // stream to be disposed right after.
                    image.CacheOption  = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                }
                // Freezing makes the bitmap immutable and usable from threads other than the one
                // that created it.
                image.Freeze();

                return image;
            }
            catch (Exception)
            {
                // A generation failure only hides the QR image; the link actions still work from
                // auth_url.
                return null;
            }
        }

        // ── Data helpers ──────────────────────────────────────────────

        private static Dictionary<string, string> GetAuthHeaders()
        {
            // Returns null when there is no user or token; the other callers report an expired
            // session, while polling just skips the tick.
            var jwt = GlobalCurrentUserState.Instance.User?.JwtToken;
            if (string.IsNullOrEmpty(jwt)) return null;
            return new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + jwt
            };
        }

        /// <summary>
        /// Shared by the initial load and by polling, so both read the connector list from the same
        /// endpoint.
        /// </summary>
        private static Task<ApiResponse<List<MerchantConnector>>> GetConnectorsAsync(
            Dictionary<string, string> headers) =>
            ApiClient.GetAsync<List<MerchantConnector>>(
                AppConfig.ServerBaseUrl + "/api/partner/v2/shopee_connectors", headers);

        private void ApplyConnectors(List<MerchantConnector> list, string connectorIdToSelect)
        {
            // A new collection is assigned so OnConnectorsChanged fires.
            Connectors = new ObservableCollection<MerchantConnector>(list);
            // Keeps the requested connector selected if present, otherwise falls back to the first
            // one, or null on an empty list.
            SelectedConnector = Connectors.FirstOrDefault(c => c.connectorId == connectorIdToSelect)
                             ?? Connectors.FirstOrDefault();
            // The generated setter raises change hooks only when the value differs, so this call
            // refreshes the derived flags even when the selection stayed the same.
            NotifyConnectionDisplay();

            // Maps each non-empty connectorId to its connected state; a repeated id keeps the last
            // entry.
            var byConnector = new Dictionary<string, bool>();
            foreach (var item in list)
            {
                if (!string.IsNullOrEmpty(item.connectorId))
                    byConnector[item.connectorId] = IsConnectorConnected(item);
            }
            var g = GlobalCurrentUserState.Instance;
            // The other platform flags are read from the same state object and passed back as
            // read, so the call carries the new Shopee map alongside them.
            g.UpdateAllMerchantConnections(
                g.Grab_connected,
                g.Spf_connected,
                g.Kdelivery_connected,
                g.Baemin_connected,
                g.Gojek_connected,
                g.Befood_connected,
                g.Xanh_connected,
                byConnector);
        }

        private async Task LoadConnectorsAsync(string connectorIdToSelect = null)
        {
            // IsLoading disables form actions through CanFormActions until the finally block
            // clears it, including after the early return.
            IsLoading = true;
            try
            {
                var headers = GetAuthHeaders();
                if (headers == null)
                {
                    await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.", "Lỗi");
                    return;
                }

                var res = await GetConnectorsAsync(headers);
                // A failed or empty response leaves the current list and selection as they were.
                if (res.Success && res.Data != null)
                    ApplyConnectors(res.Data, connectorIdToSelect);
                else
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Không thể kết nối hệ thống để lấy thông tin các quán Shopee cần kết nối.", "Lỗi");
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Không thể kết nối hệ thống để lấy thông tin các quán Shopee cần kết nối.", "Lỗi");
            }
            finally
            {
                IsLoading = false;
            }
        }

        // ── Polling ───────────────────────────────────────────────────

        private void StopPolling()
        {
            // Can be called repeatedly; nulling the fields makes StartPolling build fresh timers.
            // TtlRemaining is not reset here, so a stopped countdown keeps its last value.
            _pollTimer?.Stop();
            _pollTimer = null;
            _ttlTimer?.Stop();
            _ttlTimer = null;
            IsPolling = false;
        }

        private void StartPolling(string connectorId)
        {
            // Clears timers left from an earlier QR code before creating new ones.
            StopPolling();
            IsPolling = true;
            PollingStatus = "Chờ xác nhận...";

            // TTL countdown
            _ttlTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _ttlTimer.Tick += (_, _) =>
            {
                // Clamped at zero; reaching zero stops both timers and replaces the status with
                // the expiry message.
                TtlRemaining = Math.Max(0, TtlRemaining - 1);
                if (TtlRemaining <= 0)
                {
                    StopPolling();
                    PollingStatus = "Mã QR đã hết hạn. Vui lòng thử lại.";
                }
            };
            _ttlTimer.Start();

            // Poll every 3s
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(POLL_INTERVAL_SECONDS) };
            // Each tick starts a check without waiting for the last one; overlap is prevented by
            // _isPollChecking, not by the timer.
            _pollTimer.Tick += async (_, _) => await CheckConnectedAsync(connectorId);
            _pollTimer.Start();
        }

        private async Task CheckConnectedAsync(string connectorId)
        {
            if (_isPollChecking) return;
            _isPollChecking = true;
            try
            {
                var headers = GetAuthHeaders();
                // Without a token the tick is skipped and the next tick tries again.
                if (headers == null) return;

                var res = await GetConnectorsAsync(headers);
                // Polling may have stopped while the request was awaited (dialog closed, countdown
                // expired or connector switched), in which case the result is discarded.
                if (!IsPolling || !res.Success || res.Data == null) return;

                // A connector missing from the list counts as not connected, so polling continues.
                var target = res.Data.FirstOrDefault(c => c.connectorId == connectorId);
                if (IsConnectorConnected(target))
                {
                    // Stops the timers and closes the dialog, then applies the list just fetched
                    // without another request and shows the success state.
                    StopPolling();
                    QrDialogVisible = false;
                    InitiateData = null;
                    PollingStatus = string.Empty;
                    ApplyConnectors(res.Data, connectorId);
                    SuccessVisible = true;
                }
            }
            catch (Exception)
            {
                // ignore polling errors
            }
            finally
            {
                // Reset in finally so an exception or early return does not block later polls.
                _isPollChecking = false;
            }
        }

        public void OnAppActivated()
        {
            // Checks at once when the app regains focus instead of waiting up to three seconds for
            // the next tick.
            if (IsPolling && SelectedConnector != null)
                _ = CheckConnectedAsync(SelectedConnector.connectorId);
        }

        /// <summary>
        /// Turns an initiate failure into a user message: HTTP 428 or an error string starting with
        /// the subscription text gives the plan message, two exact error strings map to their own
        /// messages, and anything else, including unparsable JSON, gives the generic QR failure.
        /// E.g. a body whose error is "Invalid connector" with status 400 yields the
        /// connector-not-found message.
        /// </summary>
        private static string GetInitiateErrorMessage(int statusCode, string rawErrorJson)
        {
            var errorCode = string.Empty;
            if (!string.IsNullOrWhiteSpace(rawErrorJson))
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(rawErrorJson);
                    if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object &&
                        doc.RootElement.TryGetProperty("error", out var err) &&
                        err.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        errorCode = err.GetString() ?? string.Empty;
                    }
                }
                catch (System.Text.Json.JsonException)
                {
                }
            }

            if (statusCode == 428 || errorCode.StartsWith("There is no valid subscription", StringComparison.Ordinal))
                return "Gói cước hiện tại chưa bao gồm kết nối Shopee.";
            if (errorCode == "Invalid connector")
                return "Không tìm thấy thông tin cổng kết nối.";
            if (errorCode == "Shopee integration is not configured")
                return "Hệ thống chưa sẵn sàng kết nối Shopee. Vui lòng liên hệ bộ phận hỗ trợ JALNORO.";
            return "Không thể tạo mã QR kết nối. Vui lòng thử lại.";
        }

        // ── Commands: Connect / Disconnect ────────────────────────────

        [RelayCommand]
        private async Task InitiateConnectAsync()
        {
            // Captured once so a selection change during the awaits does not change which
            // connector is initiated or polled.
            var selected = SelectedConnector;
            if (selected == null)
            {
                await MaterialDialogHelper.ShowErrorAsync("Vui lòng chọn quán cần kết nối trước.", "Lỗi");
                return;
            }
            // The initiate request is keyed by connectorIdx, while polling matches by connectorId.
            if (string.IsNullOrEmpty(selected.connectorIdx))
            {
                await MaterialDialogHelper.ShowErrorAsync("Không tìm thấy thông tin cổng kết nối.", "Lỗi");
                return;
            }

            try
            {
                // Set inside try so the finally block clears it on every exit, including the early
                // return below; meanwhile CanConnect is false.
                IsInitiating = true;
                var headers = GetAuthHeaders();
                if (headers == null)
                {
                    await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.", "Lỗi");
                    return;
                }

                var url = AppConfig.ServerBaseUrl + "/api/partner/v3/shopee_connect_initiate";
                var body = new { connectorIdx = selected.connectorIdx };
                var res = await ApiClient.PostAsync<object, ShopeeConnectInitiateResult>(url, body, headers);

                if (!res.Success)
                {
                    await MaterialDialogHelper.ShowErrorAsync(
                        GetInitiateErrorMessage(res.StatusCode, res.RawErrorJson), "Lỗi");
                    return;
                }

                var data = res.Data;
                // A success without an auth_url is treated as a failure since there is nothing to
                // show or poll for.
                if (data == null || string.IsNullOrEmpty(data.auth_url))
                {
                    await MaterialDialogHelper.ShowErrorAsync("Không thể tạo mã QR kết nối. Vui lòng thử lại.", "Lỗi");
                    return;
                }

                // Setting InitiateData builds the QR image through its change hook.
                InitiateData = data;
                // Assigned before StartPolling so the first countdown tick starts from the full
                // value; e.g. a ttl of 0 gives 600.
                TtlRemaining = data.ttl > 0 ? data.ttl : DEFAULT_CONNECT_TTL_SECONDS;
                QrDialogVisible = true;
                StartPolling(selected.connectorId);
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowErrorAsync("Không thể tạo mã QR kết nối. Vui lòng thử lại.", "Lỗi");
            }
            finally
            {
                IsInitiating = false;
            }
        }

        [RelayCommand]
        private void OpenAuthLink()
        {
            var url = InitiateData?.auth_url;
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // The error dialog is not awaited because the command is synchronous.
                _ = MaterialDialogHelper.ShowErrorAsync("Không thể mở link kết nối. Vui lòng sao chép link và mở bằng trình duyệt.", "Lỗi");
            }
        }

        [RelayCommand]
        private void CopyAuthLink()
        {
            var url = InitiateData?.auth_url;
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                // If the clipboard call fails, no toast is shown and nothing is reported.
                System.Windows.Clipboard.SetText(url);
                MaterialDialogHelper.ShowSuccessToast("Đã sao chép link kết nối");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        [RelayCommand]
        private async Task CloseQrDialogAsync()
        {
            // Reloads the list afterwards, keeping the selection, so a connection completed
            // between polls still shows up.
            StopPolling();
            QrDialogVisible = false;
            InitiateData = null;
            PollingStatus = string.Empty;
            await LoadConnectorsAsync(SelectedConnector?.connectorId);
        }

        [RelayCommand]
        private async Task ConfirmDisconnectAsync()
        {
            var selected = SelectedConnector;
            if (selected == null)
            {
                await MaterialDialogHelper.ShowErrorAsync("Bạn phải chọn một quán cần kết nối", "Lỗi");
                return;
            }

            // A null result, such as a dismissed dialog, counts as a refusal.
            bool? confirm = await MaterialDialogHelper.ShowConfirmYesNoAsync(
                "Bạn có chắc muốn ngắt kết nối với Shopee?", "Xác nhận", "Đồng ý", "Không");
            if (confirm != true) return;

            IsSubmitting = true;
            try
            {
                var headers = GetAuthHeaders();
                if (headers == null)
                {
                    await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.", "Lỗi");
                    return;
                }

                var url = AppConfig.ServerBaseUrl + "/api/partner/v2/disconnect_shopee_by_connector";
                // Posts the whole connector object; only a successful response whose body is true
                // counts as disconnected.
                var res = await ApiClient.PostAsync<MerchantConnector, bool>(url, selected, headers);

                if (res.Success && res.Data)
                {
                    // Hides any earlier connect success message before the reload shows the new
                    // state.
                    SuccessVisible = false;
                    await LoadConnectorsAsync(selected.connectorId);
                }
                else
                {
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Không thể ngắt kết nối với Shopee, xin vui lòng thử lại sau.", "Lỗi");
                }
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Không thể ngắt kết nối với Shopee, xin vui lòng thử lại sau.", "Lỗi");
            }
            finally
            {
                IsSubmitting = false;
            }
        }

        [RelayCommand]
        private void DismissSuccess() => SuccessVisible = false;

        [RelayCommand]
        private void OpenUserGuide()
        {
            var url = UserGuideLink;
            // Without a configured link nothing happens.
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // ignore
            }
        }

        [RelayCommand]
        private void ShowUserGuideSection()
        {
            GuideExpanded = true;
            // Expands the guide before asking the view to scroll, so the section is open when the
            // view brings its heading into view.
            ScrollToGuideSectionRequested?.Invoke();
        }

        [RelayCommand]
        private void ToggleGuideExpanded() => GuideExpanded = !GuideExpanded;

        [RelayCommand]
        private void OpenRegisterPage()
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://account.jalnoro.example/") { UseShellExecute = true });
            }
            catch (Exception)
            {
                // ignore
            }
        }

        [RelayCommand]
        private void Thoat()
        {
            // Stops the timers before navigating so no ticks or polls keep running after leaving.
            StopPolling();
            _navigateBack?.Invoke();
        }

        /// <summary>
        /// Stops the timers for owners that discard the view model without going through Thoat.
        /// </summary>
        public void Cleanup() => StopPolling();
    }
}
