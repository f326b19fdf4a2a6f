using Ralvelia.Animations;
using Ralvelia.DependencyInjection;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.ViewModels.PageViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Velopack;
namespace Ralvelia.ViewModels
{
    public partial class DashboardViewModel : ObservableObject
    {
        private const string LONG_SOUND_NOTIFICATION = "LONG_SOUND";
        private const string SHORT_SOUND_NOTIFICATION = "SHORT_SOUND";

        // Services
        private readonly IPageNavigationService _navPage;
        private readonly INavigationService _navigation;
        private readonly NaviPageServiceFactory _naviPageServiceFactory;
        private readonly IAudioService _audioService;
        private readonly IFirebaseBillingRequestService _firebaseBillingRequestService;
        private readonly IFirebaseRestoShiftService _firebaseRestoShiftService;
        private readonly IFirebaseRestoFeedbackService _firebaseRestoFeedbackService;
        private readonly IFirebaseLowQtyInventoryService _firebaseLowQtyInventoryService;

        // Pages
        private UserControl? _donHangMoiPage;
        private UserControl? _donHangTuongLaiPage;
        private UserControl? _lichSuPage;
        private UserControl? _vanHanhPage;
        private UserControl? _thongBaoPage;
        private UserControl? _taiQuanPage;
        private TaiQuanPageVM? _taiQuanPageVM;
        private DonHangMoiPageVM? _donHangMoiPageVM;
        private DonHangTuongLaiPageVM? _donHangTuongLaiPageVM;
        private VanHanhPageVM? _vanHanhPageVM;

        // State
        private UserControl? _currentTabPage;
        private bool _hasTriggeredInitialBackgroundReload;
        private bool _hasTriggeredTaiQuanBackgroundReload;
        private bool _externalViewerPageShown;

        // Navigation
        private Stack<UserControl> _drawerNavigationStack = new Stack<UserControl>();

        // Handlers attached to the shared state singletons by the latest instance
        private static PropertyChangedEventHandler? _countOrderStateHandler;
        private static PropertyChangedEventHandler? _currentUserStateHandler;
        private static PropertyChangedEventHandler? _featureStateHandler;

        [ObservableProperty]
        private int selectedTabIndex;

        [ObservableProperty]
        private bool isLeftDrawerOpen;

        [ObservableProperty]
        private bool showHeader = true;

        [ObservableProperty]
        private string headerTitle = "Jalnoro System - Quản lý đơn hàng";

        [ObservableProperty]
        private bool showBottomTab;

        [ObservableProperty]
        private bool showMenuButton = true;

        [ObservableProperty]
        private UIElement? customHeaderContent;

        [ObservableProperty]
        private bool showBackButton;

        [ObservableProperty]
        private bool canGoBack;

        [ObservableProperty]
        private bool isAccountExpanded = true;

        [ObservableProperty]
        private bool isPartnerExpanded = true;

        [ObservableProperty]
        private bool isStoreSettingsExpanded;

        [ObservableProperty]
        private bool isSaleReportExpanded;

        [ObservableProperty]
        private bool isAppSettingsExpanded;

        [ObservableProperty]
        private bool isInfoSettingsExpanded;

        [ObservableProperty]
        private bool isAutoStartupEnabled;

        [ObservableProperty]
        private string currentPrinterOption = "printer_on";

        [ObservableProperty]
        private string currentSoundOption = SHORT_SOUND_NOTIFICATION;

        /// <summary>
        /// Kiểm tra tùy chọn in bill: In bán phần/tem tự động (true) hay Tùy chọn khác (false)
        /// </summary>
        public bool PrinterOptionOn
        {
            get => _printerOptionOn;
            set
            {
                // SetProperty returns false when the value is unchanged, so the handler runs only
                // on a real change.
                if (SetProperty(ref _printerOptionOn, value))
                {
                    HandlePrinterOptionOnChanged(value);
                }
            }
        }

        [ObservableProperty]
        private bool showPrinterOptionConfirmDialog;

        [ObservableProperty]
        private string printerOptionConfirmTitle = string.Empty;

        [ObservableProperty]
        private string printerOptionConfirmDescription = string.Empty;

