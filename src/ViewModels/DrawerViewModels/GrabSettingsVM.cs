/*
 * Manages the Grab connection for each merchant connector. It loads the connectors from the server
 * and shows one at a time. The user can connect it with a username and password or with a cookie
 * from the web login panel, save an auto-login account, or disconnect it. Selecting a connector
 * restores the password typed earlier and the store list cached for it, from two dictionaries
 * keyed by connectorId. Connect paths copy the connector, stamp the chosen store on the copy and
 * hand it to SubmitGrabConnectAsync, which replaces the Grab map in GlobalCurrentUserState and
 * caches the returned stores. Badge flags read that global map on every access, so
 * NotifyConnectionDisplay must be raised after anything that could change it, and InitializeAsync
 * must be awaited after construction.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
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
    /// <summary>
    /// Kết nối Grab theo từng quán (merchant_connectors), API v2.
    /// UI giữ style tương tự Grab settings cũ: username, password, store picker, nút kết nối riêng.
    /// </summary>
    public partial class GrabSettingsVM : ObservableObject
    {
        /// <summary>
        /// Host callback run by Thoat and after a successful disconnect; it may be null, so every
        /// call uses the null-conditional invoke.
        /// </summary>
        private readonly System.Action _navigateBack;

        public bool ShowLegacyLogin => false;

        /// <summary>
        /// Replacing this collection runs OnConnectorsChanged, which refreshes
        /// ShowNoConnectorsHint; adding items to the existing collection would not refresh it.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<MerchantConnector> connectors = new ObservableCollection<MerchantConnector>();

        /// <summary>
        /// Setting this runs OnSelectedConnectorChanged, which swaps the username, password, store
        /// list and store selection to the new connector.
        /// </summary>
        [ObservableProperty]
        private MerchantConnector selectedConnector;

        [ObservableProperty]
        private string username = string.Empty;

        /// <summary>
        /// Each change is also written to _passwordByConnector under the selected connector's id,
        /// so a typed password survives switching connectors.
        /// </summary>
        [ObservableProperty]
        private string password = string.Empty;

        /// <summary>
        /// Set by OpenGrabWebLoginAsync to the id of the connector selected when the web panel
        /// opened.
        /// </summary>
        public string WebLoginConnectorId { get; private set; }

        /// <summary>
        /// Always replaced with a new collection rather than edited in place, so
        /// OnGrabStoresChanged fires and ShowStorePicker is re-read.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<GrabStoreListItem> grabStores = new ObservableCollection<GrabStoreListItem>();

        /// <summary>
        /// Holds a GrabStoreListItem.Value, not an index; null when there are no stores.
        /// </summary>
        [ObservableProperty]
        private string selectedStoreId;

        [ObservableProperty]
        private bool isLoading;

        /// <summary>
        /// True while a connect, save or disconnect request runs; the web login, cookie and save
        /// paths return at once while it is set.
        /// </summary>
        [ObservableProperty]
        private bool isSubmitting;

        /// <summary>
        /// Set only by ConnectAsync, before its early return, so both fields can show as invalid
        /// together.
        /// </summary>
        [ObservableProperty]
        private bool isUsernameValid = true;

        [ObservableProperty]
        private bool isPasswordValid = true;

        [ObservableProperty]
        private string merchantNameDisplay = string.Empty;

        /// <summary>Hiển thị panel đăng nhập Grab trên app (giống OpenGrabWeb trên desktop).</summary>
        [ObservableProperty]
        private bool showGrabWebView;

        /// <summary>
        /// The picker appears only for two or more stores; with exactly one, ApplySelectedStore
        /// uses it without asking.
        /// </summary>
        public bool ShowStorePicker => GrabStores.Count > 1;

        /// <summary>Quán đã kết nối tài khoản Grab (theo connectorId).</summary>
        public bool ShowConnectedBadge =>
            SelectedConnector != null && IsConnectorConnected(SelectedConnector.connectorId);

        /// <summary>Chưa kết nối (đăng nhập lại nếu có tên đăng nhập cũ).</summary>
        public bool ShowDisconnectedBadge =>
            SelectedConnector == null || !IsConnectorConnected(SelectedConnector.connectorId);

        /// <summary>Server còn lưu tài khoản (connectorLoginKey/merchantName) nhưng trạng thái connected = false.</summary>
        public bool HasStaleAccount =>
            SelectedConnector != null
            && !IsConnectorConnected(SelectedConnector.connectorId)
            && !string.IsNullOrWhiteSpace(SelectedConnector.merchantName);

        /// <summary>Nút ngắt kết nối: đã nối Grab, hoặc còn tài khoản cũ cần gỡ trên server.</summary>
        public bool ShowDisconnectButton => ShowConnectedBadge || HasStaleAccount;

        /// <summary>Đã nối Grab nhưng chưa có danh sách cửa hàng (multi-store).</summary>
        public bool ShowReconnectNote =>
            SelectedConnector != null
            && IsConnectorConnected(SelectedConnector.connectorId)
            && GrabStores.Count == 0;

        /// <summary>
        /// Starts expanded; ToggleGuideExpanded flips it and ShowUserGuideSection forces it open.
        /// </summary>
        [ObservableProperty]
        private bool guideExpanded = true;

        /// <summary>
        /// Raised by ShowUserGuideSection so the view can scroll to the guide section.
        /// </summary>
        public event System.Action ScrollToGuideSectionRequested;

        /// <summary>
        /// Read from global state on each access; no change notification is raised for it here.
        /// </summary>
        public string UserGuideLink => GlobalCurrentUserState.Instance.User_guide_link;

        /// <summary>
        /// Refreshed only when Connectors is replaced, through OnConnectorsChanged.
        /// </summary>
        public bool ShowNoConnectorsHint => Connectors.Count == 0;

        /// <summary>Tên quán/cửa hàng chỉ hiển thị khi chỉ có 1 merchant (single-store).</summary>
        public bool ShowMerchantNameCaption =>
            !ShowStorePicker && !string.IsNullOrWhiteSpace(MerchantNameDisplay);

        /// <summary>
        /// In-memory passwords keyed by connectorId, so switching connectors and back restores what
        /// was typed; entries are not cleared here.
        /// </summary>
        private readonly Dictionary<string, string> _passwordByConnector = new Dictionary<string, string>();
        /// <summary>
        /// Store lists keyed by connectorId, filled only by a successful connect and removed on
        /// disconnect. A connector connected before this view opened therefore has no stores here,
        /// which is what ShowReconnectNote reports.
        /// </summary>
        private readonly Dictionary<string, List<GrabStoreListItem>> _grabStoresByConnector =
            new Dictionary<string, List<GrabStoreListItem>>();
        /// <summary>
        /// The generated hook receives only the new value, so the outgoing connector is kept here
        /// to save its password before fields are overwritten.
        /// </summary>
        private MerchantConnector _previousConnector;

        /// <summary>
        /// Fields of the auto-login save form, kept apart from Username/Password; the username is
        /// reseeded from connectorLoginKey on each selection.
        /// </summary>
        [ObservableProperty]
        private string saveUsername = string.Empty;

        [ObservableProperty]
        private string savePassword = string.Empty;

        /// <summary>
        /// The constructor does no loading; navigateBack is optional.
        /// </summary>
        public GrabSettingsVM(System.Action navigateBack = null)
        {
            _navigateBack = navigateBack;
        }

        /// <summary>
        /// Must be awaited once after construction to fill Connectors and select the first one.
        /// </summary>
        public Task InitializeAsync()
        {
            return LoadConnectorsAsync();
        }

        partial void OnConnectorsChanged(ObservableCollection<MerchantConnector> value)
        {
            OnPropertyChanged(nameof(ShowNoConnectorsHint));
        }

        /// <summary>
        /// The outgoing connector's password is saved first. Later assignments to Password fire
        /// OnPasswordChanged with SelectedConnector already set to the new value, so they only
        /// rewrite the new connector's own entry.
        /// </summary>
        partial void OnSelectedConnectorChanged(MerchantConnector value)
        {
            if (_previousConnector != null)
            {
                var prevKey = Key(_previousConnector);
                if (!string.IsNullOrEmpty(prevKey))
                    _passwordByConnector[prevKey] = Password;
            }

            // Updated before the null branch returns, so the next change saves against this
            // selection.
            _previousConnector = value;
            SaveUsername = value?.connectorLoginKey ?? string.Empty;

            // A null selection clears every per-connector field; the previous password is already
            // stored.
            if (value == null)
            {
                Username = string.Empty;
                Password = string.Empty;
                MerchantNameDisplay = string.Empty;
                // A new empty collection, not Clear(), so OnGrabStoresChanged fires.
                GrabStores = new ObservableCollection<GrabStoreListItem>();
                SelectedStoreId = null;
                NotifyConnectionDisplay();
                OnPropertyChanged(nameof(ShowStorePicker));
                return;
            }

            var key = Key(value);
            Username = value.connectorLoginKey ?? string.Empty;
            Password = _passwordByConnector.TryGetValue(key, out var pw) ? pw : string.Empty;
            MerchantNameDisplay = value.merchantName ?? string.Empty;

            // Wraps a copy of the cached list, so edits to the bound collection do not touch the
            // cache; an empty cached list is treated as missing.
            if (_grabStoresByConnector.TryGetValue(key, out var stores) && stores.Count > 0)
                GrabStores = new ObservableCollection<GrabStoreListItem>(stores);
            else
                GrabStores = new ObservableCollection<GrabStoreListItem>();

            // Must come after GrabStores is assigned, because the sync reads GrabStores.
            SyncSelectedStoreFromConnector(value);
            NotifyConnectionDisplay();
            OnPropertyChanged(nameof(ShowStorePicker));
        }

        /// <summary>
        /// Picks the store whose Value equals the connector's merchantId as a string, else the
        /// first store. With stores "11" and "22", merchantId 22 gives "22" and merchantId 99 gives
        /// "11".
        /// </summary>
        private void SyncSelectedStoreFromConnector(MerchantConnector value)
        {
            if (GrabStores.Count == 0)
            {
                SelectedStoreId = null;
                return;
            }

            var mid = value.merchantId?.ToString();
            var match = GrabStores.FirstOrDefault(s => s.Value == mid);
            SelectedStoreId = match?.Value ?? GrabStores[0].Value;
        }

        /// <summary>
        /// A null connectorId maps to the empty string; most callers skip storing under that key.
        /// </summary>
        private static string Key(MerchantConnector c) => c.connectorId ?? string.Empty;

        /// <summary>
        /// True only when the global Grab_connected map exists, has this id and maps it to true; a
        /// missing map or missing entry counts as not connected.
        /// </summary>
        private static bool IsConnectorConnected(string connectorId)
        {
            if (string.IsNullOrEmpty(connectorId))
                return false;
            return GlobalCurrentUserState.Instance.Grab_connected is { } map
                   && map.TryGetValue(connectorId, out var on)
                   && on;
        }

        /// <summary>
        /// The derived flags do not track their inputs, so this is called after changes to the
        /// selection, stores, merchant name or the global connection map.
        /// </summary>
        private void NotifyConnectionDisplay()
        {
            OnPropertyChanged(nameof(ShowConnectedBadge));
            OnPropertyChanged(nameof(ShowDisconnectedBadge));
            OnPropertyChanged(nameof(HasStaleAccount));
            OnPropertyChanged(nameof(ShowDisconnectButton));
            OnPropertyChanged(nameof(ShowReconnectNote));
            OnPropertyChanged(nameof(ShowMerchantNameCaption));
        }

        /// <summary>
        /// Keeps the cache current as the user types, so switching away mid-edit keeps the latest
        /// value.
        /// </summary>
        partial void OnPasswordChanged(string value)
        {
            if (SelectedConnector == null)
                return;
            var key = Key(SelectedConnector);
            if (!string.IsNullOrEmpty(key))
                _passwordByConnector[key] = value;
        }

        /// <summary>
        /// Fires only when the collection instance is replaced, which is why every update assigns a
        /// new ObservableCollection.
        /// </summary>
        partial void OnGrabStoresChanged(ObservableCollection<GrabStoreListItem> value)
        {
            OnPropertyChanged(nameof(ShowStorePicker));
            NotifyConnectionDisplay();
        }

        partial void OnSelectedStoreIdChanged(string value)
        {
            NotifyConnectionDisplay();
        }

        /// <summary>
        /// ShowMerchantNameCaption depends on this text and must be re-read when it changes.
        /// </summary>
        partial void OnMerchantNameDisplayChanged(string value)
        {
            OnPropertyChanged(nameof(ShowMerchantNameCaption));
        }

        /// <summary>
        /// Builds a new dictionary instead of editing the shared one. With current {a:true,
        /// b:false} and ("b", true) it returns {a:true, b:true} and leaves current untouched; a
        /// null current gives {b:true}.
        /// </summary>
        private static Dictionary<string, bool> CloneWithGrabUpdate(string connectorId, bool connected)
        {
            var current = GlobalCurrentUserState.Instance.Grab_connected;
            var next = current != null
                ? new Dictionary<string, bool>(current)
                : new Dictionary<string, bool>();
            next[connectorId] = connected;
            return next;
        }

        /// <summary>
        /// Copies the connector so ApplySelectedStore can overwrite merchantId and merchantName on
        /// the request without changing the item in Connectors; HeadersMap gets a new dictionary,
        /// and null becomes empty.
        /// </summary>
        private static MerchantConnector CloneForPost(MerchantConnector c)
        {
            return new MerchantConnector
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
        }

        /// <summary>
        /// IsLoading covers the whole call, including the early return on a missing token, because
        /// finally always resets it.
        /// </summary>
        private async Task LoadConnectorsAsync()
        {
            IsLoading = true;
            try
            {
                var jwtToken = GlobalCurrentUserState.Instance.User?.JwtToken;
                if (string.IsNullOrEmpty(jwtToken))
                {
                    await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.", "Lỗi");
                    return;
                }

                var headers = new Dictionary<string, string>
                {
                    { "Authorization", "Bearer " + jwtToken }
                };

                try
                {
                    var url = $"{AppConfig.ServerBaseUrl}/api/partner/v2/grab_connectors";
                    var response = await ApiClient.GetAsync<List<MerchantConnector>>(url, headers);

                    if (response.Success && response.Data != null)
                    {
                        // Replacing the collection refreshes the hint; selecting the first item
                        // runs OnSelectedConnectorChanged to fill the fields. An empty list leaves
                        // SelectedConnector as it was.
                        Connectors = new ObservableCollection<MerchantConnector>(response.Data);
                        if (Connectors.Count > 0)
                            SelectedConnector = Connectors[0];
                    }
                    else
                    {
                        // A failed response or null data shows an error and leaves Connectors
                        // unchanged.
                        await MaterialDialogHelper.ShowErrorAsync("Không thể kết nối hệ thống để lấy thông tin các quán Grab cần kết nối.", "Lỗi");
                    }
                }
                catch (System.Exception ex)
                {
                    // Network or parse exceptions become an error dialog and are not rethrown.
                    await MaterialDialogHelper.ShowErrorAsync("Không thể kết nối hệ thống để lấy thông tin các quán cần kết nối.", "Lỗi");
                }
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Opens the guide link through the shell so the system's default handler takes it; a blank
        /// link does nothing and start failures are swallowed.
        /// </summary>
        [RelayCommand]
        private async Task OpenUserGuideAsync()
        {
            var url = UserGuideLink;
            if (string.IsNullOrWhiteSpace(url))
                return;

            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Expands the guide before raising the event, so a listener that scrolls finds the section
        /// already open.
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
        /// Runs the host's back callback; it does nothing when none was given.
        /// </summary>
        [RelayCommand]
        private void Thoat()
        {
            _navigateBack?.Invoke();
        }

        /// <summary>
        /// Requires a connector with an id, because the cookie handler later finds the connector by
        /// id; the id is recorded before the panel is shown.
        /// </summary>
        [RelayCommand]
        private async Task OpenGrabWebLoginAsync()
        {
            if (IsSubmitting)
                return;

            if (SelectedConnector == null || string.IsNullOrEmpty(SelectedConnector.connectorId))
            {
                await MaterialDialogHelper.ShowErrorAsync("Bạn phải chọn một quán cần kết nối", "Lỗi");
                return;
            }

            WebLoginConnectorId = SelectedConnector.connectorId;
            ShowGrabWebView = true;
        }

        [RelayCommand]
        private void CloseGrabWebLogin()
        {
            ShowGrabWebView = false;
        }

        /// <summary>Gọi từ GrabWebLoginPanel sau khi có cookie.</summary>
        public async Task HandleGrabCookieFromWebAsync(string cookieHeader, string connectorId)
        {
            // Ignores a blank cookie and any call made while another submission is running.
            if (IsSubmitting || string.IsNullOrWhiteSpace(cookieHeader))
                return;

            // Looks the connector up by the id passed in, not by the current selection, so the
            // cookie goes to the connector the panel was opened for.
            var connector = string.IsNullOrEmpty(connectorId)
                ? null
                : Connectors.FirstOrDefault(c => c.connectorId == connectorId);
            if (connector == null)
            {
                await MaterialDialogHelper.ShowErrorAsync("Bạn phải chọn một quán cần kết nối", "Lỗi");
                return;
            }

            // Re-selecting runs OnSelectedConnectorChanged, which reloads GrabStores and
            // SelectedStoreId for this connector before ApplySelectedStore reads them.
            if (!ReferenceEquals(SelectedConnector, connector))
                SelectedConnector = connector;

            // Cookie login sends the stored login key as username and an empty password.
            var post = new GrabConnectDto
            {
                username = connector.connectorLoginKey ?? string.Empty,
                password = string.Empty,
                cookie = cookieHeader,
                connector = CloneForPost(connector)
            };
            ApplySelectedStore(post, connector);

            await SubmitGrabConnectAsync(post, connector);
        }

        /// <summary>
        /// With two or more stores, uses the one matching SelectedStoreId. With exactly one, uses
        /// it. Otherwise only the top-level merchant fields are copied from the connector. For
        /// stores ("11","A") and ("22","B") with "22" selected, both the request and its connector
        /// get "22"/"B".
        /// </summary>
        private void ApplySelectedStore(GrabConnectDto post, MerchantConnector connector)
        {
            GrabStoreListItem storePick = null;
            if (GrabStores.Count > 1 && !string.IsNullOrWhiteSpace(SelectedStoreId))
                storePick = GrabStores.FirstOrDefault(x => x.Value == SelectedStoreId);
            if (storePick == null && GrabStores.Count == 1)
                storePick = GrabStores[0];
            if (storePick != null)
            {
                // Written to the copy from CloneForPost, so the original connector keeps its
                // merchant fields.
                post.connector.merchantId = storePick.Value;
                post.connector.merchantName = storePick.Label;
                post.merchantId = storePick.Value;
                post.merchantName = storePick.Label;
            }
            else if (connector.merchantId != null)
            {
                post.merchantId = connector.merchantId;
                post.merchantName = connector.merchantName;
            }
        }

        /// <summary>
        /// Both validity flags are set before returning, so the view can mark both fields at once.
        /// </summary>
        [RelayCommand]
        private async Task ConnectAsync()
        {
            var usernameOk = !string.IsNullOrWhiteSpace(Username);
            var passwordOk = !string.IsNullOrWhiteSpace(Password);
            IsUsernameValid = usernameOk;
            IsPasswordValid = passwordOk;
            if (!usernameOk || !passwordOk)
                return;

            if (SelectedConnector == null)
            {
                await MaterialDialogHelper.ShowErrorAsync("Bạn phải chọn một quán cần kết nối", "Lỗi");
                return;
            }

            // With several stores a choice is required; a single store is picked automatically in
            // ApplySelectedStore.
            if (GrabStores.Count > 1 && string.IsNullOrWhiteSpace(SelectedStoreId))
            {
                await MaterialDialogHelper.ShowErrorAsync("Bạn phải chọn một quán cần kết nối", "Lỗi");
                return;
            }

            var connector = SelectedConnector;
            var post = new GrabConnectDto
            {
                username = Username,
                password = Password,
                connector = CloneForPost(connector)
            };
            ApplySelectedStore(post, connector);

            _passwordByConnector[Key(connector)] = Password;

            await SubmitGrabConnectAsync(post, connector);
        }

        /// <summary>
        /// Saves credentials for automatic login with rememberAccount set. It uses the Save*
        /// fields, trims only the username and does not change the connection map or the store
        /// cache.
        /// </summary>
        [RelayCommand]
        private async Task SaveGrabLoginAsync()
        {
            if (IsSubmitting)
                return;

            var connector = SelectedConnector;
            if (connector == null)
            {
                await MaterialDialogHelper.ShowErrorAsync("Bạn phải chọn một quán cần kết nối", "Lỗi");
                return;
            }

            if (string.IsNullOrWhiteSpace(SaveUsername) || string.IsNullOrWhiteSpace(SavePassword))
            {
                await MaterialDialogHelper.ShowErrorAsync("Vui lòng nhập đầy đủ tên đăng nhập và mật khẩu", "Lỗi");
                return;
            }

            var post = new GrabConnectDto
            {
                username = SaveUsername.Trim(),
                password = SavePassword,
                rememberAccount = true,
                connector = CloneForPost(connector)
            };
            ApplySelectedStore(post, connector);

            // Set only after validation passes; finally clears it on every exit, including a
            // missing token.
            IsSubmitting = true;
            try
            {
                var jwtToken = GlobalCurrentUserState.Instance.User?.JwtToken;
                if (string.IsNullOrEmpty(jwtToken))
                {
                    await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.", "Lỗi");
                    return;
                }

                var headers = new Dictionary<string, string>
                {
                    { "Authorization", "Bearer " + jwtToken }
                };

                try
                {
                    var url = $"{AppConfig.ServerBaseUrl}/api/partner/v2/save_grab_login_by_connector";
                    var response = await ApiClient.PostAsync<GrabConnectDto, string>(url, post, headers);

                    // Success is judged by a 2xx status code alone; the string body is not read.
                    if (response.StatusCode >= 200 && response.StatusCode <= 299)
                    {
                        MaterialDialogHelper.ShowSuccessToast("Đã lưu tài khoản đăng nhập tự động", 1500);
                    }
                    else
                    {
                        await MaterialDialogHelper.ShowErrorAsync(
                            "Không thể lưu tài khoản đăng nhập, xin vui lòng thử lại sau.",
                            "Lỗi");
                    }
                }
                catch (System.Exception ex)
                {
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Không thể lưu tài khoản đăng nhập, xin vui lòng thử lại sau.",
                        "Lỗi");
                }
            }
            finally
            {
                IsSubmitting = false;
            }
        }

        /// <summary>
        /// Shared by the password and cookie paths. It posts the request, records the returned
        /// connected state in global state, then refreshes the cache and the visible fields.
        /// </summary>
        private async Task SubmitGrabConnectAsync(GrabConnectDto post, MerchantConnector selectedConnector)
        {
            IsSubmitting = true;
            try
            {
                var jwtToken = GlobalCurrentUserState.Instance.User?.JwtToken;
                if (string.IsNullOrEmpty(jwtToken))
                {
                    await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.", "Lỗi");
                    return;
                }

                var headers = new Dictionary<string, string>
                {
                    { "Authorization", "Bearer " + jwtToken }
                };

                try
                {
                    var url = $"{AppConfig.ServerBaseUrl}/api/partner/v2/connect_grab_by_connector";
                    var response = await ApiClient.PostAsync<GrabConnectDto, MerchantConnectResult>(url, post, headers);

                    // A failed call or empty body ends here with an error and no state change.
                    if (!response.Success || response.Data == null)
                    {
                        await MaterialDialogHelper.ShowErrorAsync(
                            "Không thể kết nối với Grab, xin vui lòng thử lại sau.",
                            "Lỗi");
                        return;
                    }

                    var result = response.Data;
                    // The id comes from the request's copy; an empty id returns without updating
                    // global state or showing a dialog.
                    var connectorId = post.connector.connectorId;
                    if (string.IsNullOrEmpty(connectorId))
                        return;

                    var gs = GlobalCurrentUserState.Instance;
                    // Only the Grab map is replaced; the other platform maps are passed back as
                    // they are. This runs before the connected check, so a false result also
                    // records this connector as disconnected.
                    gs.UpdateAllMerchantConnections(
                        CloneWithGrabUpdate(connectorId, result.connected),
                        gs.Spf_connected,
                        gs.Kdelivery_connected,
                        gs.Baemin_connected,
                        gs.Gojek_connected,
                        gs.Befood_connected,
                        gs.Xanh_connected,
                        gs.Shopee_connected);

                    if (result.connected)
                    {
                        // Null store names or ids become empty strings.
                        var stores = new List<GrabStoreListItem>();
                        if (result.stores != null)
                        {
                            foreach (var s in result.stores)
                            {
                                stores.Add(new GrabStoreListItem
                                {
                                    Label = s.merchantName ?? string.Empty,
                                    Value = s.merchantId ?? string.Empty
                                });
                            }
                        }

                        // The cache is updated even if the user switched connectors during the
                        // await; an empty list is stored as is.
                        _grabStoresByConnector[connectorId] = stores;
                        // The visible fields are updated only if the connector submitted is still
                        // the selected object.
                        var isShown = ReferenceEquals(SelectedConnector, selectedConnector);
                        if (isShown)
                            GrabStores = new ObservableCollection<GrabStoreListItem>(stores);

                        if (isShown && stores.Count > 0)
                        {
                            // Prefers the store that was submitted and falls back to the first
                            // store; for a submitted "22" not in the returned list, the first
                            // store's Value is chosen.
                            var target = post.merchantId;
                            var match = string.IsNullOrEmpty(target)
                                ? null
                                : stores.FirstOrDefault(x => x.Value == target);
                            SelectedStoreId = match?.Value ?? stores[0].Value;
                        }

                        if (isShown)
                            MerchantNameDisplay = post.connector.merchantName
                                ?? selectedConnector.merchantName
                                ?? string.Empty;

                        // Raised even when another connector is shown, because the global map
                        // changed.
                        NotifyConnectionDisplay();
                        OnPropertyChanged(nameof(ShowStorePicker));
                        await MaterialDialogHelper.ShowSuccessAsync("Kết nối thành công.", "Thành công");
                    }
                    else
                    {
                        // The server answered, but the account is not connected.
                        await MaterialDialogHelper.ShowErrorAsync(
                            "Không thể kết nối với Grab, xin vui lòng thử lại.",
                            "Lỗi");
                    }
                }
                catch (System.Exception ex)
                {
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Không thể kết nối với Grab, xin vui lòng thử lại sau.",
                        "Lỗi");
                }
            }
            finally
            {
                IsSubmitting = false;
            }
        }

        /// <summary>
        /// Proceeds only on an explicit yes; a false or null answer cancels.
        /// </summary>
        [RelayCommand]
        private async Task ConfirmDisconnectAsync()
        {
            if (SelectedConnector == null)
            {
                await MaterialDialogHelper.ShowErrorAsync("Bạn phải chọn một quán cần kết nối", "Lỗi");
                return;
            }

            var confirmed = await MaterialDialogHelper.ShowConfirmYesNoAsync(
                "Ngắt kết nối tài khoản Grab với quán này?",
                "Xác nhận",
                "Đồng ý",
                "Không");
            if (confirmed != true)
                return;

            // The copy is taken before any await, so the request targets the connector that was
            // selected when the user confirmed.
            var connector = CloneForPost(SelectedConnector);

            IsSubmitting = true;
            try
            {
                var jwtToken = GlobalCurrentUserState.Instance.User?.JwtToken;
                if (string.IsNullOrEmpty(jwtToken))
                {
                    await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.", "Lỗi");
                    return;
                }

                var headers = new Dictionary<string, string>
                {
                    { "Authorization", "Bearer " + jwtToken }
                };

                try
                {
                    var url = $"{AppConfig.ServerBaseUrl}/api/partner/v2/disconnect_grab_by_connector";
                    // Success needs both a successful response and a true body.
                    var response = await ApiClient.PostAsync<MerchantConnector, bool>(url, connector, headers);

                    if (response.Success && response.Data)
                    {
                        var connectorId = connector.connectorId;
                        if (!string.IsNullOrEmpty(connectorId))
                        {
                            var gs = GlobalCurrentUserState.Instance;
                            gs.UpdateAllMerchantConnections(
                                CloneWithGrabUpdate(connectorId, false),
                                gs.Spf_connected,
                                gs.Kdelivery_connected,
                                gs.Baemin_connected,
                                gs.Gojek_connected,
                                gs.Befood_connected,
                                gs.Xanh_connected,
                                gs.Shopee_connected);
                            // Dropping the cached stores makes ShowReconnectNote and the picker
                            // reflect the disconnect on the next selection.
                            _grabStoresByConnector.Remove(connectorId);
                        }

                        // Clearing the name and login key on the live selected object makes
                        // HasStaleAccount false, which hides the disconnect button.
                        if (SelectedConnector != null)
                        {
                            SelectedConnector.merchantName = string.Empty;
                            SelectedConnector.connectorLoginKey = string.Empty;
                        }
                        MerchantNameDisplay = string.Empty;
                        GrabStores = new ObservableCollection<GrabStoreListItem>();
                        SelectedStoreId = null;

                        NotifyConnectionDisplay();
                        OnPropertyChanged(nameof(ShowStorePicker));
                        // After a successful disconnect, the view navigates back through the host
                        // callback.
                        _navigateBack?.Invoke();
                    }
                    else
                    {
                        await MaterialDialogHelper.ShowErrorAsync(
                            "Không thể ngắt kết nối với Grab, xin vui lòng thử lại sau.",
                            "Lỗi");
                    }
                }
                catch (System.Exception ex)
                {
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Không thể ngắt kết nối với Grab, xin vui lòng thử lại sau.",
                        "Lỗi");
                }
            }
            finally
            {
                IsSubmitting = false;
            }
        }
    }
}
