/*
 * Loads a menu with cost prices for one sales channel, either the on-site branch or a connector
 * fetched from the inventory service, and caches each channel's list by its connector id. It shows
 * the list through an accent-insensitive search, in pages of 20. LoadAsync resets state, seeds the
 * on-site option, runs the connector fetch and a forced menu fetch at the same time, and then
 * awaits both. Changes to SearchText or SelectedConnector run the generated change handlers, which
 * refilter or refetch. _suppressConnectorChange stops selections set in code from starting a
 * second fetch.
 */
using Ralvelia.Models;
using Ralvelia.Models.Inventory;
using Ralvelia.Navigation;
using Ralvelia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels.PageViewModels
{
    /// <summary>
    /// ViewModel cho trang Giá vốn (Cost Price).
    /// Lấy dữ liệu thực đơn kèm chi phí qua InventoryService.
    /// </summary>
    public partial class GiaVonPageVM : ObservableObject
    {
        private readonly IInventoryService _inventoryService;
        private readonly IPageNavigationService _navPageService;

        private const int PageSize = 20;

        /// <summary>
        /// Full list for the selected connector; _filteredItems can be this same instance when the
        /// search keyword is empty.
        /// </summary>
        private List<RestoAdminMenu> _allItems = new();
        private List<RestoAdminMenu> _filteredItems = new();

        /// <summary>
        /// Keyed by ConnectorId, with "ONSITE_BRANCH" for the on-site option; cleared only by
        /// LoadAsync, and Refresh removes single entries.
        /// </summary>
        private readonly Dictionary<string, List<RestoAdminMenu>> _menuCache = new();

        /// <summary>
        /// IsHighAverageCostRatio is set only when the average is strictly above this value, so an
        /// average of exactly 40.00% is not flagged.
        /// </summary>
        private const double CostRatioAlertThreshold = 40.0;

        /// <summary>
        /// While true, OnSelectedConnectorChanged returns early, so assigning SelectedConnector in
        /// code does not start a fetch.
        /// </summary>
        private bool _suppressConnectorChange;

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private string searchText = string.Empty;

        [ObservableProperty]
        private int currentPage;

        [ObservableProperty]
        private int totalPages = 1;

        [ObservableProperty]
        private bool hasData;

        [ObservableProperty]
        private bool showError;

        [ObservableProperty]
        private ObservableCollection<RestoAdminMenu> pageItems = new();

        [ObservableProperty]
        private ObservableCollection<PageNumberItem> pageNumbers = new();

        [ObservableProperty]
        private ObservableCollection<ConnectorOption> connectorOptions = new();

        [ObservableProperty]
        private ConnectorOption selectedConnector;

        [ObservableProperty]
        private string averageCostRatioLabel = "—";

        [ObservableProperty]
        private bool isHighAverageCostRatio;

        public GiaVonPageVM(IInventoryService inventoryService, IPageNavigationService navPageService)
        {
            _inventoryService = inventoryService;
            _navPageService = navPageService;
        }

        public async Task LoadAsync()
        {
            _menuCache.Clear();
            // If the text was not already empty, this runs OnSearchTextChanged, which filters
            // whatever _allItems still holds from before.
            SearchText = string.Empty;
            CurrentPage = 0;

            // Suppressed so that selecting the seeded option does not fetch; the forced fetch
            // below loads it instead.
            _suppressConnectorChange = true;
            ConnectorOptions = new ObservableCollection<ConnectorOption>
            {
                new ConnectorOption { ConnectorId = "ONSITE_BRANCH", DisplayName = "Tại quán", Connector = null },
            };
            SelectedConnector = ConnectorOptions[0];
            _suppressConnectorChange = false;

            // Not awaited yet, so the connector list and the on-site menu load at the same time.
            var connectorsTask = LoadConnectorsAsync();

            await FetchMenuForCurrentConnectorAsync(force: true);

            await connectorsTask;
        }

        private async Task LoadConnectorsAsync()
        {
            try
            {
                var connectors = await _inventoryService.GetAllConnectorsAsync();
                var options = new ObservableCollection<ConnectorOption>
                {
                    new ConnectorOption { ConnectorId = "ONSITE_BRANCH", DisplayName = "Tại quán", Connector = null },
                };
                // Each connector becomes an option after the on-site entry, which stays first at
                // index 0.
                foreach (var c in connectors)
                    options.Add(new ConnectorOption
                    {
                        ConnectorId = c.connectorId,
                        DisplayName = InventoryService.FormatConnectorName(c.connectorId),
                        Connector = c,
                    });
                // The new collection holds new instances, so an on-site selection is moved to
                // options[0] to match an item in the bound list; any other selection is kept as it
                // is.
                ConnectorOptions = options;

                _suppressConnectorChange = true;
                if (SelectedConnector == null || SelectedConnector.ConnectorId == "ONSITE_BRANCH")
                    SelectedConnector = options[0];
                _suppressConnectorChange = false;
            }
            catch (Exception)
            {
            }
        }

        private async Task FetchMenuForCurrentConnectorAsync(bool force = false)
        {
            var option = SelectedConnector;
            if (option == null)
                return;

            string cacheKey = option.ConnectorId;

            // A cache hit skips IsLoading and ShowError and refilters right away.
            if (!force && _menuCache.TryGetValue(cacheKey, out var cached))
            {
                _allItems = cached;
                ComputeCostRatio();
                ApplyFilter();
                return;
            }

            IsLoading = true;
            ShowError = false;
            try
            {
                var menu = await _inventoryService.GetCostPriceMenuAsync(option.Connector);
                // The selection changed during the await, so the result is cached but not shown;
                // this keeps a slow earlier fetch from overwriting the newer connector's view.
                if (SelectedConnector?.ConnectorId != cacheKey)
                {
                    if (menu != null) _menuCache[cacheKey] = menu;
                    return;
                }
                if (menu != null)
                {
                    _allItems = menu;
                    _menuCache[cacheKey] = menu;
                    ComputeCostRatio();
                    ApplyFilter();
                }
                else
                {
                    // A null menu is treated as an error and is not cached, so the next selection
                    // of this connector fetches again.
                    _allItems = new List<RestoAdminMenu>();
                    ShowError = true;
                    HasData = false;
                    AverageCostRatioLabel = "—";
                    IsHighAverageCostRatio = false;
                    PageItems.Clear();
                }
            }
            catch (Exception)
            {
                // Failures that belong to an abandoned selection are dropped without showing an
                // error.
                if (SelectedConnector?.ConnectorId != cacheKey) return;
                _allItems = new List<RestoAdminMenu>();
                ShowError = true;
                HasData = false;
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void ComputeCostRatio()
        {
            if (_allItems.Count == 0)
            {
                AverageCostRatioLabel = "—";
                IsHighAverageCostRatio = false;
                return;
            }

            // Items whose PriceInMin is null or zero are skipped, and a null PriceCost counts as
            // 0. Example: costs 30 and 50 on prices of 100 give 30% and 50%, so the average is
            // 40.00% and the flag stays false.
            var ratios = _allItems
                .Where(item => (item.PriceInMin ?? 0) > 0)
                .Select(item => (item.PriceCost ?? 0) / item.PriceInMin!.Value * 100.0)
                .ToList();

            // Every item lacked a positive price, so there is nothing to average.
            if (ratios.Count == 0)
            {
                AverageCostRatioLabel = "0.00%";
                IsHighAverageCostRatio = false;
            }
            else
            {
                double avg = ratios.Average();
                // Formatted with the current culture, so the decimal separator follows the user's
                // locale.
                AverageCostRatioLabel = $"{avg:F2}%";
                IsHighAverageCostRatio = avg > CostRatioAlertThreshold;
            }
        }

        [RelayCommand]
        private void ClearSearch() => SearchText = string.Empty;

        [RelayCommand]
        private void GoFirstPage()
        {
            // CurrentPage is zero-based; each page command returns without rebuilding when it
            // cannot move.
            if (CurrentPage > 0)
            {
                CurrentPage = 0;
                UpdatePageItems();
            }
        }

        [RelayCommand]
        private void GoPreviousPage()
        {
            if (CurrentPage > 0)
            {
                CurrentPage--;
                UpdatePageItems();
            }
        }

        [RelayCommand]
        private void GoNextPage()
        {
            if (CurrentPage < TotalPages - 1)
            {
                CurrentPage++;
                UpdatePageItems();
            }
        }

        [RelayCommand]
        private void GoLastPage()
        {
            if (CurrentPage < TotalPages - 1)
            {
                CurrentPage = TotalPages - 1;
                UpdatePageItems();
            }
        }

        [RelayCommand]
        private void GoToPage(int pageIndex)
        {
            // Indexes that are out of range or equal to the current page are ignored.
            if (pageIndex >= 0 && pageIndex < TotalPages && pageIndex != CurrentPage)
            {
                CurrentPage = pageIndex;
                UpdatePageItems();
            }
        }

        [RelayCommand]
        private async Task Refresh()
        {
            // With the entry removed, a failed fetch leaves nothing cached, so switching back to
            // this connector fetches again; with no selection, the empty key matches nothing and
            // the fetch returns at once.
            _menuCache.Remove(SelectedConnector?.ConnectorId ?? "");
            await FetchMenuForCurrentConnectorAsync(force: true);
        }

        private void ApplyFilter()
        {
            // The keyword and the item names are normalized the same way, so "ca phe" matches "Cà
            // phê".
            string keyword = NormalizeSearch(SearchText);
            _filteredItems = string.IsNullOrEmpty(keyword)
                ? _allItems
                : _allItems.Where(item => NormalizeSearch(item.ItemName ?? "").Contains(keyword)).ToList();

            // Example: 45 items give ceil(2.25) = 3 pages, and 0 items still give 1 page;
            // CurrentPage is then clamped into range.
            TotalPages = Math.Max(1, (int)Math.Ceiling(_filteredItems.Count / (double)PageSize));
            if (CurrentPage >= TotalPages) CurrentPage = TotalPages - 1;
            HasData = _filteredItems.Count > 0;
            UpdatePageItems();
        }

        private void UpdatePageItems()
        {
            // Example: page index 2 with 45 items starts at 40 and takes the last 5.
            int start = CurrentPage * PageSize;
            var pageData = _filteredItems.Skip(start).Take(PageSize).ToList();
            PageItems = new ObservableCollection<RestoAdminMenu>(pageData);
            RebuildPageNumbers();
            // These properties are computed and have no generated notification, so they are raised
            // here after every page change.
            OnPropertyChanged(nameof(PageInfo));
            OnPropertyChanged(nameof(CanGoPrevious));
            OnPropertyChanged(nameof(CanGoNext));
        }

        private void RebuildPageNumbers()
        {
            var nums = new ObservableCollection<PageNumberItem>();
            // A single page shows no number buttons.
            if (TotalPages <= 1) { PageNumbers = nums; return; }

            // A window of up to five pages around the current one, moved left near the end.
            // Example: 10 pages with current index 8 gives start 6 and end 9, which is under four
            // apart, so start becomes 5 and the buttons read 6 to 10.
            int start = Math.Max(0, CurrentPage - 2);
            int end = Math.Min(TotalPages - 1, start + 4);
            if (end - start < 4) start = Math.Max(0, end - 4);

            for (int i = start; i <= end; i++)
                nums.Add(new PageNumberItem { PageIndex = i, DisplayNumber = i + 1, IsCurrent = i == CurrentPage });

            PageNumbers = nums;
        }

        private static string NormalizeSearch(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // FormD splits accented letters into a base letter plus combining marks, and the loop
            // below drops the marks before lowercasing.
            var formD = value.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var c in formD)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString().ToLowerInvariant().Trim();
        }

        /// <summary>
        /// Shows a one-based page number.
        /// </summary>
        public string PageInfo => $"Trang {CurrentPage + 1}/{TotalPages}";

        public bool HasSearchText => !string.IsNullOrEmpty(SearchText);

        public bool CanGoPrevious => CurrentPage > 0;

        public bool CanGoNext => CurrentPage < TotalPages - 1;

        /// <summary>
        /// Khi tìm kiếm thay đổi -> về trang 1 và lọc lại
        /// </summary>
        partial void OnSearchTextChanged(string value)
        {
            // This also runs during LoadAsync and connector switches, so it filters the previous
            // _allItems before the new data arrives.
            CurrentPage = 0;
            OnPropertyChanged(nameof(HasSearchText));
            ApplyFilter();
        }

        /// <summary>
        /// Khi chọn CN/NB khác -> xoá tìm kiếm và tải thực đơn (dùng cache nếu có)
        /// </summary>
        partial void OnSelectedConnectorChanged(ConnectorOption value)
        {
            if (value == null || _suppressConnectorChange) return;
            SearchText = string.Empty;
            CurrentPage = 0;
            // Not awaited; overlapping fetches from quick switches are sorted out by the selection
            // check after the service call.
            _ = FetchMenuForCurrentConnectorAsync(force: false);
        }
    }

    public class ConnectorOption
    {
        public string ConnectorId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        /// <summary>
        /// Null for the on-site option and passed as is to GetCostPriceMenuAsync.
        /// </summary>
        public MerchantConnector? Connector { get; set; }

        /// <summary>
        /// Controls that have no item template display DisplayName.
        /// </summary>
        public override string ToString() => DisplayName;
    }

    public partial class SlideDotVM : ObservableObject
    {
        public int Index { get; }
        [ObservableProperty]
        private bool isActive;
        /// <summary>
        /// Sets the backing field directly, so no change notification is raised during
        /// construction.
        /// </summary>
        public SlideDotVM(int index, bool isActive) { Index = index; this.isActive = isActive; }
    }

    public class GuideSlideItem
    {
        /// <summary>
        /// Plain text holder, and every field defaults to an empty string rather than null.
        /// </summary>
        public string ImagePath { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
    }
}