        [ObservableProperty]
        private string pendingPrinterOption = string.Empty;

        private bool _printerOptionOn = true;
        private bool _isUpdatingPrinterOptionState;
        private bool _isUpdatingSoundOptionState;
        /// <summary>
        /// Delay in milliseconds before the service-request modal is treated as closed.
        /// </summary>
        private const int RestoServiceRequestModalCloseDelayMs = 320;
        /// <summary>
        /// Pending table service requests wait here in arrival order, each with its table name and
        /// an optional request time.
        /// </summary>
        private readonly Queue<(string tableName, long? requestedAt)> _restoServiceRequestQueue = new Queue<(string tableName, long? requestedAt)>();
        private bool _isShowingRestoServiceRequest;
        private bool _isClosingRestoServiceRequest;
        private DispatcherTimer? _restoServiceRequestCloseTimer;
        [ObservableProperty]
        private bool showRestoServiceRequestModal;

        [ObservableProperty]
        private string restoServiceRequestTableName = string.Empty;

        [ObservableProperty]
        private string restoServiceRequestTimeText = string.Empty;
        [ObservableProperty]
        private bool showLowQtyInventoryModal;

        [ObservableProperty]
        private string lowQtyInventoryMessage = string.Empty;

        /// <summary>
        /// Loại tùy chọn hiển thị: true = Âm báo dài, false = Âm báo ngắn
        /// </summary>
        public bool SoundOptionLongOn
        {
            get => _soundOptionLongOn;
            set
            {
                if (SetProperty(ref _soundOptionLongOn, value))
                {
                    // The async handler is started without awaiting, so its exceptions are not
                    // seen by the setter.
                    _ = HandleSoundOptionLongOnChangedAsync(value);
                }
            }
        }

        private bool _soundOptionLongOn;

        /// <summary>
        /// Trạng thái âm báo hiện tại (text hiển thị)
        /// </summary>
        public string CurrentSoundOptionStatus => CurrentSoundOption == LONG_SOUND_NOTIFICATION ? "Âm báo dài" : "Âm báo ngắn";

        private bool _isUpdatingInStoreSoundState;
        private bool _inStoreSoundEnabled;

        /// <summary>
        /// Bật/tắt âm báo tại quán
        /// </summary>
        public bool InStoreSoundEnabled
        {
            get => _inStoreSoundEnabled;
            set
            {
                if (SetProperty(ref _inStoreSoundEnabled, value))
                {
                    // The status text is derived from InStoreSoundEnabled and has no field of its
                    // own, so its change is raised by hand.
                    OnPropertyChanged(nameof(CurrentInStoreSoundStatus));
                    _ = HandleInStoreSoundEnabledChangedAsync(value);
                }
            }
        }

        /// <summary>
        /// Trạng thái âm báo tại quán (text hiển thị)
        /// </summary>
        public string CurrentInStoreSoundStatus => InStoreSoundEnabled ? "Bật" : "Tắt";

        /// <summary>
        /// Tên cửa hàng hiển thị
        /// </summary>
        [ObservableProperty]
        private string storeName = "Tên cửa hàng";

        /// <summary>
        /// Mã tham chiếu của cửa hàng
        /// </summary>
        [ObservableProperty]
        private string myReferralCode = "Tên cửa hàng";

        /// <summary>
        /// Email người dùng
        /// </summary>
        [ObservableProperty]
        private string userEmail = "email@example.com";

        /// <summary>
        /// Vai trò người dùng
        /// </summary>
        [ObservableProperty]
        private string userRole = "Quản lý";

        /// <summary>
        /// Tên nhân viên (staff thì hiển thị tên nhân viên, không thì để trống)
        /// </summary>
        [ObservableProperty]
        private string staffName = string.Empty;

        /// <summary>
        /// Phiên bản ứng dụng
        /// </summary>
        [ObservableProperty]
        private string appVersion = "1.0.0";

        [ObservableProperty]
        private string newVersion = "";

        /// <summary>
        /// Trạng thái kết nối GrabFood (text hiển thị)
        /// </summary>
        [ObservableProperty]
        private string grabFoodConnectionText = "GrabFood (chưa kết nối)";

