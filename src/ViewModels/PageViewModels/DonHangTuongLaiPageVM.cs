/*
 * Loads future merchant orders for a WPF page and shows them, using one of two sources. One is a
 * direct server request. The other, used when the SPF client is on and not forced to server mode,
 * is a server request that carries gzip-compressed, Base64 prefetch payloads built per connector.
 * A DispatcherTimer reloads every 40 seconds, and each load replaces Orders, HasOrders and the
 * shared counters in CountOrderState. In SPF client mode the page keeps one MQTT client per
 * restaurant ID, rebuilds them when the global ConnectorsSpf list changes, and turns relevant
 * messages into a manual SPF refresh on the UI thread. StopPolling undoes StartPolling and also
 * cancels reconnects and disconnects every MQTT client.
 */
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using MQTTnet;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Ralvelia.ViewModels.PageViewModels
{
    /// <summary>
    /// ViewModel cho DonHangTuongLaiPage
    /// </summary>
    public partial class DonHangTuongLaiPageVM : ObservableObject
    {
        /// <summary>
        /// Services come from the constructor; the dine-in service may be null and is only passed
        /// on to the merge dialog's view model.
        /// </summary>
        private readonly IPageNavigationService _navPageService;
        private readonly IOrderService _orderService;
        private readonly ISettingsService _settingsService;
        private readonly IDineInService? _dineInService;
        /// <summary>
        /// Created in the constructor with a Tick handler fixed at that moment, so a later change
        /// of SPF mode does not switch which loader the timer calls.
        /// </summary>
        private readonly DispatcherTimer _pollingTimer;
        /// <summary>
        /// True only while RefreshSpfOrders runs its client load; both the timer tick and
        /// RefreshSpfOrders itself skip work while it is set.
        /// </summary>
        private bool _isManualSpfRefreshing; // Track manual SPF refresh calls
        /// <summary>
        /// Comma-joined, sorted restaurant IDs of the current MQTT connections; null means no
        /// connections are active, and it is compared to decide whether a reconnect is needed.
        /// </summary>
        private string? _mqttRestaurantKey;
        /// <summary>
        /// Cancelled to stop the delayed reconnect loops of the current MQTT clients; replaced with
        /// a new source on each real reconnect.
        /// </summary>
        private CancellationTokenSource? _mqttCancellationTokenSource;
        /// <summary>
        /// Keyed by restaurant ID; holds every client created by ConnectMqttAsync so
        /// DisconnectAllMqttClientsAsync can stop and dispose them.
        /// </summary>
        private readonly Dictionary<string, IMqttClient> _mqttClients = new();

        // Polling interval in milliseconds (40 giây)
        private const int POLLING_INTERVAL_MS = 40000;

        /// <summary>
        /// The generated Orders property is cleared and refilled on every load rather than updated
        /// item by item.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<MerchantOrder> _orders;

        /// <summary>
        /// Set true at the start of each load and false when it ends or is refused for lack of
        /// permission.
        /// </summary>
        [ObservableProperty]
        private bool _isLoading;

        /// <summary>
        /// Drives the SPF refresh button separately from IsLoading; the client loader turns it on
        /// only for manual calls.
        /// </summary>
        [ObservableProperty]
        private bool _isLoadingSpFOrderBtn;

        /// <summary>
        /// Recomputed from Orders.Count after each load, and set false whenever a load returns no
        /// orders.
        /// </summary>
        [ObservableProperty]
        private bool _hasOrders;

        /// <summary>
        /// Messages stay on screen for three seconds (set in the constructor); used for load errors
        /// and dialog errors.
        /// </summary>
        public SnackbarMessageQueue SnackbarMessageQueue { get; }



        [RelayCommand]
        private void NavigateToDetail(MerchantOrder order)
        {
            // A null order from the binding is ignored instead of navigating.
            if (order == null) return;

            var parameter = new DetailNavigationParameter
            {
                SourcePage = "DonHangTuongLai",
                MerchantOrder = order
            };
            // The parameter marks this page as the source, so the detail page receives both the
            // order and its origin.
            _navPageService.NavigateTo<Views.Pages.Detail, DetailNavigationParameter>(parameter);
        }

        [RelayCommand]
        private async Task RefreshOrders()
        {
            // A normal refresh uses the usual source without forcing a fresh server fetch.
            await RefreshOrdersInternal(false);
        }

        [RelayCommand]
        private async Task RefreshOrdersLongPress()
        {
            // A long press asks for a forced reload on whichever source is active.
            await RefreshOrdersInternal(true);
        }

        /// <summary>
        /// Uses the same SPF-mode test as the constructor and InitializeAsync, so a refresh goes to
        /// the same source as the timer unless the mode changed after construction.
        /// </summary>
        private async Task RefreshOrdersInternal(bool isLongPress)
        {
            // Nếu đang bật SPF Client và không force server mode, refresh client orders
            if (GlobalCurrentUserState.Instance.IsTurnOnSpfClient == true && GlobalCurrentUserState.Instance.IsFoSpfCliPart != true)
            {
                // The long-press flag is passed as both arguments, so a long press fetches live
                // data from the connectors and also sets forcingSfLoad on the request; a plain tap
                // sends placeholder payloads.
                await LoadOrdersFromClientAsync(isLongPress, isLongPress);
            }
            else
            {
                // Ngược lại refresh server orders
                await LoadOrdersFromServerAsync(isLongPress);
            }
        }

        /// <summary>
        /// Also called from MQTT messages; in server mode it does nothing.
        /// </summary>
        [RelayCommand]
        private async Task RefreshSpfOrders()
        {
            // Prevent double calls - return early if already loading or manually refreshing
            if (IsLoading || IsLoadingSpFOrderBtn || _isManualSpfRefreshing)
            {
                // Returning instead of queueing means repeated triggers during a load, such as a
                // burst of MQTT messages, are dropped and not run later.
                return;
            }

            // Nếu đang bật SPF Client và không force server mode, refresh client orders
            if (GlobalCurrentUserState.Instance.IsTurnOnSpfClient == true && GlobalCurrentUserState.Instance.IsFoSpfCliPart != true)
            {
                // The finally block clears the flag and the button state even if the load throws,
                // so the timer and later refreshes are not blocked for good.
                try
                {
                    _isManualSpfRefreshing = true; // Set flag to prevent timer interference
                    IsLoadingSpFOrderBtn = true; // Only set loading for button, not global IsLoading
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
            // Only orders flagged as merged open the dialog; anything else returns without
            // feedback.
            if (order == null || order.isMergedOrder != true) return;

            try
            {
                var dialog = new Views.Dialogs.MergedOrderInfoDialog
                {
                    DataContext = order
                };

                // Populate merged order IDs list
                var idList = Views.Dialogs.MergedOrderInfoDialog.GetMergedOrderIds(order);
                // The ID list is set directly on the dialog's list control rather than through
                // binding.
                dialog.MergedOrderIdsList.ItemsSource = idList;

                // Shown in the host named RootDialog; the await lasts until the dialog closes.
                await DialogHost.Show(dialog, "RootDialog");
            }
            catch (Exception ex)
            {
                // Errors from building or showing the dialog become a snackbar message rather than
                // an exception.
                SnackbarMessageQueue.Enqueue($"Lỗi hiển thị thông tin: {ex.Message}");
            }
        }

        public bool IsTurnOnSpfClientEnabled => false;

        /// <summary>
        /// Evaluated on each read from the current global user, so it follows changes to that user
        /// without a change notification.
        /// </summary>
        public bool IsHoTroAccount => Helper.IsHoTroAccount(State.GlobalCurrentUserState.Instance.User ?? null);

        [RelayCommand]
        private async Task NavigateToMergedOrders()
        {
            // The dialog view model gets the order service, this page's source name and the
            // optional dine-in service.
            var viewModel = new ViewModels.DialogViewModels.GopDonDialogVM(
                _orderService,
                "DonHangTuongLai",
                _dineInService, false);

            viewModel.OnMergeSuccess = () =>
            {
                // After a successful merge the list reloads from the server whatever the SPF mode
                // is; the task is not awaited.
                LoadOrdersFromServerAsync();
            };

            var dialog = new Views.Dialogs.GopDonDialog
            {
                DataContext = viewModel
            };

            // Loading starts without being awaited, so the dialog opens at once and fills in when
            // loading finishes.
            viewModel.LoadOrdersAsync();
            await DialogHost.Show(dialog, "RootDialog");
        }

        public DonHangTuongLaiPageVM(
            IPageNavigationService navigationPageService,
            IOrderService orderService,
            ISettingsService settingsService,
            IDineInService? dineInService = null)
        {
            _navPageService = navigationPageService;
            _orderService = orderService;
            _settingsService = settingsService;
            _dineInService = dineInService;
            _orders = new ObservableCollection<MerchantOrder>();

            // Messages last three seconds each.
            SnackbarMessageQueue = new SnackbarMessageQueue(TimeSpan.FromSeconds(3));

            // Setup polling timer
            if (State.GlobalCurrentUserState.Instance.IsTurnOnSpfClient == true && State.GlobalCurrentUserState.Instance.IsFoSpfCliPart !=true)
            {
                // SPF client mode: each tick loads through the connectors using placeholder
                // payloads, except while a manual SPF refresh is in progress.
                _pollingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(POLLING_INTERVAL_MS) };
                _pollingTimer.Tick += async (s, e) =>
                {
                    // Skip if manual SPF refresh is in progress to prevent conflicts
                    if (_isManualSpfRefreshing)
                    {
                        return;
                    }
                    await LoadOrdersFromClientAsync();
                };
            }
            else
            {
                // Server mode: each tick asks the server directly, every 40 seconds, with no
                // overlap guard.
                _pollingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(POLLING_INTERVAL_MS) };
                _pollingTimer.Tick += async (s, e) => await LoadOrdersFromServerAsync();
            }

            // Started without awaiting, so the first load runs at the same time as the timer start
            // and the MQTT setup.
            InitializeAsync();
            StartPolling();
            SetupMqttListener();
        }

        private async Task InitializeAsync()
        {
            // Read before loading because both loaders reset this global flag to false in their
            // finally blocks.
            bool forcingServeSide = GlobalCurrentUserState.Instance.ForcingSfLoadForFutureLoad;
            if (GlobalCurrentUserState.Instance.IsTurnOnSpfClient == true && GlobalCurrentUserState.Instance.IsFoSpfCliPart != true)
            {
                // The forcing flag is passed as isManualSpfCalled, so a forced first load contacts
                // every connector for real data instead of sending placeholders.
                await LoadOrdersFromClientAsync(forcingServeSide);
            }
            else
            {
                await LoadOrdersFromServerAsync(forcingServeSide);
            }
        }

        public void StartPolling()
        {
            // Removing the handler before adding it keeps exactly one subscription when
            // StartPolling is called more than once or after SetupMqttListener.
            _pollingTimer.Start();
            GlobalCurrentUserState.Instance.PropertyChanged -= OnGlobalStatePropertyChanged;
            GlobalCurrentUserState.Instance.PropertyChanged += OnGlobalStatePropertyChanged;
        }

        public void StopPolling()
        {
            // The MQTT token is cancelled first so the clients' disconnect handlers do not start
            // reconnects, and the key is cleared so a later restart reconnects even for the same
            // restaurants.
            _pollingTimer.Stop();
            GlobalCurrentUserState.Instance.PropertyChanged -= OnGlobalStatePropertyChanged;
            _mqttCancellationTokenSource?.Cancel();
            _mqttRestaurantKey = null;
            // The disconnect is fire-and-forget; StopPolling returns before the clients are
            // closed.
            _ = DisconnectAllMqttClientsAsync();
        }

        private async Task LoadOrdersFromServerAsync(bool isLongPress = false)
        {
            // Without the MANAGE_DON_TUONG_LAI permission the load ends quietly and the current
            // Orders stay as they are.
            var user = GlobalCurrentUserState.Instance;
            if (!Helper.CheckPermission(user.Permissions, MerchantRolePermission.MANAGE_DON_TUONG_LAI, user.IsTurnOnMerchantRole))
            {
                IsLoading = false;
                return;
            }

            IsLoading = true;

            try
            {
                // Forced when either the long-press flag or the global forcing flag is set; for
                // example, a plain timer tick after a one-time force request still forces once.
                MerchantFutureOrderDto? futureOrderDto = await _orderService.GetFutureOrdersAsync(isLongPress || State.GlobalCurrentUserState.Instance.ForcingSfLoadForFutureLoad);
                if (futureOrderDto != null)
                {
                    await ProcessFutureOrdersAsync(futureOrderDto);
                }
                else
                {
                    // A null result clears the list and the counter, the same as an empty result.
                    Orders.Clear();
                    HasOrders = false;
                    State.CountOrderState.Instance.DonHangTuongLaiCount = 0;
                }

            }
            catch (Exception ex)
            {
                // Errors are shown to the user, and the existing Orders are left in place.
                SnackbarMessageQueue.Enqueue($"Lỗi khi tải đơn hàng tương lai: {ex.Message}");
            }
            finally
            {
                // Resetting the global flag makes a force request apply to one load only, whether
                // or not that load succeeded.
                GlobalCurrentUserState.Instance.ForcingSfLoadForFutureLoad = false;
                IsLoading = false;
            }
        }

        /// <summary>
        /// Load future orders from connected SPF clients with prefetch data cache
        /// </summary>
        private async Task LoadOrdersFromClientAsync(bool isManualSpfCalled = false, bool isLongPress = false)
        {
            // Both loading flags are cleared on refusal because a manual caller may already have
            // set the button flag.
            var user = GlobalCurrentUserState.Instance;
            if (!Helper.CheckPermission(user.Permissions, MerchantRolePermission.MANAGE_DON_TUONG_LAI, user.IsTurnOnMerchantRole))
            {
                IsLoading = false;
                IsLoadingSpFOrderBtn = false;
                return;
            }

            IsLoading = true;
            if (isManualSpfCalled)
            {
                IsLoadingSpFOrderBtn = true;
            }

            // Checked again after the flags are set so a mode change since the caller's check ends
            // the load and clears both flags.
            if (!(State.GlobalCurrentUserState.Instance.IsTurnOnSpfClient == true && State.GlobalCurrentUserState.Instance.IsFoSpfCliPart != true))
            {
                IsLoading = false;
                IsLoadingSpFOrderBtn = false;
                return;
            }
            try
            {
                // Keep track of API calls we've already made to prevent duplicates (UI-level deduplication)
                var calledEntityIds = new HashSet<string>();
                // Connectors are read from global state once, so a change to the list during the
                // load does not affect this pass.
                var connectors = State.GlobalCurrentUserState.Instance.ConnectorsSpf;

                // Deduplicates by merchantId in order: with connectors A, A, B and one with an
                // empty ID, the result is A, B and the empty one. Every connector without an ID is
                // kept.
                List<MerchantConnector> uniqueConnectors = connectors?.Where(connector =>
                {
                    // Skip if no entity ID to deduplicate
                    if (string.IsNullOrEmpty(connector.merchantId))
                        return true; // No deduplication possible, so we'll just call it once

                    var entityId = connector.merchantId.ToString();
                    if (calledEntityIds.Contains(entityId))
                    {
                        return false; // This entity already has an API call in flight
                    }

                    // Mark this entity as needing processing
                    calledEntityIds.Add(entityId);
                    return true;
                }).ToList() ?? new List<MerchantConnector>();

                // Both branches below produce one entry per unique connector in the same order,
                // which the mapping loop relies on when it pairs results[i] with
                // uniqueConnectors[i].
                object?[] results = Array.Empty<object>();
                // Only manual calls contact the connectors, all in parallel; Task.WhenAll returns
                // the results in input order.
                if (isManualSpfCalled)
                {
                    // Call all unique connectors in parallel (one request per unique entity)
                    results = await Task.WhenAll(
                            uniqueConnectors.Select(async connector =>
                            {
                                if (string.IsNullOrEmpty(connector.merchantId))
                                {
                                    return null;
                                }

                                return await HelperForSPF.GetSpfOrdersFutureAsync(
                                    connector.HeadersMap,
                                    connector.merchantId.ToString(),
                                    connector.merchantTokenKey,
                                    connector.url,
                                    State.GlobalCurrentUserState.Instance.RetrySpfDonFuture,
                                    State.GlobalCurrentUserState.Instance.SpfClientSign,
                                    State.GlobalCurrentUserState.Instance.SpfClientSignReuseTimes,
                                    State.GlobalCurrentUserState.Instance.UsingSpfAlternativeProvider,
                                    State.GlobalCurrentUserState.Instance.UsingSpfGateway,
                                    State.GlobalCurrentUserState.Instance.UsingSpfThirdV,
                                    State.GlobalCurrentUserState.Instance.UsingSpfSecondV,
                                    State.GlobalCurrentUserState.Instance.NumberOfSecondV
                                );
                            })
                        );
                }
                else
                {
                    // Non-manual calls send a fixed placeholder with failure status and an empty
                    // result list for each connector, so the server gets an entry per connector
                    // without any connector being contacted.
                    results = uniqueConnectors.Select<MerchantConnector, object?>(connector =>
                    {
                        if (string.IsNullOrEmpty(connector.merchantId))
                        {
                            return null;
                        }

                        // For non-manual calls, return placeholder response structure
                        return new
                        {
                            status = 0,
                            msg = "fail",
                            restaurantId = connector.merchantId.ToString(),
                            id = "fail",
                            response = new
                            {
                                success = false,
                                data = string.Empty,
                                status = 0,
                                code = 0,
                                result = Array.Empty<object>()
                            }
                        };
                    }).ToArray();
                }

                // Build the request with prefetch data
                var futureRequest = new MerchantFutureRequest()
                {
                    deviceInfo = Helper.GetCurrentDeviceInfo(),
                    forcingSfLoad = (isLongPress || State.GlobalCurrentUserState.Instance.ForcingSfLoadForFutureLoad) ? true : null,
                    prefetchOrder = new MerchantPrefetchOrder
                    {
                        SpfConnectorToPrefetchOrderJson = new Dictionary<string, string>()
                    }
                };

                // Map results back to original connectors to get connectorIdx
                for (int i = 0; i < uniqueConnectors.Count; i++)
                {
                    // Keyed by connectorIdx, so two unique connectors that share an index
                    // overwrite each other and the later one wins.
                    var connector = uniqueConnectors[i];
                    if (results[i] == null)
                    {
                        // A connector with no merchantId gets a null entry, so the server still
                        // sees that connector index.
                        futureRequest.prefetchOrder.SpfConnectorToPrefetchOrderJson[connector.connectorIdx] = null;
                        continue;
                    }
                    // Serialize the result
                    string json = JsonSerializer.Serialize(results[i]);

                    // Compress the JSON string
                    var jsonBytes = Encoding.UTF8.GetBytes(json);
                    using (var memoryStream = new System.IO.MemoryStream())
                    {
                        using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Compress))
                        {
                            gzipStream.Write(jsonBytes, 0, jsonBytes.Length);
                            // Closing flushes the gzip trailer into the MemoryStream; ToArray
                            // still works on the closed stream, while reading before the close
                            // would give truncated data.
                            gzipStream.Close(); // Important: ensure all data is written

                            // Convert compressed bytes to Base64
                            string compressedBase64 = Convert.ToBase64String(memoryStream.ToArray());
                            futureRequest.prefetchOrder.SpfConnectorToPrefetchOrderJson[connector.connectorIdx] = compressedBase64;
                        }
                    }
                }

                // Send request to server
                if (!(State.GlobalCurrentUserState.Instance.IsTurnOnSpfClient == true))
                {
                    // Checked again after the slow connector calls, so turning the SPF client off
                    // meanwhile cancels the server request; the outer finally still resets the
                    // forcing flag.
                    IsLoading = false;
                    IsLoadingSpFOrderBtn = false;
                    return;
                }

                try
                {
                    // The server returns the same DTO shape as the direct path, so both paths
                    // share ProcessFutureOrdersAsync.
                    MerchantFutureOrderDto? futureOrderDto = await _orderService.GetFutureOrdersWithPrefetchAsync(futureRequest);
                    if (futureOrderDto != null)
                    {
                        await ProcessFutureOrdersAsync(futureOrderDto);
                    }
                    else
                    {
                        Orders.Clear();
                        HasOrders = false;
                        State.CountOrderState.Instance.DonHangTuongLaiCount = 0;
                    }
                }
                catch (Exception ex)
                {
                    // Server errors are both logged and shown; the existing Orders stay in place.
                    Console.WriteLine("Error fetching future orders with prefetch: " + ex.Message);
                    SnackbarMessageQueue.Enqueue($"Lỗi khi tải đơn hàng tương lai từ client: {ex.Message}");
                }
                finally
                {
                    IsLoading = false;
                    IsLoadingSpFOrderBtn = false;
                }
            }

            catch (Exception ex)
            {
                // Failures before the server request, such as connector calls or compression, are
                // only logged and show no snackbar.
                Console.WriteLine("Error fetching all SPF future orders: " + ex.Message);
                IsLoading = false;
                IsLoadingSpFOrderBtn = false;
            }
            finally
            {
                // Runs on every exit after the early checks, including the return when the SPF
                // client was turned off, so a force request is used up either way.
                GlobalCurrentUserState.Instance.ForcingSfLoadForFutureLoad = false;
            }
        }

        /// <summary>
        /// Process future orders and update UI
        /// </summary>
        private async Task ProcessFutureOrdersAsync(MerchantFutureOrderDto futureOrderDto)
        {
            // The notification and receipt counters are updated even when the order list turns out
            // empty.
            if (futureOrderDto != null)
            {
                // A missing count is stored as zero.
                State.CountOrderState.Instance.ThongBaoChuaDocCount = futureOrderDto.countUnreadNotifications ?? 0;
                State.CountOrderState.Instance.PhieuNhapHangMoiCount = futureOrderDto.countNewEnterReceipts ?? 0;            
            }

            // A null or empty order list clears everything and sets the counter to zero.
            if (futureOrderDto?.orders == null || !futureOrderDto.orders.Any())
            {
                Orders.Clear();
                HasOrders = false;
                State.CountOrderState.Instance.DonHangTuongLaiCount = 0;
                return;
            }

            // Deduplicate orders by orderId + displayOrderId combination to prevent Grid conflicts
            var seenOrders = new HashSet<string>();
            // Keeps the first order for each key and the server's order; for example, orderId 12
            // with displayOrderId A1 gives the key 12_A1, and later copies of it are skipped.
            var deduplicatedOrders = new List<MerchantOrder>();

            foreach (var order in futureOrderDto.orders)
            {
                var orderKey = $"{order.orderId}_{order.displayOrderId}";
                if (!seenOrders.Contains(orderKey))
                {
                    deduplicatedOrders.Add(order);
                    seenOrders.Add(orderKey);
                }
            }

            // Clear existing orders first to prevent conflicts
            Orders.Clear();

            // Add all orders at once for better performance and to avoid UI thread conflicts
            foreach (var order in deduplicatedOrders)
            {
                // Each Add raises its own collection change; the list is rebuilt in full on every
                // load.
                Orders.Add(order);
            }

            // Set after filling, so the Orders.Count check sees the new items.
            HasOrders = Orders.Count > 0;

            if (deduplicatedOrders.Any())
            {
                // The counter matches the number of orders shown after removing duplicates, not
                // the raw server count.
                State.CountOrderState.Instance.DonHangTuongLaiCount = Math.Max(deduplicatedOrders.Count, 0);
            }
            else
            {
                State.CountOrderState.Instance.DonHangTuongLaiCount = 0;
            }
        }

        /// <summary>
        /// Setup listener for global SPF connectors held in memory; reconnect automatically when changed.
        /// </summary>
        private void SetupMqttListener()
        {
            // This subscription to the global singleton is removed in StopPolling and added again
            // in StartPolling, so a stopped view model no longer restarts its own MQTT clients.
            GlobalCurrentUserState.Instance.PropertyChanged -= OnGlobalStatePropertyChanged;
            // Adds the same handler as StartPolling; the removal first keeps the subscription
            // single.
            GlobalCurrentUserState.Instance.PropertyChanged += OnGlobalStatePropertyChanged;

            // Fire-and-forget, so the constructor does not wait for MQTT connections.
            _ = RestartMqttConnectionAsync();
        }

        private void OnGlobalStatePropertyChanged(object? s, PropertyChangedEventArgs e)
        {
            // Only a change to ConnectorsSpf triggers a reconnect; other global property changes
            // are ignored.
            if (e.PropertyName == nameof(GlobalCurrentUserState.ConnectorsSpf))
            {
                _ = RestartMqttConnectionAsync();
            }
        }

        private async Task RestartMqttConnectionAsync()
        {
            var connectors = GlobalCurrentUserState.Instance.ConnectorsSpf;
            // Read once so the whole decision uses a single snapshot of the mode.
            bool? isTurnOnSpfClient = GlobalCurrentUserState.Instance.IsTurnOnSpfClient;

            // Any case in which MQTT should be off (no connectors, SPF client off, or server mode
            // forced) tears everything down and clears the key.
            if (connectors == null || connectors.Count == 0 || !(isTurnOnSpfClient == true) || GlobalCurrentUserState.Instance.IsFoSpfCliPart == true)
            {
                _mqttCancellationTokenSource?.Cancel();
                _mqttCancellationTokenSource = null;
                await DisconnectAllMqttClientsAsync();
                _mqttRestaurantKey = null;
                return;
            }

            // Building the key from sorted distinct IDs ignores duplicates and order: restaurant
            // IDs 7, 3, 7 give 3,7.
            var distinctRestaurantIds = connectors
                .Where(c => !string.IsNullOrEmpty(c.restaurantId))
                .Select(c => c.restaurantId)
                .Distinct()
                .OrderBy(id => id)
                .ToList();

            var newKey = string.Join(",", distinctRestaurantIds);
            // An unchanged set of restaurants keeps the existing connections, so a connector
            // change that only edits tokens or users does not reconnect.
            if (_mqttRestaurantKey == newKey)
            {
                return;
            }

            // The old token is cancelled before disconnecting, so the old clients' disconnect
            // handlers stop instead of reconnecting.
            _mqttCancellationTokenSource?.Cancel();
            _mqttCancellationTokenSource = new CancellationTokenSource();
            await DisconnectAllMqttClientsAsync();

            _mqttRestaurantKey = newKey;

            // If no connector has a restaurant ID, the key is empty and no client is created, but
            // the empty key is stored, so identical later changes return early.
            if (string.IsNullOrEmpty(_mqttRestaurantKey))
                return;

            var seenRestaurantIds = new HashSet<string>();
            // Keeps the first connector per restaurant ID that also has a token and an encrypted
            // user; HashSet.Add returning false drops the later duplicates.
            var restaurantConnectors = connectors
                .Where(c =>
                    !string.IsNullOrEmpty(c.restaurantId) &&
                    !string.IsNullOrEmpty(c.merchantTokenKey) &&
                    !string.IsNullOrEmpty(c.restaurantUser) &&
                    seenRestaurantIds.Add(c.restaurantId))
                .ToList();

            // Connects one after another; failures are swallowed inside ConnectMqttAsync, so one
            // failure does not stop the rest.
            foreach (var connector in restaurantConnectors)
            {
                await ConnectMqttAsync(connector, _mqttCancellationTokenSource.Token);
            }
        }

        private async Task DisconnectAllMqttClientsAsync()
        {
            // Copies the clients and clears the dictionary before awaiting, so the loop works on a
            // fixed set and the dictionary is empty while disconnects run.
            var clientsToStop = _mqttClients.Values.ToList();
            _mqttClients.Clear();

            foreach (var client in clientsToStop)
            {
                try
                {
                    // Only connected clients get a disconnect, but each client is disposed in
                    // finally, even if the disconnect throws.
                    if (client.IsConnected)
                    {
                        await client.DisconnectAsync();
                    }
                }
                catch
                {
                        // Ignore exceptions while disconnecting
                }
                finally
                {
                    client.Dispose();
                }
            }
        }

        private async Task ConnectMqttAsync(MerchantConnector connector, CancellationToken cancellationToken)
        {
            // Both values are needed: the user for the credentials and the ID for the topic.
            if (string.IsNullOrEmpty(connector.restaurantUser) || string.IsNullOrEmpty(connector.restaurantId))
            {
                return;
            }

            try
            {
                // The connector's encrypted user field is decrypted with a fixed key into JSON
                // credentials; a null result ends the attempt with no client created.
                var decrypted = Helper.Decrypt(connector.restaurantUser, Helper.KEY_ENCRYPTING_SPF_CONNECTOR_SETTINGS);
                var credentials = JsonSerializer.Deserialize<MqttUserCredentials>(decrypted);
                if (credentials == null)
                    return;

                var topic = $"/restaurant/{connector.restaurantId}";
                // A fresh random client ID, written as hex digits without dashes, is made on each
                // connect.
                var clientId = $"mqttjs_{Guid.NewGuid():N}";
                var username = $"uid={credentials.uid}&foody_uid={credentials.foodyUid}&username={credentials.username}&app_type=1001";
                // The merchant token from the connector goes into the MQTT password, along with
                // fixed client settings.
                var password = $"access_token={connector.merchantTokenKey}&client_type=1&client_version=3.0.0&client_id=&client_language=vn";

                // Connects through a secure WebSocket to a fixed broker endpoint, with a clean
                // session and a 30-second keep-alive.
                var mqttClient = new MqttClientFactory().CreateMqttClient();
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

                // Empty or whitespace payloads are dropped; the subscribed topic is used when the
                // message has none.
                mqttClient.ApplicationMessageReceivedAsync += async e =>
                {
                    var message = e.ApplicationMessage?.ConvertPayloadToString();
                    if (string.IsNullOrWhiteSpace(message))
                        return;

                    await HandleMqttMessageAsync(message, e.ApplicationMessage?.Topic ?? topic);
                };

                // Because of the clean session the broker keeps no subscriptions, so the topic is
                // subscribed again on every connect, reconnects included.
                mqttClient.ConnectedAsync += async _ =>
                {
                    await mqttClient.SubscribeAsync(new MqttTopicFilterBuilder()
                        .WithTopic(topic)
                        .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce)
                        .Build());
                };

                // Retries three seconds after each drop until the token is cancelled; the delay
                // throws on cancellation, which ends the retry quietly.
                mqttClient.DisconnectedAsync += async _ =>
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            await mqttClient.ConnectAsync(options, cancellationToken);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Ignored on cancellation
                    }
                    catch (Exception)
                    {
                        // Ignore reconnection errors
                    }
                };

                // Registered before connecting so that DisconnectAllMqttClientsAsync can still
                // stop a client whose first connect is pending or failed.
                _mqttClients[connector.restaurantId] = mqttClient;

                // A failed or cancelled first connect is swallowed below; no retry runs for it,
                // since the disconnect handler reacts to drops of a live connection.
                await mqttClient.ConnectAsync(options, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                    // Ignore cancellations
            }
            catch (Exception)
            {
                // Swallow other exceptions silently to avoid breaking UI
            }
        }

        private async Task HandleMqttMessageAsync(string messageStr, string topic)
        {
            try
            {
                // Read on every message, so switching to forced server mode stops reloads at once,
                // even before the clients are torn down.
                var isFo = GlobalCurrentUserState.Instance.IsFoSpfCliPart;
                if (isFo == true)
                {
                    return;
                }

                // Messages that the notification filter rejects for this topic are dropped without
                // a reload.
                if (!SpfMqttOrderNotification.ShouldReloadOrders(topic, messageStr))
                {
                    return;
                }

                // MQTT handlers do not run on the UI thread, and RefreshSpfOrders changes bound
                // properties and the Orders collection, so the refresh is moved onto the
                // dispatcher.
                await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    await RefreshSpfOrders();
                });
            }
            catch (Exception)
            {
                // Silently ignore errors to avoid breaking application flow
            }
        }
    }
}
