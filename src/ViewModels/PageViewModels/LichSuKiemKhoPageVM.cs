/*
 * Backs a paged inventory-deduction history page with five tabs: one for sold dishes, three for
 * ingredient categories and one for order deductions. Each tab keeps its own zero-based page
 * index, total page count and item collection. The private CurrentPage, CurrentTotalPages and
 * CurrentCount switches read the selected tab's values, and ShowEmpty, CanPrevPage, CanNextPage
 * and PageInfo are derived from them. Changing the tab, searching or paging calls
 * LoadCurrentTabAsync. It checks the date range, builds criteria with a UTC window taken from
 * UTC+7 day boundaries, fetches one page from IInventoryService and refills that tab's collection
 * on the UI dispatcher.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralvelia.Models.Inventory;
using Ralvelia.Services;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class LichSuKiemKhoPageVM : ObservableObject
    {
        /// <summary>
        /// Resolved once per process and used only by GetFromDateUtc and GetToDateUtc to turn the
        /// picked calendar days into UTC bounds.
        /// </summary>
        private static readonly TimeZoneInfo VnTimeZone = ResolveVnTimeZone();

        private readonly IInventoryService _inventoryService;

        /// <summary>
        /// Every history request asks for this many rows; page indexes passed with it are
        /// zero-based.
        /// </summary>
        private const int PAGE_SIZE = 15;

        /// <summary>
        /// Tab indexes shared by SelectTab's string parameter and every per-tab switch below; an
        /// index outside 0–4 falls to each switch's default arm.
        /// </summary>
        public const int TAB_MON_BAN_RA = 0;
        public const int TAB_NL_THO = 1;
        public const int TAB_NL_SO_CHE = 2;
        public const int TAB_NL_CHE_BIEN = 3;

        [ObservableProperty]
        private int selectedTabIndex;

        [ObservableProperty]
        private bool isLoading;

        /// <summary>
        /// The default range is the last seven days, ending today.
        /// </summary>
        [ObservableProperty]
        private DateTime startDate = DateTime.Today.AddDays(-7);

        [ObservableProperty]
        private DateTime endDate = DateTime.Today;

        /// <summary>
        /// Set only by ValidateDateRange; while true, every loader returns before calling the
        /// service.
        /// </summary>
        [ObservableProperty]
        private bool hasDateError;

        [ObservableProperty]
        private string dateErrorMessage = "";

        /// <summary>
        /// Page indexes are kept per tab, so switching tabs and back returns to the page that tab
        /// was last on.
        /// </summary>
        [ObservableProperty]
        private int currentPageSoldDish;

        [ObservableProperty]
        private int currentPageRaw;

        [ObservableProperty]
        private int currentPageConversion;

        [ObservableProperty]
        private int currentPageCook;

        /// <summary>
        /// Totals start at 1 and the loaders never store less than 1, so PageInfo never shows a
        /// zero denominator and CanNextPage stays false until a load reports more pages.
        /// </summary>
        [ObservableProperty]
        private int totalPagesSoldDish = 1;

        [ObservableProperty]
        private int totalPagesRaw = 1;

        [ObservableProperty]
        private int totalPagesConversion = 1;

        [ObservableProperty]
        private int totalPagesCook = 1;

        /// <summary>
        /// These collections are cleared and refilled in place by the loaders, so bindings keep the
        /// same instances.
        /// </summary>
        public ObservableCollection<DishDeductionHistoryItem> SoldDishItems { get; } = new();
        public ObservableCollection<InventoryDeductionHistoryItem> RawItems { get; } = new();
        public ObservableCollection<InventoryDeductionHistoryItem> ConversionItems { get; } = new();
        public ObservableCollection<InventoryDeductionHistoryItem> CookItems { get; } = new();
        public const int TAB_DON_HANG_TRU_KHO = 4;

        [ObservableProperty]
        private int currentPageOrderDeduction;

        [ObservableProperty]
        private int totalPagesOrderDeduction = 1;

        public ObservableCollection<InventoryMerchantOrderDeductionHistoryItem> OrderDeductionItems { get; } = new();

        /// <summary>
        /// These depend only on SelectedTabIndex and are re-notified from
        /// OnSelectedTabIndexChanged; they do not raise change events on their own.
        /// </summary>
        public bool ShowTabSoldDish => SelectedTabIndex == TAB_MON_BAN_RA;
        public bool ShowTabRaw => SelectedTabIndex == TAB_NL_THO;
        public bool ShowTabConversion => SelectedTabIndex == TAB_NL_SO_CHE;
        public bool ShowTabCook => SelectedTabIndex == TAB_NL_CHE_BIEN;
        public bool ShowTabOrderDeduction => SelectedTabIndex == TAB_DON_HANG_TRU_KHO;
        /// <summary>
        /// Tabs 1–3 share the InventoryDeductionHistoryItem row type, so the view can use a single
        /// ingredient layout for them.
        /// </summary>
        public bool ShowTabIngredient => ShowTabRaw || ShowTabConversion || ShowTabCook;

        /// <summary>
        /// True only when no load is running and the selected tab's collection is empty; it is
        /// re-notified when IsLoading changes and after each successful load.
        /// </summary>
        public bool ShowEmpty => !IsLoading && CurrentCount == 0;
        public bool CanPrevPage => CurrentPage > 0;
        /// <summary>
        /// Example: with 3 total pages the last index is 2, so on page 2 the check 2 &lt; 2 is
        /// false.
        /// </summary>
        public bool CanNextPage => CurrentPage < CurrentTotalPages - 1;
        /// <summary>
        /// Shows the page one-based, so page index 0 of 3 renders as "Trang 1/3".
        /// </summary>
        public string PageInfo => $"Trang {CurrentPage + 1}/{Math.Max(CurrentTotalPages, 1)}";

        private int CurrentPage => SelectedTabIndex switch
        {
            TAB_MON_BAN_RA => CurrentPageSoldDish,
            TAB_NL_THO => CurrentPageRaw,
            TAB_NL_SO_CHE => CurrentPageConversion,
            TAB_NL_CHE_BIEN => CurrentPageCook,
            TAB_DON_HANG_TRU_KHO => CurrentPageOrderDeduction,
            _ => 0
        };
        private int CurrentTotalPages => SelectedTabIndex switch
        {
            TAB_MON_BAN_RA => TotalPagesSoldDish,
            TAB_NL_THO => TotalPagesRaw,
            TAB_NL_SO_CHE => TotalPagesConversion,
            TAB_NL_CHE_BIEN => TotalPagesCook,
            TAB_DON_HANG_TRU_KHO => TotalPagesOrderDeduction,
            _ => 1
        };
        private int CurrentCount => SelectedTabIndex switch
        {
            TAB_MON_BAN_RA => SoldDishItems.Count,
            TAB_NL_THO => RawItems.Count,
            TAB_NL_SO_CHE => ConversionItems.Count,
            TAB_NL_CHE_BIEN => CookItems.Count,
            TAB_DON_HANG_TRU_KHO => OrderDeductionItems.Count,
            _ => 0
        };
        private ObservableCollection<InventoryDeductionHistoryItem> CurrentList => SelectedTabIndex switch
        {
            TAB_NL_THO => RawItems,
            TAB_NL_SO_CHE => ConversionItems,
            TAB_NL_CHE_BIEN => CookItems,
            _ => RawItems
        };

        /// <summary>
        /// The navigation service is stored in _nav, which is declared below and used only by
        /// ViewOrderDetail.
        /// </summary>
        public LichSuKiemKhoPageVM(IInventoryService inventoryService, Ralvelia.Navigation.IPageNavigationService nav)
        {
            _inventoryService = inventoryService;
            _nav = nav;
        }

        private readonly Ralvelia.Navigation.IPageNavigationService _nav;

        /// <summary>
        /// Equal start and end days pass the check, so a single-day range is allowed. The flag and
        /// the message are always set together.
        /// </summary>
        private void ValidateDateRange()
        {
            if (EndDate < StartDate)
            {
                HasDateError = true;
                DateErrorMessage = "Ngày kết thúc phải sau ngày bắt đầu";
            }
            else
            {
                HasDateError = false;
                DateErrorMessage = "";
            }
        }

        /// <summary>
        /// Validates before loading because the default or bound dates may already be reversed; on
        /// error nothing is fetched and the current rows stay.
        /// </summary>
        public async Task LoadAsync()
        {
            ValidateDateRange();
            if (HasDateError) return;
            await LoadCurrentTabAsync();
        }

        /// <summary>
        /// Every derived property reads SelectedTabIndex through a switch, so all of them must be
        /// re-notified here. The load is started fire-and-forget; each loader catches its own
        /// exceptions, so the discarded task does not fault. The toolkit only calls this on a real
        /// change, so reselecting the current tab does not reload it.
        /// </summary>
        partial void OnSelectedTabIndexChanged(int value)
        {
            OnPropertyChanged(nameof(ShowTabSoldDish));
            OnPropertyChanged(nameof(ShowTabRaw));
            OnPropertyChanged(nameof(ShowTabConversion));
            OnPropertyChanged(nameof(ShowTabCook));
            OnPropertyChanged(nameof(ShowTabOrderDeduction));
            OnPropertyChanged(nameof(ShowTabIngredient));
            OnPropertyChanged(nameof(ShowEmpty));
            OnPropertyChanged(nameof(CanPrevPage));
            OnPropertyChanged(nameof(CanNextPage));
            OnPropertyChanged(nameof(PageInfo));
            _ = LoadCurrentTabAsync();
        }

        /// <summary>
        /// A date change only revalidates. The new range is fetched on the next Search, tab change
        /// or page move.
        /// </summary>
        partial void OnStartDateChanged(DateTime value)
        {
            ValidateDateRange();
        }

        partial void OnEndDateChanged(DateTime value)
        {
            ValidateDateRange();
        }

        /// <summary>
        /// ShowEmpty depends on IsLoading, so it must be re-notified whenever the flag flips.
        /// </summary>
        partial void OnIsLoadingChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowEmpty));
        }

        /// <summary>
        /// The sold-dish and order-deduction tabs use different service calls and row types, so
        /// they are handed to their own loaders. Every other index, including unknown ones, takes
        /// the ingredient path below.
        /// </summary>
        private async Task LoadCurrentTabAsync()
        {
            if (HasDateError) return;

            if (SelectedTabIndex == TAB_MON_BAN_RA)
            {
                await LoadSoldDishTabAsync();
                return;
            }

            if (SelectedTabIndex == TAB_DON_HANG_TRU_KHO)
            {
                await LoadOrderDeductionTabAsync();
                return;
            }

            IsLoading = true;
            try
            {
                // The tab is captured before the await so the results land in the tab that asked
                // for them, even if the selection changes while the request is running.
                int tab = SelectedTabIndex;
                InventoryDeductionHistoryCriteria criteria = GetCriteriaForTab(tab);
                InventoryDeductionHistoryResponse result = await _inventoryService.GetInventoryDeductionHistoryAsync(
                    criteria, CurrentPage, PAGE_SIZE);

                // A null result leaves the previous rows and totals in place; only IsLoading is
                // reset.
                if (result != null)
                {
                    // The collection and property updates run through the dispatcher, so they
                    // happen on the UI thread wherever the await resumed.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // An unknown tab index writes into RawItems, matching the default criteria
                        // built by GetCriteriaForTab.
                        var list = tab == TAB_NL_SO_CHE ? ConversionItems : tab == TAB_NL_CHE_BIEN ? CookItems : RawItems;
                        list.Clear();
                        if (result.Content != null)
                        {
                            foreach (var item in result.Content)
                            {
                                list.Add(item);
                            }
                        }
                        // A zero or negative TotalPages is stored as 1, so an empty result reads
                        // "1/1". An unknown tab updates no total.
                        switch (tab)
                        {
                            case TAB_NL_THO: TotalPagesRaw = result.TotalPages > 0 ? result.TotalPages : 1; break;
                            case TAB_NL_SO_CHE: TotalPagesConversion = result.TotalPages > 0 ? result.TotalPages : 1; break;
                            case TAB_NL_CHE_BIEN: TotalPagesCook = result.TotalPages > 0 ? result.TotalPages : 1; break;
                        }
                        // Refilling a collection does not notify these computed properties, so
                        // they are raised explicitly after the new rows and totals are set.
                        OnPropertyChanged(nameof(ShowEmpty));
                        OnPropertyChanged(nameof(CanPrevPage));
                        OnPropertyChanged(nameof(CanNextPage));
                        OnPropertyChanged(nameof(PageInfo));
                    });
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on success, on a null result and after a swallowed exception alike, which
                // also re-notifies ShowEmpty.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Uses the criteria with all three ingredient flags false, but sends it to the
        /// dish-specific history call, which returns DishDeductionHistoryItem rows.
        /// </summary>
        private async Task LoadSoldDishTabAsync()
        {
            if (HasDateError) return;

            IsLoading = true;
            try
            {
                var criteria = GetCriteriaForTab(TAB_MON_BAN_RA);
                var result = await _inventoryService.GetDishDeductionHistoryAsync(criteria, CurrentPageSoldDish, PAGE_SIZE);
                if (result != null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        SoldDishItems.Clear();
                        if (result.Content != null)
                        {
                            foreach (var item in result.Content)
                            {
                                SoldDishItems.Add(item);
                            }
                        }
                        TotalPagesSoldDish = result.TotalPages > 0 ? result.TotalPages : 1;
                        OnPropertyChanged(nameof(ShowEmpty));
                        OnPropertyChanged(nameof(CanPrevPage));
                        OnPropertyChanged(nameof(CanNextPage));
                        OnPropertyChanged(nameof(PageInfo));
                    });
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Order deductions use their own criteria type, which carries only the date window and no
        /// category flags.
        /// </summary>
        private async Task LoadOrderDeductionTabAsync()
        {
            if (HasDateError) return;

            IsLoading = true;
            try
            {
                var criteria = new InventoryMerchantOrderDeductionHistoryCriteria
                {
                    FromDate = GetFromDateUtc(),
                    ToDate = GetToDateUtc()
                };
                var result = await _inventoryService.GetInventoryMerchantOrderDeductionHistoryAsync(
                    criteria, CurrentPageOrderDeduction, PAGE_SIZE);
                if (result != null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        OrderDeductionItems.Clear();
                        if (result.Content != null)
                        {
                            foreach (var item in result.Content)
                            {
                                OrderDeductionItems.Add(item);
                            }
                        }
                        TotalPagesOrderDeduction = result.TotalPages > 0 ? result.TotalPages : 1;
                        OnPropertyChanged(nameof(ShowEmpty));
                        OnPropertyChanged(nameof(CanPrevPage));
                        OnPropertyChanged(nameof(CanNextPage));
                        OnPropertyChanged(nameof(PageInfo));
                    });
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// A non-numeric parameter is ignored. Any integer is accepted; one outside 0–4 turns on no
        /// Show flag and loads through the ingredient path into RawItems.
        /// </summary>
        [RelayCommand]
        private void SelectTab(string tabIndex)
        {
            if (int.TryParse(tabIndex, out int tab))
            {
                SelectedTabIndex = tab;
            }
        }

        /// <summary>
        /// Resets every tab's page so a new range starts at the first page everywhere. Only the
        /// selected tab is fetched now; the others reload when selected.
        /// </summary>
        [RelayCommand]
        private async Task Search()
        {
            ValidateDateRange();
            if (HasDateError) return;
            CurrentPageSoldDish = 0;
            CurrentPageRaw = 0;
            CurrentPageConversion = 0;
            CurrentPageCook = 0;
            CurrentPageOrderDeduction = 0;
            await LoadCurrentTabAsync();
        }

        /// <summary>
        /// The page is clamped at 0, and the tab reloads even when the index did not move; pressing
        /// it on page 0 re-fetches page 0.
        /// </summary>
        [RelayCommand]
        private async Task PrevPage()
        {
            void decPage()
            {
                switch (SelectedTabIndex)
                {
                    case TAB_MON_BAN_RA:
                        if (CurrentPageSoldDish > 0) CurrentPageSoldDish--;
                        break;
                    case TAB_NL_THO:
                        if (CurrentPageRaw > 0) CurrentPageRaw--;
                        break;
                    case TAB_NL_SO_CHE:
                        if (CurrentPageConversion > 0) CurrentPageConversion--;
                        break;
                    case TAB_NL_CHE_BIEN:
                        if (CurrentPageCook > 0) CurrentPageCook--;
                        break;
                    case TAB_DON_HANG_TRU_KHO:
                        if (CurrentPageOrderDeduction > 0) CurrentPageOrderDeduction--;
                        break;
                }
            };
            decPage();
            await LoadCurrentTabAsync();
        }

        /// <summary>
        /// Clamped against the total from the last load. For example, with TotalPagesRaw 3 and
        /// CurrentPageRaw 2 the index stays 2 and page 2 is fetched again.
        /// </summary>
        [RelayCommand]
        private async Task NextPage()
        {
            void incPage()
            {
                switch (SelectedTabIndex)
                {
                    case TAB_MON_BAN_RA:
                        if (CurrentPageSoldDish < TotalPagesSoldDish - 1) CurrentPageSoldDish++;
                        break;
                    case TAB_NL_THO:
                        if (CurrentPageRaw < TotalPagesRaw - 1) CurrentPageRaw++;
                        break;
                    case TAB_NL_SO_CHE:
                        if (CurrentPageConversion < TotalPagesConversion - 1) CurrentPageConversion++;
                        break;
                    case TAB_NL_CHE_BIEN:
                        if (CurrentPageCook < TotalPagesCook - 1) CurrentPageCook++;
                        break;
                    case TAB_DON_HANG_TRU_KHO:
                        if (CurrentPageOrderDeduction < TotalPagesOrderDeduction - 1) CurrentPageOrderDeduction++;
                        break;
                }
            };
            incPage();
            await LoadCurrentTabAsync();
        }

        /// <summary>
        /// Does nothing for a null item, a row without a merchant order, or when no full order can
        /// be built. Otherwise it opens the detail page with this page's source key.
        /// </summary>
        [RelayCommand]
        private void ViewOrderDetail(InventoryMerchantOrderDeductionHistoryItem? item)
        {
            if (item == null || _nav == null || !item.HasMerchantOrder) return;
            var order = item.BuildFullMerchantOrder();
            if (order == null) return;
            _nav.NavigateTo<Ralvelia.Views.Pages.Detail, Ralvelia.Navigation.ParameterModels.DetailNavigationParameter>(
                new Ralvelia.Navigation.ParameterModels.DetailNavigationParameter
                {
                    SourcePage = "LichSuKiemKho",
                    MerchantOrder = order
                });
        }

        /// <summary>
        /// Tries the Windows zone id first, then the IANA id used on other systems. If neither is
        /// found, it falls back to a fixed UTC+7 zone with no daylight rules.
        /// </summary>
        private static TimeZoneInfo ResolveVnTimeZone()
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("SE Asia Standard Time");
            }
            catch
            {
                try
                {
                    return TimeZoneInfo.FindSystemTimeZoneById("Asia/Ho_Chi_Minh");
                }
                catch
                {
                    return TimeZoneInfo.CreateCustomTimeZone("VN", TimeSpan.FromHours(7), "VN", "VN");
                }
            }
        }

        /// <summary>
        /// The picked day's midnight is read as UTC+7 time, so 00:00 becomes 17:00 UTC on the
        /// previous day. SpecifyKind is needed because ConvertTimeToUtc throws when a Local-kind
        /// value is paired with a non-local source zone.
        /// </summary>
        private DateTime GetFromDateUtc()
        {
            var unspecified = DateTime.SpecifyKind(StartDate.Date, DateTimeKind.Unspecified);
            return TimeZoneInfo.ConvertTimeToUtc(unspecified, VnTimeZone);
        }

        /// <summary>
        /// Takes the last millisecond of EndDate so the whole end day is included: 23:59:59.999 at
        /// UTC+7 becomes 16:59:59.999 UTC on the same day.
        /// </summary>
        private DateTime GetToDateUtc()
        {
            var nextDayStart = EndDate.Date.AddDays(1);
            var endOfDayVn = nextDayStart.AddMilliseconds(-1);
            var unspecified = DateTime.SpecifyKind(endOfDayVn, DateTimeKind.Unspecified);
            return TimeZoneInfo.ConvertTimeToUtc(unspecified, VnTimeZone);
        }

        /// <summary>
        /// At most one category flag is true. All false selects the sold-dish criteria, and an
        /// unknown tab gets the raw-ingredient criteria. The date bounds are computed at build
        /// time, so each request uses the current StartDate and EndDate.
        /// </summary>
        private InventoryDeductionHistoryCriteria GetCriteriaForTab(int tab)
        {
            if (tab == TAB_MON_BAN_RA)
                return new InventoryDeductionHistoryCriteria
                {
                    IsRawIngredient = false,
                    IsConversion = false,
                    IsCookConversion = false,
                    FromDate = GetFromDateUtc(),
                    ToDate = GetToDateUtc()
                };

            return tab switch
            {
                TAB_NL_THO => new InventoryDeductionHistoryCriteria { IsRawIngredient = true, IsConversion = false, IsCookConversion = false, FromDate = GetFromDateUtc(), ToDate = GetToDateUtc() },
                TAB_NL_SO_CHE => new InventoryDeductionHistoryCriteria { IsRawIngredient = false, IsConversion = true, IsCookConversion = false, FromDate = GetFromDateUtc(), ToDate = GetToDateUtc() },
                TAB_NL_CHE_BIEN => new InventoryDeductionHistoryCriteria { IsRawIngredient = false, IsConversion = false, IsCookConversion = true, FromDate = GetFromDateUtc(), ToDate = GetToDateUtc() },
                _ => new InventoryDeductionHistoryCriteria { IsRawIngredient = true, IsConversion = false, IsCookConversion = false, FromDate = GetFromDateUtc(), ToDate = GetToDateUtc() }
            };
        }
    }
}