        /// <summary>
        /// Màu sắc trạng thái kết nối GrabFood
        /// </summary>
        [ObservableProperty]
        private string grabFoodConnectionColor = "#D32F2F"; // Màu đỏ mặc định

        /// <summary>
        /// Icon trạng thái kết nối GrabFood
        /// </summary>
        [ObservableProperty]
        private string grabFoodConnectionIcon = "LanDisconnect";

        /// <summary>
        /// Trạng thái kết nối ShopeeFood (text hiển thị)
        /// </summary>
        [ObservableProperty]
        private string shopeeFoodConnectionText = "ShopeeFood (chưa kết nối)";

        /// <summary>
        /// Màu sắc trạng thái kết nối ShopeeFood
        /// </summary>
        [ObservableProperty]
        private string shopeeFoodConnectionColor = "#D32F2F"; // Màu đỏ mặc định

        /// <summary>
        /// Icon trạng thái kết nối ShopeeFood
        /// </summary>
        [ObservableProperty]
        private string shopeeFoodConnectionIcon = "LanDisconnect";

        /// <summary>
        /// Trạng thái kết nối Delivery K (text hiển thị)
        /// </summary>
        [ObservableProperty]
        private string deliveryKConnectionText = "Delivery K (chưa kết nối)";

        /// <summary>
        /// Màu sắc trạng thái kết nối Delivery K
        /// </summary>
        [ObservableProperty]
        private string deliveryKConnectionColor = "#D32F2F"; // Màu đỏ mặc định

        /// <summary>
        /// Icon trạng thái kết nối Delivery K
        /// </summary>
        [ObservableProperty]
        private string deliveryKConnectionIcon = "LanDisconnect";

        /// <summary>
        /// Trạng thái kết nối BeFood (text hiển thị)
        /// </summary>
        [ObservableProperty]
        private string beFoodConnectionText = "BeFood (chưa kết nối)";

        /// <summary>
        /// Màu sắc trạng thái kết nối BeFood
        /// </summary>
        [ObservableProperty]
        private string beFoodConnectionColor = "#D32F2F"; // Màu đỏ mặc định

        /// <summary>
        /// Icon trạng thái kết nối BeFood
        /// </summary>
        [ObservableProperty]
        private string beFoodConnectionIcon = "LanDisconnect";

        /// <summary>
        /// Trạng thái kết nối Xanh Ngon (text hiển thị)
        /// </summary>
        [ObservableProperty]
        private string xanhNgonConnectionText = "Xanh Ngon (chưa kết nối)";

        /// <summary>
        /// Màu sắc trạng thái kết nối Xanh Ngon
        /// </summary>
        [ObservableProperty]
        private string xanhNgonConnectionColor = "#D32F2F"; // Màu đỏ mặc định

        /// <summary>
        /// Icon trạng thái kết nối Xanh Ngon
        /// </summary>
        [ObservableProperty]
        private string xanhNgonConnectionIcon = "LanDisconnect";

        /// <summary>
        /// Trạng thái kết nối Shopee (text hiển thị)
        /// </summary>
        [ObservableProperty]
        private string shopeeConnectionText = "Shopee (chưa kết nối)";

        /// <summary>
        /// Màu sắc trạng thái kết nối Shopee
        /// </summary>
        [ObservableProperty]
        private string shopeeConnectionColor = "#D32F2F"; // Màu đỏ mặc định

        /// <summary>
        /// Icon trạng thái kết nối Shopee
        /// </summary>
        [ObservableProperty]
        private string shopeeConnectionIcon = "LanDisconnect";

        /// <summary>
        /// Trạng thái kết nối TikTok Shop (text hiển thị)
        /// </summary>
        [ObservableProperty]
        private string tiktokShopConnectionText = "TikTok Shop (chưa kết nối)";

        /// <summary>
        /// Màu sắc trạng thái kết nối TikTok Shop
        /// </summary>
        [ObservableProperty]
        private string tiktokShopConnectionColor = "#D32F2F"; // Màu đỏ mặc định

        /// <summary>
        /// Icon trạng thái kết nối TikTok Shop
        /// </summary>
        [ObservableProperty]
        private string tiktokShopConnectionIcon = "LanDisconnect";

