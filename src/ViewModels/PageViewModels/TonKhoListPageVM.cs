/*
 * Loads one category of inventory items from the inventory service, keeps the whole list in memory
 * and shows it twenty items at a time, with a name search that ignores accents and case and a row
 * of page-number buttons. LoadDataAsync fetches the list, recomputes the count and price total,
 * then calls ApplyFilter. ApplyFilter builds the filtered list, clamps the current page and calls
 * UpdatePageItems, which slices out the page and rebuilds the buttons. Editing SearchText returns
 * to the first page and filters again, while the paging commands only move CurrentPage and slice
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralvelia.Models.Inventory;
using Ralvelia.Navigation;
using Ralvelia.Services;

namespace Ralvelia.ViewModels.PageViewModels
{
    /// <summary>
    /// ViewModel for TonKhoListPage - Danh sách tồn kho (3 loại: thô/sơ chế/chế biến).
    /// </summary>
    public partial class TonKhoListPageVM : ObservableObject
    {
        private readonly IInventoryService _inventoryService;
        private readonly IPageNavigationService _navPageService;
        /// <summary>
        /// Passed unchanged to the service and also used to pick the title and empty message; any
        /// value other than "conversion" or "cook" gets the raw-ingredient texts.
        /// </summary>
        private readonly string _kind; // "raw" | "conversion" | "cook"
        private const int PageSize = 20;

        // region: Page Properties
        public string PageTitle { get; }
        // endregion

        public string PageInfo => $"Trang {CurrentPage + 1}/{TotalPages}";

        /// <summary>
        /// Computed rather than stored, so OnSearchTextChanged raises its change notice by hand.
        /// </summary>
        public bool HasSearchText => !string.IsNullOrEmpty(SearchText);

        // region: Data
        private List<RestoInventory> _allItems = new();

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private string searchText = string.Empty;

        /// <summary>
        /// Zero-based; PageInfo and the page buttons add one for display.
        /// </summary>
        [ObservableProperty]
        private int currentPage;

        [ObservableProperty]
        private int totalPages = 1;

        [ObservableProperty]
        private int totalCount;

        [ObservableProperty]
        private string totalAmountLabel = "0";

        [ObservableProperty]
        private string emptyMessage = "Không có dữ liệu";

        [ObservableProperty]
        private bool hasData;

        [ObservableProperty]
        private bool showError;

        [ObservableProperty]
        private ObservableCollection<RestoInventory> pageItems = new();

        [ObservableProperty]
        private ObservableCollection<PageNumberItem> pageNumbers = new();

        /// <summary>
        /// When there is no keyword this is the same list instance as _allItems; it is only ever
        /// reassigned, never changed in place.
        /// </summary>
        private List<RestoInventory> _filteredItems = new();
        // endregion

        // region: Constructor
        public TonKhoListPageVM(
            IInventoryService inventoryService,
            IPageNavigationService navPageService,
            string kind)
        {
            _inventoryService = inventoryService;
            _navPageService = navPageService;
            _kind = kind;

            PageTitle = kind switch
            {
                "conversion" => "Nguyên liệu sơ chế",
                "cook" => "Nguyên liệu chế biến",
                _ => "Nguyên liệu thô"
            };

            EmptyMessage = kind switch
            {
                "conversion" => "Không có nguyên liệu sơ chế",
                "cook" => "Không có nguyên liệu chế biến",
                _ => "Không có nguyên liệu thô"
            };
        }
        // endregion

        // region: Data Loading
        public async Task LoadDataAsync()
        {
            IsLoading = true;
            ShowError = false;

            try
            {
                var data = await _inventoryService.GetInventoryItemsAsync(_kind);
                if (data != null)
                {
                    // ComputeSummary reads _allItems, so the count and total cover the whole
                    // category whatever the search text.
                    _allItems = data;
                    ComputeSummary();
                    ApplyFilter();
                }
                else
                {
                    // A null result counts as a failed load: count, total and visible page are
                    // reset while the error flag is raised.
                    _allItems = new List<RestoInventory>();
                    ShowError = true;
                    HasData = false;
                    TotalCount = 0;
                    TotalAmountLabel = "0";
                    PageItems.Clear();
                }
            }
            catch (Exception)
            {
                // On an exception only the flags change; the lists and page from the last good
                // load stay on screen.
                ShowError = true;
                HasData = false;
            }
            finally
            {
                // Runs on success, null and exception alike, so the loading indicator always
                // clears.
                IsLoading = false;
            }
        }
        // endregion

        // region: Commands

        [RelayCommand]
        private void ClearSearch()
        {
            SearchText = string.Empty;
        }

        [RelayCommand]
        private void GoFirstPage()
        {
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

        /// <summary>
        /// These are computed, so UpdatePageItems raises their change notices after each page move.
        /// </summary>
        public bool CanGoPrevious => CurrentPage > 0;
        public bool CanGoNext => CurrentPage < TotalPages - 1;

        [RelayCommand]
        private void GoToPage(int pageIndex)
        {
            // Out-of-range indexes and the page already shown are ignored, so a button click never
            // triggers a needless rebuild.
            if (pageIndex >= 0 && pageIndex < TotalPages && pageIndex != CurrentPage)
            {
                CurrentPage = pageIndex;
                UpdatePageItems();
            }
        }

        [RelayCommand]
        private async Task Refresh()
        {
            await LoadDataAsync();
        }
        // endregion

        // region: Filtering / Paging
        private void ComputeSummary()
        {
            TotalCount = _allItems.Count;
            double total = _allItems.Sum(item => item.Price);
            TotalAmountLabel = FormatMoney(total);
        }

        private void ApplyFilter()
        {
            var keyword = NormalizeSearch(SearchText);
            if (string.IsNullOrEmpty(keyword))
            {
                _filteredItems = _allItems;
            }
            else
            {
                // Both the item name and the keyword go through NormalizeSearch, so a keyword
                // typed without accents still matches an accented name.
                _filteredItems = _allItems
                    .Where(item => NormalizeSearch(item.Name ?? "").Contains(keyword))
                    .ToList();
            }

            // For example 41 items give ceil(2.05) = 3 pages; 0 items still give 1 page, so
            // PageInfo reads "Trang 1/1" instead of "Trang 1/0".
            TotalPages = Math.Max(1, (int)Math.Ceiling(_filteredItems.Count / (double)PageSize));

            // A narrower search or a smaller reload can shrink the page count; being on index 2
            // when only 1 page remains moves to index 0.
            if (CurrentPage >= TotalPages)
            {
                CurrentPage = TotalPages - 1;
            }

            HasData = _filteredItems.Count > 0;

            UpdatePageItems();
        }

        private void UpdatePageItems()
        {
            // Index 2 starts at item 40 and takes items 40 to 59; on the last page Take returns
            // whatever is left.
            int startIndex = CurrentPage * PageSize;
            var pageData = _filteredItems
                .Skip(startIndex)
                .Take(PageSize)
                .ToList();

            // Swapping in a new collection raises a single PageItems change instead of one notice
            // per item.
            PageItems = new ObservableCollection<RestoInventory>(pageData);

            RebuildPageNumbers();

            OnPropertyChanged(nameof(PageInfo));
            OnPropertyChanged(nameof(CanGoPrevious));
            OnPropertyChanged(nameof(CanGoNext));
        }

        private void RebuildPageNumbers()
        {
            var pageNumberItems = new ObservableCollection<PageNumberItem>();

            // A single page gets no buttons at all.
            if (TotalPages <= 1)
            {
                PageNumbers = pageNumberItems;
                return;
            }

            // Shows up to five buttons around the current page. With 10 pages and index 8: start
            // 6, end 9, the span is only 3, so start moves back to 5 and buttons 6 to 10 appear;
            // with index 0 they are 1 to 5.
            int startPage = Math.Max(0, CurrentPage - 2);
            int endPage = Math.Min(TotalPages - 1, startPage + 4);

            if (endPage - startPage < 4)
            {
                startPage = Math.Max(0, endPage - 4);
            }

            for (int i = startPage; i <= endPage; i++)
            {
                pageNumberItems.Add(new PageNumberItem
                {
                    PageIndex = i,
                    DisplayNumber = i + 1,
                    IsCurrent = i == CurrentPage
                });
            }

            PageNumbers = pageNumberItems;
        }

        private static string NormalizeSearch(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // FormD splits accented letters into a base letter plus combining marks, and dropping
            // the NonSpacingMark characters removes those marks.
            var normalized = value.Normalize(NormalizationForm.FormD);
            var builder = new System.Text.StringBuilder();
            foreach (var c in normalized)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    builder.Append(c);
                }
            }
            // Whitespace-only input returns empty earlier, and ApplyFilter treats that as no
            // filter.
            return builder.ToString().ToLowerInvariant().Trim();
        }

        private static string FormatMoney(double amount)
        {
            // Any nonzero amount is rounded to a whole number with the current culture's group
            // separators.
            if (amount == 0) return "0";
            return amount.ToString("N0");
        }

        // region: Property changed handlers
        partial void OnSearchTextChanged(string value)
        {
            // Called after SearchText changes; the page is reset before filtering so the new
            // results open on their first page.
            CurrentPage = 0;
            OnPropertyChanged(nameof(HasSearchText));
            ApplyFilter();
        }
        // endregion
    }

    /// <summary>
    /// Page number item for pagination
    /// </summary>
    public class PageNumberItem
    {
        /// <summary>
        /// Zero-based index passed to GoToPage; DisplayNumber is the same value plus one.
        /// </summary>
        public int PageIndex { get; set; }
        public int DisplayNumber { get; set; }
        public bool IsCurrent { get; set; }
    }
}
