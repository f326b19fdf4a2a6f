/*
 * Drives a debt ledger list with two filter modes: a paged date-range query and a one-shot lookup
 * by phone number, both through IDebtService. Each mode fills its own cache, and SyncDisplayItems
 * copies the active mode's cache into DisplayItems, so switching modes redisplays without
 * refetching. Both fetches share one loading gate, so only one request runs at a time; a phone
 * fetch that finds the gate held is deferred through the debounce timer. In phone mode the user
 * can select several orders that still owe money and record a single bulk payment. After that
 * payment the code sets DebtLedgerRefreshState.Pending, which OnPageVisible later consumes to
 * refetch both lists.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Threading;
using Ralvelia.Models;
using Ralvelia.Models.Debt;
using Ralvelia.Models.Enum;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvelia.ViewModels.PageViewModels;

public partial class DebtLedgerPageVM : ObservableObject
{
    /// <summary>
    /// Rows requested per date page; a response with exactly this many rows is taken to mean more
    /// pages may exist.
    /// </summary>
    private const int PageSize = 50;

    private readonly IDebtService _debtService;
    private readonly IPageNavigationService _nav;
    private readonly TaiQuanPageVM _host;
    /// <summary>
    /// Restarted on every phone edit, so a lookup fires only after typing pauses for 700 ms.
    /// </summary>
    private readonly DispatcherTimer _phoneDebounceTimer;

    // Shared gate for both date-mode and phone-mode fetches.
    private bool _isLoadingGate;

    /// <summary>
    /// Built once per instance; OnSelectedPaymentOptionChanged keeps the IsSelected flags in step
    /// with SelectedPaymentOption.
    /// </summary>
    public ObservableCollection<DebtLedgerDetailPageVM.PaymentOptionItem> PaymentOptions { get; } =
        BuildPaymentOptions();

    private static ObservableCollection<DebtLedgerDetailPageVM.PaymentOptionItem> BuildPaymentOptions()
    {
        return new ObservableCollection<DebtLedgerDetailPageVM.PaymentOptionItem>
        {
            new()
            {
                // Cash is the only entry pre-selected here, and OpenBulkModal resets the selection
                // to Cash each time the modal opens.
                Key = DebtLedgerDetailPageVM.PaymentOptionKey.Cash, Title = "Tiền mặt",
                Subtitle = "Thu bằng tiền mặt", IconKind = "Cash", IconColor = "#1e8a4a",
                IconBackground = "#E3F3EA", IsSelected = true
            },
            new()
            {
                Key = DebtLedgerDetailPageVM.PaymentOptionKey.Transfer, Title = "Chuyển khoản",
                Subtitle = "Chuyển khoản ngân hàng", IconKind = "Bank", IconColor = "#1565c0",
                IconBackground = "#E4ECF8"
            },
            new()
            {
                Key = DebtLedgerDetailPageVM.PaymentOptionKey.Vnpay, Title = "VNPAY",
                Subtitle = "Thanh toán qua VNPAY",
                ImageSource = "pack://application:,,,/Assets/Images/vnpay-logo.png", IconBackground = "#E0EAF6"
            },
            new()
            {
                Key = DebtLedgerDetailPageVM.PaymentOptionKey.Zalopay, Title = "Zalopay",
                Subtitle = "Thanh toán qua Zalopay",
                ImageSource = "pack://application:,,,/Assets/Images/zalopay-logo.png", IconBackground = "#E0EBFF"
            },
            new()
            {
                Key = DebtLedgerDetailPageVM.PaymentOptionKey.Momo, Title = "Ví MoMo",
                Subtitle = "Thanh toán qua ví MoMo",
                ImageSource = "pack://application:,,,/Assets/Images/momo-logo.png", IconBackground = "#F7E6EF"
            },
            new()
            {
                Key = DebtLedgerDetailPageVM.PaymentOptionKey.CardScanning, Title = "Quẹt thẻ",
                Subtitle = "Quẹt thẻ (VISA/Master)",
                ImageSource = "pack://application:,,,/Assets/Images/card-logo.png", IconBackground = "#E4ECF8"
            },
            new()
            {
                Key = DebtLedgerDetailPageVM.PaymentOptionKey.GrabVoucher, Title = "Voucher Grab",
                Subtitle = "Thanh toán bằng voucher Grab", IconKind = "TicketPercent",
                IconColor = "#00a048", IconBackground = "#E0F6EA"
            }
        };
    }

    [RelayCommand]
    private void SelectPaymentOption(DebtLedgerDetailPageVM.PaymentOptionItem? option)
    {
        // A null argument is ignored; setting the key runs OnSelectedPaymentOptionChanged, which
        // moves the IsSelected highlight.
        if (option is not null) SelectedPaymentOption = option.Key;
    }

    /// <summary>
    /// Every non-cash option maps to RESTO_CARD with a specific method; Cash, and any key not
    /// listed, falls to RESTO_CASH with no method.
    /// </summary>
    private (RestoPaymentType type, RestoPaymentMethod? method) ResolvePaymentFields()
    {
        return SelectedPaymentOption switch
        {
            DebtLedgerDetailPageVM.PaymentOptionKey.Vnpay => (RestoPaymentType.RESTO_CARD, RestoPaymentMethod.VNPAY),
            DebtLedgerDetailPageVM.PaymentOptionKey.Zalopay => (RestoPaymentType.RESTO_CARD, RestoPaymentMethod.ZALOPAY),
            DebtLedgerDetailPageVM.PaymentOptionKey.Transfer => (RestoPaymentType.RESTO_CARD, RestoPaymentMethod.TRANSFER),
            DebtLedgerDetailPageVM.PaymentOptionKey.Momo => (RestoPaymentType.RESTO_CARD, RestoPaymentMethod.MOMO),
            DebtLedgerDetailPageVM.PaymentOptionKey.CardScanning => (RestoPaymentType.RESTO_CARD,
                RestoPaymentMethod.CARD_SCANNING),
            DebtLedgerDetailPageVM.PaymentOptionKey.GrabVoucher => (RestoPaymentType.RESTO_CARD,
                RestoPaymentMethod.GRAB_VOUCHER),
            _ => (RestoPaymentType.RESTO_CASH, null)
        };
    }

    public DebtLedgerPageVM(IDebtService debtService, IPageNavigationService nav, TaiQuanPageVM host)
    {
        _debtService = debtService;
        _nav = nav;
        _host = host;
        _phoneDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _phoneDebounceTimer.Tick += async (_, _) =>
        {
            // Stopping first makes the timer fire once per burst of typing rather than repeating
            // every 700 ms.
            _phoneDebounceTimer.Stop();
            // Reads _phoneRef at tick time, so the lookup uses the latest text rather than the
            // text present when the timer started.
            await FetchByPhoneAsync(_phoneRef);
        };
    }

    /// <summary>
    /// Called when the page is shown; a pending refresh takes priority over the first-load check.
    /// </summary>
    public void OnPageVisible()
    {
        if (DebtLedgerRefreshState.Pending)
        {
            DebtLedgerRefreshState.Pending = false;
            // These calls are not awaited. FetchDebtListAsync sets the gate before its first
            // await, so the phone fetch on the next line finds the gate held and is deferred
            // through the debounce timer instead of running in parallel.
            if (DateLoaded && !HasErrRangeDate) FetchDebtListAsync(reset: true);
            if (!string.IsNullOrWhiteSpace(_phoneRef)) FetchByPhoneAsync(_phoneRef);
            return;
        }

        // The date list is first loaded lazily here, and only when the range is valid.
        if (IsDateMode && !DateLoaded && !HasErrRangeDate) FetchDebtListAsync(reset: true);
    }

    #region Filter properties

    [ObservableProperty] private DebtLedgerFilterMode _filterMode;

    public bool IsDateMode => FilterMode == DebtLedgerFilterMode.Date;
    public bool IsPhoneMode => FilterMode == DebtLedgerFilterMode.Phone;

    [RelayCommand]
    private void SelectDateFilter() => FilterMode = DebtLedgerFilterMode.Date;

    [RelayCommand]
    private void SelectPhoneFilter() => FilterMode = DebtLedgerFilterMode.Phone;

    #endregion

    #region Date filter state

    /// <summary>
    /// Defaults to the last 31 days up to today. Changing either date clears DateLoaded but does
    /// not start a fetch by itself.
    /// </summary>
    [ObservableProperty] private DateTime? _startDate = DateTime.Today.AddDays(-31);
    [ObservableProperty] private DateTime? _endDate = DateTime.Today;
    [ObservableProperty] private bool _dateLoaded;
    /// <summary>
    /// Starts true so the first LoadMore is not blocked.
    /// </summary>
    [ObservableProperty] private bool _dateHasMore = true;
    [ObservableProperty] private string? _dateError;
    [ObservableProperty] private int _dateTotalRecords;
    [ObservableProperty] private double _dateTotalRemaining;

    /// <summary>
    /// Compares date parts only, and is false while either date is null. Example: start on the 10th
    /// and end on the 9th gives true, which blocks refresh, load-more and lazy loading.
    /// </summary>
    public bool HasErrRangeDate =>
        StartDate.HasValue && EndDate.HasValue && StartDate.Value.Date > EndDate.Value.Date;

    #endregion

    #region Phone filter state

    [ObservableProperty] private string _searchingPhone = string.Empty;
    [ObservableProperty] private bool _isSearchingDebounce;
    [ObservableProperty] private string? _phoneError;
    [ObservableProperty] private int _phoneTotalRecords;
    [ObservableProperty] private double _phoneTotalRemaining;

    /// <summary>
    /// Latest phone text exactly as typed, untrimmed; the debounce tick, the race check and
    /// page-visible refresh all read it.
    /// </summary>
    private string _phoneRef = string.Empty;

    #endregion

    #region Shared list state

    /// <summary>
    /// Per-mode caches; SyncDisplayItems chooses between them by FilterMode.
    /// </summary>
    private List<DebtListItem> _dateItemsCache = new();
    private List<DebtListItem> _phoneItemsCache = new();
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isRefreshing;
    [ObservableProperty] private ObservableCollection<DebtListItem> _displayItems = new();

    public int TotalRecords => IsDateMode ? DateTotalRecords : PhoneTotalRecords;
    public double TotalRemainingDebt => IsDateMode ? DateTotalRemaining : PhoneTotalRemaining;

    public string? ListErrorMessage => IsDateMode ? DateError : PhoneError;

    /// <summary>
    /// Shows the full-page spinner only while the list is empty and the load is not a
    /// pull-to-refresh.
    /// </summary>
    public bool ShowInitialLoading => (IsLoading || IsSearchingDebounce) && DisplayItems.Count == 0 && !IsRefreshing;
    public bool ShowEmptyList => !ShowInitialLoading && DisplayItems.Count == 0 && string.IsNullOrEmpty(ListErrorMessage);

    // Date-picker bounds.
    public DateTime TodayDate => DateTime.Today;
    /// <summary>
    /// Date pickers allow dates back to three years before today.
    /// </summary>
    public DateTime MinSelectableDebtDate => DateTime.Today.AddYears(-3);

    /// <summary>
    /// IsLoading is set for date fetches only on load-more, so this spinner shows at the list foot,
    /// under rows that are already visible.
    /// </summary>
    public bool ShowLoadMoreSpinner => IsDateMode && IsLoading && DisplayItems.Count > 0;

    #endregion

    #region Phone-mode multi-select

    [ObservableProperty] private bool _selectMode;
    [ObservableProperty] private ObservableCollection<string> _selectedOrderIds = new();

    [ObservableProperty] private bool _isBulkModalVisible;
    [ObservableProperty] private DebtLedgerDetailPageVM.PaymentOptionKey _selectedPaymentOption;

    [ObservableProperty] private string _bulkAmount = string.Empty;
    [ObservableProperty] private string _bulkNote = string.Empty;

    [ObservableProperty] private bool _bulkSubmitting;
    [ObservableProperty] private string? _bulkError;

    /// <summary>
    /// The bulk-pay footer needs select mode, phone mode and at least one selected order.
    /// </summary>
    public bool ShowBulkFooter => SelectMode && IsPhoneMode && SelectedOrderIds.Count > 0;
    public bool ShowPhoneSelectToggle => IsPhoneMode && PhoneTotalRecords > 0;

    public string SelectModeToggleText => SelectMode ? "Huỷ chọn" : "Chọn nhiều đơn để trả gộp";

    /// <summary>
    /// Sums the remaining debt of cached phone items whose orderId is selected; ids not in the
    /// cache add nothing. Example: selected orders with 120000 and 30000 remaining give 150000.
    /// </summary>
    public double SelectedRemainingTotal =>
        PhoneItemsEnumerable().Where(it => SelectedOrderIds.Contains(it.orderId)).Sum(it => it.remainingDebtAmount);

    public string SelectedRemainingTotalDisplay => Helper.FormatDebtMoney(SelectedRemainingTotal);
    public string TotalRemainingDisplay => Helper.FormatDebtMoney(TotalRemainingDebt);

    [RelayCommand]
    private void ToggleSelectMode()
    {
        if (SelectMode) ExitSelectMode();
        else SelectMode = true;
    }

    [RelayCommand]
    private void ToggleSelectOrder(DebtListItem? item)
    {
        // Orders already settled (remaining ≤ 0) cannot be selected.
        if (item == null || item.remainingDebtAmount <= 0) return;
        var list = SelectedOrderIds.ToList();
        if (list.Contains(item.orderId)) list.Remove(item.orderId);
        else list.Add(item.orderId);
        // The collection is replaced rather than mutated, so the generated setter raises a change;
        // the derived totals and footer flag get no automatic notification and are raised by hand.
        SelectedOrderIds = new ObservableCollection<string>(list);
        OnPropertyChanged(nameof(ShowBulkFooter));
        OnPropertyChanged(nameof(SelectedRemainingTotal));
        OnPropertyChanged(nameof(SelectedRemainingTotalDisplay));
        OnPropertyChanged(nameof(SelectedOrderIds));
    }

    [RelayCommand]
    private void OpenBulkModal()
    {
        if (SelectedOrderIds.Count == 0) return;
        // Prefills the amount with the rounded selected total in invariant format. Math.Round
        // defaults to round-half-to-even, so 150000.6 gives "150001" and 150000.5 gives "150000".
        BulkAmount = ((long)Math.Round(SelectedRemainingTotal))
            .ToString(CultureInfo.InvariantCulture);
        BulkNote = string.Empty;
        BulkError = null;
        SelectedPaymentOption = DebtLedgerDetailPageVM.PaymentOptionKey.Cash;
        IsBulkModalVisible = true;
    }

    [RelayCommand]
    private void CloseBulkModal()
    {
        // The modal cannot be dismissed while a submission is in flight.
        if (BulkSubmitting) return;
        IsBulkModalVisible = false;
    }

    [RelayCommand]
    private async Task SubmitBulkPaymentAsync()
    {
        // Text that does not parse, or a value of zero or below, shows an error and sends no
        // request; NumberStyles.Any also accepts invariant thousands separators, so "150,000"
        // parses as 150000.
        if (!double.TryParse(BulkAmount, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        {
            BulkError = "Vui lòng nhập số tiền thu hợp lệ";
            return;
        }

        var (paymentType, paymentMethod) = ResolvePaymentFields();

        BulkError = null;
        BulkSubmitting = true;
        try
        {
            // One request carries every selected order id with a single amount; the shown code
            // does not split the amount across orders.
            var result = await _debtService.RecordDebtPaymentAsync(new DebtPaymentRequest
            {
                orderIds = SelectedOrderIds.ToList(),
                amount = amount,
                note = string.IsNullOrWhiteSpace(BulkNote) ? null : BulkNote.Trim(),
                paymentType = paymentType,
                paymentMethod = paymentMethod,
            });
            // A null result is treated as failure, and the modal stays open with an error message.
            if (result is not null)
            {
                IsBulkModalVisible = false;
                ExitSelectMode();
                // Marks the shared flag so the next OnPageVisible also refetches the date list,
                // which this payment has made stale.
                DebtLedgerRefreshState.Pending = true;
                if (!string.IsNullOrWhiteSpace(_phoneRef))
                    await FetchByPhoneAsync(_phoneRef);
            }
            else
                BulkError = "Không thể ghi nhận thanh toán, vui lòng thử lại";
        }
        finally
        {
            // Runs even if the service call throws; the exception still propagates to the command.
            BulkSubmitting = false;
        }
    }

    /// <summary>
    /// Clears the selection by assigning a new empty collection, which keeps the same
    /// replace-not-mutate pattern as ToggleSelectOrder.
    /// </summary>
    private void ExitSelectMode()
    {
        SelectMode = false;
        SelectedOrderIds = new ObservableCollection<string>();
        OnPropertyChanged(nameof(ShowBulkFooter));
    }

    partial void OnPhoneTotalRecordsChanged(int value) => OnPropertyChanged(nameof(ShowPhoneSelectToggle));
    partial void OnSelectModeChanged(bool value)
    {
        OnPropertyChanged(nameof(SelectModeToggleText));
        OnPropertyChanged(nameof(ShowBulkFooter));
    }

    partial void OnSelectedPaymentOptionChanged(DebtLedgerDetailPageVM.PaymentOptionKey value)
    {
        // Leaves exactly one option highlighted per key value.
        foreach (var option in PaymentOptions) option.IsSelected = option.Key == value;
    }

    #endregion

    /// <summary>
    /// Every phone edit drops any multi-selection, because the selected ids belong to the previous
    /// search's results.
    /// </summary>
    private void HandleChangePhone(string phone)
    {
        _phoneRef = phone;
        ExitSelectMode();
        // Blank input clears phone results at once and cancels any pending lookup, with no service
        // call.
        if (string.IsNullOrWhiteSpace(phone))
        {
            _phoneDebounceTimer.Stop();
            IsSearchingDebounce = false;
            _phoneItemsCache = new List<DebtListItem>();
            PhoneTotalRecords = 0;
            PhoneTotalRemaining = 0;
            // SyncDisplayItems picks its source by mode, so in date mode this only reassigns the
            // date list.
            SyncDisplayItems();
            return;
        }

        IsSearchingDebounce = true;
        _phoneDebounceTimer.Stop();
        _phoneDebounceTimer.Start();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Ignored while any fetch holds the gate.
        if (_isLoadingGate) return;
        IsRefreshing = true;
        if (IsPhoneMode)
        {
            // Uses the trimmed SearchingPhone; _phoneRef was set from the same value on change, so
            // the race check in FetchByPhoneAsync still matches.
            if (!string.IsNullOrWhiteSpace(SearchingPhone))
                await FetchByPhoneAsync(SearchingPhone.Trim());
            else
                IsRefreshing = false;
        }
        else
        {
            // An inverted range clears the refresh indicator without fetching.
            if (HasErrRangeDate) { IsRefreshing = false; return; }
            await FetchDebtListAsync(reset: true);
        }
    }

    [RelayCommand]
    private async Task LoadMoreAsync()
    {
        // Load-more applies only in date mode, with a valid range, more pages remaining and no
        // fetch running.
        if (!IsDateMode || _isLoadingGate || !DateHasMore || HasErrRangeDate) return;
        // After a date change DateLoaded is false, so this call restarts from page 0 and replaces
        // the cache instead of appending.
        await FetchDebtListAsync(reset: !DateLoaded);
    }

    [RelayCommand]
    private void OpenDetail(DebtListItem? item)
    {
        if (item == null || string.IsNullOrEmpty(item.orderId)) return;
        // In phone select mode a tap toggles selection instead of opening the detail page.
        if (SelectMode && IsPhoneMode)
        {
            ToggleSelectOrder(item);
            return;
        }
        // The detail page is resolved from the app's service provider, given the navigation
        // service, then opened with the order id as its parameter.
        var detail = App.ServiceProvider.GetRequiredService<DebtLedgerDetailPage>();
        detail.SetNavigationService(_nav);
        _nav.NavigateTo(detail, item.orderId);
    }

    private async Task FetchDebtListAsync(bool reset)
    {
        // Set before the first await, so a second call from the same UI thread sees the gate at
        // once.
        if (_isLoadingGate) return;
        _isLoadingGate = true;
        // A reset requests page 0; otherwise it continues from _datePageIndex.
        var currentPage = reset ? 0 : _datePageIndex;
        if (!reset) IsLoading = true;
        DateError = null;
        try
        {
            var resp = await _debtService.GetDebtListAsync(new DebtListRequest
            {
                startDate = StartDate?.ToString("yyyy-MM-dd"),
                endDate = EndDate?.ToString("yyyy-MM-dd"),
                page = currentPage,
                limit = PageSize
            });

            if (resp != null)
            {
                var merchantOrders = resp.merchantOrders ?? new Dictionary<string, MerchantOrder>();
                var items = (resp.items ?? new List<DebtListItem>())
                    .Select(it =>
                    {
                        // The server's merchant order map supplies the display id when it has a
                        // non-empty one.
                        if (merchantOrders.TryGetValue(it.orderId, out var o) &&
                            !string.IsNullOrEmpty(o.displayOrderId))
                            it.displayOrderId = o.displayOrderId;
                        return it;
                    })
                    .ToList();
                // A reset replaces the cache; load-more appends the new page to the pages already
                // loaded.
                _dateItemsCache = reset ? items : _dateItemsCache.Concat(items).ToList();
                DateTotalRecords = resp.totalRecords;
                DateTotalRemaining = resp.remainingDebtAmount;
                // Example: page 0 returns 50 rows, giving index 1 and HasMore true; page 1 then
                // returns 12 rows, giving HasMore false.
                _datePageIndex = currentPage + 1;
                DateHasMore = items.Count == PageSize;
            }
            else
            {
                // A failed reset clears the list, while a failed load-more keeps earlier pages;
                // both stop paging and show an error.
                if (reset)
                {
                    _dateItemsCache = new List<DebtListItem>();
                    DateTotalRecords = 0;
                    DateTotalRemaining = 0;
                }

                DateHasMore = false;
                DateError = "Không thể tải danh sách công nợ, vui lòng thử lại";
            }

            // Set even after a failure, so mode switches and page visits do not retry on their
            // own; a refresh or a date change is needed.
            DateLoaded = true;
            // A response that arrives after the user switched to phone mode stays in the cache
            // without touching the visible list.
            if (IsDateMode) SyncDisplayItems();
        }
        finally
        {
            // The gate is released here, so an exception from the service cannot leave fetching
            // blocked.
            IsLoading = false;
            IsRefreshing = false;
            _isLoadingGate = false;
            OnPropertyChanged(nameof(ShowLoadMoreSpinner));
            OnPropertyChanged(nameof(ShowInitialLoading));
            OnPropertyChanged(nameof(ShowEmptyList));
        }
    }

    private async Task FetchByPhoneAsync(string phone)
    {
        // A fetch holding the gate makes a phone search wait: the debounce timer restarts, so the
        // latest phone is tried again once the gate is free. It clears the debounce flag so the
        // spinner does not stay on. A pull-to-refresh is let through even while the gate is held.
        if (_isLoadingGate && !IsRefreshing)
        {
            IsSearchingDebounce = false;
            _phoneDebounceTimer.Stop();
            _phoneDebounceTimer.Start();
            return;
        }

        _isLoadingGate = true;
        IsLoading = true;
        PhoneError = null;
        // The trimmed phone is both the query and the value the race check compares against.
        var captured = phone.Trim();
        try
        {
            var resp = await _debtService.GetDebtTrackingByPhoneAsync(captured);
            // Race check: if the user typed a different phone while we were in flight,
            // discard this response.
            if (_phoneRef.Trim() != captured) return;

            if (resp != null)
            {
                var merchantOrders = resp.merchantOrders ?? new Dictionary<string, MerchantOrder>();
                // Sums payments per order. Example: an order total of 200000 with payments of
                // 50000 and 30000 gives paid 80000 and remaining 120000; overpayment is clamped to
                // 0.
                var paidByOrder = (resp.payments ?? new List<DebtTrackingEntry>())
                    .GroupBy(p => p.orderId)
                    .ToDictionary(g => g.Key, g => g.Sum(p => p.amount));

                // Rows come from the merchant order keys, so a payment whose order has no merchant
                // order entry does not get a row.
                var items = merchantOrders.Keys.Select(oid =>
                {
                    merchantOrders.TryGetValue(oid, out var order);
                    var orderTotal = (double)(order?.totalDisplay ?? 0);
                    var paid = paidByOrder.TryGetValue(oid, out var p) ? p : 0;
                    var remaining = Math.Max(orderTotal - paid, 0);
                    return new DebtListItem
                    {
                        orderId = oid,
                        displayOrderId = order?.displayOrderId,
                        restoOrderId = Helper.GetIdRestoOrderFromDisplayOrderId(order?.displayOrderId) ?? 0,
                        customerName = order?.customer?.name,
                        customerPhone = order?.customer?.mobileNumber ?? captured,
                        orderTotalAmount = orderTotal,
                        totalPaidAmount = paid,
                        remainingDebtAmount = remaining,
                        completionDate = order?.completeTime,
                    };
                }).ToList();

                _phoneItemsCache = items;
                // The record count is the number of built rows, while the remaining total is the
                // server's figure, not a sum of these rows.
                PhoneTotalRecords = items.Count;
                PhoneTotalRemaining = resp.remainingDebtAmount;
            }
            else
            {
                _phoneItemsCache = new List<DebtListItem>();
                PhoneTotalRecords = 0;
                PhoneTotalRemaining = 0;
                PhoneError = "Không thể tra cứu công nợ theo số điện thoại này";
            }

            // A result that arrives after the user switched to date mode stays cached without
            // replacing the visible list.
            if (IsPhoneMode) SyncDisplayItems();
        }
        finally
        {
            IsLoading = false;
            IsRefreshing = false;
            // The finally block also runs on the race-check return, so the debounce spinner and
            // gate are cleared on that path too.
            IsSearchingDebounce = false;
            _isLoadingGate = false;
            OnPropertyChanged(nameof(ShowInitialLoading));
            OnPropertyChanged(nameof(ShowEmptyList));
        }
    }

    /// <summary>
    /// Source of the selectable phone items used for the selected total.
    /// </summary>
    private IEnumerable<DebtListItem> PhoneItemsEnumerable() => _phoneItemsCache;

    private void SyncDisplayItems()
    {
        // Chooses the cache by current mode; it is called after fetches, phone clearing and mode
        // switches.
        var items = IsDateMode ? _dateItemsCache : _phoneItemsCache;

        // A missing display id is filled as "#" followed by restoOrderId; for example, 1234
        // becomes "#1234". This changes the cached item itself.
        foreach (var item in items)
            if (string.IsNullOrEmpty(item.displayOrderId))
                item.displayOrderId = GetDisplayOrderId(item);

        // A new collection instance replaces the old one, so bindings rebind instead of receiving
        // item-level changes.
        DisplayItems = new ObservableCollection<DebtListItem>(items);
        OnPropertyChanged(nameof(TotalRecords));
        OnPropertyChanged(nameof(TotalRemainingDebt));
        OnPropertyChanged(nameof(TotalRemainingDisplay));
        OnPropertyChanged(nameof(ListErrorMessage));
        OnPropertyChanged(nameof(ShowInitialLoading));
        OnPropertyChanged(nameof(ShowEmptyList));
    }

    /// <summary>
    /// A mode switch drops any selection, shows the other mode's cache, and refreshes the
    /// mode-dependent totals and error.
    /// </summary>
    partial void OnFilterModeChanged(DebtLedgerFilterMode value)
    {
        OnPropertyChanged(nameof(IsDateMode));
        OnPropertyChanged(nameof(IsPhoneMode));
        OnPropertyChanged(nameof(ShowPhoneSelectToggle));
        ExitSelectMode();
        SyncDisplayItems();
        OnPropertyChanged(nameof(TotalRecords));
        OnPropertyChanged(nameof(TotalRemainingDebt));
        OnPropertyChanged(nameof(TotalRemainingDisplay));
        OnPropertyChanged(nameof(ListErrorMessage));
        // The first switch into date mode loads page 0 lazily; the call is not awaited.
        if (value == DebtLedgerFilterMode.Date && !DateLoaded && !HasErrRangeDate)
            FetchDebtListAsync(reset: true);
    }

    partial void OnStartDateChanged(DateTime? value)
    {
        // Invalidates the loaded list without fetching; the next refresh or load-more restarts
        // from page 0.
        DateLoaded = false;
        OnPropertyChanged(nameof(HasErrRangeDate));
    }

    partial void OnEndDateChanged(DateTime? value)
    {
        DateLoaded = false;
        OnPropertyChanged(nameof(HasErrRangeDate));
    }

    partial void OnSearchingPhoneChanged(string value) => HandleChangePhone(value);

    /// <summary>
    /// Same fallback as SyncDisplayItems: "#" plus restoOrderId when no display id is present.
    /// </summary>
    public static string GetDisplayOrderId(DebtListItem item) =>
        string.IsNullOrEmpty(item.displayOrderId) ? $"#{item.restoOrderId}" : item.displayOrderId;

    /// <summary>
    /// Any positive remaining debt gets the first label; zero or below gets the settled label.
    /// </summary>
    public static string GetStatusText(DebtListItem item) =>
        item.remainingDebtAmount > 0 ? "Còn nợ" : "Đã tất toán";

    /// <summary>
    /// A missing completion date shows as an empty string.
    /// </summary>
    public static string GetCompletionDateText(DebtListItem item) =>
        !item.completionDate.HasValue ? string.Empty : Helper.FormatDate(item.completionDate);

    /// <summary>
    /// Checks membership in the current selection collection by orderId.
    /// </summary>
    public bool IsItemSelected(DebtListItem item) => SelectedOrderIds.Contains(item.orderId);

    /// <summary>
    /// Next date page to request; it advances only after a successful response, so a failed
    /// load-more retries the same page.
    /// </summary>
    private int _datePageIndex;
}