        /// <summary>
        /// Order count state - read-only wrapper cho CountOrderState
        /// </summary>
        public CountOrderState CountOrderState => CountOrderState.Instance;

        /// <summary>
        /// Feature flags - kiểm tra các tính năng được phép của merchant
        /// </summary>
        public FeatureState FeatureFlags => FeatureState.Instance;

        /// <summary>
        /// In-App Update properties
        /// </summary>
        private readonly UpdateAppService _updateAppService;
        private UpdateInfo? _pendingUpdate;

        [ObservableProperty]
        private bool hasUpdate;

        [ObservableProperty]
        private bool isDownloading;

        [ObservableProperty]
        private int downloadProgress;

        [ObservableProperty]
        private bool requiresAuthorization;

        [ObservableProperty]
        private bool isExternalViewer;

        [ObservableProperty]
        private bool loadingMerchantStatus;

        /// <summary>
        /// Computed from HasUpdate and IsDownloading.
        /// </summary>
        public bool ShowUpdateBanner => HasUpdate || IsDownloading;

        /// <summary>
        /// Only navigation services come through the constructor; the audio, update and Firebase
        /// services are taken from App.ServiceProvider, so that provider must be built before this
        /// view model is created.
        /// </summary>
        public DashboardViewModel(IPageNavigationService nav, INavigationService navigation, NaviPageServiceFactory naviPageServiceFactory)
        {
            _navigation = navigation;
            _navPage = nav;
            _naviPageServiceFactory = naviPageServiceFactory;
            // Inject services
            _audioService = App.ServiceProvider.GetRequiredService<IAudioService>();
            _updateAppService = App.ServiceProvider.GetRequiredService<UpdateAppService>();
            _firebaseBillingRequestService = App.ServiceProvider.GetRequiredService<IFirebaseBillingRequestService>();
            _firebaseRestoShiftService = App.ServiceProvider.GetRequiredService<IFirebaseRestoShiftService>();
            _firebaseRestoFeedbackService = App.ServiceProvider.GetRequiredService<IFirebaseRestoFeedbackService>();
            _firebaseLowQtyInventoryService = App.ServiceProvider.GetRequiredService<IFirebaseLowQtyInventoryService>();


            // Set default transitions cho toàn bộ tab navigation trong tab con
            _navPage.SetDefaultTransition(TransitionType.Fade, TransitionType.Fade);

            // Subscribe to order state changes để share cho vanhanh + pagedonhangmoi
            CountOrderState.Instance.PropertyChanged -= _countOrderStateHandler;
            GlobalCurrentUserState.Instance.PropertyChanged -= _currentUserStateHandler;
            FeatureState.Instance.PropertyChanged -= _featureStateHandler;
            _countOrderStateHandler = (_, e) =>
            {
                // Update UI cho các thuộc tính count thay đổi
                if (e.PropertyName == nameof(CountOrderState.ThongBaoChuaDocCount) ||
                    e.PropertyName == nameof(CountOrderState.DonHangMoiCount) ||
                    e.PropertyName == nameof(CountOrderState.DonHangTuongLaiCount) ||
                    e.PropertyName == nameof(CountOrderState.DonHangTaiQuanCount) ||
                    e.PropertyName == nameof(CountOrderState.PhieuNhapHangMoiCount) ||
                    e.PropertyName == nameof(CountOrderState.HasNewWebsiteReview))
                {
                    // Any listed count change re-raises the whole CountOrderState property, so
                    // bindings that read through it re-evaluate; a count not named here will not
                    // refresh the view.
                    OnPropertyChanged(nameof(CountOrderState));
                }
            };
            CountOrderState.Instance.PropertyChanged += _countOrderStateHandler;

            _currentUserStateHandler = (s, e) =>
            {
                if (e.PropertyName == nameof(GlobalCurrentUserState.RequiresAuthorization))
                {
                    // A null RequiresAuthorization is treated as not requiring authorization.
                    RequiresAuthorization = GlobalCurrentUserState.Instance.RequiresAuthorization ?? false;
                    // Runs on every RequiresAuthorization change, so the approval check sees the
                    // latest value.
                    CheckAndShowDeviceApproval();
                }
                else if (e.PropertyName == nameof(GlobalCurrentUserState.Permissions) ||
                         e.PropertyName == nameof(GlobalCurrentUserState.IsTurnOnMerchantRole))
                {
                    OnPropertyChanged(nameof(HasBaoCaoBanHangPermission));
                    OnPropertyChanged(nameof(HasQuanLyAdminCodePermission));
                    // The old value is captured first so the viewer page opens only on a
                    // false-to-true transition, not on every permission refresh.
                    bool wasExternalViewer = IsExternalViewer;
                    IsExternalViewer = CheckIsExternalViewer();
                    // Nếu vừa chuyển thành external viewer thì hiển thị màn hình
                    if (!wasExternalViewer && IsExternalViewer)
                    {
                        ShowExternalViewerPage();
                    }
                }
                // This is a separate if, not an else-if, so a property name that matched the
                // branches above is also checked against the partner and listener branches.
                if (e.PropertyName == nameof(GlobalCurrentUserState.Grab_connected))
                {
                    UpdateGrabFoodConnectionStatus();
                }
                else if (e.PropertyName == nameof(GlobalCurrentUserState.Spf_connected))
                {
                    UpdateShopeeFoodConnectionStatus();
                }
                else if (e.PropertyName == nameof(GlobalCurrentUserState.Kdelivery_connected))
                {
                    UpdateDeliveryKConnectionStatus();
                }
                else if (e.PropertyName == nameof(GlobalCurrentUserState.Befood_connected))
                {
                    UpdateBeFoodConnectionStatus();
                }
                else if (e.PropertyName == nameof(GlobalCurrentUserState.Xanh_connected))
                {
                    UpdateXanhNgonConnectionStatus();
                }
                else if (e.PropertyName == nameof(GlobalCurrentUserState.Shopee_connected))
                {
                    UpdateShopeeConnectionStatus();
                }
                else if (e.PropertyName == nameof(GlobalCurrentUserState.Tiktok_connected))
                {
                    UpdateTiktokShopConnectionStatus();
                }
                else if (e.PropertyName == nameof(GlobalCurrentUserState.LoadingMerchantStatus))
                {
                    LoadingMerchantStatus = GlobalCurrentUserState.Instance.LoadingMerchantStatus;
                }
                else if (e.PropertyName == nameof(GlobalCurrentUserState.IsTurnOnUserAccountCreationInApp))
                {
                    OnPropertyChanged(nameof(IsTurnOnUserAccountCreationInApp));
                }
                else if (e.PropertyName == nameof(GlobalCurrentUserState.HaveAdminPinCode)
                         || e.PropertyName == nameof(GlobalCurrentUserState.VerifiedAdminPinCode))
                {
                    OnPropertyChanged(nameof(ShowUnlockAdminMenu));
                }
                else if (e.PropertyName == nameof(GlobalCurrentUserState.CurrentUserId))
                {
                    // All four Firebase listeners depend on the current user, so a user change
                    // re-evaluates each of them together.
                    UpdateRestoServiceRequestFirebaseListenerState();
                    UpdateRestoShiftFirebaseListenerState();
                    UpdateRestoFeedbackFirebaseListenerState();
                    UpdateLowQtyInventoryFirebaseListenerState();
                }
            };
            GlobalCurrentUserState.Instance.PropertyChanged += _currentUserStateHandler;

            // These initial reads cover values set before the handler above was attached, which
            // raised no event for this instance.
            RequiresAuthorization = GlobalCurrentUserState.Instance.RequiresAuthorization ?? false;
            LoadingMerchantStatus = GlobalCurrentUserState.Instance.LoadingMerchantStatus;
            // IsExternalViewer must be set before the feature handler runs and before the early
            // return below, because both read it.
            IsExternalViewer = CheckIsExternalViewer();

            // Subscribe to feature changes (lắng nghe AllowDonHangTaiQuan)
            _featureStateHandler = (s, e) =>
            {
                // While in external viewer mode, feature flag changes are ignored entirely,
                // including inventory listener and tab updates.
                if (IsExternalViewer)
                {
                    return;
                }

                if (e.PropertyName == nameof(FeatureState.AllowInventoryFeature))
                {
                    // The low-stock listener depends on AllowInventoryFeature as well as the
                    // current user.
                    UpdateLowQtyInventoryFirebaseListenerState();
                }
                if (e.PropertyName == nameof(FeatureState.AllowDonHangTaiQuan))
                {
                    // Raising FeatureFlags lets bindings that read through it pick up the new
                    // AllowDonHangTaiQuan value.
                    OnPropertyChanged(nameof(FeatureFlags));

                    // Tự động điều chuyển tab nếu tab hiện tại bị tắt
                    EnsureValidSelectedTabIndex();

                    // When the flag turns on, the TaiQuan page is built and reloaded in the
                    // background; when it turns off, only the tab index is corrected.
                    if (FeatureFlags.AllowDonHangTaiQuan)
                    {
                        GetOrCreateTaiQuanPage();
                        TriggerTaiQuanBackgroundReload();
                    }
                }
            };
            FeatureState.Instance.PropertyChanged += _featureStateHandler;

            // Load initial page (DonHangMoiPage)
            selectedTabIndex = 1;
            // Kiểm tra và mở bảng cho phép sử dụng app
            CheckAndShowDeviceApproval();
            // Chứng nhân viên trực không cần load thông tin ứng dụng
            if (IsExternalViewer)
            {
                // External viewers stop here, so user info, version, partner statuses, settings,
                // update check, Firebase listeners and the order-edit bridge handlers are never
                // set up for them.
                return;
            }

            LoadUserInfo();
            LoadAppVersion();
            UpdateAllPartnerConnectionStatuses();
            LoadAutoStartupStatus();
            LoadPrinterOptionStatus();
            // The load and update-check calls below are started without awaiting, so the
            // constructor returns before they finish.
            LoadSoundOptionStatusAsync();
            LoadInStoreSoundStatusAsync();

            // Check for updates
            CheckForUpdateAsync();
            // These are called after the settings loads so each listener sees the current user
            // state when deciding to start.
            UpdateRestoServiceRequestFirebaseListenerState();
            UpdateRestoShiftFirebaseListenerState();
            UpdateRestoFeedbackFirebaseListenerState();
            UpdateLowQtyInventoryFirebaseListenerState();

            // Register bridge: web order detail save -> edit + navigate
            OrderEditFromDetailBridge.HandlerAsync = OnOrderEditFromDetailAsync;
            // These bridge slots are static, so the most recently constructed non-viewer instance
            // replaces any earlier handlers.
            OrderEditFromDetailBridge.NavigateToDonHangMoiTab = OnNavigateToDonHangMoiTabFromWebOrderSave;
            OrderEditFromDetailBridge.ReOrderSuccessHandlerAsync = OnReOrderSuccessFromDetailAsync;
        }

