/*
 * Drives the new-orders page. It keeps a refreshed list of accepted orders, filters it by a search
 * text, and sends fresh orders to the main, addition and label printers. In server mode the list
 * comes straight from the order service. In SPF client mode (IsTurnOnSpfClient true and
 * IsFoSpfCliPart not true), each SPF connector's reply is gzip-compressed, base64-encoded and sent
 * to the server as a prefetch. Loaded lists go through ProcessOrdersAsync, which replaces Orders,
 * plays the alert, queues printing, checks cancellations after a second and schedules masked SPF
 * phones for a delayed reveal. Timers, cancellation listeners and per-restaurant MQTT clients feed
 * these paths, sharing state through GlobalCurrentUserState.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using MQTTnet;
using MQTTnet.Protocol;
using System.Threading.Tasks;
using Ralvelia.Utils;
using Ralvelia.State;
using Ralvelia.Actions;
using Ralvelia.Services;
using Ralvelia.Config;
using Ralvelia.Views;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Ralvelia.Views.Dialogs;
using Ralvelia.Views.Pages;
using Ralvelia.ViewModels.DialogViewModels;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class DonHangMoiPageVM : ObservableObject
    {
        /// <summary>
        /// Injected services. _dineInService may be null; in this class it is only handed on to the
        /// merge dialog view model.
        /// </summary>
        private readonly INavigationService _navWindowService;
        private readonly IPageNavigationService _navPageService;
        private readonly IOrderService _orderService;
        private readonly IPrinterService _printerService;
        private readonly ILabelPrinterService _labelPrinterService;
        private readonly IAudioService _audioService;
        private readonly ISettingsService _settingsService;
        private readonly IDineInService? _dineInService;

        /// <summary>
        /// The three timers run on the UI dispatcher, so their async tick handlers resume on the UI
        /// thread and may touch the bound collections directly. What _pollingTimer's tick does is
        /// fixed once, in the constructor.
        /// </summary>
        private readonly DispatcherTimer _pollingTimer;
        private readonly DispatcherTimer _settingsSyncTimer;
        private readonly DispatcherTimer _merchantStatusTimer;

        /// <summary>
        /// Order polling runs every 12 000 ms in both modes; the settings sync and merchant status
        /// timers use the longer intervals below.
        /// </summary>
        private const int POLLING_INTERVAL_MS = 12000;
        private const int SettingsSyncIntervalMs = 600_000; // 10 minutes
        private const int MerchantStatusIntervalMs = 300_000; // 5 minutes
        private readonly IFirebaseSpfCancellationService _firebaseSpfCancellationService;

        [ObservableProperty]
        private ObservableCollection<MerchantOrder> _orders;

        [ObservableProperty]
        private ObservableCollection<MerchantOrder> _filteredOrders;

        /// <summary>
        /// Computed rather than stored, so FilterOrders raises its change notification by hand
        /// after refilling FilteredOrders. A null collection gives false, because null &gt; 0 is
        /// false.
        /// </summary>
        public bool HasFilteredOrders => FilteredOrders?.Count > 0;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private bool _isLoadingDonHangMoi;

        [ObservableProperty]
        private bool _isLoadingSpFOrderBtn;

        [ObservableProperty]
        private bool _hasOrders;

        [ObservableProperty]
        private bool _isOrderSourceFiltering;

        /// <summary>
        /// Turning source filtering off also clears the search text, which goes through
        /// OnSearchingOrderCodeChanged and refills FilteredOrders with every order.
        /// </summary>
        partial void OnIsOrderSourceFilteringChanged(bool value)
        {
            if (!value)
            {
                SearchingOrderCode = string.Empty;
            }
        }

        [ObservableProperty]
        private bool _isSearchEmpty;

        [ObservableProperty]
        private string _searchingOrderCode = string.Empty;

        /// <summary>
        /// Every change of the search text, including setting it back to empty, rebuilds
        /// FilteredOrders at once.
        /// </summary>
        partial void OnSearchingOrderCodeChanged(string value)
        {
            FilterOrders();
        }

        /// <summary>
        /// Rebuilds FilteredOrders in place with Clear and Add instead of assigning a new
        /// collection, so bindings keep the same instance. Matching is a lower-cased substring test
        /// on displayOrderId or fromOriginalOrderIds; a null field never matches. Example: " ab12 "
        /// is trimmed to "ab12" and matches displayOrderId "XAB12C", because "xab12c" contains
        /// "ab12".
        /// </summary>
        private void FilterOrders()
        {
            FilteredOrders.Clear();

            var searchQuery = SearchingOrderCode?.Trim() ?? string.Empty;
            // A blank or whitespace-only query shows every order in Orders, in the same order.
            IEnumerable<MerchantOrder> ordersToDisplay = string.IsNullOrWhiteSpace(searchQuery)
                ? Orders
                : Orders.Where(o =>
                    (o.displayOrderId?.ToLower().Contains(searchQuery.ToLower()) ?? false) ||
                    (o.fromOriginalOrderIds?.ToLower().Contains(searchQuery.ToLower()) ?? false)
                );

            foreach (var order in ordersToDisplay)
            {
                FilteredOrders.Add(order);
            }

            OnPropertyChanged(nameof(HasFilteredOrders));
            // True only when a non-blank query matched nothing while Orders is not empty, so an
            // empty order list is never reported as a failed search.
            IsSearchEmpty = !string.IsNullOrWhiteSpace(searchQuery) && FilteredOrders.Count == 0 && Orders.Count > 0;
        }

        [RelayCommand]
        private void ClearSearch()
        {
            SearchingOrderCode = string.Empty;
        }

        /// <summary>
        /// While this holds an order id, ApproveWebOrder ignores further approvals, so at most one
        /// approval request is in flight. It is reset to null in ApproveWebOrder's finally block.
        /// </summary>
        [ObservableProperty]
        private string _approvingOrderId;

        [ObservableProperty]
        private bool _welcomeNewUserVisible;

        [ObservableProperty]
        private bool _allMerchantDisconnected;

        public bool IsTurnOnSpfClientEnabled => false;

        [ObservableProperty]
        private bool _printerEmpty;

        [ObservableProperty]
        private bool _allowWebsiteFeature;

        [ObservableProperty]
        private bool _allowDonHangTaiQuan;

        /// <summary>
        /// Evaluated on every read from the current global user, so it follows a user switch
        /// without needing a change notification.
        /// </summary>
        public bool IsHoTroAccount => Helper.IsHoTroAccount(GlobalCurrentUserState.Instance.User);

        public SnackbarMessageQueue SnackbarMessageQueue { get; }

        [ObservableProperty]
        private string _printStatus;

        [ObservableProperty]
        private string _additionPrintStatus;

        [ObservableProperty]
        private string _printLabelStatus;

        /// <summary>
        /// Exposes the live list, not a copy. MarkOrderReady adds an id before its server call and
        /// removes it again on failure, and CleanupOldData trims the list.
        /// </summary>
        public List<string> ReadyOrderIds => _readyOrderIds;

        /// <summary>
        /// _knownOrderIds is replaced with the current displayOrderIds on each processing pass and
        /// decides whether the new-order alert plays. The two printed lists hold orderIds this
        /// instance has already sent to the main bill and label printers. CleanupOldData caps all
        /// of them.
        /// </summary>
        private List<string> _knownOrderIds = new List<string>();
        private List<string> _printedOrderIds = new List<string>();
        private List<string> _printedLabelOrderIds = new List<string>();
        private List<string> _readyOrderIds = new List<string>();
        /// <summary>
        /// Each semaphore admits one holder at a time. Processing passes run one after another, and
        /// the main, label and canceled print queues each handle one batch at a time. A later batch
        /// waits for its turn; it is not dropped.
        /// </summary>
        private readonly SemaphoreSlim _processOrdersSemaphore = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _printSemaphore = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _labelPrintSemaphore = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _canceledPrintSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Per-printer state for addition printers, keyed by GetAdditionPrinterMappingKey. Each
        /// entry's IsPrinting flag and PrintedOrderIds list are shared by every batch sent to that
        /// printer. The canceled-bill path reuses the bill map, so a printer busy with new orders
        /// also turns away a cancel batch.
        /// </summary>
        private Dictionary<int, AdditionPrintingInfo> _additionPrintingInfosMapping = new Dictionary<int, AdditionPrintingInfo>();
        private Dictionary<int, AdditionPrintingInfo> _additionLabelPrintingInfosMapping = new Dictionary<int, AdditionPrintingInfo>();
        /// <summary>
        /// One MQTT client per restaurantId. DisconnectAllMqttClientsAsync empties the dictionary
        /// and disposes every client that was in it.
        /// </summary>
        private readonly Dictionary<string, IMqttClient> _mqttClients = new();
        private readonly string _instanceId = Guid.NewGuid().ToString("N")[..6];
        private string _printDebugSource = "init";
        private readonly IFirebaseShopeeCancellationService _firebaseShopeeCancellationService;
        /// <summary>
        /// Records the last start or stop requested from the matching listener service, so the
        /// Update methods call the service only when the wanted state changes. StopPolling resets
        /// both flags to false, which lets a later update start the listeners again.
        /// </summary>
        private bool _isShopeeCancellationListening;
        private readonly IFirebaseTiktokCancellationService _firebaseTiktokCancellationService;
        private bool _isTiktokCancellationListening;
        /// <summary>
        /// _isPrinting is raised by the main and canceled bill queues, _isLabelPrinting by the
        /// label queue. While either is set, an MQTT message only sets _pendingMqttRefresh. The
        /// queue that finishes while the other flag is clear then runs the deferred
        /// RefreshSpfOrders.
        /// </summary>
        private bool _isPrinting;
        private bool _isLabelPrinting;

        // Timeout cho cac API goi den client (ms)
        private const int SPF_API_TIMEOUT_MS = 15000;

        /// <summary>
        /// The last connector list pushed to global state. IsConnectorsChanged compares against it,
        /// so SynchronizeSettingsAsync republishes connectors only when their JSON differs.
        /// </summary>
        private ObservableCollection<MerchantConnector> _previousConnectorsSpf;
        /// <summary>
        /// Holds the email seen by the previous merchant status check.
        /// HandleUpdateMerchantStatusAsync uses it to detect a user switch and then drops cached
        /// connection state and the phone queue.
        /// </summary>
        private string _previousUserEmailForMerchantStatus;
        /// <summary>
        /// Set while RefreshSpfOrders runs. The SPF polling tick returns early during that time, so
        /// a timed load never overlaps the manual one.
        /// </summary>
        private bool _isManualSpfRefreshing;
        private bool _pendingMqttRefresh;
        /// <summary>
        /// The comma-joined, sorted, distinct restaurantIds of the connected set. When a restart
        /// computes the same key, the existing MQTT connections are kept.
        /// </summary>
        private string _mqttRestaurantKey;
        /// <summary>
        /// Cancelled on every MQTT restart or stop. Its token ends the reconnect delay and attempts
        /// in the old clients' disconnect handlers.
        /// </summary>
        private CancellationTokenSource _mqttCancellationTokenSource;
        /// <summary>
        /// The handler is kept in a field because StopPolling must remove the very same delegate
        /// instance from PropertyChanged.
        /// </summary>
        private PropertyChangedEventHandler? _connectorsSpfChangedHandler;
        /// <summary>
        /// When supplied, this callback replaces StopPolling on subscription expiry.
        /// </summary>
        private readonly Action _stopAllOrderTabPolling;
        /// <summary>
        /// Once set by a settings reply with status 428, both SynchronizeSettingsAsync and
        /// InitializeAsync return early. Nothing in this class clears it again.
        /// </summary>
        private bool _subscriptionExpiredStopped;
        /// <summary>
        /// HTTP 428 is Precondition Required; SynchronizeSettingsAsync treats it as an expired
        /// subscription.
        /// </summary>
        private const int HttpSubscriptionRequired = 428;

        // Client polling: SPF phone reveal queue (orderId -> queued order)
        private readonly Dictionary<string, SpfPhoneQueueItem> _spfPhoneQueue = new();
        /// <summary>
        /// Every read and write of _spfPhoneQueue takes this lock, both in the reveal worker and in
        /// EnqueueSpfPhoneReveal and ClearSpfPhoneQueue.
        /// </summary>
        private readonly object _spfPhoneQueueLock = new();
        /// <summary>
        /// The worker looks at the queue every 20 s. Each masked phone waits a random 60 to 120 s
        /// before its reveal. Done or Failed entries are dropped 30 min after their scheduled time.
        /// </summary>
        private const int SpfPhoneRevealWorkerIntervalMs = 20_000;
        private const int SpfPhoneRevealDelayMinMs = 60_000;
        private const int SpfPhoneRevealDelayMaxMs = 120_000;
        private const int SpfPhoneQueueCleanupMs = 30 * 60_000;
        /// <summary>
        /// Null unless SPF client mode was on at construction, which is why StartPolling and
        /// StopPolling use ?. on it.
        /// </summary>
        private readonly DispatcherTimer? _spfPhoneRevealTimer;
        /// <summary>
        /// Keeps at most one reveal call in flight. Ticks that arrive during a call return at once.
        /// </summary>
        private bool _isRevealingSpfPhone;

        /// <summary>
        /// Only Pending entries are picked up by the worker. Done and Failed entries stay in the
        /// dictionary, so EnqueueSpfPhoneReveal does not queue the same order again until cleanup
        /// drops them or the order leaves the list.
        /// </summary>
        private enum SpfPhoneQueueStatus
        {
            Pending,
            Done,
            Failed
        }

        /// <summary>
        /// One queued reveal. ScheduledAtUtcMs is a Unix time in milliseconds, compared against
        /// DateTimeOffset.UtcNow in the worker.
        /// </summary>
        private sealed class SpfPhoneQueueItem
        {
            public MerchantOrder Order { get; init; } = null!;
            public long ScheduledAtUtcMs { get; set; }
            public SpfPhoneQueueStatus Status { get; set; } = SpfPhoneQueueStatus.Pending;
        }

        /// <summary>
        /// The SPF client mode is read once here to choose the polling tick and to decide whether
        /// the phone reveal timer exists; later changes to the flags do not re-wire the timers.
        /// InitializeAsync is not awaited, so timers, MQTT and cancellation listeners start before
        /// the first load completes.
        /// </summary>
        public DonHangMoiPageVM(
            INavigationService navigationWindowService,
            IPageNavigationService navigationPageService,
            IOrderService orderService,
            IPrinterService printerService,
            ILabelPrinterService labelPrinterService,
            IAudioService audioService,
            ISettingsService settingsService,
            IFirebaseSpfCancellationService firebaseSpfCancellationService,
            IFirebaseShopeeCancellationService firebaseShopeeCancellationService,
            IFirebaseTiktokCancellationService firebaseTiktokCancellationService,
            IDineInService? dineInService = null,
            Action? stopAllOrderTabPolling = null)
        {
            _navWindowService = navigationWindowService;
            _navPageService = navigationPageService;
            _orderService = orderService;
            _printerService = printerService;
            _labelPrinterService = labelPrinterService;
            _audioService = audioService;
            _settingsService = settingsService;
            _dineInService = dineInService;
            _stopAllOrderTabPolling = stopAllOrderTabPolling!;
            _firebaseSpfCancellationService = firebaseSpfCancellationService;
            _firebaseShopeeCancellationService = firebaseShopeeCancellationService;
            _firebaseTiktokCancellationService = firebaseTiktokCancellationService;

            _orders = new ObservableCollection<MerchantOrder>();
            _filteredOrders = new ObservableCollection<MerchantOrder>();
            SnackbarMessageQueue = new SnackbarMessageQueue(TimeSpan.FromSeconds(3));

            // This condition defines SPF client mode throughout the class.
            if (GlobalCurrentUserState.Instance.IsTurnOnSpfClient == true && GlobalCurrentUserState.Instance.IsFoSpfCliPart != true)
            {
                _pollingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(POLLING_INTERVAL_MS) };
                _pollingTimer.Tick += async (s, e) =>
                {
                    // Skips the tick while a manual SPF refresh runs, so the two client loads do
                    // not overlap.
                    if (_isManualSpfRefreshing)
                    {
                        return;
                    }
                    _printDebugSource = "polling-spf";
                    await LoadOrdersFromClientAsync();
                };

                _spfPhoneRevealTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SpfPhoneRevealWorkerIntervalMs) };
                // Fire and forget; the worker carries its own guards, including the one-at-a-time
                // flag.
                _spfPhoneRevealTimer.Tick += (_, _) => _ = ProcessSpfPhoneRevealWorkerAsync();
            }
            else
            {
                // Server mode has no phone reveal timer, so _spfPhoneRevealTimer stays null.
                _pollingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(POLLING_INTERVAL_MS) };
                _pollingTimer.Tick += async (s, e) =>
                {
                    _printDebugSource = "polling-server";
                    await LoadOrdersFromServerAsync();
                };
            }

            _settingsSyncTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SettingsSyncIntervalMs) };
            _settingsSyncTimer.Tick += async (s, e) => await SynchronizeSettingsAsync();

            _merchantStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(MerchantStatusIntervalMs) };
            _merchantStatusTimer.Tick += async (s, e) => await HandleUpdateMerchantStatusAsync();
            
            // InitializeAsync reaches its first await and returns here. The timers start next, so
            // the first timed tick comes about 12 s later, normally after the initial load.
            _ = InitializeAsync();
            StartPolling();
            SetupMqttListener();
            UpdateSpfCancellationFirebaseListenerState();
            UpdateShopeeCancellationFirebaseListenerState();
            UpdateTiktokCancellationFirebaseListenerState();
        }

        /// <summary>
        /// Runs the settings sync, the connector fetch, the first load, the status check and the
        /// printer map setup in that order. Each step depends on the global state written by the
        /// one before.
        /// </summary>
        private async Task InitializeAsync()
        {
            // Read before any await. A load started meanwhile clears ForcingSfLoadForNewLoad in
            // its finally block, so reading it first keeps the flag for this first load.
            var isFirstLoad = GlobalCurrentUserState.Instance.ForcingSfLoadForNewLoad;
            await SynchronizeSettingsAsync();
            // A 428 reply during the settings sync has already stopped polling; no load follows.
            if (_subscriptionExpiredStopped)
            {
                return;
            }

            // With the merchant role on and the right to see dine-in kitchen orders, this page
            // stops all its polling, MQTT and listeners and loads nothing.
            var canSeeMerchantRoleDon = Helper.CheckPermission(GlobalCurrentUserState.Instance.Permissions, MerchantRolePermission.EXTERNAL_SEE_TAI_QUAN_DON_BEP,
                GlobalCurrentUserState.Instance.IsTurnOnMerchantRole);
            // if business model is merchant integreted, stop polling
            if (canSeeMerchantRoleDon && GlobalCurrentUserState.Instance.IsTurnOnMerchantRole == true)
            {
                StopPolling();
                return;
            }

            // Only fetch SPF connectors from server if SPF connection is turned on
            if (GlobalCurrentUserState.Instance.IsTurnOnSpfClient == true && GlobalCurrentUserState.Instance.IsFoSpfCliPart != true)
            {
                // Connectors are fetched before the first client load, because that load reads
                // ConnectorsSpf to decide which connectors to call. The sign cache is cleared
                // before the fetch.
                HelperForSPF.ClearSpfSignCache();
                await FetchSpfConnectorsAsync();
            }

            // Only use SPF client polling if SPF connection is turned on
            if (GlobalCurrentUserState.Instance.IsTurnOnSpfClient == true && GlobalCurrentUserState.Instance.IsFoSpfCliPart != true)
            {
                await LoadOrdersFromClientAsync(isFirstLoad);
            }
            else
            {
                await LoadOrdersFromServerAsync(isFirstLoad);
            }

            // PrepareAdditionPrintingInfo runs last and clears both printer maps, so per-printer
            // entries created by print batches from the first load are replaced with fresh ones.
            await HandleUpdateMerchantStatusAsync();
            PrepareAdditionPrintingInfo();
        }

        /// <summary>
        /// Restarts only the timers. MQTT clients and cancellation listeners torn down by
        /// StopPolling are not restored here.
        /// </summary>
        public void StartPolling()
        {
            _pollingTimer.Start();
            _settingsSyncTimer.Start();
            _merchantStatusTimer.Start();
            _spfPhoneRevealTimer?.Start();
        }

        /// <summary>
        /// Stops timers, cancels MQTT reconnects, forgets the restaurant key, stops all three
        /// listeners and unhooks the connectors handler. The MQTT disconnect is fire and forget.
        /// </summary>
        public void StopPolling()
        {
            _pollingTimer.Stop();
            _settingsSyncTimer.Stop();
            _merchantStatusTimer.Stop();
            _spfPhoneRevealTimer?.Stop();
            _mqttCancellationTokenSource?.Cancel();
            _mqttRestaurantKey = null;
            _ = DisconnectAllMqttClientsAsync();
            _firebaseSpfCancellationService.StopListening();
            _firebaseShopeeCancellationService.StopListening();
            _isShopeeCancellationListening = false;
            _firebaseTiktokCancellationService.StopListening();
            _isTiktokCancellationListening = false;
            if (_connectorsSpfChangedHandler != null)
            {
                GlobalCurrentUserState.Instance.PropertyChanged -= _connectorsSpfChangedHandler;
                _connectorsSpfChangedHandler = null;
            }
        }

        /// <summary>
        /// All load paths pass through this semaphore, so two passes never interleave their changes
        /// to Orders, _knownOrderIds or the print queues.
        /// </summary>
        private async Task ProcessOrdersAsync(List<MerchantOrder> newOrders)
        {
            await _processOrdersSemaphore.WaitAsync();
            try
            {
                await ProcessOrdersCoreAsync(newOrders);
            }
            finally
            {
                _processOrdersSemaphore.Release();
            }
        }

        private async Task ProcessOrdersCoreAsync(List<MerchantOrder> newOrders)
        {
            // An empty or null result clears the page and sets the count to 0. Passing an empty
            // list to EnqueueSpfPhoneReveal removes every queued reveal. The cancellation check
            // still runs about a second later.
            if (newOrders == null || !newOrders.Any())
            {
                Orders.Clear();
                FilteredOrders.Clear();
                HasOrders = false;
                CountOrderState.Instance.DonHangMoiCount = 0;
                EnqueueSpfPhoneReveal(Array.Empty<MerchantOrder>());
                _ = Task.Delay(1000).ContinueWith(async _ => await LoadCanceledOrdersAsync());
                return;
            }

            // The received list is walked and shown in reverse. When a duplicate appears, the
            // first copy in reversed order is kept, which is the last copy in the received list.
            var reversedOrders = newOrders.AsEnumerable().Reverse().ToList();

            // Track whether we have any new unknown orders and whether any new order is non-merged
            bool hasNewUnknownOrders = false;
            bool hasNewNonMergedOrder = false;
            
            var ordersToAdd = new List<MerchantOrder>();
            var ordersQueueToPrint = new List<MerchantOrder>();
            var ordersQueueToAdditionPrint = new List<MerchantOrder>();
            var ordersLabelQueueToPrint = new List<MerchantOrder>();
            var ordersLabelQueueToAdditionPrint = new List<MerchantOrder>();
            var processedOrderKeys = new HashSet<string>(); // Track orderId + displayOrderId combinations

            foreach (var order in reversedOrders)
            {
                // Create unique key combining orderId and displayOrderId
                var uniqueKey = $"{order.orderId}_{order.displayOrderId}";

                // Skip if we've already processed this exact order
                if (processedOrderKeys.Contains(uniqueKey))
                {
                    continue;
                }

                ordersToAdd.Add(order);
                processedOrderKeys.Add(uniqueKey);

                // Check if this is a completely new order
                if (!_knownOrderIds.Contains(order.displayOrderId))
                {
                    // Only ring bell for non-merged (standard) orders
                    if (!(order.isMergedOrder ?? false))
                    {
                        hasNewUnknownOrders = true;
                    }
                }

                // Check if this order has not been printed yet
                if (!(order.isMergedOrder ?? false) && !IsAlreadyPrinted(order.printStatus)
                    && !IsAlreadyPrinted(order.printLabelStatus))
                {
                    hasNewNonMergedOrder = true;
                }

                if (!(order.isMergedOrder ?? false))
                {
                    // Auto-print main printer: only main order (not virtual)
                    if (!(order.temporaryOrder ?? false) && !IsPendingPayment(order.restoPaymentStatus) &&
                        !IsAlreadyPrinted(order.printStatus) && ShouldAutoPrint(order))
                    {
                        ordersQueueToPrint.Add(order);
                    }

                    // Addition printers do not depend on the main printer's autoPrint, only on the
                    // global auto-print switch. Each printer's own autoPrint flag is checked in
                    // HandleAdditionPrintQueuesAsync.
                    if (!(order.temporaryOrder ?? false) && !IsPendingPayment(order.restoPaymentStatus) &&
                        !IsAlreadyPrinted(order.printStatus) && !Helper.IsAutoPrintOff())
                    {
                        ordersQueueToAdditionPrint.Add(order);
                    }
                }

                // Don tem: main order only, non-pending payment, when label auto print enabled
                if (!(order.isMergedOrder ?? false) && !(order.temporaryOrder ?? false)
                    && !IsPendingPayment(order.restoPaymentStatus) &&
                    !IsAlreadyPrinted(order.printLabelStatus) && ShouldAutoPrintLabel(order))
                {
                    ordersLabelQueueToPrint.Add(order);
                }

                if (!(order.isMergedOrder ?? false) && !(order.temporaryOrder ?? false) &&
                    !IsPendingPayment(order.restoPaymentStatus) && !IsAlreadyPrinted(order.printLabelStatus) &&
                    !Helper.IsAutoPrintOff())
                {
                    ordersLabelQueueToAdditionPrint.Add(order);
                }
            }

            // Replace all orders with the server response
            Orders.Clear();
            foreach (var order in ordersToAdd)
            {
                Orders.Add(order);
            }

            FilterOrders();
            HasOrders = Orders.Count > 0;

            // Update known orders
            _knownOrderIds = Orders.Select(o => o.displayOrderId).ToList();

            // Play new order alert only if we have new non-merged orders AND other conditions  
            if (ordersToAdd.Any() && hasNewUnknownOrders && hasNewNonMergedOrder)
            {
                await _audioService.PlayNewOrderSoundAsync();
            }

            // Update count
            if (ordersToAdd.Any())
            {
                // Counts rows after duplicate removal, not the size of the response.
                CountOrderState.Instance.DonHangMoiCount = ordersToAdd.Count;
            }
            else
            {
                CountOrderState.Instance.DonHangMoiCount = 0;
            }

            // Queue auto-print
            if (ordersQueueToPrint.Any())
            {
                // The print handlers are not awaited. They run on after this pass releases the
                // processing semaphore and take their own semaphores and per-printer flags.
                _ = HandlePrintQueueAsync(ordersQueueToPrint);
            }

            // Queue auto-print for addition printers
            var additionPrinterSettingsSnap = GlobalCurrentUserState.Instance.AdditionPrinterSettings;
            if (ordersQueueToAdditionPrint.Any() && additionPrinterSettingsSnap != null && additionPrinterSettingsSnap.Count > 0)
            {
                _ = HandleAdditionPrintQueuesAsync(ordersQueueToAdditionPrint);
            }

            if (ordersLabelQueueToPrint.Any())
            {
                _ = HandleLabelPrintQueueAsync(ordersLabelQueueToPrint);
            }

            var additionPrinterLabelSettingsSnap = GlobalCurrentUserState.Instance.AdditionPrinterLabelSettings;
            if (ordersLabelQueueToAdditionPrint.Any() && additionPrinterLabelSettingsSnap != null && additionPrinterLabelSettingsSnap.Count > 0)
            {
                _ = HandleAdditionLabelPrintQueuesAsync(ordersLabelQueueToAdditionPrint);
            }

            // Kitchen tickets: the service keeps only new orders on printers with kitchen
            // auto-print on, and marks each order once its tickets are out.
            _ = KitchenAutoPrintService.StartAsync(_printerService, ordersToAdd, onOrderMarked: RefreshOrderInCollection);

            // The canceled-order check is scheduled without await about a second later and runs
            // outside the processing semaphore.
            _ = Task.Delay(1000).ContinueWith(async _ => await LoadCanceledOrdersAsync());

            // Gets the deduplicated list, so queued reveals follow exactly the orders now on the
            // page.
            EnqueueSpfPhoneReveal(ordersToAdd);
        }

        /// <summary>
        /// Null, empty, or containing '*' counts as masked. Example: a number with its middle
        /// digits shown as "*****" is masked, a plain digit string is not.
        /// </summary>
        private static bool IsSpfPhoneMasked(string? phone)
        {
            return string.IsNullOrEmpty(phone) || phone.Contains('*');
        }

        /// <summary>
        /// Does nothing unless SPF client mode and the CRM feature are on. Otherwise it first
        /// prunes entries for orders no longer listed, then queues each listed SPF order whose
        /// phone is masked and which is not already queued.
        /// </summary>
        private void EnqueueSpfPhoneReveal(IReadOnlyList<MerchantOrder> currentOrders)
        {
            var spfSource = GlobalCurrentUserState.Instance.IsTurnOnSpfClient == true
                            && GlobalCurrentUserState.Instance.IsFoSpfCliPart != true;
            if (!spfSource
                || !FeatureState.Instance.AllowCrmFeature)
            {
                return;
            }

            lock (_spfPhoneQueueLock)
            {
                var currentIds = new HashSet<string>(
                    currentOrders.Where(o => !string.IsNullOrEmpty(o.orderId)).Select(o => o.orderId!));

                // Entries leave the queue when their order leaves the list, whatever their status.
                foreach (var id in _spfPhoneQueue.Keys.ToList())
                {
                    if (!currentIds.Contains(id))
                    {
                        _spfPhoneQueue.Remove(id);
                    }
                }

                foreach (var order in currentOrders)
                {
                    if (!Helper.IsSpfOrder(order.orderSource))
                    {
                        continue;
                    }

                    if (!IsSpfPhoneMasked(order.customer?.mobileNumber))
                    {
                        continue;
                    }

                    if (string.IsNullOrEmpty(order.orderId) || _spfPhoneQueue.ContainsKey(order.orderId))
                    {
                        continue;
                    }

                    // Random.Next excludes its upper bound, hence the +1, which makes 120 000 ms
                    // reachable. Example: delay 75 000 at time T is scheduled for T + 75 000.
                    var delayMs = Random.Shared.Next(SpfPhoneRevealDelayMinMs, SpfPhoneRevealDelayMaxMs + 1);
                    var scheduled = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + delayMs;
                    _spfPhoneQueue[order.orderId!] = new SpfPhoneQueueItem
                    {
                        Order = order,
                        ScheduledAtUtcMs = scheduled,
                        Status = SpfPhoneQueueStatus.Pending
                    };
                }
            }
        }

        private void ClearSpfPhoneQueue()
        {
            lock (_spfPhoneQueueLock)
            {
                _spfPhoneQueue.Clear();
            }
        }

        /// <summary>
        /// Runs synchronously on the dispatcher. Only the first Orders entry with this orderId gets
        /// the phone; if the order has left the list, nothing changes.
        /// </summary>
        private void ApplyRevealedSpfPhoneToCollections(string orderId, string phone)
        {
            var dispatcher = Application.Current?.Dispatcher;
            dispatcher?.Invoke(() =>
            {
                var order = Orders.FirstOrDefault(o => o.orderId == orderId);
                if (order == null)
                {
                    return;
                }

                order.customer.mobileNumber = phone;
                // Remove and reinsert raise a collection change at that index, so the row shows
                // the new phone.
                RefreshOrderInCollection(order);
            });
        }

        /// <summary>
        /// Runs at most one reveal per tick and only while the main window is active. It first
        /// drops old finished entries, then picks the first due Pending entry, calls the reveal and
        /// records Done or Failed.
        /// </summary>
        private async Task ProcessSpfPhoneRevealWorkerAsync()
        {
            if (GlobalCurrentUserState.Instance.IsTurnOnSpfClient != true
                || GlobalCurrentUserState.Instance.IsFoSpfCliPart == true
                || !FeatureState.Instance.AllowCrmFeature
                || Application.Current?.MainWindow?.IsActive != true
                || _isRevealingSpfPhone)
            {
                return;
            }

            SpfPhoneQueueItem? item = null;
            string? orderKey = null;

            // A single timestamp is used for cleanup, selection and the recheck, so all three
            // agree on what is due.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            KeyValuePair<string, SpfPhoneQueueItem>? selected;
            lock (_spfPhoneQueueLock)
            {
                // Iterates over a copy because entries are removed inside the loop.
                foreach (var kv in _spfPhoneQueue.ToList())
                {
                    if ((kv.Value.Status == SpfPhoneQueueStatus.Done || kv.Value.Status == SpfPhoneQueueStatus.Failed)
                        && now - kv.Value.ScheduledAtUtcMs > SpfPhoneQueueCleanupMs)
                    {
                        _spfPhoneQueue.Remove(kv.Key);
                    }
                }

                // Cast to a nullable pair so that "nothing due" comes back as null, not as a
                // default pair with a null key.
                selected = _spfPhoneQueue
                    .Where(kv => kv.Value.Status == SpfPhoneQueueStatus.Pending && kv.Value.ScheduledAtUtcMs <= now)
                    .Cast<KeyValuePair<string, SpfPhoneQueueItem>?>()
                    .FirstOrDefault();
            }

            if (selected == null)
            {
                return;
            }

            var kvSel = selected.Value;
            orderKey = kvSel.Key;
            // Checked again under the lock, since the entry may have been removed or changed
            // between the two lock blocks.
            lock (_spfPhoneQueueLock)
            {
                if (!_spfPhoneQueue.TryGetValue(orderKey, out item) || item.Status != SpfPhoneQueueStatus.Pending || item.ScheduledAtUtcMs > now)
                {
                    return;
                }
            }

            _isRevealingSpfPhone = true;
            try
            {
                var g = GlobalCurrentUserState.Instance;
                var spfOrder = item.Order;
                // The connector is matched on both connectorIdx and merchantName of the order.
                var connector = g.ConnectorsSpf?.FirstOrDefault(c =>
                    c.connectorIdx == spfOrder.connectorIdx && c.merchantName == spfOrder.connectorMerchantName);

                // Without a connector or merchantId the entry becomes Failed and is not tried
                // again while it stays queued.
                if (connector == null || string.IsNullOrEmpty(connector.merchantId))
                {
                    lock (_spfPhoneQueueLock)
                    {
                        if (_spfPhoneQueue.TryGetValue(orderKey, out var failItem))
                        {
                            failItem.Status = SpfPhoneQueueStatus.Failed;
                        }
                    }
                    return;
                }

                // Optional global flags default to false; NumberOfSecondV defaults to 5 and the
                // reuse count to 0.
                var revealedPhone = await HelperForSPF.RevealSpfPhoneAsync(
                    connector.HeadersMap,
                    connector.merchantId ?? string.Empty,
                    connector.merchantTokenKey,
                    spfOrder.orderId!,
                    g.SpfClientSign ?? false,
                    g.SpfClientSignReuseTimes ?? 0,
                    g.UsingSpfAlternativeProvider ?? false,
                    g.UsingSpfGateway ?? false,
                    g.UsingSpfThirdV ?? false,
                    g.UsingSpfSecondV ?? false,
                    g.NumberOfSecondV ?? 5,
                    g.UsingSpfFourNa ?? false);

                if (!string.IsNullOrWhiteSpace(revealedPhone))
                {
                    // The phone is first shown in the page, then sent to the order service, then
                    // the entry is marked Done.
                    ApplyRevealedSpfPhoneToCollections(spfOrder.orderId!, revealedPhone);
                    _orderService.UpdateCustomerInfoAsync(spfOrder.orderId!, spfOrder.customer?.name ?? string.Empty, revealedPhone, spfOrder.orderSource.ToString());
                    lock (_spfPhoneQueueLock)
                    {
                        if (_spfPhoneQueue.TryGetValue(orderKey, out var doneItem))
                        {
                            doneItem.Status = SpfPhoneQueueStatus.Done;
                        }
                    }
                }
                else
                {
                    // An empty reply counts as a failure, so this order is not asked again while
                    // its entry stays queued.
                    lock (_spfPhoneQueueLock)
                    {
                        if (_spfPhoneQueue.TryGetValue(orderKey, out var notFoundItem))
                        {
                            notFoundItem.Status = SpfPhoneQueueStatus.Failed;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception marks the entry Failed; orderKey was set before the try, so the
                // lookup is valid here.
                lock (_spfPhoneQueueLock)
                {
                    if (_spfPhoneQueue.TryGetValue(orderKey, out var failedItem))
                    {
                        failedItem.Status = SpfPhoneQueueStatus.Failed;
                    }
                }
            }
            finally
            {
                // Cleared in finally, so an exception cannot leave the worker blocked.
                _isRevealingSpfPhone = false;
            }
        }

        /// <summary>
        /// Without the online-order permission it only clears the loading flags. Otherwise it trims
        /// tracking lists, fetches accepted orders and passes them to ProcessOrdersAsync. Errors
        /// show in the snackbar.
        /// </summary>
        private async Task LoadOrdersFromServerAsync(bool isLongPress = false)
        {
            var userState = GlobalCurrentUserState.Instance;
            if (!Helper.CheckPermission(userState.Permissions, MerchantRolePermission.MANAGE_DON_ONLINE,
                    userState.IsTurnOnMerchantRole))
            {
                IsLoading = false;
                IsLoadingDonHangMoi = false;

                return;
            }

            IsLoading = true;
            IsLoadingDonHangMoi = true;

            try
            {
                CleanupOldData();

                // A long press or the pending first-load flag forces the load. InitializeAsync
                // passes its first-load value in through isLongPress.
                var forceLoad = isLongPress || GlobalCurrentUserState.Instance.ForcingSfLoadForNewLoad;
                var orders = await _orderService.GetAcceptedOrdersAsync(forceLoad);
                await ProcessOrdersAsync(orders);
            }
            catch (Exception ex)
            {
                SnackbarMessageQueue.Enqueue($"Lỗi khi tải đơn hàng: {ex.Message}");
            }
            finally
            {
                // Cleared whether the load worked or not, so only one load uses the forced flag.
                GlobalCurrentUserState.Instance.ForcingSfLoadForNewLoad = false;
                
                IsLoading = false;
                IsLoadingDonHangMoi = false;
            }
        }

        /// <summary>
        /// Only a manual call (isManualSpfCalled) contacts the connectors. Timed polling sends one
        /// placeholder failure result per connector instead. Either way, the results are compressed
        /// into a prefetch request, the server returns the accepted orders, and those go to
        /// ProcessOrdersAsync.
        /// </summary>
        private async Task LoadOrdersFromClientAsync(bool isManualSpfCalled = false, bool isLongPress = false)
        {
            var userState = GlobalCurrentUserState.Instance;
            if (!Helper.CheckPermission(userState.Permissions, MerchantRolePermission.MANAGE_DON_ONLINE,
                    userState.IsTurnOnMerchantRole))
            {
                IsLoading = false;
                IsLoadingDonHangMoi = false;
                // IsLoadingSpFOrderBtn is reset here only; on other paths RefreshSpfOrders resets
                // it in its own finally.
                IsLoadingSpFOrderBtn = false;
                return;
            }

            IsLoading = true;
            IsLoadingDonHangMoi = true;

            // Safety check: ensure SPF connection is still turned on before proceeding
            if (GlobalCurrentUserState.Instance.IsTurnOnSpfClient != true || GlobalCurrentUserState.Instance.IsFoSpfCliPart == true)
            {
                IsLoading = false;
                IsLoadingDonHangMoi = false;
                return;
            }

            try
            {
                var calledEntityIds = new HashSet<string>();
                var spfConnectorSnapshot = GlobalCurrentUserState.Instance.ConnectorsSpf;
                // Keeps the first connector per merchantId and every connector with an empty one.
                // Example: merchantIds "7", "7" and "" keep the first "7" and the "" connector;
                // the "" connector later yields a null result.
                var uniqueConnectors = (spfConnectorSnapshot ?? Enumerable.Empty<MerchantConnector>())
                    .Where(connector =>
                    {
                        if (string.IsNullOrEmpty(connector.merchantId))
                        {
                            return true; // Keep connectors with null merchantId
                        }

                        var entityIdStr = connector.merchantId.ToString();
                        if (calledEntityIds.Contains(entityIdStr))
                        {
                            return false; // Skip duplicate API call for same merchantId
                        }

                        calledEntityIds.Add(entityIdStr);
                        return true; // Include first occurrence
                    })
                    .ToList();

                // results[i] belongs to uniqueConnectors[i]. Task.WhenAll and Select().ToArray()
                // both keep input order, and the loop below depends on that pairing.
                object[] results;
                if (isManualSpfCalled)
                {
                    // Parallelize all SPF API calls and await them all together
                    var apiTasks = uniqueConnectors
                        .Select(async connector =>
                        {
                            if (string.IsNullOrEmpty(connector.merchantId))
                            {
                                return null;
                            }

                            using var cts = new CancellationTokenSource(SPF_API_TIMEOUT_MS);
                            // Any failure for one connector, including cancellation, turns into
                            // null, so the other connectors still reach the server.
                            try
                            {
                                return await HelperForSPF.GetSpfOrdersPresentAsync(
                                    connector.HeadersMap,
                                    connector.merchantId?.ToString() ?? string.Empty,
                                    connector.merchantTokenKey,
                                    connector.url,
                                    retrySpfDonOnline: GlobalCurrentUserState.Instance.RetrySpfDonOnline,
                                    spfClientSign: GlobalCurrentUserState.Instance.SpfClientSign,
                                    spfClientSignReuseTimes: GlobalCurrentUserState.Instance.SpfClientSignReuseTimes,
                                    usingSpfAlternativeProvider: GlobalCurrentUserState.Instance.UsingSpfAlternativeProvider,
                                    usingSpfGateway: GlobalCurrentUserState.Instance.UsingSpfGateway,
                                    usingSpfThirdV: GlobalCurrentUserState.Instance.UsingSpfThirdV,
                                    usingSpfSecondV: GlobalCurrentUserState.Instance.UsingSpfSecondV,
                                    numberOfSecondV: GlobalCurrentUserState.Instance.NumberOfSecondV
                                );
                            }
                            catch (OperationCanceledException)
                            {
                                // Timeout - treat as null result
                                return null;
                            }
                            catch (Exception)
                            {
                                // Any other error - treat as null result
                                return null;
                            }
                        })
                        .ToList();

                    results = await Task.WhenAll(apiTasks);
                }
                else
                {
                    results = uniqueConnectors
                        .Select((connector) =>
                        {
                            if (string.IsNullOrEmpty(connector.merchantId))
                            {
                                return null;
                            }

                            // Placeholder result carrying only the merchant id, failure markers
                            // and an empty restaurants array. It is serialised and compressed
                            // exactly like a real reply.
                            object resultAttempt = new
                            {
                                error_code = 0,
                                error_message = "fail",
                                merchant_id = connector.merchantId?.ToString(),
                                status = "fail",
                                data = new
                                {
                                    success = false,
                                    reason = string.Empty,
                                    first_request_time = 0,
                                    retried_times = 0,
                                    restaurants = Array.Empty<object>()
                                }
                            };

                            return resultAttempt;
                        })
                        .ToArray();
                }

                // Build the prefetch order JSON array for server and prepare it for API call
                var isForcedLoad = isLongPress || GlobalCurrentUserState.Instance.ForcingSfLoadForNewLoad;
                var merchantFutureRequest = new MerchantFutureRequest
                {
                    deviceInfo = Helper.GetCurrentDeviceInfo(),
                    forcingSfLoad = isForcedLoad ? true : null,
                    prefetchOrder = new MerchantPrefetchOrder
                    {
                        SpfConnectorToPrefetchOrderJson = new Dictionary<string, string>()
                    }
                };

                for (int i = 0; i < uniqueConnectors.Count; i++)
                {
                    var connector = uniqueConnectors[i];
                    var result = results[i];

                    // A connector without a result is still listed, with a null value under its
                    // connectorIdx. A repeated connectorIdx overwrites the earlier entry.
                    if (result == null)
                    {
                        merchantFutureRequest.prefetchOrder.SpfConnectorToPrefetchOrderJson[connector.connectorIdx] = null!;
                        continue;
                    }

                    // Each result is serialised to JSON, encoded as UTF-8, gzip-compressed and
                    // stored as base64 under the connector's connectorIdx.
                    var resultJsonString = JsonSerializer.Serialize(result);
                    var resultBytes = Encoding.UTF8.GetBytes(resultJsonString);
                    using var memoryStream = new MemoryStream();
                    using (var gzipStream =
                        new System.IO.Compression.GZipStream(memoryStream,
                            System.IO.Compression.CompressionMode.Compress))
                    {
                        gzipStream.Write(resultBytes, 0, resultBytes.Length);
                        // Closing the gzip stream writes its final block and footer. Reading
                        // memoryStream before this would give incomplete data.
                        gzipStream.Close();
                        var compressedBytes = memoryStream.ToArray();
                        var base64String = Convert.ToBase64String(compressedBytes);
                        merchantFutureRequest.prefetchOrder.SpfConnectorToPrefetchOrderJson[connector.connectorIdx] =
                            base64String;
                    }
                }

                // The connector calls await, so SPF mode may have been turned off meanwhile; if
                // so, nothing is sent.
                if (GlobalCurrentUserState.Instance.IsTurnOnSpfClient != true)
                {
                    IsLoading = false;
                    IsLoadingDonHangMoi = false;
                    return;
                }

                try
                {
                    // Tracking lists are trimmed right before each fetch.
                    CleanupOldData();

                    var orders = await _orderService.GetAcceptedOrdersWithPrefetchAsync(merchantFutureRequest);
                    await ProcessOrdersAsync(orders);
                }
                catch (Exception ex)
                {
                    // Errors from the server request reach the snackbar. The outer catch only
                    // covers failures while building the request and writes them to the console.
                    Console.WriteLine("Error fetching all SPF orders: " + ex.Message);
                    SnackbarMessageQueue.Enqueue($"Lỗi khi tải đơn hàng từ client: {ex.Message}");
                }
                finally
                {
                    IsLoading = false;
                    IsLoadingDonHangMoi = false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error fetching all SPF orders: " + ex.Message);
                IsLoading = false;
                IsLoadingDonHangMoi = false;
            }
            finally
            {
                // Cleared in every path, like in the server load.
                GlobalCurrentUserState.Instance.ForcingSfLoadForNewLoad = false;
            }
        }

        /// <summary>
        /// For each just-canceled order whose cancel bill is not yet printed, plays the cancel
        /// sound and marks it notified on the server one at a time, then queues printing. Merged
        /// orders (with a mergedOrderId) are never printed. Errors are swallowed.
        /// </summary>
        private async Task LoadCanceledOrdersAsync()
        {
            try
            {
                var canceledOrders = await _orderService.GetJustCanceledOrdersAsync();
                if (canceledOrders != null && canceledOrders.Any())
                {
                    var ordersQueueToPrint = new List<MerchantOrder>();
                    var ordersQueueToAdditionCancelPrint = new List<MerchantOrder>();

                    foreach (var order in canceledOrders)
                    {
                        // Auto-print canceled orders to main printer
                        if (!IsPendingPayment(order.restoPaymentStatus) && !IsAlreadyPrinted(order.canceledPrintStatus)
                            && ShouldAutoPrint(order) && string.IsNullOrEmpty(order.mergedOrderId))
                        {
                            ordersQueueToPrint.Add(order);
                        }

                        // Auto-print canceled orders to addition printers (chỉ in đơn không phải đơn gộp)
                        if (!IsPendingPayment(order.restoPaymentStatus) && !IsAlreadyPrinted(order.canceledPrintStatus) &&
                            !Helper.IsAutoPrintOff() && string.IsNullOrEmpty(order.mergedOrderId))
                        {
                            ordersQueueToAdditionCancelPrint.Add(order);
                        }

                        // The sound and the notified mark depend only on the cancel print status,
                        // not on whether any printer will print.
                        if (!IsAlreadyPrinted(order.canceledPrintStatus))
                        {
                            await _audioService.PlayCanceledOrderSoundAsync();
                            await _orderService.MarkCanceledNotifiedAsync(order.orderId!);
                        }
                    }

                    if (ordersQueueToPrint.Any())
                    {
                        _ = HandleCanceledPrintQueueAsync(ordersQueueToPrint);
                    }

                    if (ordersQueueToAdditionCancelPrint.Any())
                    {
                        _ = HandleAdditionCanceledPrintQueuesAsync(ordersQueueToAdditionCancelPrint);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Consumes the given list in place, one order at a time. An error on one order is shown
        /// and the loop moves on.
        /// </summary>
        private async Task HandlePrintQueueAsync(List<MerchantOrder> ordersQueue)
        {
            await _printSemaphore.WaitAsync();
            _isPrinting = true;
            try
            {
                while (ordersQueue.Any())
                {
                    try
                    {
                        var order = ordersQueue.First();
                        ordersQueue.RemoveAt(0);

                        // The id is recorded before printing, so a later pass skips this order
                        // whether or not this print succeeded, until CleanupOldData trims the id.
                        if (!_printedOrderIds.Contains(order.orderId!))
                        {
                            _printedOrderIds.Add(order.orderId!);

                            // Main printer
                            var state = GlobalCurrentUserState.Instance;
                            bool isPrintedFromMainPrinter = false;
                            var printerSetting = state.PrinterSetting;
                            if (printerSetting != null && !string.IsNullOrEmpty(printerSetting.ip))
                            {
                                var printerOption = new PrinterOption
                                {
                                    restoDishConfigurations = state.RestoDishConfigurations?.ToList(),
                                    restoElectronicInvoiceConfigurationDto = state.RestoElectronicInvoiceConfigurationDto
                                };

                                // A null or non-positive copy count becomes 1, and a null or
                                // non-positive wait becomes 800 ms. Example: 3 copies with wait 0
                                // print at about 0, 800 and 1 600 ms.
                                var numberOfBills = printerSetting.numberPrintedBills ?? 1;
                                if (numberOfBills <= 0) numberOfBills = 1;

                                var delayBetweenBills = printerSetting.waitTimeBetweenBills ?? 0;
                                if (delayBetweenBills <= 0) delayBetweenBills = 800;

                                for (int i = 0; i < numberOfBills; i++)
                                {
                                    if (i > 0) await Task.Delay(delayBetweenBills);
                                    var result = await _printerService.PrintOrder(printerSetting, order, printerOption, state.AppSetings, state.User);
                                    // One successful copy is enough to count the order as printed.
                                    if (result != null)
                                    {
                                        isPrintedFromMainPrinter = true;
                                    }
                                }
                            }

                            // Only a successful print is reported to the server, shown in
                            // PrintStatus and refreshed in the rows.
                            if (isPrintedFromMainPrinter)
                            {
                                await _printerService.MarkOrderPrintedAsync(order);
                                PrintStatus = $"Đã in: {order.displayOrderId}";
                                RefreshOrderInCollection(order);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        SnackbarMessageQueue.Enqueue($"Lỗi in đơn: {e.Message}");
                    }
                }
            }
            finally
            {
                _isPrinting = false;
                _printSemaphore.Release();
                // Runs a deferred MQTT refresh only if the label queue is idle; otherwise that
                // queue runs it when it finishes.
                if (_pendingMqttRefresh && !_isLabelPrinting)
                {
                    _pendingMqttRefresh = false;
                    _ = Application.Current.Dispatcher.InvokeAsync(async () => await RefreshSpfOrders());
                }
            }
        }


        /// <summary>
        /// Picks addition printers with autoPrint and an ip. Each printer gets its own copy of the
        /// list, so printers work through the orders independently. A printer already printing
        /// skips this whole batch.
        /// </summary>
        private Task HandleAdditionPrintQueuesAsync(List<MerchantOrder> ordersQueue)
        {
            if (ordersQueue == null || ordersQueue.Count == 0)
            {
                return Task.CompletedTask;
            }

            var state = GlobalCurrentUserState.Instance;
            var usablePrinters = (state.AdditionPrinterSettings ?? new ObservableCollection<AdditionPrinterSetting>())
                .Where(x => x.autoPrint == true && !string.IsNullOrWhiteSpace(x.ip))
                .ToList();

            if (!usablePrinters.Any())
            {
                return Task.CompletedTask;
            }
            
            return Task.WhenAll(usablePrinters
                .Select((setting, index) =>
                {
                    var key = GetAdditionPrinterMappingKey(setting, index);
                    if (!_additionPrintingInfosMapping.TryGetValue(key, out var additionPrinterInfo))
                    {
                        additionPrinterInfo = new AdditionPrintingInfo();
                        _additionPrintingInfosMapping[key] = additionPrinterInfo;
                    }

                    // A busy printer returns at once. These orders are not queued for it again
                    // unless a later pass queues them.
                    if (additionPrinterInfo.IsPrinting)
                    {
                        return Task.CompletedTask;
                    }
                    
                    var orderQueueCopy = new List<MerchantOrder>(ordersQueue);
                    return HandleAdditionPrintQueueV2Async(orderQueueCopy, additionPrinterInfo, setting, state);
                }));
        }

        /// <summary>
        /// Works through one printer's copy of the list. The IsPrinting flag makes batches sent to
        /// the same printer take turns, and PrintedOrderIds stops the printer printing one order
        /// twice.
        /// </summary>
        private async Task HandleAdditionPrintQueueV2Async(
            List<MerchantOrder> ordersQueueToPrint,
            AdditionPrintingInfo additionPrinterInfo,
            AdditionPrinterSetting additionPrinterSetting,
            GlobalCurrentUserState state)
        {
            while (ordersQueueToPrint != null && ordersQueueToPrint.Count > 0)
            {
                // Polls every 200 ms until another batch on this printer releases the flag.
                while (additionPrinterInfo.IsPrinting)
                {
                    await Task.Delay(200);
                }

                additionPrinterInfo.IsPrinting = true;

                try
                {
                    var order = ordersQueueToPrint[0];
                    ordersQueueToPrint.RemoveAt(0);

                    // The continue still runs the finally block, which clears IsPrinting.
                    if (additionPrinterInfo.PrintedOrderIds.Contains(order.orderId!))
                    {
                        continue;
                    }

                    additionPrinterInfo.PrintedOrderIds.Add(order.orderId!);
                    var numberOfBills = additionPrinterSetting.numberPrintedBills ?? 1;
                    if (numberOfBills <= 0) numberOfBills = 1;

                    var printerSetting = additionPrinterSetting.AsPrinterSetting();
                    var printerOption = new PrinterOption
                    {
                        restoDishConfigurations = state.RestoDishConfigurations?.ToList(),
                        restoElectronicInvoiceConfigurationDto = state.RestoElectronicInvoiceConfigurationDto
                    };

                    var delayBetweenBills = additionPrinterSetting.waitTimeBetweenBills ?? 0;
                    if (delayBetweenBills <= 0) delayBetweenBills = 800;

                    var printedSuccessfully = false;
                    for (int i = 0; i < numberOfBills; i++)
                    {
                        if (i > 0) await Task.Delay(delayBetweenBills);
                        var result = await _printerService.PrintOrder(printerSetting, order, printerOption, state.AppSetings, state.User);
                        if (result != null)
                        {
                            printedSuccessfully = true;
                        }
                    }
                    
                    // An addition printer reports the order as printed only when main auto-print
                    // is off. When it is on, the main queue does the reporting.
                    if (printedSuccessfully && !ShouldAutoPrint(order))
                    {
                        await _printerService.MarkOrderPrintedAsync(order);
                        AdditionPrintStatus = $"Đã in: {order.displayOrderId}";
                        RefreshOrderInCollection(order);
                    }
                }
                catch (Exception e)
                {
                    SnackbarMessageQueue.Enqueue($"Lỗi in máy phụ: {e.Message}");
                }
                finally
                {
                    additionPrinterInfo.IsPrinting = false;
                }
            }
        }

        /// <summary>
        /// A positive id is the key; otherwise the key is negative from the position, so it cannot
        /// clash with a real id. Example: id 12 gives 12; a null id at position 2 gives -3.
        /// </summary>
        private static int GetAdditionPrinterMappingKey(AdditionPrinterSetting setting, int fallbackIndex)
        {
            if (setting.id != null && setting.id.Value > 0)
            {
                return setting.id.Value;
            }

            return -(fallbackIndex + 1);
        }

        /// <summary>
        /// Label version of the addition dispatcher. Printers need autoPrintResto and an ip and use
        /// the separate label map.
        /// </summary>
        private Task HandleAdditionLabelPrintQueuesAsync(List<MerchantOrder> ordersQueue)
        {
            if (ordersQueue == null || ordersQueue.Count == 0)
            {
                return Task.CompletedTask;
            }

            var state = GlobalCurrentUserState.Instance;
            var usablePrinters = (state.AdditionPrinterLabelSettings ?? new ObservableCollection<AdditionPrinterLabelSetting>())
                .Where(x => x.autoPrintResto == true && !string.IsNullOrWhiteSpace(x.ip))
                .ToList();

            if (!usablePrinters.Any())
            {
                return Task.CompletedTask;
            }

            return Task.WhenAll(usablePrinters
                .Select((setting, index) =>
                {
                    var key = GetAdditionPrinterLabelMappingKey(setting, index);
                    if (!_additionLabelPrintingInfosMapping.TryGetValue(key, out var additionPrinterInfo))
                    {
                        additionPrinterInfo = new AdditionPrintingInfo();
                        _additionLabelPrintingInfosMapping[key] = additionPrinterInfo;
                    }

                    if (additionPrinterInfo.IsPrinting)
                    {
                        return Task.CompletedTask;
                    }

                    var orderQueueCopy = new List<MerchantOrder>(ordersQueue);
                    return HandleAdditionLabelPrintQueueV2Async(orderQueueCopy, additionPrinterInfo, setting, state);
                }));
        }

        /// <summary>
        /// Same turn-taking loop as the bill version. It prints one label per order and reports the
        /// label as printed after success.
        /// </summary>
        private async Task HandleAdditionLabelPrintQueueV2Async(
            List<MerchantOrder> ordersQueueToPrint,
            AdditionPrintingInfo additionPrinterInfo,
            AdditionPrinterLabelSetting additionPrinterLabelSetting,
            GlobalCurrentUserState state)
        {
            while (ordersQueueToPrint != null && ordersQueueToPrint.Count > 0)
            {
                while (additionPrinterInfo.IsPrinting)
                {
                    await Task.Delay(200);
                }

                additionPrinterInfo.IsPrinting = true;

                try
                {
                    var order = ordersQueueToPrint[0];
                    ordersQueueToPrint.RemoveAt(0);

                    if (additionPrinterInfo.PrintedOrderIds.Contains(order.orderId!))
                    {
                        continue;
                    }

                    additionPrinterInfo.PrintedOrderIds.Add(order.orderId!);
                    var printerLabelSetting = additionPrinterLabelSetting.AsPrinterLabelSetting();
                    var result = await _labelPrinterService.PrintLabel(
                        printerLabelSetting,
                        order,
                        state.AppSetings,
                        state.User,
                        null,
                        state.RestoDishConfigurations?.ToList(),
                        false);
                    if (result != null)
                    {
                        await _labelPrinterService.MarkOrderLabelPrintedAsync(order, true);
                        PrintLabelStatus = $"Đã in tem: {order.displayOrderId}";
                        RefreshOrderInCollection(order);
                    }
                }
                catch (Exception e)
                {
                    SnackbarMessageQueue.Enqueue($"Lỗi in tem máy phụ: {e.Message}");
                }
                finally
                {
                    additionPrinterInfo.IsPrinting = false;
                }
            }
        }

        /// <summary>
        /// Same keying rule as GetAdditionPrinterMappingKey, but used for the label printer map.
        /// </summary>
        private static int GetAdditionPrinterLabelMappingKey(AdditionPrinterLabelSetting setting, int fallbackIndex)
        {
            if (setting.id != null && setting.id.Value > 0)
            {
                return setting.id.Value;
            }

            return -(fallbackIndex + 1);
        }

        /// <summary>
        /// Label version of the main queue. It records the id before printing and reports the label
        /// as printed only on a non-null result.
        /// </summary>
        private async Task HandleLabelPrintQueueAsync(List<MerchantOrder> ordersQueue)
        {
            await _labelPrintSemaphore.WaitAsync();
            _isLabelPrinting = true;
            try
            {
                while (ordersQueue.Any())
                {
                    try
                    {
                        var order = ordersQueue.First();
                        ordersQueue.RemoveAt(0);

                        if (!_printedLabelOrderIds.Contains(order.orderId!))
                        {
                            _printedLabelOrderIds.Add(order.orderId!);

                            var state = GlobalCurrentUserState.Instance;
                            var printerLabelSetting = state.PrinterLabelSetting;
                            if (printerLabelSetting != null && !string.IsNullOrEmpty(printerLabelSetting.ip))
                            {
                                var result = await _labelPrinterService.PrintLabel(
                                    printerLabelSetting,
                                    order,
                                    state.AppSetings,
                                    state.User,
                                    null,
                                    state.RestoDishConfigurations?.ToList(),
                                    false);
                                if (result != null)
                                {
                                    await _labelPrinterService.MarkOrderLabelPrintedAsync(order, true);
                                    PrintLabelStatus = $"Đã in tem: {order.displayOrderId}";
                                    RefreshOrderInCollection(order);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        SnackbarMessageQueue.Enqueue($"Lỗi in tem: {e.Message}");
                    }
                }
            }
            finally
            {
                _isLabelPrinting = false;
                _labelPrintSemaphore.Release();
                // Runs a deferred MQTT refresh only if the bill queue is idle.
                if (_pendingMqttRefresh && !_isPrinting)
                {
                    _pendingMqttRefresh = false;
                    _ = Application.Current.Dispatcher.InvokeAsync(async () => await RefreshSpfOrders());
                }
            }
        }

        /// <summary>
        /// Prints one cancel bill per order on the main printer, with default options. It keeps no
        /// printed-id list. It raises the same _isPrinting flag as the bill queue, so MQTT
        /// refreshes wait while cancel bills print.
        /// </summary>
        private async Task HandleCanceledPrintQueueAsync(List<MerchantOrder> ordersQueue)
        {
            await _canceledPrintSemaphore.WaitAsync();
            _isPrinting = true;
            try
            {
                while (ordersQueue.Any())
                {
                    try
                    {
                        var order = ordersQueue.First();
                        ordersQueue.RemoveAt(0);

                        // Main printer
                        var state = GlobalCurrentUserState.Instance;
                        var printerSetting = state.PrinterSetting;
                        if (printerSetting != null && !string.IsNullOrEmpty(printerSetting.ip))
                        {
                            var printerOption = new PrinterOption();
                            await _printerService.PrintCanceled(printerSetting, order, printerOption, state.AppSetings,
                                state.User);
                        }
                    }
                    catch (Exception e)
                    {
                        SnackbarMessageQueue.Enqueue($"Lỗi in đơn hủy: {e.Message}");
                    }
                }
            }
            finally
            {
                _isPrinting = false;
                _canceledPrintSemaphore.Release();
            }
        }

        /// <summary>
        /// Sends cancel bills to addition printers that have printCancelBillFoodApp and an ip, in
        /// parallel, using the same per-printer entries as normal addition printing.
        /// </summary>
        private async Task HandleAdditionCanceledPrintQueuesAsync(List<MerchantOrder> ordersQueue)
        {
            if (ordersQueue == null || ordersQueue.Count == 0)
            {
                return;
            }

            var state = GlobalCurrentUserState.Instance;
            var usablePrinters = (state.AdditionPrinterSettings ?? new ObservableCollection<AdditionPrinterSetting>())
                .Where(x => x.printCancelBillFoodApp == true && !string.IsNullOrWhiteSpace(x.ip))
                .ToList();

            if (!usablePrinters.Any())
            {
                return;
            }

            // Parallelize printing across all addition printers
            await Task.WhenAll(usablePrinters
                .Select((setting, index) =>
                {
                    var key = GetAdditionPrinterMappingKey(setting, index);
                    if (!_additionPrintingInfosMapping.TryGetValue(key, out var additionPrinterInfo))
                    {
                        additionPrinterInfo = new AdditionPrintingInfo();
                        _additionPrintingInfosMapping[key] = additionPrinterInfo;
                    }

                    if (additionPrinterInfo.IsPrinting)
                    {
                        return Task.CompletedTask;
                    }

                    var orderQueueCopy = new List<MerchantOrder>(ordersQueue);
                    return HandleAdditionCanceledPrintQueueV2Async(orderQueueCopy, additionPrinterInfo, setting, state);
                }));
        }

        /// <summary>
        /// Prints the cancel bill as many times as the printer's copy count, with the same defaults
        /// as normal bills. It keeps no dedupe list. Errors are dropped silently.
        /// </summary>
        private async Task HandleAdditionCanceledPrintQueueV2Async(
            List<MerchantOrder> ordersQueueToPrint,
            AdditionPrintingInfo additionPrinterInfo,
            AdditionPrinterSetting additionPrinterSetting,
            GlobalCurrentUserState state)
        {
            while (ordersQueueToPrint != null && ordersQueueToPrint.Count > 0)
            {
                while (additionPrinterInfo.IsPrinting)
                {
                    await Task.Delay(200);
                }

                additionPrinterInfo.IsPrinting = true;

                try
                {
                    var order = ordersQueueToPrint[0];
                    ordersQueueToPrint.RemoveAt(0);

                    var printerSetting = additionPrinterSetting.AsPrinterSetting();
                    var printerOption = new PrinterOption();

                    var numberOfBills = additionPrinterSetting.numberPrintedBills ?? 1;
                    if (numberOfBills <= 0) numberOfBills = 1;

                    var delayBetweenBills = additionPrinterSetting.waitTimeBetweenBills ?? 0;
                    if (delayBetweenBills <= 0) delayBetweenBills = 800;

                    for (int i = 0; i < numberOfBills; i++)
                    {
                        if (i > 0) await Task.Delay(delayBetweenBills);
                        await _printerService.PrintCanceled(printerSetting, order, printerOption, state.AppSetings,
                            state.User);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    additionPrinterInfo.IsPrinting = false;
                }
            }
        }

        /// <summary>
        /// Unlike the two methods below, this keeps no flag and calls StartListening each time the
        /// conditions hold. CurrentUserId must be positive to listen.
        /// </summary>
        private void UpdateSpfCancellationFirebaseListenerState()
        {
            var g = GlobalCurrentUserState.Instance;
            var isSpfClient = g.IsTurnOnSpfClient == true && g.IsFoSpfCliPart != true;
            var merchantId = g.CurrentUserId;
            if (isSpfClient && merchantId > 0)
            {
                _firebaseSpfCancellationService.StartListening(merchantId, HandleSpfCancellationNotification);
            }
            else
            {
                _firebaseSpfCancellationService.StopListening();
            }
        }

        private void HandleSpfCancellationNotification(string orderId, string connectorIdx)
        {
            _ = PrintFoodAppCancellationAsync("SPF", orderId, connectorIdx);
        }

        /// <summary>
        /// Acts only when the wanted state differs from _isShopeeCancellationListening.
        /// SynchronizeSettingsAsync calls it right after updating the feature flag.
        /// </summary>
        private void UpdateShopeeCancellationFirebaseListenerState()
        {
            var merchantId = GlobalCurrentUserState.Instance.CurrentUserId;
            var allowShopeeListener = FeatureState.Instance.AllowShopeeFeature && merchantId > 0;

            if (allowShopeeListener == _isShopeeCancellationListening)
            {
                return;
            }

            _isShopeeCancellationListening = allowShopeeListener;

            if (allowShopeeListener)
            {
                _firebaseShopeeCancellationService.StartListening(merchantId, HandleShopeeCancellationNotification);
            }
            else
            {
                _firebaseShopeeCancellationService.StopListening();
            }
        }

        private void HandleShopeeCancellationNotification(string orderId, string connectorIdx)
        {
            _ = PrintFoodAppCancellationAsync("Shopee", orderId, connectorIdx);
        }

        /// <summary>
        /// Same change-only pattern as the method above, driven by AllowTiktokShopFeature.
        /// </summary>
        private void UpdateTiktokCancellationFirebaseListenerState()
        {
            var merchantId = GlobalCurrentUserState.Instance.CurrentUserId;
            var allowTiktokListener = FeatureState.Instance.AllowTiktokShopFeature && merchantId > 0;

            if (allowTiktokListener == _isTiktokCancellationListening)
            {
                return;
            }

            _isTiktokCancellationListening = allowTiktokListener;

            if (allowTiktokListener)
            {
                _firebaseTiktokCancellationService.StartListening(merchantId, HandleTiktokCancellationNotification);
            }
            else
            {
                _firebaseTiktokCancellationService.StopListening();
            }
        }

        private void HandleTiktokCancellationNotification(string orderId, string connectorIdx)
        {
            _ = PrintFoodAppCancellationAsync("TikTok", orderId, connectorIdx);
        }

        /// <summary>
        /// Handles a pushed cancellation: the source picks the detail lookup, and any other source
        /// string, "SPF" included, uses the SPF lookup. An empty connectorIdx, a missing order or
        /// an already printed cancel bill stops it. It prints on the main and addition printers but
        /// does not mark the order notified.
        /// </summary>
        private async Task PrintFoodAppCancellationAsync(string source, string orderKey, string connectorIdx)
        {
            if (string.IsNullOrWhiteSpace(connectorIdx))
            {
                return;
            }

            try
            {
                var orderDetails = source switch
                {
                    "Shopee" => await _orderService.GetShopeeOrderDetailsAsMerchantOrderAsync(orderKey, connectorIdx),
                    "TikTok" => await _orderService.GetTiktokOrderDetailsAsMerchantOrderAsync(orderKey, connectorIdx),
                    _ => await _orderService.GetSpfOrderDetailsAsMerchantOrderAsync(orderKey, connectorIdx)
                };
                if (orderDetails == null || string.IsNullOrEmpty(orderDetails.orderId))
                {
                    return;
                }

                if (IsAlreadyPrinted(orderDetails.canceledPrintStatus))
                {
                    return;
                }

                // The sound is not awaited, so printing starts without waiting for it.
                _ = _audioService.PlayCanceledOrderSoundAsync();

                // Auto-print canceled orders to main printer
                if (ShouldAutoPrint(orderDetails))
                {
                    _ = HandleCanceledPrintQueueAsync(new List<MerchantOrder> { orderDetails });
                }

                // Auto-print canceled orders to addition printers
                var additionPrinterSettings = GlobalCurrentUserState.Instance.AdditionPrinterSettings;
                if (additionPrinterSettings != null && additionPrinterSettings.Count > 0 && !Helper.IsAutoPrintOff())
                {
                    _ = HandleAdditionCanceledPrintQueuesAsync(new List<MerchantOrder> { orderDetails });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Replaces the first entry with this orderId in both Orders and FilteredOrders with the
        /// given instance. Remove and insert at the same index raise a change for that slot. It
        /// runs synchronously on the dispatcher and does nothing without a running Application.
        /// </summary>
        private void RefreshOrderInCollection(MerchantOrder order)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return;
            }

            dispatcher.Invoke(() =>
            {
                // Find and update in the main Orders collection
                for (int i = 0; i < Orders.Count; i++)
                {
                    if (Orders[i].orderId == order.orderId)
                    {
                        Orders.RemoveAt(i);
                        Orders.Insert(i, order);
                        break;
                    }
                }

                // Find and update in the FilteredOrders collection
                for (int i = 0; i < FilteredOrders.Count; i++)
                {
                    if (FilteredOrders[i].orderId == order.orderId)
                    {
                        FilteredOrders.RemoveAt(i);
                        FilteredOrders.Insert(i, order);
                        break;
                    }
                }
            });
        }

        /// <summary>
        /// Each tracking list longer than 100 drops its oldest 80. Example: 101 ids become 21.
        /// Called before every order fetch.
        /// </summary>
        private void CleanupOldData()
        {
            if (_printedOrderIds.Count > 100)
            {
                _printedOrderIds.RemoveRange(0, 80);
            }

            if (_printedLabelOrderIds.Count > 100)
            {
                _printedLabelOrderIds.RemoveRange(0, 80);
            }

            // Limit the ready order ID list size
            if (_readyOrderIds.Count > 100)
            {
                _readyOrderIds.RemoveRange(0, 80);
            }

            // Clean up addition printer tracking per printer
            foreach (var additionPrinterInfo in _additionPrintingInfosMapping.Values)
            {
                if (additionPrinterInfo.PrintedOrderIds.Count > 100)
                {
                    additionPrinterInfo.PrintedOrderIds.RemoveRange(0, 80);
                }
            }

            foreach (var additionPrinterInfo in _additionLabelPrintingInfosMapping.Values)
            {
                if (additionPrinterInfo.PrintedOrderIds.Count > 100)
                {
                    additionPrinterInfo.PrintedOrderIds.RemoveRange(0, 80);
                }
            }
        }

        /// <summary>
        /// Fetches the general configuration and applies it. A 428 reply stops all polling and
        /// shows a message. Otherwise it applies admin PIN, device access, permissions, the invoice
        /// config, the decrypted app settings and the features and listeners that follow from them,
        /// and the SPF connectors. Other errors are dropped until the next 10-minute tick.
        /// </summary>
        private async Task SynchronizeSettingsAsync()
        {
            if (_subscriptionExpiredStopped)
            {
                return;
            }

            try
            {
                var configResult = await _settingsService.GetAllGeneralConfigurationExAsync();
                if (configResult.HttpStatusCode == HttpSubscriptionRequired)
                {
                    _subscriptionExpiredStopped = true;
                    // The shared callback is preferred over StopPolling when one was supplied.
                    if (_stopAllOrderTabPolling != null)
                    {
                        _stopAllOrderTabPolling();
                    }
                    else
                    {
                        StopPolling();
                    }

                    // The message box runs on the UI thread and is awaited, so this method returns
                    // only after the user closes it.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        MessageBox.Show(
                            "Tài khoản của bạn đã hết hạn. Vui lòng liên hệ Hỗ trợ khách hàng để nâng cấp tài khoản.",
                            "Thông báo",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    });

                    return;
                }

                var config = configResult.Data;
                if (config != null)
                {
                    // Admin pin code
                    if (config.haveAdminPinCode)
                    {
                        GlobalCurrentUserState.Instance.HaveAdminPinCode = config.haveAdminPinCode;
                    }

                    // Merchant request access
                    if (config?.merchantRequestAccessGranted != null)
                    {
                        // With authorization required or the merchant role on, a device that is
                        // NOT_FOUND or DECLINED has its session reset and goes back to onboarding.
                        if ((config.merchantRequestAccessGranted.status == MerchantDeviceStatus.NOT_FOUND ||
                             config.merchantRequestAccessGranted.status == MerchantDeviceStatus.DECLINED) &&
                            (GlobalCurrentUserState.Instance.RequiresAuthorization == true ||
                             GlobalCurrentUserState.Instance.IsTurnOnMerchantRole == true))
                        {
                            Helper.ResetUserSession();
                            _navWindowService.NavigateTo<OnboardingWindow>();
                            _navWindowService.CloseWindow<DashboardWindow>();
                        }
                    }

                    // In the same modes, a reply without any access grant also resets the session.
                    if ((GlobalCurrentUserState.Instance.RequiresAuthorization == true ||
                         GlobalCurrentUserState.Instance.IsTurnOnMerchantRole == true) &&
                        config?.merchantRequestAccessGranted == null)
                    {
                        Helper.ResetUserSession();
                        _navWindowService.NavigateTo<OnboardingWindow>();
                        _navWindowService.CloseWindow<DashboardWindow>();
                    }

                    if (config?.merchantRequestAccessGranted != null &&
                        config?.merchantRequestAccessGranted.status == MerchantDeviceStatus.APPROVED)
                    {
                        GlobalCurrentUserState.Instance.RequiresAuthorization = false;
                    }

                    // Permissions are replaced on every sync; without a grant they become an empty
                    // list.
                    GlobalCurrentUserState.Instance.Permissions =
                        config?.merchantRequestAccessGranted?.permissions ?? new List<string>();

                    // Update invoice config (server is the only source; used by client for e-invoice export)
                    if (config?.restoElectronicInvoiceConfigurationDto != null)
                    {
                        GlobalCurrentUserActions.UpdateRestoElectronicInvoiceConfigurationDto(config?.restoElectronicInvoiceConfigurationDto);
                    }

                    // App settings
                    if (config?.appSettings != null && config.appSettings.Count > 0)
                    {
                        var settingsAppSettings = new Dictionary<string, string>();
                        // A value that fails to decrypt is stored as an empty string, so one bad
                        // entry does not stop the others.
                        foreach (var kvp in config.appSettings)
                        {
                            try
                            {
                                var decrypted = Helper.Decrypt(kvp.Value, Helper.KEY_ENCRYPTING_APP_SETTINGS);
                                settingsAppSettings[kvp.Key] = decrypted;
                            }
                            catch
                            {
                                settingsAppSettings[kvp.Key] = "";
                            }
                        }

                        FeatureActions.SetAllowDonHangTaiQuan(Helper.IsShowRestoStoreSettings(settingsAppSettings));
                        FeatureActions.SetAllowWebsiteFeature(Helper.IsShowWebsiteSettings(settingsAppSettings));
                        FeatureActions.SetAllowCrmFeature(Helper.IsShowCrmSettings(settingsAppSettings));
                        FeatureActions.SetAllowInventoryFeature(Helper.IsShowInventorySettings(settingsAppSettings));
                        FeatureActions.SetAllowXanhNgonFeature(Helper.IsShowXanhNgonSettings(settingsAppSettings));

                        // Each listener update follows its feature flag, so the listener starts or
                        // stops in the same sync.
                        FeatureActions.SetAllowShopeeFeature(Helper.IsShowShopeeSettings(settingsAppSettings));
                        UpdateShopeeCancellationFirebaseListenerState();
                        FeatureActions.SetAllowTiktokShopFeature(Helper.IsShowTiktokShopSettings(settingsAppSettings));
                        UpdateTiktokCancellationFirebaseListenerState();
                        GlobalCurrentUserActions.UpdateAppSettings(settingsAppSettings);
                    }

                    // SPF connectors
                    if (GlobalCurrentUserState.Instance.IsTurnOnSpfClient == true)
                    {
                        if (config?.spfConnectors != null)
                        {
                            var connectors = config.spfConnectors;
                            if (IsConnectorsChanged(connectors, _previousConnectorsSpf))
                            {
                                _previousConnectorsSpf = new ObservableCollection<MerchantConnector>(connectors);
                                GlobalCurrentUserActions.UpdateConnectorsSpf(connectors);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Checks the connection state of all merchant platforms and publishes it to global state.
        /// After a user switch it clears the phone queue and skips the cache and previous state. If
        /// no platform is connected, the welcome modal opens. Errors are dropped; the loading flags
        /// are reset in finally.
        /// </summary>
        private async Task HandleUpdateMerchantStatusAsync()
        {
            GlobalCurrentUserState.Instance.LoadingMerchantStatus = true;
            try
            {
                var userEmail = GlobalCurrentUserState.Instance.User?.Email;
                // Case-insensitive. The first call counts as a switch whenever the user has an
                // email, since the stored value starts as null.
                var userChanged = !string.Equals(_previousUserEmailForMerchantStatus, userEmail, StringComparison.OrdinalIgnoreCase);
                if (userChanged)
                {
                    ClearSpfPhoneQueue();
                    _previousUserEmailForMerchantStatus = userEmail;
                    GlobalCurrentUserState.Instance.LoadingMerchantStatusAfterSwitchUser = true;
                }
                var prevSpfConnected = GlobalCurrentUserState.Instance.Spf_connected;

                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                var result = await HelperForSPF.UpdateMerchantConnectionStatus(
                    GlobalCurrentUserState.Instance.IsTurnOnSpfClient,
                    GlobalCurrentUserState.Instance.ConnectorsSpf,
                    GlobalCurrentUserState.Instance.RetrySpfCheckConnection ?? 6,
                    GlobalCurrentUserState.Instance.SpfClientSign ?? false,
                    GlobalCurrentUserState.Instance.SpfClientSignReuseTimes ?? 0,
                    GlobalCurrentUserState.Instance.UsingSpfAlternativeProvider ?? false,
                    GlobalCurrentUserState.Instance.UsingSpfGateway ?? false,
                    GlobalCurrentUserState.Instance.UsingSpfThirdV ?? false,
                    GlobalCurrentUserState.Instance.UsingSpfSecondV ?? false,
                    GlobalCurrentUserState.Instance.NumberOfSecondV ?? 5,
                    useCache: !userChanged,
                    previousSpfConnected: userChanged ? null : prevSpfConnected,
                    skipSpfPartnerconnections: GlobalCurrentUserState.Instance.IsFoSpfCliPart ?? false
                );
                // A null result passes null for every platform.
                GlobalCurrentUserState.Instance.UpdateAllMerchantConnections(result?.grab_connected,
                    result?.spf_connected, result?.kdelivery_connected, result?.baemin_connected, result?.gojek_connected,
                    result?.befood_connected, result?.xanh_connected, result?.shopee_connected, result?.tiktok_connected);
                // True only when none of the nine connection results has a connection.
                AllMerchantDisconnected = !HelperForSPF.HasAnyConnected(result?.grab_connected) &&
                                          !HelperForSPF.HasAnyConnected(result?.spf_connected) &&
                                          !HelperForSPF.HasAnyConnected(result?.kdelivery_connected) &&
                                          !HelperForSPF.HasAnyConnected(result?.baemin_connected) &&
                                          !HelperForSPF.HasAnyConnected(result?.gojek_connected) &&
                                          !HelperForSPF.HasAnyConnected(result?.befood_connected) &&
                                          !HelperForSPF.HasAnyConnected(result?.xanh_connected) &&
                                          !HelperForSPF.HasAnyConnected(result?.shopee_connected) &&
                                          !HelperForSPF.HasAnyConnected(result?.tiktok_connected);
                if (AllMerchantDisconnected)
                {
                    // Only opens the modal; it is closed by CloseWelcomeModal, not by a later
                    // check.
                    WelcomeNewUserVisible = true;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                GlobalCurrentUserState.Instance.LoadingMerchantStatus = false;
                GlobalCurrentUserState.Instance.LoadingMerchantStatusAfterSwitchUser = false;
            }
        }

        // Prepare indexing of printer and printed order ID
        private void PrepareAdditionPrintingInfo()
        {
            // Clears both maps and creates a fresh entry per configured printer, keyed by its
            // position in the full settings list. The label map is built even when there are no
            // bill addition printers.
            _additionPrintingInfosMapping.Clear();
            _additionLabelPrintingInfosMapping.Clear();
            var additionPrinterLabelSettings = GlobalCurrentUserState.Instance.AdditionPrinterLabelSettings;
            if (additionPrinterLabelSettings != null && additionPrinterLabelSettings.Count > 0)
            {
                for (int i = 0; i < additionPrinterLabelSettings.Count; i++)
                {
                    var mappingKey = GetAdditionPrinterLabelMappingKey(additionPrinterLabelSettings[i], i);
                    _additionLabelPrintingInfosMapping[mappingKey] = new AdditionPrintingInfo();
                }
            }

            var additionPrinterSettings = GlobalCurrentUserState.Instance.AdditionPrinterSettings;
            if (additionPrinterSettings == null || additionPrinterSettings.Count == 0)
            {
                return;
            }

            for (int i = 0; i < additionPrinterSettings.Count; i++)
            {
                var mappingKey = GetAdditionPrinterMappingKey(additionPrinterSettings[i], i);
                _additionPrintingInfosMapping[mappingKey] = new AdditionPrintingInfo();
            }
        }

        /// <summary>
        /// Without a JWT it returns and leaves the global connectors unchanged. On success it
        /// publishes the list and remembers a copy for IsConnectorsChanged. On failure or exception
        /// it publishes null.
        /// </summary>
        private async Task FetchSpfConnectorsAsync()
        {
            try
            {
                // Get JWT token from global state
                var jwtToken = GlobalCurrentUserState.Instance.User?.JwtToken;
                if (string.IsNullOrEmpty(jwtToken))
                {
                    return;
                }

                var headers = new Dictionary<string, string>
                {
                    { "Authorization", $"Bearer {jwtToken}" }
                };

                var response = await ApiClient.GetAsync<List<MerchantConnector>>(
                    $"{AppConfig.ServerBaseUrl}/api/partner/v2/spf_connectors", headers);

                if (response.Success && response.Data != null)
                {
                    var connectorsCollection = new ObservableCollection<MerchantConnector>(response.Data);
                    _previousConnectorsSpf = new ObservableCollection<MerchantConnector>(response.Data);
                    GlobalCurrentUserActions.UpdateConnectorsSpf(connectorsCollection);
                }
                else
                {
                    // Reset to null if no connectors or API call failed
                    GlobalCurrentUserActions.UpdateConnectorsSpf(null);
                }
            }
            catch (Exception)
            {
                // Reset to null on error
                GlobalCurrentUserActions.UpdateConnectorsSpf(null);
            }
        }

        /// <summary>
        /// Null on both sides counts as unchanged, null on one side as changed, and a different
        /// count as changed. Otherwise the JSON texts are compared, so a mere reordering also
        /// counts as a change. A serialisation error counts as changed.
        /// </summary>
        private bool IsConnectorsChanged(ObservableCollection<MerchantConnector> newConnectors,
            ObservableCollection<MerchantConnector> previousConnectors)
        {
            if (newConnectors == null && previousConnectors == null)
                return false;

            if (newConnectors == null || previousConnectors == null)
                return true;

            if (newConnectors.Count != previousConnectors.Count)
                return true;

            // Check JSON string comparison
            try
            {
                var newJson = JsonSerializer.Serialize(newConnectors);
                var prevJson = JsonSerializer.Serialize(previousConnectors);
                return newJson != prevJson;
            }
            catch
            {
                return true; // If comparison fails, assume it changed
            }
        }

        /// <summary>
        /// The order argument is not consulted. The result depends on the global auto-print switch
        /// and on the main printer having autoPrint and an ip.
        /// </summary>
        private bool ShouldAutoPrint(MerchantOrder order)
        {
            if (Helper.IsAutoPrintOff()) return false;

            var printerSetting = GlobalCurrentUserState.Instance.PrinterSetting;
            if (printerSetting != null)
            {
                var auto = printerSetting.autoPrint ?? false;
                return auto && !string.IsNullOrEmpty(printerSetting.ip);
            }

            return false;
        }

        /// <summary>
        /// Same rule as ShouldAutoPrint, applied to the main label printer.
        /// </summary>
        private bool ShouldAutoPrintLabel(MerchantOrder order)
        {
            if (Helper.IsAutoPrintOff()) return false;

            var printerLabelSetting = GlobalCurrentUserState.Instance.PrinterLabelSetting;
            if (printerLabelSetting != null)
            {
                var auto = printerLabelSetting.autoPrint ?? false;
                return auto && !string.IsNullOrEmpty(printerLabelSetting.ip);
            }

            return false;
        }

        /// <summary>
        /// Exact, case-sensitive match on the two codes; null is not pending.
        /// </summary>
        private bool IsPendingPayment(string paymentStatus)
        {
            return paymentStatus == "PENDING" || paymentStatus == "CHO_THANH_TOAN";
        }

        private bool IsAlreadyPrinted(PrintStatus printStatus)
        {
            // The enum is named in full: inside this view model PrintStatus is the string property.
            return printStatus == Models.Enum.PrintStatus.DA_IN;
        }

        [RelayCommand]
        private void NavigateToDetail(MerchantOrder order)
        {
            // A null order is ignored.
            if (order == null) return;

            var parameter = new DetailNavigationParameter
            {
                SourcePage = "DonHangMoi",
                MerchantOrder = order
            };
            _navPageService.NavigateTo<Detail, DetailNavigationParameter>(parameter);
        }

        [RelayCommand]
        private async Task ApproveWebOrder(MerchantOrder order)
        {
            // Ignored when the order has no id or another approval is running.
            if (order == null || string.IsNullOrEmpty(order.orderId) || !string.IsNullOrEmpty(ApprovingOrderId))
            {
                return;
            }

            ApprovingOrderId = order.orderId;

            try
            {
                var result = await _orderService.ApproveWebOrderAsync(order.orderId!);
                if (result)
                {
                    SnackbarMessageQueue.Enqueue("Đã phê duyệt đơn hàng");

                    // Reload orders to reflect the change
                    if (GlobalCurrentUserState.Instance.IsTurnOnSpfClient == true 
                        && GlobalCurrentUserState.Instance.IsFoSpfCliPart != true)
                    {
                        // After approval the list is reloaded in the current mode. In client mode
                        // this is a timed-style load without connector calls.
                        await LoadOrdersFromClientAsync();
                    }
                    else
                    {
                        await LoadOrdersFromServerAsync();
                    }
                }
                else
                {
                    SnackbarMessageQueue.Enqueue("Không thể phê duyệt đơn hàng");
                }
            }
            catch (Exception)
            {
                SnackbarMessageQueue.Enqueue("Không thể phê duyệt đơn hàng");
            }
            finally
            {
                ApprovingOrderId = null;
            }
        }

        [RelayCommand]
        private async Task MarkOrderReady(MerchantOrder order)
        {
            // A null order is ignored.
            if (order == null) return;

            try
            {
                // Added before the server call and removed again on failure or exception.
                _readyOrderIds.Add(order.orderId);

                IsLoading = true;
                var result = await _orderService.MarkOrderReadyAsync(order);
                if (result)
                {
                    if (GlobalCurrentUserState.Instance.IsTurnOnSpfClient == true 
                        && GlobalCurrentUserState.Instance.IsFoSpfCliPart != true)
                    {
                        // A manual connector call happens only when the readied order comes from
                        // SPF.
                        await LoadOrdersFromClientAsync(Helper.IsSpfOrder(order.orderSource));
                    }
                    else
                    {
                        await LoadOrdersFromServerAsync();
                    }

                    SnackbarMessageQueue.Enqueue("Đã đánh dấu đơn sẵn sàng");
                }
                else
                {
                    _readyOrderIds.Remove(order.orderId);
                    SnackbarMessageQueue.Enqueue("Không thể đánh dấu đơn này đã sẵn sàng");
                }
            }
            catch (Exception ex)
            {
                _readyOrderIds.Remove(order.orderId);
                SnackbarMessageQueue.Enqueue($"Lỗi: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private Task OpenPrintSheetAsync(MerchantOrder order)
        {
            // The sheet gets RefreshOrderInCollection, so a print made from it updates the row.
            return OrderPrintSheetVM.ShowAsync(order, "RootDialog", RefreshOrderInCollection);
        }

        [RelayCommand]
        private async Task HandleDelivery(MerchantOrder order)
        {
            if (order == null) return;

            // Unsupported sources are ignored silently. The dine-in source also needs the dine-in
            // feature.
            if (!Helper.IsSupportedOrderDelivery(order.orderSource))
            {
                return;
            }

            if (Helper.IsOrderAtKDelivery(order.orderSource) && !FeatureState.Instance.AllowDonHangTaiQuan)
            {
                SnackbarMessageQueue.Enqueue("Bạn cần bật tính năng Tại Quán để sử dụng giao hàng");
                return;
            }

            IsLoading = true;
            try
            {
                var deliveryInfo = await _orderService.GetRestoOrderDeliveryInfoAsync(order);
                if (deliveryInfo == null)
                {
                    SnackbarMessageQueue.Enqueue("Không thể tải thông tin giao hàng");
                    return;
                }

                // A reply without store data stops here with a message instead of opening the
                // delivery page.
                if (deliveryInfo.restoStore == null)
                {
                    SnackbarMessageQueue.Enqueue("Bạn phải thiết lập thông tin quán trước để giao hàng");
                    return;
                }

                _navPageService.NavigateTo<OrderDeliveryPage, OrderDeliveryNavigationParameter>(
                    new OrderDeliveryNavigationParameter
                    {
                        SourcePage = "DonHangMoi",
                        MerchantOrder = order,
                        IsFoodAppOrder = Helper.IsFoodAppOrder(order.orderSource),
                        RestoOrderDeliveryInfo = deliveryInfo
                    });
            }
            catch (Exception)
            {
                SnackbarMessageQueue.Enqueue("Không thể tải thông tin giao hàng");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task RefreshOrders()
        {
            await RefreshOrdersInternal(isLongPress: false);
        }

        [RelayCommand]
        private async Task RefreshOrdersLongPress()
        {
            await RefreshOrdersInternal(isLongPress: true);
        }

        /// <summary>
        /// Clears the search first, which refills FilteredOrders. A long press forces the load and,
        /// in client mode, also makes real connector calls; a short press in client mode sends
        /// placeholder results.
        /// </summary>
        private async Task RefreshOrdersInternal(bool isLongPress)
        {
            // Clear search when refreshing orders
            SearchingOrderCode = string.Empty;

            if (GlobalCurrentUserState.Instance.IsTurnOnSpfClient == true 
                && GlobalCurrentUserState.Instance.IsFoSpfCliPart != true)
            {
                await LoadOrdersFromClientAsync(isManualSpfCalled: isLongPress, isLongPress: isLongPress);
            }
            else
            {
                await LoadOrdersFromServerAsync(isLongPress: isLongPress);
            }
        }

        [RelayCommand]
        private async Task RefreshSpfOrders()
        {
            // Returns at once while any load is running, so MQTT bursts and clicks do not stack
            // refreshes.
            if (IsLoading || IsLoadingSpFOrderBtn || _isManualSpfRefreshing)
            {
                return;
            }

            if (GlobalCurrentUserState.Instance.IsTurnOnSpfClient == true 
                && GlobalCurrentUserState.Instance.IsFoSpfCliPart != true)
            {
                try
                {
                    _printDebugSource = "manual-spf";
                    // The flag keeps the SPF polling tick away until the finally block clears it.
                    _isManualSpfRefreshing = true;
                    IsLoadingSpFOrderBtn = true;
                    await LoadOrdersFromClientAsync(isManualSpfCalled: true);
                }
                finally
                {
                    _isManualSpfRefreshing = false;
                    IsLoadingSpFOrderBtn = false;
                }
            }
        }

        [RelayCommand]
        private async Task ShowMergedInfo(MerchantOrder order)
        {
            // Only merged orders open the dialog.
            if (order?.isMergedOrder != true)
            {
                return;
            }

            try
            {
                var dialog = new MergedOrderInfoDialog
                {
                    DataContext = order
                };

                var mergedOrderIds = MergedOrderInfoDialog.GetMergedOrderIds(order);
                dialog.MergedOrderIdsList.ItemsSource = mergedOrderIds;

                await DialogHost.Show(dialog, "RootDialog");
            }
            catch (Exception ex)
            {
                SnackbarMessageQueue.Enqueue($"Lỗi hiển thị thông tin: {ex.Message}");
            }
        }

        [RelayCommand]
        private void ShowInstruction()
        {
            // Opened modally with the main window as owner.
            var dialog = new InstructionDialog
            {
                Owner = Application.Current.MainWindow
            };
            dialog.ShowDialog();
        }

        [RelayCommand]
        private async Task NavigateToMergedOrders()
        {
            // After a successful merge, orders are reloaded from the server regardless of SPF
            // mode.
            var viewModel = new GopDonDialogVM(_orderService, "DonHangMoi", _dineInService);
            viewModel.OnMergeSuccess = () =>
            {
                _ = LoadOrdersFromServerAsync();
            };

            var dialog = new GopDonDialog();
            dialog.DataContext = viewModel;

            // Load orders immediately when dialog opens
            viewModel.LoadOrdersAsync();

            await DialogHost.Show(dialog, "RootDialog");
        }

        [RelayCommand]
        private void ChangeViewType()
        {
        }

        [RelayCommand]
        private void SetupGrabMerchant()
        {
            // These shortcuts run the dashboard's commands when a dashboard window exists and do
            // nothing otherwise.
            ExecuteDashboardDrawerCommand(DashboardVM?.NavigateToGrabSettingsCommand);
        }

        [RelayCommand]
        private void OpenGeneralSettings()
        {
            ExecuteDashboardDrawerCommand(DashboardVM?.NavigateToGeneralSettingsCommand);
        }

        [RelayCommand]
        private void OpenPrinterSettings()
        {
            ExecuteDashboardDrawerCommand(DashboardVM?.NavigateToMainPrinterSettingsCommand);
        }

        /// <summary>
        /// The drawer pages live on the dashboard's drawer stack, so these shortcuts run the
        /// dashboard's own drawer commands (which also check they may run).
        /// </summary>
        private static DashboardViewModel? DashboardVM =>
            Application.Current?.Windows.OfType<DashboardWindow>().FirstOrDefault()?.DataContext as DashboardViewModel;

        /// <summary>
        /// Runs the command only when it exists and CanExecute returns true.
        /// </summary>
        private static void ExecuteDashboardDrawerCommand(System.Windows.Input.ICommand? command)
        {
            if (command?.CanExecute(null) == true)
            {
                command.Execute(null);
            }
        }

        [RelayCommand]
        private void CloseWelcomeModal()
        {
            WelcomeNewUserVisible = false;
        }

        #region MQTT Integration

        /// <summary>
        /// Hooks changes of ConnectorsSpf to a restart of the MQTT connections, then connects once
        /// for the current connectors.
        /// </summary>
        private void SetupMqttListener()
        {
            _connectorsSpfChangedHandler = (s, e) =>
            {
                if (e.PropertyName == nameof(GlobalCurrentUserState.ConnectorsSpf))
                {
                    _ = RestartMqttConnectionAsync();
                }
            };
            GlobalCurrentUserState.Instance.PropertyChanged += _connectorsSpfChangedHandler;

            _ = RestartMqttConnectionAsync();
        }

        /// <summary>
        /// Keeps one MQTT client per distinct restaurantId of the current connectors. Outside SPF
        /// client mode, or with no connectors, everything is torn down. If the restaurant key is
        /// unchanged, the existing clients stay.
        /// </summary>
        private async Task RestartMqttConnectionAsync()
        {
            var connectors = GlobalCurrentUserState.Instance.ConnectorsSpf;
            var isSpfClient = GlobalCurrentUserState.Instance.IsTurnOnSpfClient;

            if (connectors == null || connectors.Count == 0 || isSpfClient != true || GlobalCurrentUserState.Instance.IsFoSpfCliPart == true)
            {
                _mqttCancellationTokenSource?.Cancel();
                _mqttCancellationTokenSource = null;
                await DisconnectAllMqttClientsAsync();
                _mqttRestaurantKey = null;
                return;
            }

            // Example: restaurantIds "9", "3" and "9" give the key "3,9".
            var newKey = string.Join(",",
                connectors
                    .Where(c => !string.IsNullOrEmpty(c.restaurantId))
                    .Select(c => c.restaurantId)
                    .Distinct()
                    .OrderBy(id => id));
            if (_mqttRestaurantKey == newKey)
            {
                return;
            }

            // The old token is cancelled first, so the old clients' reconnect handlers stop before
            // their clients are disposed.
            _mqttCancellationTokenSource?.Cancel();
            _mqttCancellationTokenSource = new CancellationTokenSource();
            await DisconnectAllMqttClientsAsync();
            _mqttRestaurantKey = newKey;
            if (string.IsNullOrEmpty(_mqttRestaurantKey))
            {
                return;
            }

            var seenRestaurantIds = new HashSet<string>();
            // seenRestaurantIds.Add comes last in the filter, so a connector lacking a token or
            // user does not block a later one with the same restaurantId.
            var connectorsToConnect = connectors
                .Where(c => !string.IsNullOrEmpty(c.restaurantId) &&
                            !string.IsNullOrEmpty(c.merchantTokenKey) &&
                            !string.IsNullOrEmpty(c.restaurantUser) &&
                            seenRestaurantIds.Add(c.restaurantId!))
                .ToList();

            // Connections are made one after another, not in parallel.
            foreach (var connector in connectorsToConnect)
            {
                await ConnectMqttAsync(connector, _mqttCancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// Takes a snapshot and empties the dictionary before the first await, so a restart running
        /// meanwhile starts from an empty map. Every client is disposed, even when its disconnect
        /// fails.
        /// </summary>
        private async Task DisconnectAllMqttClientsAsync()
        {
            var clients = _mqttClients.Values.ToList();
            _mqttClients.Clear();
            foreach (var client in clients)
            {
                try
                {
                    if (client.IsConnected)
                    {
                        await client.DisconnectAsync();
                    }
                }
                catch
                {
                }
                finally
                {
                    client.Dispose();
                }
            }
        }

        /// <summary>
        /// Decrypts the connector's restaurantUser into credentials and opens a WebSocket MQTT
        /// connection for the restaurant topic. It subscribes on every connect and reconnects 3 s
        /// after each drop until the token is cancelled. Failures are dropped.
        /// </summary>
        private async Task ConnectMqttAsync(MerchantConnector connector, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(connector.restaurantUser) || string.IsNullOrEmpty(connector.restaurantId))
            {
                return;
            }

            try
            {
                var creds = JsonSerializer.Deserialize<MqttUserCredentials>(
                    Helper.Decrypt(connector.restaurantUser, Helper.KEY_ENCRYPTING_SPF_CONNECTOR_SETTINGS));
                if (creds == null)
                {
                    return;
                }

                var topic = $"/restaurant/{connector.restaurantId}";
                // A fresh client id per connection, so two clients never share an id.
                var clientId = $"mqttjs_{Guid.NewGuid():N}";
                var username = $"uid={creds.uid}&foody_uid={creds.foodyUid}&username={creds.username}&app_type=1001";
                var password = $"access_token={connector.merchantTokenKey}&client_type=1&client_version=3.0.0&client_id=&client_language=vn";
                var factory = new MqttClientFactory();
                var client = factory.CreateMqttClient();
                var options = new MqttClientOptionsBuilder()
                    .WithClientId(clientId)
                    .WithWebSocketServer(optionsBuilder =>
                    {
                        optionsBuilder.WithUri("wss://mqtt.deliverynow.vn:8084/mqtt");
                    })
                    .WithCredentials(username, password)
                    .WithCleanSession(true)
                    .WithKeepAlivePeriod(TimeSpan.FromSeconds(30))
                    .Build();

                // Empty payloads are ignored; the message topic is passed on, falling back to the
                // subscribed topic.
                client.ApplicationMessageReceivedAsync += async e =>
                {
                    var msgStr = e.ApplicationMessage?.ConvertPayloadToString();
                    if (string.IsNullOrWhiteSpace(msgStr))
                    {
                        return;
                    }

                    await HandleMqttMessageAsync(msgStr, e.ApplicationMessage?.Topic ?? topic);
                };

                // With a clean session the broker keeps no subscriptions, so the topic is
                // subscribed again on every connect, reconnects included.
                client.ConnectedAsync += async _ =>
                {
                    var subscribeOptions = new MqttTopicFilterBuilder()
                        .WithTopic(topic)
                        .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                        .Build();
                    await client.SubscribeAsync(subscribeOptions);
                };

                client.DisconnectedAsync += async args =>
                {
                    // The token check stops reconnects once a restart or StopPolling has cancelled
                    // this client's token.
                    if (cancellationToken.IsCancellationRequested) return;
                    try
                    {
                        await Task.Delay(3000, cancellationToken);
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            await client.ConnectAsync(options, cancellationToken);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception)
                    {
                    }
                };

                // Stored before connecting, so a disconnect-all can dispose it even while the
                // connection is still pending.
                _mqttClients[connector.restaurantId] = client;
                await client.ConnectAsync(options, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ignores everything when IsFoSpfCliPart is true and lets SpfMqttOrderNotification decide
        /// whether the message needs a reload. The refresh runs on the UI thread, or waits in
        /// _pendingMqttRefresh while a bill or label queue is printing.
        /// </summary>
        private async Task HandleMqttMessageAsync(string messageStr, string topic)
        {
            try
            {
                if (GlobalCurrentUserState.Instance.IsFoSpfCliPart == true) return;
                if (!SpfMqttOrderNotification.ShouldReloadOrders(topic, messageStr))
                {
                    return;
                }

                await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    _printDebugSource = "mqtt";
                    if (_isPrinting || _isLabelPrinting)
                    {
                        _pendingMqttRefresh = true;
                    }
                    else
                    {
                        await RefreshSpfOrders();
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
