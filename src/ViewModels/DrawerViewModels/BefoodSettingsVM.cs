/*
 * Backs a settings form that links merchant connectors to Befood accounts. LoadConnectorsAsync
 * fetches the connector list and picks one. Picking a connector fills the login fields, restores
 * any password typed earlier for it, and calls LoadBefoodStoresForConnectorAsync, which fills
 * BefoodStores from a per-connector cache or from the server. ConnectAsync and
 * ConfirmDisconnectAsync post a copy of the selected connector. On success they write the new
 * Befood flag into the shared GlobalCurrentUserState, which the badge properties read. Many
 * properties are computed, so the change handlers raise PropertyChanged for each computed property
 * that depends on them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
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
    public partial class BefoodSettingsVM : ObservableObject
    {
        /// <summary>
        /// Callback run by Thoat and after a successful disconnect. It may be null, and then
        /// neither of them navigates.
        /// </summary>
        private readonly Action? _navigateBack;
        /// <summary>
        /// Passwords typed in this session, keyed by connectorId and held in memory only. Switching
        /// to another connector and back restores the text. They are written by OnPasswordChanged,
        /// when the selection moves away, and before each connect request.
        /// </summary>
        private readonly Dictionary<string, string> _passwordByConnector = new();
        /// <summary>
        /// Store lists per connectorId, filled by the stores request or by a connect reply. A
        /// non-empty entry lets LoadBefoodStoresForConnectorAsync skip the request. The entry is
        /// removed after a successful disconnect.
        /// </summary>
        private readonly Dictionary<string, List<GrabStoreListItem>> _befoodStoresByConnector = new();
        /// <summary>
        /// The connector that was selected before the current one. The generated change hook
        /// receives only the new value, so this field is what lets the outgoing connector's
        /// Password be saved under its own key.
        /// </summary>
        private MerchantConnector? _previousConnector;

        [ObservableProperty]
        private ObservableCollection<MerchantConnector> connectors = new();

        [ObservableProperty]
        private MerchantConnector? selectedConnector;

        [ObservableProperty]
        private string username = string.Empty;

        [ObservableProperty]
        private string password = string.Empty;

        [ObservableProperty]
        private ObservableCollection<GrabStoreListItem> befoodStores = new();

        /// <summary>
        /// Holds a GrabStoreListItem.Value, which BuildBefoodStoreItems fills from the store's
        /// storeId. ConnectAsync parses this value into a number.
        /// </summary>
        [ObservableProperty]
        private string? selectedBefoodStoreId;

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private bool isLoadingBefoodStores;

        [ObservableProperty]
        private bool isSubmitting;

        [ObservableProperty]
        private bool isUsernameValid = true;

        [ObservableProperty]
        private bool isPasswordValid = true;

        [ObservableProperty]
        private string merchantNameDisplay = string.Empty;

        /// <summary>Only show the store combobox when more than one Befood store is linked.</summary>
        public bool ShowStorePicker => BefoodStores.Count > 1;

        /// <summary>
        /// ShowConnectedBadge and ShowDisconnectedBadge are exact complements, and having no
        /// selection counts as disconnected. Both read global state, which raises no notification
        /// here, so NotifyConnectionDisplay must be called after any change that could flip them.
        /// </summary>
        public bool ShowConnectedBadge =>
            SelectedConnector != null && IsBefoodConnected(SelectedConnector.connectorId);

        public bool ShowDisconnectedBadge =>
            SelectedConnector == null || !IsBefoodConnected(SelectedConnector.connectorId);

        [ObservableProperty]
        private bool guideExpanded = true;

        public event Action? ScrollToGuideSectionRequested;

        public string UserGuideLink => GlobalCurrentUserState.Instance.User_guide_link;

        public bool ShowNoConnectorsHint => Connectors.Count == 0;

        /// <summary>Store caption only on the chain-store path (combobox carries the name otherwise).</summary>
        public bool ShowMerchantNameCaption =>
            !ShowStorePicker && !string.IsNullOrWhiteSpace(MerchantNameDisplay);

        /// <summary>
        /// False while either the connector list or the store list is loading. CanConnectActions
        /// also requires that no submit is running. NotifyFormEnabled raises both properties
        /// because both depend on the loading flags.
        /// </summary>
        public bool IsFormEnabled => !IsLoading && !IsLoadingBefoodStores;

        public bool CanConnectActions => !IsSubmitting && IsFormEnabled;

        public BefoodSettingsVM(Action? navigateBack = null)
        {
            _navigateBack = navigateBack;
        }

        /// <summary>
        /// The constructor loads nothing, so the view has to call this once to populate Connectors
        /// and select the first connector.
        /// </summary>
        public Task InitializeAsync() => LoadConnectorsAsync();

        /// <summary>
        /// Picks the store whose Value equals the connector's merchantId and falls back to the
        /// first store. For example, with store values "10" and "20", merchantId "20" selects "20",
        /// and merchantId "99" selects "10". An empty list clears the selection.
        /// </summary>
        private void SyncSelectedStoreFromConnector(MerchantConnector value)
        {
            if (BefoodStores.Count == 0)
            {
                SelectedBefoodStoreId = null;
                return;
            }

            var mid = value.merchantId;
            var match = BefoodStores.FirstOrDefault(s => s.Value == mid);
            SelectedBefoodStoreId = match?.Value ?? BefoodStores[0].Value;
        }

        partial void OnConnectorsChanged(ObservableCollection<MerchantConnector> value) =>
            OnPropertyChanged(nameof(ShowNoConnectorsHint));

        /// <summary>
        /// The outgoing connector's Password is saved before _previousConnector is overwritten and
        /// before Password is reassigned. Otherwise the text typed for it would be lost. Assigning
        /// Password below runs OnPasswordChanged, which stores the restored (or empty) value under
        /// the new connector's key.
        /// </summary>
        partial void OnSelectedConnectorChanged(MerchantConnector? value)
        {
            if (_previousConnector != null)
            {
                var prevKey = Key(_previousConnector);
                if (!string.IsNullOrEmpty(prevKey))
                    _passwordByConnector[prevKey] = Password;
            }

            _previousConnector = value;

            // With no selection, every field is reset and the badges and picker visibility are
            // refreshed so the form shows an empty, disconnected state.
            if (value == null)
            {
                Username = string.Empty;
                Password = string.Empty;
                MerchantNameDisplay = string.Empty;
                BefoodStores = new ObservableCollection<GrabStoreListItem>();
                SelectedBefoodStoreId = null;
                NotifyConnectionDisplay();
                OnPropertyChanged(nameof(ShowStorePicker));
                return;
            }

            var k = Key(value);
            Username = value.connectorLoginKey ?? string.Empty;
            Password = _passwordByConnector.TryGetValue(k, out var storedPw) ? storedPw : string.Empty;
            MerchantNameDisplay = value.merchantName ?? string.Empty;

            // The call is not awaited. On the cache path no await is reached, so a cached list is
            // applied before the call returns. A fetched list arrives later, and the method then
            // syncs the selection itself.
            if (!string.IsNullOrWhiteSpace(value.merchantId))
                _ = LoadBefoodStoresForConnectorAsync(value);
            else
            {
                BefoodStores = new ObservableCollection<GrabStoreListItem>();
                SelectedBefoodStoreId = null;
            }

            // Syncs against whatever BefoodStores holds at this moment, which on the fetch path is
            // the list that was there before the request finished.
            SyncSelectedStoreFromConnector(value);

            NotifyConnectionDisplay();
            OnPropertyChanged(nameof(ShowStorePicker));
        }

        /// <summary>
        /// Keeps the password map current on every keystroke, so a connector switch or a reload
        /// cannot drop typed text. An empty key is skipped.
        /// </summary>
        partial void OnPasswordChanged(string value)
        {
            if (SelectedConnector != null)
            {
                var k = Key(SelectedConnector);
                if (!string.IsNullOrEmpty(k))
                    _passwordByConnector[k] = value;
            }
        }

        /// <summary>
        /// ShowStorePicker depends on the store count and ShowMerchantNameCaption depends on
        /// ShowStorePicker, so replacing the collection must raise both.
        /// </summary>
        partial void OnBefoodStoresChanged(ObservableCollection<GrabStoreListItem> value)
        {
            OnPropertyChanged(nameof(ShowStorePicker));
            NotifyConnectionDisplay();
        }

        partial void OnSelectedBefoodStoreIdChanged(string? value) => NotifyConnectionDisplay();

        partial void OnIsLoadingChanged(bool value) => NotifyFormEnabled();

        partial void OnIsLoadingBefoodStoresChanged(bool value) => NotifyFormEnabled();

        partial void OnIsSubmittingChanged(bool value) => OnPropertyChanged(nameof(CanConnectActions));

        partial void OnMerchantNameDisplayChanged(string value) =>
            OnPropertyChanged(nameof(ShowMerchantNameCaption));

        /// <summary>
        /// A null connectorId becomes "", which the callers treat as "no key": nothing is cached or
        /// looked up for it.
        /// </summary>
        private static string Key(MerchantConnector c) => c.connectorId ?? string.Empty;

        /// <summary>
        /// Maps server store records to list items. A record with merchantId "12", merchantName
        /// "Pho" and storeId "345" gets Label "12 - Pho", Value "345" and Name "Pho". Without a
        /// merchantId, the label is just the name.
        /// </summary>
        private static List<GrabStoreListItem> BuildBefoodStoreItems(
            IEnumerable<BefoodMerchantInformationDto> stores) =>
            stores
                .Select(m => new GrabStoreListItem
                {
                    Label = string.IsNullOrEmpty(m.merchantId)
                        ? m.merchantName ?? string.Empty
                        : $"{m.merchantId} - {m.merchantName}",
                    Value = m.storeId ?? string.Empty,
                    Name = m.merchantName ?? string.Empty,
                })
                .ToList();

        /// <summary>
        /// True only if the id is non-empty, the global map exists, the map has the id, and its
        /// value is true. A connector that is missing from the map counts as disconnected.
        /// </summary>
        private static bool IsBefoodConnected(string? connectorId) =>
            !string.IsNullOrEmpty(connectorId)
            && GlobalCurrentUserState.Instance.Befood_connected is { } d
            && d.TryGetValue(connectorId, out var on)
            && on;

        private void NotifyConnectionDisplay()
        {
            OnPropertyChanged(nameof(ShowConnectedBadge));
            OnPropertyChanged(nameof(ShowDisconnectedBadge));
            OnPropertyChanged(nameof(ShowMerchantNameCaption));
        }

        private void NotifyFormEnabled()
        {
            OnPropertyChanged(nameof(IsFormEnabled));
            OnPropertyChanged(nameof(CanConnectActions));
        }

        /// <summary>
        /// Builds a new map instead of writing into the global one. The global state changes only
        /// when the result is passed to UpdateAllMerchantConnections. For example, source {"a":
        /// true} with ("b", false) gives {"a": true, "b": false}, and a null source gives {"b":
        /// false}.
        /// </summary>
        private static Dictionary<string, bool> CloneWithBefoodUpdate(string connectorId, bool connected)
        {
            var src = GlobalCurrentUserState.Instance.Befood_connected;
            var d = src != null
                ? new Dictionary<string, bool>(src)
                : new Dictionary<string, bool>();
            d[connectorId] = connected;
            return d;
        }

        /// <summary>
        /// Field-by-field copy that is sent to the server. HeadersMap is copied into a new
        /// dictionary, or an empty one if null, so the posted object and the selected connector do
        /// not share it.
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
                HeadersMap = c.HeadersMap != null ? new Dictionary<string, string>(c.HeadersMap) : new Dictionary<string, string>(),
            };
        }

        /// <summary>
        /// Shows an error dialog and returns if there is no token, the request fails, or it throws.
        /// The finally block clears IsLoading on every path, including the early return.
        /// </summary>
        private async Task LoadConnectorsAsync()
        {
            IsLoading = true;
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
                    { "Authorization", $"Bearer {token}" }
                };

                var response = await ApiClient.GetAsync<List<MerchantConnector>>(
                    AppConfig.ServerBaseUrl + "/api/partner/v2/befood_connectors", headers);

                if (response is { Success: true, Data: not null })
                {
                    var prevId = SelectedConnector?.connectorId;
                    // Assigning a new collection instead of mutating it runs OnConnectorsChanged,
                    // which refreshes ShowNoConnectorsHint.
                    Connectors = new ObservableCollection<MerchantConnector>(response.Data);
                    // After a reload, the previous selection is kept by id if the server still
                    // returns it, and otherwise the first connector is chosen. An empty list
                    // leaves SelectedConnector as it was.
                    if (Connectors.Count > 0)
                    {
                        if (!string.IsNullOrEmpty(prevId))
                        {
                            var keep = Connectors.FirstOrDefault(c => c.connectorId == prevId);
                            SelectedConnector = keep ?? Connectors[0];
                        }
                        else
                            SelectedConnector = Connectors[0];
                    }
                }
                else
                {
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Không thể kết nối hệ thống để lấy thông tin các quán befood cần kết nối.", "Lỗi");
                }
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Không thể kết nối hệ thống để lấy thông tin các quán cần kết nối.", "Lỗi");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Returns without touching any state for a connector with no id.
        /// </summary>
        private async Task LoadBefoodStoresForConnectorAsync(MerchantConnector connector)
        {
            var id = Key(connector);
            if (string.IsNullOrEmpty(id))
                return;

            // An empty cached list is treated as absent, so the request is repeated for it.
            if (_befoodStoresByConnector.TryGetValue(id, out var cached) && cached.Count > 0)
            {
                BefoodStores = new ObservableCollection<GrabStoreListItem>(cached);
                SyncSelectedStoreFromConnector(connector);
                OnPropertyChanged(nameof(ShowStorePicker));
                return;
            }

            // Set only on the fetch path. If the token is missing, the method returns silently,
            // and the finally block still clears the flag and refreshes the picker.
            IsLoadingBefoodStores = true;
            try
            {
                var token = GlobalCurrentUserState.Instance.User?.JwtToken;
                if (string.IsNullOrEmpty(token))
                    return;

                var headers = new Dictionary<string, string>
                {
                    { "Authorization", $"Bearer {token}" }
                };

                // Posts a copy of the connector, and the reply's store records become the cached
                // item list.
                var post = CloneForPost(connector);
                var response = await ApiClient.PostAsync<MerchantConnector, List<BefoodMerchantInformationDto>>(
                    AppConfig.ServerBaseUrl + "/api/partner/v2/befood_stores",
                    post,
                    headers);

                if (response is { Success: true, Data: not null })
                {
                    var items = BuildBefoodStoreItems(response.Data);
                    _befoodStoresByConnector[id] = items;
                    // A reply for a connector that is no longer selected only fills the cache.
                    if (SelectedConnector == null || Key(SelectedConnector) != id)
                        return;
                    BefoodStores = new ObservableCollection<GrabStoreListItem>(items);
                    SyncSelectedStoreFromConnector(connector);
                }
                else if (SelectedConnector != null && Key(SelectedConnector) == id)
                {
                    // A failed fetch for the selected connector clears the list and the selection.
                    // An exception does the same.
                    BefoodStores = new ObservableCollection<GrabStoreListItem>();
                    SelectedBefoodStoreId = null;
                }
            }
            catch (Exception)
            {
                if (SelectedConnector != null && Key(SelectedConnector) == id)
                {
                    BefoodStores = new ObservableCollection<GrabStoreListItem>();
                    SelectedBefoodStoreId = null;
                }
            }
            finally
            {
                IsLoadingBefoodStores = false;
                OnPropertyChanged(nameof(ShowStorePicker));
            }
        }

        /// <summary>
        /// Opens the guide link with the shell's default handler. A blank link does nothing, and
        /// any exception from starting the process is ignored. There is no await inside, so the
        /// method completes synchronously.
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
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Expands the guide before raising the event, so the view scrolls to content that is
        /// visible. The handler is optional.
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
        /// Runs the back-navigation callback if one was given.
        /// </summary>
        [RelayCommand]
        private void Thoat()
        {
            _navigateBack?.Invoke();
        }

        /// <summary>
        /// The checks run in order: both fields, then a selection, then a store choice when more
        /// than one store exists. Each check stops without a request. IsUsernameValid and
        /// IsPasswordValid are set on every attempt, so an earlier error mark clears once the field
        /// is filled.
        /// </summary>
        [RelayCommand]
        private async Task ConnectAsync()
        {
            var userOk = !string.IsNullOrWhiteSpace(Username);
            var passOk = !string.IsNullOrWhiteSpace(Password);
            IsUsernameValid = userOk;
            IsPasswordValid = passOk;
            if (!userOk || !passOk)
                return;

            if (SelectedConnector == null)
            {
                await MaterialDialogHelper.ShowErrorAsync("Bạn phải chọn một quán cần kết nối", "Lỗi");
                return;
            }

            var connector = CloneForPost(SelectedConnector);
            var post = new BefoodConnectDto
            {
                username = Username,
                password = Password,
                connector = connector,
            };

            // A store is chosen only when there is more than one. With one store or none,
            // storeName and storeId stay unset on the request. For example, Value "345" sets
            // storeId 345, and a non-numeric Value leaves storeId unset.
            if (BefoodStores.Count > 1)
            {
                if (string.IsNullOrWhiteSpace(SelectedBefoodStoreId))
                {
                    await MaterialDialogHelper.ShowErrorAsync("Bạn phải chọn một quán cần kết nối", "Lỗi");
                    return;
                }

                var match = BefoodStores.FirstOrDefault(x => x.Value == SelectedBefoodStoreId);
                if (match != null)
                {
                    post.storeName = match.Name;
                    if (long.TryParse(match.Value, out var storeLong))
                        post.storeId = storeLong;
                }
            }

            // The password is saved before the request, so a reload after success that reselects
            // this connector restores it.
            _passwordByConnector[Key(SelectedConnector)] = Password;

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
                    { "Authorization", $"Bearer {token}" }
                };

                var response = await ApiClient.PostAsync<BefoodConnectDto, BefoodMerchantConnectResult>(
                    AppConfig.ServerBaseUrl + "/api/partner/v2/connect_befood_by_connector_v2",
                    post,
                    headers);

                if (!response.Success || response.Data == null)
                {
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Không thể kết nối với Befood, xin vui lòng thử lại sau.", "Lỗi");
                    return;
                }

                var data = response.Data;
                // The id comes from the clone, which equals the selected connector's id at the
                // time of the click.
                var cid = post.connector.connectorId;
                if (string.IsNullOrEmpty(cid))
                    return;

                var g = GlobalCurrentUserState.Instance;
                // Passes every other platform's flags through unchanged and replaces only the
                // Befood map with a copy that holds the new result.
                g.UpdateAllMerchantConnections(
                    g.Grab_connected,
                    g.Spf_connected,
                    g.Kdelivery_connected,
                    g.Baemin_connected,
                    g.Gojek_connected,
                    CloneWithBefoodUpdate(cid, data.connected),
                    g.Xanh_connected,
                    g.Shopee_connected);

                if (data.connected)
                {
                    // A non-empty store list in the reply replaces both the cache entry and
                    // BefoodStores. Otherwise the current list stays.
                    if (data.befoodStores != null && data.befoodStores.Count > 0)
                    {
                        var storeItems = BuildBefoodStoreItems(data.befoodStores);
                        if (!string.IsNullOrEmpty(cid))
                            _befoodStoresByConnector[cid] = storeItems;
                        BefoodStores = new ObservableCollection<GrabStoreListItem>(storeItems);
                    }

                    if (BefoodStores.Count > 0)
                    {
                        // Reselects the store that was submitted. For example, storeId 345 becomes
                        // "345". If no store was submitted, or "345" is not in the list, the first
                        // store is chosen.
                        var target = post.storeId > 0 ? post.storeId.ToString() : null;
                        if (!string.IsNullOrEmpty(target))
                        {
                            var sel = BefoodStores.FirstOrDefault(x => x.Value == target);
                            SelectedBefoodStoreId = sel?.Value ?? BefoodStores[0].Value;
                        }
                        else
                            SelectedBefoodStoreId = BefoodStores[0].Value;
                    }

                    // MerchantNameDisplay uses the submitted copy's merchantName first and falls
                    // back to the selected connector's name.
                    MerchantNameDisplay = post.connector.merchantName ?? SelectedConnector.merchantName ?? string.Empty;
                    NotifyConnectionDisplay();
                    OnPropertyChanged(nameof(ShowStorePicker));
                    MaterialDialogHelper.ShowSuccessToast("Đã kết nối thành công với Befood Merchant");
                    // Keep the form (do not navigate away). Refresh connector list from the server.
                    // This reload can change SelectedConnector, which reruns
                    // OnSelectedConnectorChanged. Because of that, the connector is reselected by
                    // id afterwards.
                    await LoadConnectorsAsync();
                    if (!string.IsNullOrEmpty(cid))
                    {
                        var match = Connectors.FirstOrDefault(c => c.connectorId == cid);
                        if (match != null)
                            SelectedConnector = match;
                    }
                }
                else
                {
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Không thể kết nối với Befood, xin vui lòng thử lại.", "Lỗi");
                }
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Không thể kết nối với Befood, xin vui lòng thử lại sau.", "Lỗi");
            }
            finally
            {
                IsSubmitting = false;
            }
        }

        /// <summary>
        /// Asks for confirmation first. Only an explicit true continues, so a false or null answer
        /// cancels.
        /// </summary>
        [RelayCommand]
        private async Task ConfirmDisconnectAsync()
        {
            if (SelectedConnector == null)
            {
                await MaterialDialogHelper.ShowErrorAsync("Bạn phải chọn một quán cần kết nối", "Lỗi");
                return;
            }

            var ok = await MaterialDialogHelper.ShowConfirmYesNoAsync(
                "Bạn có chắc muốn ngắt kết nối với Befood?",
                "Xác nhận",
                "Đồng ý",
                "Không");

            if (ok != true)
                return;

            // Copied before the request so the post uses the connector that was selected when the
            // user confirmed.
            var connector = CloneForPost(SelectedConnector);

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
                    { "Authorization", $"Bearer {token}" }
                };

                var response = await ApiClient.PostAsync<MerchantConnector, bool>(
                    AppConfig.ServerBaseUrl + "/api/partner/v2/disconnect_befood_by_connector",
                    connector,
                    headers);

                // Success requires the reply to be successful and its data to be true. Every other
                // reply falls through to the error dialog below.
                if (response is { Success: true, Data: true })
                {
                    var disconnectedId = connector.connectorId;
                    if (!string.IsNullOrEmpty(disconnectedId))
                    {
                        var g = GlobalCurrentUserState.Instance;
                        g.UpdateAllMerchantConnections(
                            g.Grab_connected,
                            g.Spf_connected,
                            g.Kdelivery_connected,
                            g.Baemin_connected,
                            g.Gojek_connected,
                            CloneWithBefoodUpdate(disconnectedId, false),
                            g.Xanh_connected,
                            g.Shopee_connected);
                    }

                    // Drops the cached stores so that selecting this connector later fetches them
                    // again.
                    if (_befoodStoresByConnector.ContainsKey(connector.connectorId))
                        _befoodStoresByConnector.Remove(connector.connectorId);

                    // The store state is cleared and the badges refreshed before navigating back,
                    // so the form no longer shows the old stores if it is shown again.
                    BefoodStores = new ObservableCollection<GrabStoreListItem>();
                    SelectedBefoodStoreId = null;
                    NotifyConnectionDisplay();
                    OnPropertyChanged(nameof(ShowStorePicker));
                    _navigateBack?.Invoke();
                    return;
                }

                await MaterialDialogHelper.ShowErrorAsync(
                    "Không thể ngắt kết nối với Befood, xin vui lòng thử lại sau.", "Lỗi");
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Không thể ngắt kết nối với Befood, xin vui lòng thử lại sau.", "Lỗi");
            }
            finally
            {
                IsSubmitting = false;
            }
        }
    }
}