        private void OnNavigateToDonHangMoiTabFromWebOrderSave()
        {
            // Index 1 is the DonHangMoi tab, the same tab selected at startup.
            SelectedTabIndex = 1;
        }

        /// <summary>
        /// Được gọi từ bridge khi web order đơn gốc lưu xong: chuyển sang tab Tại quán và mở popup sửa theo maDonGoc.
        /// </summary>
        private async Task OnOrderEditFromDetailAsync(MerchantOrder order)
        {
            await OpenTaiQuanTabAndEditOrderAsync(order);
        }

        /// <summary>
        /// Được gọi từ bridge khi đặt lại (web order) thành công: chuyển sang tab Tại quán và refresh danh sách.
        /// </summary>
        private async Task OnReOrderSuccessFromDetailAsync()
        {
            // Without the TaiQuan feature there is no tab to switch to, so a reorder success does
            // nothing here.
            if (!FeatureFlags.AllowDonHangTaiQuan)
            {
                return;
            }
            // Index 0 is the TaiQuan tab.
            SelectedTabIndex = 0;
            // The page may not exist yet if the tab was never opened; creating it here sets
            // _taiQuanPageVM.
            if (_taiQuanPageVM == null)
            {
                GetOrCreateTaiQuanPage();
            }
            // Checked again because GetOrCreateTaiQuanPage may leave the view model null.
            if (_taiQuanPageVM != null)
            {
                await _taiQuanPageVM.RefreshAfterAddExpenseAsync();
            }
        }
   }
}
