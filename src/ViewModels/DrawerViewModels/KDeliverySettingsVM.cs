/*
 * Backs a settings drawer where the user picks a merchant connector and connects it to, or
 * disconnects it from, DeliveryK. It loads connectors from the server using the current user's JWT
 * as a bearer header and selects the first one. Badge and caption flags come from the selected
 * connector plus a shared per-connector connected map in GlobalCurrentUserState. Connecting starts
 * from a token string handed in from the partner web view, which is posted with a copy of the
 * selected connector; disconnecting first asks for confirmation. After either succeeds, the global
 * map is replaced with an updated copy and the list is reloaded, with IsLoading or IsSubmitting
 * held true around each request and reset in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.DrawerViewModels
{
    public partial class KDeliverySettingsVM : ObservableObject
    {
        /// <summary>
        /// Host-supplied callback for leaving the view; when it is null, Thoat and a successful
        /// disconnect skip the navigation step.
        /// </summary>
        private readonly Action? _navigateBack;

        public KDeliverySettingsVM(Action? navigateBack = null)
        {
            _navigateBack = navigateBack;
        }

        /// <summary>
        /// Replaced as a whole collection on each load rather than mutated in place, so
        /// OnConnectorsChanged runs and ShowNoConnectorsHint is re-raised.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<MerchantConnector> connectors = new();

        /// <summary>
        /// Setting this runs OnSelectedConnectorChanged, which refreshes MerchantNameDisplay and
        /// re-raises the badge flags.
        /// </summary>
        [ObservableProperty]
        private MerchantConnector? selectedConnector;

        /// <summary>Tên quán để hiển thị thay ô chọn; đồng bộ từ combo.</summary>
        [ObservableProperty]
        private string merchantNameDisplay = string.Empty;

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private bool isSubmitting;

        [ObservableProperty]
        private bool guideExpanded = true;

        [ObservableProperty]
        private bool showPartnerWebView;

        /// <summary>
        /// Computed from the selection and the shared map, so it raises no change notification of
        /// its own; NotifyConnectionDisplay must be called when either input changes.
        /// </summary>
        public bool ShowConnectedBadge =>
            SelectedConnector != null && IsKDeliveryConnected(SelectedConnector.connectorId);

        /// <summary>
        /// Exact complement of ShowConnectedBadge, so exactly one badge shows at a time; a null
        /// selection counts as disconnected.
        /// </summary>
        public bool ShowDisconnectedBadge =>
            SelectedConnector == null || !IsKDeliveryConnected(SelectedConnector.connectorId);

        /// <summary>
        /// Read from shared state on every access; OpenPartnerWeb refuses to open the web view
        /// while this is null or empty.
        /// </summary>
        public string KdeliveryPartnerUrl =>
            GlobalCurrentUserState.Instance.Kdelivery_partner_link;

        public string UserGuideLink =>
            GlobalCurrentUserState.Instance.User_guide_link;

        public bool ShowNoConnectorsHint => Connectors.Count == 0;

        public bool ShowMerchantNameCaption => !string.IsNullOrWhiteSpace(MerchantNameDisplay);

        /// <summary>Cuộn đến phần hướng dẫn (nút ⓘ trên tiêu đề).</summary>
        public event Action? ScrollToGuideSectionRequested;

        public async Task InitializeAsync() => await LoadConnectorsAsync();

        private static string Key(MerchantConnector c) => c.connectorId ?? string.Empty;

        /// <summary>
        /// True only when the id is non-empty, the global map exists, it contains the id and the
        /// stored value is true; with map {"a": false}, both "a" and an absent id "b" give false.
        /// </summary>
        private static bool IsKDeliveryConnected(string? connectorId)
        {
            if (string.IsNullOrEmpty(connectorId))
                return false;
            var map = GlobalCurrentUserState.Instance.Kdelivery_connected;
            return map != null && map.TryGetValue(connectorId, out var v) && v;
        }

        private void NotifyConnectionDisplay()
        {
            OnPropertyChanged(nameof(ShowConnectedBadge));
            OnPropertyChanged(nameof(ShowDisconnectedBadge));
            OnPropertyChanged(nameof(ShowMerchantNameCaption));
        }

        /// <summary>
        /// Builds a new dictionary so the shared map is not mutated; UpdateAllMerchantConnections
        /// receives the copy. An existing key is overwritten and a missing one is added: {"a":
        /// true} with ("b", false) gives {"a": true, "b": false}.
        /// </summary>
        private static Dictionary<string, bool> CloneWithKDeliveryUpdate(string connectorId, bool connected)
        {
            var prev = GlobalCurrentUserState.Instance.Kdelivery_connected;
            var m = prev != null
                ? new Dictionary<string, bool>(prev)
                : new Dictionary<string, bool>();
            m[connectorId] = connected;
            return m;
        }

        /// <summary>
        /// Field-by-field copy used as the request body, so the posted object is not the instance
        /// bound to the selection; HeadersMap gets its own dictionary, and a null map becomes an
        /// empty one.
        /// </summary>
        private static MerchantConnector CloneForPost(MerchantConnector c) => new()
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
                : new Dictionary<string, string>()
        };

        private async Task LoadConnectorsAsync()
        {
            // Set before the session check so the finally block also clears it on the early
            // return.
            IsLoading = true;
            try
            {
                try
                {
                    var jwtToken = GlobalCurrentUserState.Instance.User?.JwtToken;
                    if (string.IsNullOrEmpty(jwtToken))
                    {
                        await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.");
                        return;
                    }

                    var headers = new Dictionary<string, string>
                    {
                        { "Authorization", "Bearer " + jwtToken }
                    };

                    var res = await ApiClient.GetAsync<List<MerchantConnector>>(
                        AppConfig.ServerBaseUrl + "/api/partner/v2/kdelivery_connectors", headers);

                    if (res.Success && res.Data != null)
                    {
                        // The selection is only changed when the list is non-empty, so an empty
                        // result keeps the previous SelectedConnector; on failure both the list
                        // and the selection stay as they were.
                        Connectors = new ObservableCollection<MerchantConnector>(res.Data);
                        if (Connectors.Count > 0)
                            SelectedConnector = Connectors[0];
                    }
                    else
                    {
                        await MaterialDialogHelper.ShowErrorAsync("Không thể kết nối hệ thống để lấy thông tin các quán kdelivery cần kết nối.");
                    }
                }
                catch (Exception)
                {
                    // Any exception, including one from the request, shows the same message as an
                    // unsuccessful response.
                    await MaterialDialogHelper.ShowErrorAsync("Không thể kết nối hệ thống để lấy thông tin các quán kdelivery cần kết nối.");
                }
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task OpenUserGuideAsync()
        {
            var link = UserGuideLink;
            if (string.IsNullOrWhiteSpace(link))
                return;
            try
            {
                // UseShellExecute lets the operating system open the link with its default
                // handler; any failure is swallowed so the command does not throw.
                Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // ignore
            }
        }

        [RelayCommand]
        private void ShowUserGuideSection()
        {
            // The section is expanded before the event is raised so a handler that scrolls finds
            // it visible.
            if (!GuideExpanded)
                GuideExpanded = true;
            ScrollToGuideSectionRequested?.Invoke();
        }

        [RelayCommand]
        private void ToggleGuideExpanded() => GuideExpanded = !GuideExpanded;

        [RelayCommand]
        private void Thoat() => _navigateBack?.Invoke();

        [RelayCommand]
        private void OpenPartnerWeb()
        {
            // Checks run in order, missing partner link first and then missing selection; the
            // dialogs are discarded tasks because this command is synchronous.
            if (string.IsNullOrEmpty(KdeliveryPartnerUrl))
            {
                _ = MaterialDialogHelper.ShowErrorAsync("Chưa cấu hình liên kết DeliveryK. Vui lòng liên hệ quản trị.");
                return;
            }

            if (SelectedConnector == null)
            {
                _ = MaterialDialogHelper.ShowErrorAsync("Vui lòng chọn cổng kdelivery để kết nối.");
                return;
            }

            ShowPartnerWebView = true;
        }

        [RelayCommand]
        private void ClosePartnerWeb() => ShowPartnerWebView = false;

        /// <summary>
        /// Public entry for a raw token string: every double quote is removed and the result
        /// trimmed, so "\" abc \"" becomes abc. Null, whitespace-only or quotes-only input shows an
        /// error and sends no request.
        /// </summary>
        public async Task HandleKDeliveryTokenFromWebAsync(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Chưa lấy được phiên DeliveryK. Vui lòng đăng nhập lại trên trang web.");
                return;
            }

            var password = raw.Replace("\"", string.Empty, StringComparison.Ordinal).Trim();
            if (string.IsNullOrEmpty(password))
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Token không hợp lệ. Vui lòng thử lại.");
                return;
            }

            await ConnectWithPasswordAsync(password);
        }

        private async Task ConnectWithPasswordAsync(string password)
        {
            if (SelectedConnector == null)
            {
                await MaterialDialogHelper.ShowErrorAsync("Bạn phải chọn một quán cần kết nối");
                return;
            }

            // The copy is taken before any await, so a selection change during the request does
            // not alter what is posted.
            var connector = CloneForPost(SelectedConnector);
            var post = new GrabConnectDto
            {
                password = password,
                connector = connector
            };

            IsSubmitting = true;
            try
            {
                try
                {
                    var jwtToken = GlobalCurrentUserState.Instance.User?.JwtToken;
                    if (string.IsNullOrEmpty(jwtToken))
                    {
                        await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.");
                        return;
                    }

                    var headers = new Dictionary<string, string>
                    {
                        { "Authorization", "Bearer " + jwtToken }
                    };

                    var res = await ApiClient.PostAsync<GrabConnectDto, MerchantConnectResult>(
                        AppConfig.ServerBaseUrl + "/api/partner/v2/connect_kdelivery_by_connector", post, headers);

                    if (!res.Success || res.Data == null)
                    {
                        await MaterialDialogHelper.ShowErrorAsync("Không thể kết nối với DeliveryK, xin vui lòng thử lại sau.");
                        return;
                    }

                    var data = res.Data;
                    // The id comes from the posted copy, so the map entry matches the connector
                    // the server acted on; with no id the method returns without a message.
                    var connectorId = post.connector.connectorId;
                    if (string.IsNullOrEmpty(connectorId))
                        return;

                    var global = GlobalCurrentUserState.Instance;
                    // Every other platform's current map is passed back unchanged, so only the
                    // DeliveryK map is replaced; the last argument is null.
                    global.UpdateAllMerchantConnections(
                        global.Grab_connected,
                        global.Spf_connected,
                        CloneWithKDeliveryUpdate(connectorId, data.connected),
                        global.Baemin_connected,
                        global.Gojek_connected,
                        global.Befood_connected,
                        global.Xanh_connected,
                        global.Shopee_connected,
                        null);

                    // A response with connected false still records false in the global map above
                    // before the error dialog is shown.
                    if (data.connected)
                    {
                        // Reload first, then the toast, then the web view is closed; on failure
                        // the web view stays open so the user can try again.
                        await LoadConnectorsAsync();
                        MaterialDialogHelper.ShowSuccessToast("Đã kết nối thành công với DeliveryK.", 5000);
                        ShowPartnerWebView = false;
                    }
                    else
                    {
                        await MaterialDialogHelper.ShowErrorAsync("Không thể kết nối với DeliveryK, xin vui lòng thử lại.");
                    }
                }
                catch (Exception)
                {
                    await MaterialDialogHelper.ShowErrorAsync("Không thể kết nối với DeliveryK, xin vui lòng thử lại sau.");
                }
            }
            finally
            {
                IsSubmitting = false;
            }
        }

        [RelayCommand]
        private async Task ConfirmDisconnectAsync()
        {
            if (SelectedConnector == null)
            {
                await MaterialDialogHelper.ShowErrorAsync("Bạn phải chọn một quán cần kết nối");
                return;
            }

            // Anything but an explicit true, including a null result, cancels without a request.
            var r = await MaterialDialogHelper.ShowConfirmYesNoAsync("Ngắt kết nối DeliveryK với quán này?");
            if (r != true)
                return;

            // Copied only after confirmation, so the posted connector is the selection at the time
            // the user agreed.
            var connector = CloneForPost(SelectedConnector);
            IsSubmitting = true;
            try
            {
                try
                {
                    var jwtToken = GlobalCurrentUserState.Instance.User?.JwtToken;
                    if (string.IsNullOrEmpty(jwtToken))
                    {
                        await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.");
                        return;
                    }

                    var headers = new Dictionary<string, string>
                    {
                        { "Authorization", "Bearer " + jwtToken }
                    };

                    var res = await ApiClient.PostAsync<MerchantConnector, bool>(
                        AppConfig.ServerBaseUrl + "/api/partner/v2/disconnect_kdelivery_by_connector", connector, headers);

                    // Requires both a successful call and a true result from the server; a false
                    // result shows the error dialog.
                    if (res.Success && res.Data)
                    {
                        var connectorId = connector.connectorId;
                        if (!string.IsNullOrEmpty(connectorId))
                        {
                            // The connector is marked false locally rather than taken from the
                            // server, because this endpoint returns only a bool.
                            var g = GlobalCurrentUserState.Instance;
                            g.UpdateAllMerchantConnections(
                                g.Grab_connected,
                                g.Spf_connected,
                                CloneWithKDeliveryUpdate(connectorId, false),
                                g.Baemin_connected,
                                g.Gojek_connected,
                                g.Befood_connected,
                                g.Xanh_connected,
                                g.Shopee_connected,
                                null);
                        }

                        // Raised straight after the map update, because the badge properties read
                        // the map and nothing else notifies them.
                        NotifyConnectionDisplay();

                        await LoadConnectorsAsync();
                        // Navigation happens only after the reload completes, so the list is
                        // refreshed when the user leaves.
                        _navigateBack?.Invoke();
                    }
                    else
                    {
                        await MaterialDialogHelper.ShowErrorAsync("Không thể ngắt kết nối với DeliveryK, xin vui lòng thử lại sau.");
                    }
                }
                catch (Exception)
                {
                    await MaterialDialogHelper.ShowErrorAsync("Không thể ngắt kết nối với DeliveryK, xin vui lòng thử lại sau.");
                }
            }
            finally
            {
                IsSubmitting = false;
            }
        }

        partial void OnConnectorsChanged(ObservableCollection<MerchantConnector> value)
        {
            // The hint depends on Connectors.Count, and the generated setter notifies only
            // Connectors itself.
            OnPropertyChanged(nameof(ShowNoConnectorsHint));
        }

        partial void OnSelectedConnectorChanged(MerchantConnector? value)
        {
            if (value == null)
            {
                MerchantNameDisplay = string.Empty;
            }
            else
            {
                // The caption shows the connector's login key, trimmed, rather than merchantName;
                // a null key becomes empty, which hides the caption.
                MerchantNameDisplay = (value.connectorLoginKey ?? string.Empty).Trim();
            }

            // Re-raises the badges because their result depends on which connector is selected.
            NotifyConnectionDisplay();
        }

        /// <summary>
        /// Keeps the caption's visibility in step with its text whenever MerchantNameDisplay is
        /// set, including from the empty case above.
        /// </summary>
        partial void OnMerchantNameDisplayChanged(string value) => OnPropertyChanged(nameof(ShowMerchantNameCaption));
    }
}
