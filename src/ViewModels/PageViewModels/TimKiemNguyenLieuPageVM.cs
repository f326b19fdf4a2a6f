/*
 * Searches inventory by keyword through the inventory service and pages the full result on the
 * client, 20 rows per page. Search replaces the stored rows, resets to the first page and calls
 * UpdatePagination. That method computes TotalPages and hands off to UpdatePageItems, which slices
 * the current page, rebuilds the page-number strip and raises notifications for the computed
 * properties. The navigation commands only move CurrentPage and then re-slice. Plain getters such
 * as CanSearch and PageInfo get no generated notifications, so every state change raises them by
 * hand.
 */
using Ralvelia.Models.Inventory;
using Ralvelia.Navigation;
using Ralvelia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class TimKiemNguyenLieuPageVM : ObservableObject
    {
        private readonly IInventoryService _inventoryService;
        private readonly IPageNavigationService _navPageService;
        /// <summary>
        /// Rows per page; both the TotalPages ceiling and the skip offset in UpdatePageItems depend
        /// on it.
        /// </summary>
        private const int PageSize = 20;

        /// <summary>
        /// Full result of the last search. Pages are slices of this list, and it is replaced rather
        /// than mutated.
        /// </summary>
        private List<InventorySearchRow> _allRows = new();

        [ObservableProperty] private bool isLoading;
        [ObservableProperty]
        private string keyword = string.Empty;

        /// <summary>
        /// CurrentPage is zero-based and shown one-based, so index 0 of 3 pages reads as page 1 of
        /// 3.
        /// </summary>
        public string PageInfo => $"Trang {CurrentPage + 1}/{TotalPages}";
        public bool HasKeyword => !string.IsNullOrWhiteSpace(Keyword);
        [ObservableProperty] private bool hasSearched;
        [ObservableProperty] private bool hasData;
        [ObservableProperty] private bool showError;
        public bool CanSearch => HasKeyword && !IsLoading;
        [ObservableProperty] private int currentPage;
        [ObservableProperty] private int totalPages = 1;
        [ObservableProperty] private ObservableCollection<InventorySearchRow> pageItems = new();
        [ObservableProperty] private ObservableCollection<PageNumberItem> pageNumbers = new();

        public TimKiemNguyenLieuPageVM(IInventoryService inventoryService, IPageNavigationService navPageService)
        {
            _inventoryService = inventoryService;
            _navPageService = navPageService;
        }

        /// <summary>
        /// Generated hook that runs after Keyword changes; it raises the two flags that are derived
        /// from the keyword.
        /// </summary>
        partial void OnKeywordChanged(string value)
        {
            OnPropertyChanged(nameof(HasKeyword));
            OnPropertyChanged(nameof(CanSearch));
        }

        [RelayCommand]
        private async Task Search()
        {
            // A whitespace-only keyword returns before any state changes; the trimmed text is what
            // gets sent to the service.
            var kw = Keyword.Trim();
            if (string.IsNullOrEmpty(kw)) return;

            IsLoading = true;
            ShowError = false;
            // IsLoading does not notify CanSearch by itself, so it is raised here to disable
            // searching while the request runs.
            OnPropertyChanged(nameof(CanSearch));
            try
            {
                var data = await _inventoryService.SearchInventoryAsync(kw);
                // A null result is treated as a failure and shows the error state, not the
                // empty-result message.
                if (data != null)
                {
                    _allRows = data;
                    HasSearched = true;
                    HasData = _allRows.Count > 0;
                    // Resetting to page 0 before UpdatePagination makes every new result open on
                    // its first page.
                    CurrentPage = 0;
                    UpdatePagination();
                }
                else
                {
                    _allRows = new List<InventorySearchRow>();
                    HasSearched = true;
                    HasData = false;
                    ShowError = true;
                    PageItems.Clear();
                }
            }
            catch (Exception)
            {
                // Any exception from the service ends in the same error state, and the exception
                // is discarded.
                _allRows = new List<InventorySearchRow>();
                HasSearched = true;
                HasData = false;
                ShowError = true;
            }
            finally
            {
                // The finally block clears the loading flag and re-enables search after both
                // success and failure.
                IsLoading = false;
                OnPropertyChanged(nameof(CanSearch));
            }
        }

        [RelayCommand]
        private void ClearKeyword()
        {
            // Returns the page to its pre-search state. EmptyMessage is raised because HasSearched
            // going false switches it back to the prompt.
            Keyword = string.Empty;
            _allRows = new List<InventorySearchRow>();
            HasSearched = false;
            HasData = false;
            ShowError = false;
            PageItems.Clear();
            PageNumbers.Clear();
            OnPropertyChanged(nameof(EmptyMessage));
        }

        [RelayCommand]
        private void OpenDetail(InventorySearchRow? row)
        {
            // Only absolute http or https URLs are opened; rows without a URL, relative paths and
            // other schemes are ignored silently.
            if (row == null || string.IsNullOrEmpty(row.DetailUrl)) return;
            if (!Uri.TryCreate(row.DetailUrl, UriKind.Absolute, out var detailUri)
                || (detailUri.Scheme != Uri.UriSchemeHttp && detailUri.Scheme != Uri.UriSchemeHttps))
            {
                return;
            }
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler.
                // Any failure to launch is swallowed.
                Process.Start(new ProcessStartInfo
                {
                    FileName = detailUri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                // Ignore navigation errors
            }
        }

        [RelayCommand]
        private void GoFirstPage()
        {
            // Each navigation command skips a no-op move, then changes CurrentPage and re-slices
            // the rows.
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
            // pageIndex is the zero-based PageIndex of a strip item; values out of range or equal
            // to the current page are ignored.
            if (pageIndex >= 0 && pageIndex < TotalPages && pageIndex != CurrentPage)
            {
                CurrentPage = pageIndex;
                UpdatePageItems();
            }
        }

        private void UpdatePagination()
        {
            // Uses ceiling division: 45 rows give 2.25, which rounds up to 3 pages. With 0 rows
            // the floor of 1 avoids "page 1 of 0".
            TotalPages = Math.Max(1, (int)Math.Ceiling((double)_allRows.Count / PageSize));
            // Clamps a page left past the end when the row count shrinks.
            if (CurrentPage >= TotalPages)
            {
                CurrentPage = TotalPages - 1;
            }
            UpdatePageItems();
        }

        private void UpdatePageItems()
        {
            // For example, page index 2 skips 40 rows and takes up to 20; the last page may be
            // shorter.
            var skip = CurrentPage * PageSize;
            var items = _allRows.Skip(skip).Take(PageSize).ToList();
            
            // Update observable collection
            PageItems = new ObservableCollection<InventorySearchRow>(items);
            
            // Rebuild page numbers
            RebuildPageNumbers();
            
            // Notify UI of changes
            OnPropertyChanged(nameof(PageInfo));
            // These are plain getters, so the UI only learns of their new values through these
            // calls.
            OnPropertyChanged(nameof(CanGoPrevious));
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(EmptyMessage));
        }

        private void RebuildPageNumbers()
        {
            var numbers = new ObservableCollection<PageNumberItem>();
            
            // With one page or none, the strip is left empty.
            if (TotalPages <= 1)
            {
                PageNumbers = numbers;
                return;
            }

            // Calculate range of pages to display (max 5 pages)
            var startPage = Math.Max(0, CurrentPage - 2);
            // The window holds up to five pages around the current one. With 10 pages and current
            // index 8, it starts at 6 and ends at min(9, 10) = 9.
            var endPage = Math.Min(TotalPages - 1, startPage + 4);
            
            // Adjust start if we're near the end
            if (endPage - startPage < 4)
            {
                // Near the end, the window shifts back to keep five entries; in the example above
                // it starts at 5 and shows pages 6 to 10.
                startPage = Math.Max(0, endPage - 4);
            }

            for (int i = startPage; i <= endPage; i++)
            {
                numbers.Add(new PageNumberItem
                {
                    PageIndex = i,
                    DisplayNumber = i + 1,
                    IsCurrent = i == CurrentPage
                });
            }

            // A new collection is assigned instead of mutating the old one, so the generated
            // setter notifies the UI.
            PageNumbers = numbers;
        }

        public bool CanGoPrevious => CurrentPage > 0;
        public bool CanGoNext => CurrentPage < TotalPages - 1;

        /// <summary>
        /// Shows the prompt until the first search, then the no-results text.
        /// </summary>
        public string EmptyMessage => !HasSearched ? "Nhập từ khóa rồi bấm Tìm kiếm" : "Không tìm thấy nguyên liệu phù hợp";
    }
}
