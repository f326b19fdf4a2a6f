/*
 * Binds a settings drawer that links server-side connectors to SPF merchant accounts and shows
 * whether each one is connected. LoadConnectorsAsync (through InitializeAsync) fetches the
 * connectors and selects the first. Each change of selection restores that connector's login name
 * and cached password, picks partner or account mode, and loads its store list through a
 * per-connector cache. The partner-token, in-app and account paths all post to the same connect
 * endpoint, write the result into the global SPF connection map, then reload connectors and
 * refresh stores. A separate QR flow uses two dispatcher timers to count down and poll, then posts
 * the chosen restaurant.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Ralvelia.Actions;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;

namespace Ralvelia.ViewModels.DrawerViewModels;

public partial class SpfSettingsVM : ObservableObject
{
    /// <summary>
    /// Callback invoked by Thoat and after a successful disconnect; when null, both leave the
    /// drawer where it is.
    /// </summary>
    private readonly Action? _navigateBack;

    /// <summary>List of connectors from GET /api/partner/v2/spf_connectors</summary>
    [ObservableProperty]
    private ObservableCollection<MerchantConnector> connectors = new();

    /// <summary>Currently selected connector</summary>
    [ObservableProperty]
    private MerchantConnector? selectedConnector;

    /// <summary>
    /// Connector that was selected before the latest change, kept so OnSelectedConnectorChanged can
    /// save the password under the old key before it loads the new connector's values.
    /// </summary>
    private MerchantConnector? _previousConnector;

    // Per-connector password cache
    private readonly Dictionary<string, string> _accountPasswordByConnector = new();

    /// <summary>
    /// Filled from the selected connector's connectorLoginKey; a non-blank value switches the
    /// drawer to account mode (1) on selection.
    /// </summary>
    [ObservableProperty]
    private string username = string.Empty;

    /// <summary>
    /// Each change is written to the per-connector password cache by OnAccountPasswordChanged.
    /// </summary>
    [ObservableProperty]
    private string accountPassword = string.Empty;

    /// <summary>
    /// Stores for the selected connector: Value holds the merchantId as a string and Label the
    /// merchant name. More than one entry shows the picker.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<GrabStoreListItem> spfStores = new();

    /// <summary>
    /// Holds one of the Value strings in SpfStores, or null when there are no stores;
    /// SyncSelectedStoreFromConnector falls back to the first store.
    /// </summary>
    [ObservableProperty]
    private string? selectedSpfStoreId;

    /// <summary>
    /// True only while LoadConnectorsAsync runs; reset in its finally block.
    /// </summary>
    [ObservableProperty]
    private bool isLoading;

    /// <summary>
    /// True while a connect or disconnect request is in flight; each command resets it in a finally
    /// block, including on early returns.
    /// </summary>
    [ObservableProperty]
    private bool isSubmitting;

    /// <summary>
    /// Starts true so the field shows no error until ConnectViaAccountAsync has validated it once.
    /// </summary>
    [ObservableProperty]
    private bool isUsernameValid = true;

    [ObservableProperty]
    private bool isAccountPasswordValid = true;

    /// <summary>0 = Merchant (Portal Partner), 1 = Account</summary>
    [ObservableProperty]
    private int connectionMode; // 0 = Merchant/Partner, 1 = Account

    /// <summary>
    /// Taken from the connector's merchantName; the caption is shown only when the store picker is
    /// hidden.
    /// </summary>
    [ObservableProperty]
    private string merchantNameDisplay = string.Empty;

    /// <summary>
    /// Starts expanded; ShowUserGuideSection forces it open again before requesting the scroll.
    /// </summary>
    [ObservableProperty]
    private bool guideExpanded = true;

    /// <summary>
    /// Set by OpenPartnerWeb only after the link and a connector are present; cleared by
    /// ClosePartnerWeb or by a successful connect in ConnectWithSpfBodyAsync.
    /// </summary>
    [ObservableProperty]
    private bool showPartnerWebView;

    /// <summary>
    /// True during InitiateOfficialConnectAsync; set inside its try so the finally always clears
    /// it.
    /// </summary>
    [ObservableProperty]
    private bool isInitiating;

    /// <summary>
    /// Opened when initiation succeeds; closed by CloseQrDialog or by a SUCCESS poll result.
    /// </summary>
    [ObservableProperty]
    private bool qrDialogVisible;

    /// <summary>
    /// Setting this regenerates QrCodeImage through OnInitiateDataChanged; setting it to null
    /// clears the image.
    /// </summary>
    [ObservableProperty]
    private SpfConnectInitiateData? initiateData;

    [ObservableProperty]
    private BitmapImage? qrCodeImage;

    /// <summary>
    /// Mirrors whether the timers exist: StartPolling sets it and StopPolling clears it.
    /// </summary>
    [ObservableProperty]
    private bool isPolling;

    /// <summary>
    /// Text shown under the QR code: empty, waiting, expired or an error message from the poll
    /// result.
    /// </summary>
    [ObservableProperty]
    private string pollingStatus = string.Empty;

    /// <summary>
    /// Counted down once per second by _ttlTimer; QrValid and TtlDisplay derive from it and are
    /// raised by hand after each change.
    /// </summary>
    [ObservableProperty]
    private int ttlRemaining; // seconds

    /// <summary>
    /// Opened by a SUCCESS poll result so the user can pick which restaurant to bind.
    /// </summary>
    [ObservableProperty]
    private bool restaurantDialogVisible;

    /// <summary>
    /// Restaurants returned with the SUCCESS poll result; replaced with an empty collection after a
    /// selection is saved.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<SFRestaurantOfficial> officialRestaurants = new();

    [ObservableProperty]
    private SFRestaurantOfficial? selectedOfficialRestaurant;

    /// <summary>
    /// While true, CloseRestaurantDialog leaves the dialog open.
    /// </summary>
    [ObservableProperty]
    private bool isSelectingRestaurant;

    /// <summary>
    /// Shown after the restaurant choice is saved; hidden by DismissOfficialSuccess.
    /// </summary>
    [ObservableProperty]
    private bool officialSuccessVisible;

    /// <summary>
    /// Poll timer created by StartPolling and stopped and nulled by StopPolling.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _pollTimer;
    /// <summary>
    /// One-second countdown timer; it stops both timers once TtlRemaining reaches zero.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _ttlTimer;

    /// <summary>
    /// Raised by ShowUserGuideSection so the view can scroll to the guide.
    /// </summary>
    public event Action? ScrollToGuideSectionRequested;

    /// <summary>
    /// These computed flags do not notify by themselves; OnConnectionModeChanged raises them along
    /// with the button flags.
    /// </summary>
    public bool IsPartnerMode => ConnectionMode == 0;
    public bool IsAccountMode => ConnectionMode == 1;
    /// <summary>
    /// A single store is used without asking, so the picker only appears for two or more.
    /// </summary>
    public bool ShowStorePicker => SpfStores.Count > 1;
    /// <summary>
    /// Reads the global SPF connection map, so it only changes on screen when
    /// NotifyConnectionDisplay is called after the map is replaced.
    /// </summary>
    public bool ShowConnectedBadge =>
        SelectedConnector != null && IsSpfConnected(SelectedConnector.connectorId);

    public bool ShowDisconnectedBadge =>
        SelectedConnector == null || !IsSpfConnected(SelectedConnector.connectorId);

    /// <summary>
    /// Read from global user state on each access; OpenPartnerWeb refuses to open the view when it
    /// is empty.
    /// </summary>
    public string ShopeePartnerUrl => GlobalCurrentUserState.Instance.Shopee_partner_link;

    public string UserGuideLink => GlobalCurrentUserState.Instance.User_guide_link;

    /// <summary>
    /// Raised by OnConnectorsChanged, which fires only when the whole collection is replaced.
    /// </summary>
    public bool ShowNoConnectorsHint => Connectors.Count == 0;

    public bool ShowMerchantNameCaption =>
        !ShowStorePicker && !string.IsNullOrWhiteSpace(MerchantNameDisplay);

    // Nút kết nối theo tab
    public bool ShowBtnPartnerWeb => IsPartnerMode && !ShowConnectedBadge;
    /// <summary>
    /// In partner mode exactly one of this and ShowBtnPartnerWeb is true, because they test
    /// ShowConnectedBadge in opposite ways: the web login is offered until the connector is
    /// connected, then the in-app connect.
    /// </summary>
    public bool ShowBtnPartnerInApp => IsPartnerMode && ShowConnectedBadge;
    public bool ShowBtnAccountConnect => IsAccountMode;

    /// <summary>
    /// Does no loading; InitializeAsync must be awaited afterwards to fill Connectors.
    /// </summary>
    public SpfSettingsVM(Action? navigateBack = null)
    {
        _navigateBack = navigateBack;
    }

    /// <summary>Call once after construction to load connectors from server.</summary>
    public Task InitializeAsync() => LoadConnectorsAsync();

    /// <summary>
    /// Picks the store whose Value equals the connector's merchantId by ordinal comparison,
    /// otherwise the first store. Example: stores "101" and "202" with merchantId "202" select
    /// "202"; merchantId "999" selects "101"; an empty list gives null.
    /// </summary>
    private void SyncSelectedStoreFromConnector(MerchantConnector value)
    {
        if (SpfStores.Count == 0)
        {
            SelectedSpfStoreId = null;
            return;
        }
        var mid = value.merchantId;
        var match = SpfStores.FirstOrDefault(
            s => string.Equals(s.Value, mid, StringComparison.Ordinal));
        SelectedSpfStoreId = match?.Value ?? SpfStores[0].Value;
    }

    /// <summary>
    /// Encodes the text at error-correction level Q, 8 pixels per module, black on white, into PNG
    /// bytes and loads them into a frozen bitmap. Returns null for empty input or if any step
    /// throws.
    /// </summary>
    private static BitmapImage? GenerateQrBitmapImage(string qrData)
    {
        if (string.IsNullOrEmpty(qrData)) return null;
        try
        {
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(qrData, QRCodeGenerator.ECCLevel.Q);
            using var pngQr = new PngByteQRCode(data);
            var bytes = pngQr.GetGraphic(8, new byte[] { 0, 0, 0 }, new byte[] { 255, 255, 255 });
            var bmp = new BitmapImage();
            using var ms = new MemoryStream(bytes);
            bmp.BeginInit();
            // OnLoad reads the whole stream during EndInit, which is required because the
            // MemoryStream is disposed when the method returns.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            // Freezing makes the bitmap read-only so it can be bound from any thread.
            bmp.Freeze();
            return bmp;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A null connectorId becomes the empty string, which callers treat as having no key and skip
    /// caching for.
    /// </summary>
    private static string Key(MerchantConnector c) => c.connectorId ?? string.Empty;

    /// <summary>
    /// True only when the global map exists, contains the id, and holds true; missing entries count
    /// as disconnected.
    /// </summary>
    private static bool IsSpfConnected(string? connectorId)
    {
        if (string.IsNullOrEmpty(connectorId)) return false;
        return GlobalCurrentUserState.Instance.Spf_connected is { } map
               && map.TryGetValue(connectorId, out var v)
               && v;
    }

    private void NotifyConnectionDisplay()
    {
        OnPropertyChanged(nameof(ShowConnectedBadge));
        OnPropertyChanged(nameof(ShowDisconnectedBadge));
        OnPropertyChanged(nameof(ShowMerchantNameCaption));
        OnPropertyChanged(nameof(ShowBtnPartnerWeb));
        OnPropertyChanged(nameof(ShowBtnPartnerInApp));
        OnPropertyChanged(nameof(ShowBtnAccountConnect));
    }

    /// <summary>
    /// Builds a new dictionary from the global SPF map with one entry set, leaving the current map
    /// unchanged; callers pass it to UpdateAllMerchantConnections in place of that map. Example:
    /// {a:true} with ("b", false) gives {a:true, b:false}.
    /// </summary>
    private static Dictionary<string, bool> CloneWithSpfUpdate(string connectorId, bool connected)
    {
        var existing = GlobalCurrentUserState.Instance.Spf_connected;
        var updated = existing != null
            ? new Dictionary<string, bool>(existing)
            : new Dictionary<string, bool>();
        updated[connectorId] = connected;
        return updated;
    }

    /// <summary>
    /// Copies the listed fields into a new connector and gives it its own HeadersMap, turning null
    /// into empty, so request bodies built from it do not share the dictionary of the object held
    /// in Connectors. Fields not listed, such as additionalInfo, are left at their defaults.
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
            : new Dictionary<string, string>(),
    };

    /// <summary>
    /// The outer try/finally clears IsLoading on every exit, including the early return for a
    /// missing token; the inner catch turns any exception into the same error dialog as a failed
    /// response.
    /// </summary>
    private async Task LoadConnectorsAsync()
    {
        IsLoading = true;
        try
        {
            try
            {
                var token = GlobalCurrentUserState.Instance.User?.JwtToken;
                if (string.IsNullOrEmpty(token))
                {
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Phiên đăng nhập đã hết hạn.",
                        "Lỗi");
                    return;
                }
                var headers = new Dictionary<string, string>
                {
                    { "Authorization", $"Bearer {token}" }
                };

                var response = await ApiClient.GetAsync<List<MerchantConnector>>(
                    $"{AppConfig.ServerBaseUrl}/api/partner/v2/spf_connectors",
                    headers);

                if (response.Success && response.Data != null)
                {
                    // Replaces the collection wholesale, which raises OnConnectorsChanged; unlike
                    // ReloadConnectorsKeepSelectionAsync, the previous selection is not restored.
                    Connectors = [.. response.Data];

                    // Pushes the fresh list to the global connector state.
                    GlobalCurrentUserActions.UpdateConnectorsSpf(Connectors);

                    // With an empty list, SelectedConnector keeps its previous value; setting the
                    // first connector triggers OnSelectedConnectorChanged, which loads that
                    // connector's stores.
                    if (Connectors.Count > 0)
                    {
                        SelectedConnector = Connectors[0];
                    }
                }
                else
                {
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Không thể kết nối hệ thống để lấy thông tin các quán Shopee Food cần kết nối.",
                        "Lỗi");
                }
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Không thể kết nối hệ thống để lấy thông tin các quán Shopee Food cần kết nối.", "Lỗi");
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Serves a non-empty cached list first; otherwise posts the connector and maps the result into
    /// list items. An empty result is cached but fails the Count &gt; 0 test, so it is fetched
    /// again next time. Results are applied only if this connector is still selected once the
    /// request returns.
    /// </summary>
    private async Task LoadSpfStoresForConnectorAsync(MerchantConnector connector)
    {
        var id = Key(connector);
        // A connector without an id gets no stores loaded and SpfStores is left as it was.
        if (string.IsNullOrEmpty(id)) return;

        if (_spfStoresByConnector.TryGetValue(id, out var cached) && cached.Count > 0)
        {
            // The cached list is copied into a new collection so that OnSpfStoresChanged fires.
            SpfStores = new ObservableCollection<GrabStoreListItem>(cached);
            SyncSelectedStoreFromConnector(connector);
            OnPropertyChanged(nameof(ShowStorePicker));
            return;
        }

        try
        {
            var token = GlobalCurrentUserState.Instance.User?.JwtToken;
            // With no session token it returns without a dialog; the finally block still raises
            // ShowStorePicker.
            if (string.IsNullOrEmpty(token))
                return;
            var headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
            var post = CloneForPost(connector);
            var storesUrl = $"{AppConfig.ServerBaseUrl}/api/partner/v2/spf_stores";
            var response = await ApiClient.PostAsync<MerchantConnector, List<MerchantInformationDto>>(
                storesUrl,
                post,
                headers);
            if (response.Success && response.Data != null)
            {
                // Null merchant names or ids become empty strings in the items.
                var items = new List<GrabStoreListItem>();
                foreach (var s in response.Data)
                {
                    items.Add(new GrabStoreListItem
                    {
                        Label = s.merchantName ?? string.Empty,
                        Value = s.merchantId ?? string.Empty,
                    });
                }

                // Cached even if the user has already selected a different connector, so switching
                // back reuses the result.
                _spfStoresByConnector[id] = items;
                // The user may have switched connectors while the request was pending; a stale
                // response must not overwrite the newer connector's stores.
                if (SelectedConnector == null || Key(SelectedConnector) != id)
                    return;
                SpfStores = new ObservableCollection<GrabStoreListItem>(items);
                SyncSelectedStoreFromConnector(connector);
            }
            else if (SelectedConnector != null && Key(SelectedConnector) == id)
            {
                // A failed response clears the list only when this connector is still selected.
                SpfStores = new ObservableCollection<GrabStoreListItem>();
                SelectedSpfStoreId = null;
            }
        }
        catch
        {
            // Same guard as for a failed response: an exception clears stores only for the
            // connector still on screen.
            if (SelectedConnector != null && Key(SelectedConnector) == id)
            {
                SpfStores = new ObservableCollection<GrabStoreListItem>();
                SelectedSpfStoreId = null;
            }
        }
        finally
        {
            // Raised after every outcome of the request.
            OnPropertyChanged(nameof(ShowStorePicker));
        }
    }

    // -------------------------------------------------------------------------
    // Commands
    // -------------------------------------------------------------------------

    [RelayCommand]
    private void SetConnectionMode(string? t)
    {
        // The view passes "0" or "1" as the command parameter; any other value leaves the mode
        // unchanged.
        if (t == "0") ConnectionMode = 0;
        else if (t == "1") ConnectionMode = 1;
    }

    [RelayCommand]
    private async Task OpenUserGuideAsync()
    {
        // Opens the guide link through the shell so the default handler chooses the program; a
        // blank link does nothing and launch errors are ignored.
        var url = UserGuideLink;
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true,
            });
        }
        catch
        {
            // ignore
        }
    }

    [RelayCommand]
    private void ShowUserGuideSection()
    {
        // Expanding before raising the event means the section is already open when the view
        // scrolls to it.
        GuideExpanded = true;
        ScrollToGuideSectionRequested?.Invoke();
    }

    [RelayCommand]
    private void ToggleGuideExpanded() => GuideExpanded = !GuideExpanded;

    /// <summary>
    /// Does nothing when no navigation callback was supplied.
    /// </summary>
    [RelayCommand]
    private void Thoat() => _navigateBack?.Invoke();

    [RelayCommand]
    private void OpenPartnerWeb()
    {
        // Both checks show their dialog without awaiting it, because this command is synchronous.
        if (string.IsNullOrEmpty(ShopeePartnerUrl))
        {
            _ = MaterialDialogHelper.ShowErrorAsync(
                "Chưa cấu hình liên kết Shopee Partner. Vui lòng liên hệ quản trị.",
                "Lỗi");
            return;
        }
        if (SelectedConnector == null)
        {
            _ = MaterialDialogHelper.ShowErrorAsync(
                "Vui lòng chọn cổng Shopee Food cần kết nối.",
                "Lỗi");
            return;
        }
        // Only toggles the flag; the view hosts the page and later calls
        // HandlePartnerTokenFromWebAsync.
        ShowPartnerWebView = true;
    }

    [RelayCommand]
    private void ClosePartnerWeb() => ShowPartnerWebView = false;

    /// <summary>Called from code-behind after WebView2 returns an access token.</summary>
    public async Task HandlePartnerTokenFromWebAsync(string rawCookieJwt)
    {
        // The helper pulls the inner token out of the cookie JWT; an empty result means no usable
        // session. The token is then passed as partnerPassword and put into the body's password
        // with double quotes stripped; inAppWithStore stays false, so no store choice is applied.
        var innerToken = ShopeePartnerTokenHelper.TryExtractInnerTokenFromCookieJwt(rawCookieJwt);
        if (string.IsNullOrEmpty(innerToken))
        {
            await MaterialDialogHelper.ShowErrorAsync(
                "Chưa lấy được phiên Shopee Partner. Vui lòng đăng nhập lại trên trang Shopee.",
                "Lỗi");
            return;
        }
        await ConnectWithSpfBodyAsync(
            (pwd, c) => new SpfConnectDto
            {
                password = string.IsNullOrEmpty(pwd) ? null : pwd.Replace("\"", string.Empty, StringComparison.Ordinal),
                connector = c,
            },
            innerToken);
    }

    /// <summary>
    /// Shared by the partner-token and in-app paths: build receives partnerPassword and a cloned
    /// connector. On success with a connector id, the global map records result.connected; when
    /// that is true, connectors are reloaded, stores refreshed, a 5000 ms toast shown and the
    /// partner view closed.
    /// </summary>
    private async Task ConnectWithSpfBodyAsync(
        Func<string?, MerchantConnector, SpfConnectDto> build,
        string? partnerPassword,
        bool inAppWithStore = false)
    {
        if (SelectedConnector == null)
        {
            await MaterialDialogHelper.ShowErrorAsync(
                "Bạn phải chọn một quán cần kết nối",
                "Lỗi");
            return;
        }

        // Cloned so that changes made to the request body never touch the selected connector.
        var connector = CloneForPost(SelectedConnector);
        var post = build(partnerPassword, connector);
        // The store choice overrides the body only for the in-app path. Even a single store needs
        // SelectedSpfStoreId, which SyncSelectedStoreFromConnector normally sets to the first
        // store.
        if (inAppWithStore && SpfStores.Count > 0)
        {
            if (string.IsNullOrWhiteSpace(SelectedSpfStoreId))
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Bạn phải chọn một quán cần kết nối",
                    "Lỗi");
                return;
            }
            // If the id is no longer in the list, the body keeps whatever merchant fields build
            // set. Example: Value "12345" gives merchantId 12345; a non-numeric Value sets only
            // merchantName.
            var store = SpfStores.FirstOrDefault(x => x.Value == SelectedSpfStoreId);
            if (store != null)
            {
                if (long.TryParse(store.Value, out var mid))
                    post.merchantId = mid;
                post.merchantName = store.Label;
            }
        }

        // Set only after validation, so dialogs for missing input never leave the busy flag on.
        IsSubmitting = true;
        try
        {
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

                var response = await ApiClient.PostAsync<SpfConnectDto, MerchantConnectResult>(
                    $"{AppConfig.ServerBaseUrl}/api/partner/v2/connect_spf_by_connector",
                    post,
                    headers);

                if (response.Success && response.Data != null)
                {
                    var result = response.Data;
                    // Without a connector id there is no key to record, so it returns silently;
                    // the finally block still clears IsSubmitting.
                    var connectorId = post.connector.connectorId;
                    if (string.IsNullOrEmpty(connectorId))
                        return;

                    var user = GlobalCurrentUserState.Instance;
                    // The map is updated even when connected is false, so a failed attempt records
                    // the connector as disconnected.
                    user.UpdateAllMerchantConnections(
                        user.Grab_connected,
                        CloneWithSpfUpdate(connectorId, result.connected),
                        user.Kdelivery_connected,
                        user.Baemin_connected,
                        user.Gojek_connected,
                        user.Befood_connected,
                        user.Xanh_connected,
                        user.Shopee_connected);

                    // Reloading first makes SelectedConnector the fresh server object before its
                    // store cache is dropped and refetched.
                    if (result.connected)
                    {
                        await ReloadConnectorsKeepSelectionAsync();
                        await RefreshSpfStoresCacheForSelectedAsync();
                        MaterialDialogHelper.ShowSuccessToast("Đã kết nối thành công với Shopee Merchant.", 5000);
                        ShowPartnerWebView = false;
                        return;
                    }
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Không thể kết nối với Shopee Merchant, xin vui lòng thử lại.",
                        "Lỗi");
                }
                else
                {
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Không thể kết nối với Shopee Merchant, xin vui lòng thử lại sau.",
                        "Lỗi");
                }
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Không thể kết nối với Shopee Merchant, xin vui lòng thử lại sau.",
                    "Lỗi");
            }
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    [RelayCommand]
    private async Task ConnectInAppAsync()
    {
        // Checked here as well as in ConnectWithSpfBodyAsync. This path sends no password and
        // applies the selected store.
        if (SelectedConnector == null)
        {
            await MaterialDialogHelper.ShowErrorAsync(
                "Bạn phải chọn một quán cần kết nối",
                "Lỗi");
            return;
        }
        await ConnectWithSpfBodyAsync(
            (_, c) => new SpfConnectDto
            {
                password = null,
                connector = c,
            },
            partnerPassword: null,
            inAppWithStore: true);
    }

    [RelayCommand]
    private async Task ConnectViaAccountAsync()
    {
        // Whitespace-only input counts as missing; both flags are set before returning so the view
        // can mark both fields at once.
        var usernameValid = !string.IsNullOrWhiteSpace(Username);
        var passwordValid = !string.IsNullOrWhiteSpace(AccountPassword);
        IsUsernameValid = usernameValid;
        IsAccountPasswordValid = passwordValid;
        if (!usernameValid || !passwordValid) return;

        if (SelectedConnector == null)
        {
            await MaterialDialogHelper.ShowErrorAsync(
                "Bạn phải chọn một quán cần kết nối",
                "Lỗi");
            return;
        }

        var connector = CloneForPost(SelectedConnector);
        var post = new SpfConnectDto
        {
            username = Username,
            accountPassword = AccountPassword,
            connector = connector,
        };

        // Two or more stores require an explicit choice; with none, the body carries only the
        // connector's own merchant data.
        if (SpfStores.Count > 1)
        {
            if (string.IsNullOrWhiteSpace(SelectedSpfStoreId))
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Bạn phải chọn một quán cần kết nối",
                    "Lỗi");
                return;
            }
            var store = SpfStores.FirstOrDefault(x => x.Value == SelectedSpfStoreId);
            if (store != null)
            {
                if (long.TryParse(store.Value, out var mid))
                    post.merchantId = mid;
                post.merchantName = store.Label;
            }
        }
        else if (SpfStores.Count == 1)
        {
            // A single store is used without asking; a non-numeric Value leaves merchantId unset
            // and sets only the name.
            var only = SpfStores[0];
            if (long.TryParse(only.Value, out var mid))
                post.merchantId = mid;
            post.merchantName = only.Label;
        }

        // Cached before the request, so the typed password is kept for this connector even if the
        // connect fails.
        _accountPasswordByConnector[Key(SelectedConnector)] = AccountPassword;

        IsSubmitting = true;
        try
        {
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

                var response = await ApiClient.PostAsync<SpfConnectDto, MerchantConnectResult>(
                    $"{AppConfig.ServerBaseUrl}/api/partner/v2/connect_spf_by_connector",
                    post,
                    headers);
                // Same result handling as ConnectWithSpfBodyAsync, except that ShowPartnerWebView
                // is left as it is.
                if (response.Success && response.Data != null)
                {
                    var result = response.Data;
                    var connectorId = post.connector.connectorId;
                    if (string.IsNullOrEmpty(connectorId))
                        return;
                    var user = GlobalCurrentUserState.Instance;
                    user.UpdateAllMerchantConnections(
                        user.Grab_connected,
                        CloneWithSpfUpdate(connectorId, result.connected),
                        user.Kdelivery_connected,
                        user.Baemin_connected,
                        user.Gojek_connected,
                        user.Befood_connected,
                        user.Xanh_connected,
                        user.Shopee_connected);

                    if (result.connected)
                    {
                        await ReloadConnectorsKeepSelectionAsync();
                        await RefreshSpfStoresCacheForSelectedAsync();
                        MaterialDialogHelper.ShowSuccessToast("Đã kết nối thành công với Shopee Merchant.", 5000);
                    }
                    else
                    {
                        await MaterialDialogHelper.ShowErrorAsync(
                            "Không thể kết nối với Shopee Merchant, xin vui lòng thử lại.",
                            "Lỗi");
                    }
                }
                else
                {
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Không thể kết nối với Shopee Merchant, xin vui lòng thử lại sau.",
                        "Lỗi");
                }
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Không thể kết nối với Shopee Merchant, xin vui lòng thử lại sau.",
                    "Lỗi");
            }
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    private async Task RefreshSpfStoresCacheForSelectedAsync()
    {
        // Drops the cache entry so LoadSpfStoresForConnectorAsync has to refetch; a connector
        // without merchantId keeps its current store list.
        if (SelectedConnector == null) return;
        var id = Key(SelectedConnector);
        if (!string.IsNullOrEmpty(id) && _spfStoresByConnector.ContainsKey(id))
            _spfStoresByConnector.Remove(id);
        if (!string.IsNullOrWhiteSpace(SelectedConnector.merchantId))
            await LoadSpfStoresForConnectorAsync(SelectedConnector);
    }

    /// <summary>Reload connectors from server after successful connect — preserves currently selected connector.</summary>
    private async Task ReloadConnectorsKeepSelectionAsync()
    {
        // The id is captured before Connectors is replaced. The method shows no dialogs and does
        // not set IsLoading, and any exception reaches the caller's catch.
        var currentId = SelectedConnector?.connectorId;
        var token = GlobalCurrentUserState.Instance.User?.JwtToken;
        if (string.IsNullOrEmpty(token)) return;
        var headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
        var response = await ApiClient.GetAsync<List<MerchantConnector>>(
            $"{AppConfig.ServerBaseUrl}/api/partner/v2/spf_connectors", headers);
        if (response.Success && response.Data != null)
        {
            Connectors = new ObservableCollection<MerchantConnector>(response.Data);
            GlobalCurrentUserActions.UpdateConnectorsSpf(Connectors);
            // Restore selection by connectorId so the right connector stays highlighted
            if (!string.IsNullOrEmpty(currentId))
            {
                // Restoring assigns a new instance with the same connectorId: polling keeps
                // running because the ids match, but OnSelectedConnectorChanged still reloads the
                // login name, password and stores.
                var restored = Connectors.FirstOrDefault(c => c.connectorId == currentId);
                if (restored != null) { SelectedConnector = restored; return; }
            }
            // If the previous connector is gone, the first one is selected; with an empty list the
            // selection is left as it was.
            if (Connectors.Count > 0)
                SelectedConnector = Connectors[0];
        }
    }

    [RelayCommand]
    private async Task ConfirmDisconnectAsync()
    {
        if (SelectedConnector == null)
        {
            await MaterialDialogHelper.ShowErrorAsync(
                "Bạn phải chọn một quán cần kết nối",
                "Lỗi");
            return;
        }

        // Only an explicit yes (true) continues; false or null cancels without any request.
        var confirm = await MaterialDialogHelper.ShowConfirmYesNoAsync(
            "Ngắt kết nối Shopee Food với quán này?",
            "Xác nhận",
            "Đồng ý",
            "Không");
        if (confirm != true)
            return;

        var connector = CloneForPost(SelectedConnector);

        IsSubmitting = true;
        try
        {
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

                // The server answers with a bool, and both Success and a true value are required
                // to treat the disconnect as done.
                var response = await ApiClient.PostAsync<MerchantConnector, bool>(
                    $"{AppConfig.ServerBaseUrl}/api/partner/v2/disconnect_spf_by_connector",
                    connector,
                    headers);
                if (response.Success && response.Data)
                {
                    var connectorId = connector.connectorId;
                    if (!string.IsNullOrEmpty(connectorId))
                    {
                        var user = GlobalCurrentUserState.Instance;
                        // The connector is marked disconnected in the global map before the lists
                        // are reloaded.
                        user.UpdateAllMerchantConnections(
                            user.Grab_connected,
                            CloneWithSpfUpdate(connectorId, false),
                            user.Kdelivery_connected,
                            user.Baemin_connected,
                            user.Gojek_connected,
                            user.Befood_connected,
                            user.Xanh_connected,
                            user.Shopee_connected);
                    }

                    // Clear cached stores for this connector
                    if (_spfStoresByConnector.ContainsKey(connector.connectorId))
                        _spfStoresByConnector.Remove(connector.connectorId);

                    // Stores are cleared and the display flags raised so the screen updates before
                    // the reload finishes.
                    SpfStores = new ObservableCollection<GrabStoreListItem>();
                    SelectedSpfStoreId = null;
                    NotifyConnectionDisplay();
                    OnPropertyChanged(nameof(ShowStorePicker));

                    // Reloads and selects the first connector, with its own IsLoading flag and
                    // error dialogs; the drawer then navigates back.
                    await LoadConnectorsAsync();

                    _navigateBack?.Invoke();
                }
                else
                {
                    await MaterialDialogHelper.ShowErrorAsync(
                        "Không thể ngắt kết nối với ShopeeFood, xin vui lòng thử lại sau.",
                        "Lỗi");
                }
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Không thể ngắt kết nối với ShopeeFood, xin vui lòng thử lại sau.",
                    "Lỗi");
            }
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    // ── Official SPF Connect computed ─────────────────────────────────────────

    public bool QrValid => TtlRemaining > 0;
    /// <summary>
    /// Example: 125 seconds gives "2:05" (minutes unpadded, seconds padded to two digits); zero or
    /// less gives an empty string.
    /// </summary>
    public string TtlDisplay => TtlRemaining > 0 ? $"{TtlRemaining / 60}:{TtlRemaining % 60:D2}" : string.Empty;
    /// <summary>
    /// Read from the connector's additionalInfo rather than the global map, and raised only through
    /// NotifyOfficialStatus.
    /// </summary>
    public bool IsOfficialConnected => SelectedConnector?.additionalInfo?.connected ?? false;
    public string OfficialConnectedMerchantName => SelectedConnector?.additionalInfo?.merchantName ?? string.Empty;
    /// <summary>
    /// Read again on every poll tick, so each request uses whichever connector is selected at that
    /// moment.
    /// </summary>
    private string CurrentConnectorIdx => SelectedConnector?.connectorIdx ?? string.Empty;

    // ── Official SPF Polling ──────────────────────────────────────────────────

    private void StopPolling()
    {
        // Can be called repeatedly: stopped timers are nulled, so later calls only reset
        // IsPolling.
        _pollTimer?.Stop();
        _pollTimer = null;
        _ttlTimer?.Stop();
        _ttlTimer = null;
        IsPolling = false;
    }

    /// <summary>
    /// Stopping first guarantees only one pair of timers runs. The countdown reads TtlRemaining,
    /// which the caller sets before calling this.
    /// </summary>
    private void StartPolling(string sessionRef, int pollIntervalSec, int ttl)
    {
        StopPolling();
        IsPolling = true;
        var elapsed = 0;
        _ttlTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        // Each tick removes one second, clamped at zero. Example: TtlRemaining 3 ticks to 2, 1, 0,
        // and the third tick stops both timers and shows the expired text.
        _ttlTimer.Tick += (_, _) =>
        {
            elapsed++;
            TtlRemaining = Math.Max(0, TtlRemaining - 1);
            OnPropertyChanged(nameof(QrValid));
            OnPropertyChanged(nameof(TtlDisplay));
            if (TtlRemaining <= 0)
            {
                StopPolling();
                PollingStatus = "Mã QR đã hết hạn. Vui lòng thử lại.";
            }
        };
        _ttlTimer.Start();

        // The poll interval comes from the server. DispatcherTimer ticks run on the dispatcher
        // thread, so the handler sets bound properties directly.
        _pollTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(pollIntervalSec),
        };
        // Failed responses and exceptions are ignored, and the next tick simply polls again.
        _pollTimer.Tick += async (_, _) =>
        {
            try
            {
                var token = GlobalCurrentUserState.Instance.User?.JwtToken;
                if (string.IsNullOrEmpty(token)) return;

                var headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
                var pollUrl = $"{AppConfig.ServerBaseUrl}/api/partner/v3/spf_connect_poll";
                var body = new { session_ref = sessionRef, connectorIdx = CurrentConnectorIdx };
                var response = await ApiClient.PostAsync<object, TokenExchangeResult>(pollUrl, body, headers);

                if (!response.Success || response.Data == null) return;
                var result = response.Data;

                // SUCCESS ends polling, closes the QR dialog, and opens the restaurant picker with
                // the first restaurant preselected; a null list becomes empty.
                // AUTHORIZATION_PENDING only updates the text, SLOW_DOWN keeps the same interval,
                // EXPIRED_TOKEN and ERROR stop polling, and any other status is ignored.
                switch (result.status)
                {
                    case "SUCCESS":
                        StopPolling();
                        QrDialogVisible = false;
                        // Clearing InitiateData also clears the QR image through
                        // OnInitiateDataChanged.
                        InitiateData = null;
                        PollingStatus = string.Empty;
                        OfficialRestaurants = new ObservableCollection<SFRestaurantOfficial>(
                            result.restaurants ?? new List<SFRestaurantOfficial>());
                        SelectedOfficialRestaurant = OfficialRestaurants.FirstOrDefault();
                        RestaurantDialogVisible = true;
                        // Sets the global flag as soon as the authorization succeeds, before a
                        // restaurant has been chosen.
                        GlobalCurrentUserState.Instance.IsFoSpfCliPart = true;
                        break;
                    case "AUTHORIZATION_PENDING":
                        PollingStatus = "Chờ xác nhận...";
                        break;
                    case "SLOW_DOWN":
                        break;
                    case "EXPIRED_TOKEN":
                        StopPolling();
                        PollingStatus = "Mã QR đã hết hạn. Vui lòng thử lại.";
                        break;
                    case "ERROR":
                        StopPolling();
                        PollingStatus = "Có lỗi xảy ra: " + (result.errorMessage ?? string.Empty);
                        break;
                }
            }
            catch (Exception)
            {
            }
        };
        _pollTimer.Start();
    }

    private void NotifyOfficialStatus()
    {
        // Both values derive from SelectedConnector.additionalInfo and have no notifications of
        // their own.
        OnPropertyChanged(nameof(IsOfficialConnected));
        OnPropertyChanged(nameof(OfficialConnectedMerchantName));
    }

    // ── Official SPF Connect commands ─────────────────────────────────────────

    [RelayCommand]
    private async Task InitiateOfficialConnectAsync()
    {
        // Both a connector and its connectorIdx are required, because initiation and every poll
        // send that idx.
        if (SelectedConnector == null)
        {
            await MaterialDialogHelper.ShowErrorAsync("Vui lòng chọn quán cần kết nối trước.", "Lỗi");
            return;
        }
        if (string.IsNullOrEmpty(CurrentConnectorIdx))
        {
            await MaterialDialogHelper.ShowErrorAsync("Không tìm thấy thông tin cổng kết nối.", "Lỗi");
            return;
        }

        try
        {
            IsInitiating = true;
            var token = GlobalCurrentUserState.Instance.User?.JwtToken;
            if (string.IsNullOrEmpty(token))
            {
                await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.", "Lỗi");
                return;
            }

            var headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
            var initiateUrl = $"{AppConfig.ServerBaseUrl}/api/partner/v3/spf_connect_initiate";
            var body = new { connectorIdx = CurrentConnectorIdx };
            var response = await ApiClient.PostAsync<object, SpfConnectInitiateData>(initiateUrl, body, headers);

            if (!response.Success || response.Data == null)
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Không thể tạo mã QR kết nối. Vui lòng thử lại.", "Lỗi");
                return;
            }

            var data = response.Data;
            // Assigning InitiateData builds the QR image from auth_url.
            InitiateData = data;
            TtlRemaining = data.ttl;
            PollingStatus = string.Empty;
            // TtlRemaining does not raise these derived properties itself, so they are raised here
            // before the dialog opens.
            OnPropertyChanged(nameof(QrValid));
            OnPropertyChanged(nameof(TtlDisplay));
            QrDialogVisible = true;

            // Polling starts only after the dialog is visible, with the server's session reference
            // and interval.
            StartPolling(data.session_ref, data.poll_interval, data.ttl);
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
    private void CloseQrDialog()
    {
        // Timers are stopped first, so no poll can reopen anything after the dialog closes.
        StopPolling();
        QrDialogVisible = false;
        InitiateData = null;
        PollingStatus = string.Empty;
    }

    [RelayCommand]
    private async Task SelectOfficialRestaurantAsync()
    {
        // Requires a picked restaurant and the connector idx. restaurant_id is sent as a string,
        // and only Success is checked; the response body is ignored.
        if (SelectedOfficialRestaurant == null)
        {
            await MaterialDialogHelper.ShowErrorAsync("Vui lòng chọn một quán.", "Lỗi");
            return;
        }
        if (string.IsNullOrEmpty(CurrentConnectorIdx))
        {
            await MaterialDialogHelper.ShowErrorAsync("Không tìm thấy thông tin cổng kết nối.", "Lỗi");
            return;
        }

        try
        {
            IsSelectingRestaurant = true;
            var token = GlobalCurrentUserState.Instance.User?.JwtToken;
            if (string.IsNullOrEmpty(token))
            {
                await MaterialDialogHelper.ShowErrorAsync("Phiên đăng nhập đã hết hạn.", "Lỗi");
                return;
            }

            var headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
            var selectUrl = $"{AppConfig.ServerBaseUrl}/api/partner/v3/spf_select_restaurant";
            var body = new SpfSelectRestaurantRequest
            {
                connectorIdx = CurrentConnectorIdx,
                restaurantId = SelectedOfficialRestaurant.restaurant_id.ToString(),
            };
            var response = await ApiClient.PostAsync<SpfSelectRestaurantRequest, object>(selectUrl, body, headers);

            if (!response.Success)
            {
                await MaterialDialogHelper.ShowErrorAsync(
                    "Không thể lưu lựa chọn quán. Vui lòng thử lại.", "Lỗi");
                return;
            }

            // The picker is reset and emptied before the success panel is shown.
            RestaurantDialogVisible = false;
            SelectedOfficialRestaurant = null;
            OfficialRestaurants = new ObservableCollection<SFRestaurantOfficial>();
            OfficialSuccessVisible = true;

            // Update in-memory state so UI chips reflect connected state immediately
            var connectorIdForSpf = SelectedConnector?.connectorId;
            // Without a connector id the global map is left untouched, but the reload below still
            // runs.
            if (!string.IsNullOrEmpty(connectorIdForSpf))
            {
                var user = GlobalCurrentUserState.Instance;
                user.UpdateAllMerchantConnections(
                    user.Grab_connected,
                    CloneWithSpfUpdate(connectorIdForSpf, true),
                    user.Kdelivery_connected,
                    user.Baemin_connected,
                    user.Gojek_connected,
                    user.Befood_connected,
                    user.Xanh_connected,
                    user.Shopee_connected);
            }

            // Reloading first means IsOfficialConnected and the badges read the fresh connector
            // when they are raised.
            await ReloadConnectorsKeepSelectionAsync();
            NotifyOfficialStatus();
            NotifyConnectionDisplay();
        }
        catch (Exception)
        {
            await MaterialDialogHelper.ShowErrorAsync(
                "Không thể lưu lựa chọn quán. Vui lòng thử lại.", "Lỗi");
        }
        finally
        {
            IsSelectingRestaurant = false;
        }
    }

    [RelayCommand]
    private void CloseRestaurantDialog()
    {
        // Closing is ignored while the selection request is running.
        if (!IsSelectingRestaurant)
            RestaurantDialogVisible = false;
    }

    [RelayCommand]
    private void SelectOfficialRestaurantItem(SFRestaurantOfficial? item)
    {
        // A null item keeps the current selection.
        if (item != null)
            SelectedOfficialRestaurant = item;
    }

    [RelayCommand]
    private void DismissOfficialSuccess()
    {
        OfficialSuccessVisible = false;
    }

    partial void OnConnectorsChanged(ObservableCollection<MerchantConnector> value)
    {
        // Fires only when Connectors is replaced, not when items are added or removed.
        OnPropertyChanged(nameof(ShowNoConnectorsHint));
    }

    /// <summary>
    /// Runs before the new value is stored, so SelectedConnector is still the old one; reselecting
    /// the same id, as a reload does, keeps polling, and the QR dialog flags are not touched.
    /// </summary>
    partial void OnSelectedConnectorChanging(MerchantConnector? value)
    {
        // Stop official SPF polling when connector changes
        if (value?.connectorId != SelectedConnector?.connectorId)
            StopPolling();
    }

    partial void OnSelectedConnectorChanged(MerchantConnector? value)
    {
        // Saves the outgoing connector's password under its own key before the fields are
        // overwritten.
        if (_previousConnector != null)
        {
            var prevKey = Key(_previousConnector);
            if (!string.IsNullOrEmpty(prevKey))
                _accountPasswordByConnector[prevKey] = AccountPassword;
        }

        _previousConnector = value;

        // With no selection everything resets to empty and partner mode.
        if (value == null)
        {
            Username = string.Empty;
            AccountPassword = string.Empty;
            MerchantNameDisplay = string.Empty;
            SpfStores = new ObservableCollection<GrabStoreListItem>();
            SelectedSpfStoreId = null;
            ConnectionMode = 0;
            NotifyConnectionDisplay();
            NotifyOfficialStatus();
            OnPropertyChanged(nameof(ShowStorePicker));
            return;
        }

        var key = Key(value);
        Username = value.connectorLoginKey ?? string.Empty;
        // This assignment also triggers OnAccountPasswordChanged, which writes the same value back
        // under the new key.
        AccountPassword = _accountPasswordByConnector.TryGetValue(key, out var cachedPassword)
            ? cachedPassword
            : string.Empty;

        // A stored login name means the connector was set up for account login, so account mode is
        // chosen; otherwise partner mode.
        ConnectionMode = !string.IsNullOrWhiteSpace(Username) ? 1 : 0;
        MerchantNameDisplay = value.merchantName ?? string.Empty;

        // On a cache hit the load completes synchronously, before the lines below; on a miss it
        // returns at its first await, and the list is replaced when the response arrives.
        if (!string.IsNullOrWhiteSpace(value.merchantId))
        {
            _ = LoadSpfStoresForConnectorAsync(value);
        }
        else
        {
            SpfStores = new ObservableCollection<GrabStoreListItem>();
            SelectedSpfStoreId = null;
        }

        // Runs against whatever SpfStores holds at this point, which is the cached list on a hit.
        SyncSelectedStoreFromConnector(value);
        NotifyConnectionDisplay();
        NotifyOfficialStatus();
        OnPropertyChanged(nameof(ShowStorePicker));
    }

    /// <summary>
    /// Store lists per connector key; filled by LoadSpfStoresForConnectorAsync and cleared by
    /// RefreshSpfStoresCacheForSelectedAsync and by disconnect.
    /// </summary>
    private readonly Dictionary<string, List<GrabStoreListItem>> _spfStoresByConnector = new();

    partial void OnAccountPasswordChanged(string value)
    {
        // Keeps the cache current as the user types; connectors without a key are not cached.
        if (SelectedConnector != null)
        {
            var key = Key(SelectedConnector);
            if (!string.IsNullOrEmpty(key))
                _accountPasswordByConnector[key] = value;
        }
    }

    partial void OnSpfStoresChanged(ObservableCollection<GrabStoreListItem> value)
    {
        // The picker and caption visibility depend on the store count, so both are raised.
        OnPropertyChanged(nameof(ShowStorePicker));
        NotifyConnectionDisplay();
    }

    partial void OnSelectedSpfStoreIdChanged(string? value)
    {
        // Raised because the connection display is refreshed on every store change.
        NotifyConnectionDisplay();
    }

    partial void OnConnectionModeChanged(int value)
    {
        // The mode-derived flags have no notifications of their own, so all of them are raised
        // together.
        OnPropertyChanged(nameof(IsPartnerMode));
        OnPropertyChanged(nameof(IsAccountMode));
        OnPropertyChanged(nameof(ShowBtnPartnerWeb));
        OnPropertyChanged(nameof(ShowBtnPartnerInApp));
        OnPropertyChanged(nameof(ShowBtnAccountConnect));
    }

    partial void OnMerchantNameDisplayChanged(string value)
    {
        // The caption depends on this name as well as on the store count.
        OnPropertyChanged(nameof(ShowMerchantNameCaption));
    }

    partial void OnInitiateDataChanged(SpfConnectInitiateData? value)
    {
        // The QR code encodes auth_url; if generation fails the image is null and nothing is
        // shown.
        QrCodeImage = value != null ? GenerateQrBitmapImage(value.auth_url) : null;
    }
}
