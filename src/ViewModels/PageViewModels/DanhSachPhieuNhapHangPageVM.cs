/*
 * Backs a paged list of inventory enter receipts filtered by a date range. Date changes, loading
 * and the search command all run the range check, and no fetch starts while an error is flagged.
 * Each fetch sends the current page index and a fixed page size to the inventory service. It then
 * refills the collection on the UI dispatcher and raises change notices for the computed paging
 * and count properties. On a null result or an exception, the page index goes back to the last
 * page that loaded and a warning is shown.
 */
using Ralvelia.Models.Inventory;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.Windows;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class DanhSachPhieuNhapHangPageVM : ObservableObject
    {
        private readonly IInventoryService _inventoryService;
        private readonly IPageNavigationService _nav;
        /// <summary>
        /// Index of the page whose rows are in Receipts, so a failed fetch can restore CurrentPage;
        /// e.g. on page 2, NextPage sets 3, the fetch fails and CurrentPage returns to 2.
        /// </summary>
        private int _loadedPage;

        /// <summary>
        /// Number of rows requested per fetch; TotalPages comes back from the service based on it.
        /// </summary>
        private const int PAGE_SIZE = 15;
        private const int MAX_DATE_RANGE_DAYS = 31; // ← Max 31 days

        // === PROPERTIES ===
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowEmpty))]
        private bool isLoading;

        [ObservableProperty]
        private DateTime startDate = DateTime.Today.AddDays(-7);  // Default: last 7 days

        [ObservableProperty]
        private DateTime endDate = DateTime.Today;

        // === VALIDATION ===
        [ObservableProperty]
        private bool hasDateError;

        [ObservableProperty]
        private string dateErrorMessage = "";

        [ObservableProperty]
        private int currentPage;

        [ObservableProperty]
        private int totalPages = 1;

        [ObservableProperty]
        private int totalElements;

        [ObservableProperty]
        private bool needsRefresh;

        // === COMPUTED ===
        public bool ShowEmpty => !IsLoading && Receipts.Count == 0;
        public bool CanPrevPage => CurrentPage > 0;
        /// <summary>
        /// With TotalPages 3 this is true only on pages 0 and 1.
        /// </summary>
        public bool CanNextPage => CurrentPage < TotalPages - 1;
        /// <summary>
        /// CurrentPage is zero-based, so page 0 of 3 shows as 1/3; the Max guard keeps the
        /// denominator at least 1.
        /// </summary>
        public string PageInfo => $"Trang {CurrentPage + 1}/{Math.Max(TotalPages, 1)}";
        public string TotalInfo => $"Tổng: {TotalElements} phiếu";

        public ObservableCollection<RestoInventoryEnterReceipt> Receipts { get; } = new();

        public DanhSachPhieuNhapHangPageVM(IInventoryService inventoryService, IPageNavigationService nav)
        {
            _inventoryService = inventoryService;
            _nav = nav;
        }

        // === DATE VALIDATION ===
        private void ValidateDateRange()
        {
            // Check: EndDate must be >= StartDate
            if (EndDate < StartDate)
            {
                HasDateError = true;
                DateErrorMessage = "Ngày kết thúc phải sau ngày bắt đầu";
                return;
            }

            // Check: Max 31 days
            var daysDiff = (EndDate - StartDate).TotalDays;
            // Compares the full DateTime values, time of day included; a span of exactly 31 days
            // passes, while 31 days and one hour fails.
            if (daysDiff > MAX_DATE_RANGE_DAYS)
            {
                HasDateError = true;
                DateErrorMessage = $"Khoảng cách không quá {MAX_DATE_RANGE_DAYS} ngày";
                return;
            }

            // Valid
            HasDateError = false;
            DateErrorMessage = "";
        }

        /// <summary>
        /// Revalidating on every change keeps HasDateError current, so a corrected range clears the
        /// message at once.
        /// </summary>
        partial void OnStartDateChanged(DateTime value)
        {
            ValidateDateRange();
        }

        partial void OnEndDateChanged(DateTime value)
        {
            ValidateDateRange();
        }

        // === FETCH DATA ===
        public async Task LoadAsync()
        {
            // Validates again because the default dates are set without going through the change
            // handlers.
            ValidateDateRange();
            if (!HasDateError)
            {
                await FetchDataAsync();
            }
        }

        /// <summary>
        /// Fetches only when NeedsRefresh is true, and clears the flag first so a second return
        /// does not reload again.
        /// </summary>
        public async Task OnNavigatedBack()
        {
            if (NeedsRefresh)
            {
                NeedsRefresh = false;
                await FetchDataAsync();
            }
        }

        public async Task ForceRefreshAsync()
        {
            // Clears any pending refresh flag, since this fetch already brings the list up to
            // date.
            NeedsRefresh = false;
            await FetchDataAsync();
        }

        private async Task FetchDataAsync()
        {
            // Validate before fetching
            if (HasDateError)
            {
                return;
            }

            IsLoading = true;
            try
            {
                // ToDate is the last tick of EndDate's day, so receipts from any time on the end
                // date are included.
                var criteria = new EnterReceiptCriteria
                {
                    FromDate = StartDate.Date,
                    ToDate = EndDate.Date.AddDays(1).AddTicks(-1)
                };

                var result = await _inventoryService.GetEnterReceiptsAsync(criteria, CurrentPage, PAGE_SIZE);

                if (result != null)
                {
                    // Runs the refill on the UI thread, which owns the bound ObservableCollection.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Receipts.Clear();
                        foreach (var item in result.Content)
                            Receipts.Add(item);

                        _loadedPage = CurrentPage;
                        TotalElements = result.TotalElements;
                        // A zero page count is stored as 1, so an empty result shows 1/1 and
                        // CanNextPage stays false.
                        TotalPages = result.TotalPages > 0 ? result.TotalPages : 1;

                        // The computed properties are not generated observables, so the view only
                        // sees their new values through these manual notices.
                        OnPropertyChanged(nameof(ShowEmpty));
                        OnPropertyChanged(nameof(CanPrevPage));
                        OnPropertyChanged(nameof(CanNextPage));
                        OnPropertyChanged(nameof(PageInfo));
                        OnPropertyChanged(nameof(TotalInfo));
                    });
                }
                else
                {
                    // The service answers null on any failure; the page index goes back to the
                    // page still on screen.
                    CurrentPage = _loadedPage;
                    await MaterialDialogHelper.ShowWarningAsync("Không thể tải danh sách phiếu nhập. Vui lòng thử lại.", "Lỗi");
                }
            }
            catch (Exception)
            {
                // Same rollback as for a null result, so the page index matches the rows still
                // shown.
                CurrentPage = _loadedPage;
                await MaterialDialogHelper.ShowWarningAsync("Không thể tải danh sách phiếu nhập. Vui lòng thử lại.", "Lỗi");
            }
            finally
            {
                // Clears the loading flag on success, failure and exception alike, which also
                // updates ShowEmpty.
                IsLoading = false;
            }
        }

        // === COMMANDS ===
        [RelayCommand]
        private async Task Search()
        {
            ValidateDateRange();
            if (HasDateError)
            {
                return;
            }

            // A new range may have fewer pages, so the search starts again from the first page.
            CurrentPage = 0;
            await FetchDataAsync();
        }

        [RelayCommand]
        private async Task PrevPage()
        {
            if (CurrentPage > 0)
            {
                // The index is moved before the fetch because FetchDataAsync reads CurrentPage; a
                // failure undoes the move.
                CurrentPage--;
                await FetchDataAsync();
            }
        }

        [RelayCommand]
        private async Task NextPage()
        {
            if (CurrentPage < TotalPages - 1)
            {
                CurrentPage++;
                await FetchDataAsync();
            }
        }

        [RelayCommand]
        private void GoToDetail(RestoInventoryEnterReceipt receipt)
        {
            // The detail page is resolved from the app's service provider; when the provider is
            // null, nothing happens.
            var page = App.ServiceProvider?.GetRequiredService<ChiTietPhieuNhapHangPage>();
            if (page != null)
            {
                // Hands this list view model to the detail page along with the receipt and the
                // navigation service.
                page.Initialize(_nav, receipt, this);
                _nav.NavigateTo(page);
            }
        }

        // === HELPERS ===
        public static string GetStatusText(RestoInventoryEnterReceiptStatus status) => status switch
        {
            RestoInventoryEnterReceiptStatus.CREATED => "Mới tạo",
            RestoInventoryEnterReceiptStatus.APPROVED => "Đã duyệt",
            RestoInventoryEnterReceiptStatus.REJECTED => "Đã từ chối",
            RestoInventoryEnterReceiptStatus.COMPLETED => "Hoàn thành",
            _ => ""
        };

        /// <summary>
        /// A status outside the four listed gets grey here and empty text from GetStatusText.
        /// </summary>
        public static string GetStatusColor(RestoInventoryEnterReceiptStatus status) => status switch
        {
            RestoInventoryEnterReceiptStatus.CREATED => "#219af7",
            RestoInventoryEnterReceiptStatus.APPROVED => "#f59e0b",
            RestoInventoryEnterReceiptStatus.REJECTED => "#df2c20",
            RestoInventoryEnterReceiptStatus.COMPLETED => "#3c903f",
            _ => "#888"
        };
    }
}
