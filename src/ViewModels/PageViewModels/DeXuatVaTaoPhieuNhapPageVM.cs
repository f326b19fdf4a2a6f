/*
 * Loads restock suggestions from the inventory service into three tabs, lets the user filter, tick
 * and edit quantities, keep a draft, and submit the ticked items as one enter receipt. LoadAsync
 * fills the full lists, and ApplyFilter copies the matching items of the selected tab into that
 * tab's filtered list for the view. The draft lives in static fields, so every instance of this
 * view model in the process shares it. After a load that returned items, a draft up to 24 hours
 * old is offered back. Creating a receipt clears the draft and hands control to OnReceiptCreated
 * or navigates back.
 */
using Ralvelia.Models.Inventory;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class DeXuatVaTaoPhieuNhapPageVM : ObservableObject
    {
        private readonly IInventoryService _inventoryService;
        private readonly IPageNavigationService _nav;

        // ─── Tab constants ───
        public const int TAB_NL_THO = 0;
        /// <summary>
        /// SelectTab parses view parameters into these values; each maps to one full list and one
        /// filtered list.
        /// </summary>
        public const int TAB_NL_SO_CHE = 1;
        public const int TAB_NL_CHE_BIEN = 2;

        // ─── Tab indices ───
        [ObservableProperty] private int selectedTabIndex = TAB_NL_THO;

        // ─── Tab visibility (bindable) ───
        public bool ShowTabRaw => SelectedTabIndex == TAB_NL_THO;
        /// <summary>
        /// Only one of the three flags is true for indices 0 to 2. Any other index leaves all three
        /// false while the filter falls back to the raw list.
        /// </summary>
        public bool ShowTabConversion => SelectedTabIndex == TAB_NL_SO_CHE;
        public bool ShowTabCook => SelectedTabIndex == TAB_NL_CHE_BIEN;
        /// <summary>
        /// Depends on the selected tab's filtered list, so ApplyFilter raises a change for it every
        /// time that list is rebuilt.
        /// </summary>
        public bool ShowEmpty => !IsLoading && CurrentFilteredList.Count == 0;
        public bool HasNote => !string.IsNullOrWhiteSpace(Note);

        // ─── Data source (full lists) ───
        public ObservableCollection<LowInventorySuggestionDto> RawIngredients { get; } = new();
        public ObservableCollection<LowInventorySuggestionDto> ConversionItems { get; } = new();
        public ObservableCollection<LowInventorySuggestionDto> CookConversions { get; } = new();

        // ─── Filtered lists (bound to ListView) ───
        public ObservableCollection<LowInventorySuggestionDto> FilteredRawIngredients { get; } = new();
        public ObservableCollection<LowInventorySuggestionDto> FilteredConversionItems { get; } = new();
        public ObservableCollection<LowInventorySuggestionDto> FilteredCookConversions { get; } = new();

        /// <summary>
        /// An unknown index resolves to the raw list, matching the source switch in ApplyFilter, so
        /// the source and target lists always belong to the same tab.
        /// </summary>
        private ObservableCollection<LowInventorySuggestionDto> CurrentFilteredList => SelectedTabIndex switch
        {
            TAB_NL_THO => FilteredRawIngredients,
            TAB_NL_SO_CHE => FilteredConversionItems,
            TAB_NL_CHE_BIEN => FilteredCookConversions,
            _ => FilteredRawIngredients
        };

        // ─── Search ───
        [ObservableProperty] private string searchText = "";

        // ─── Note ───
        [ObservableProperty] private string note = "";

        // ─── Loading flag ───
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEmpty))] private bool isLoading;
        [ObservableProperty] private bool isCreatingReceipt;

        // ─── Temp data (static — persist across navigation) ───
        private static List<TempItemData> _tempSavedItems = new();
        /// <summary>
        /// A null save time means the draft has no age; HasTempDataToOffer then offers it whenever
        /// it holds items or a note.
        /// </summary>
        private static string _tempNote = "";
        private static DateTime? _tempSavedAt;

        // ─── Constructor ───
        public DeXuatVaTaoPhieuNhapPageVM(IInventoryService inventoryService, IPageNavigationService nav)
        {
            _inventoryService = inventoryService;
            _nav = nav;
        }

        /// <summary>
        /// Passed straight to the service on the next LoadAsync call, so it must be set before
        /// loading.
        /// </summary>
        public bool OnlyLowQuantity { get; set; } = false;

        /// <summary>
        /// Callback invoked after an enter receipt is successfully created.
        /// Set before navigating to this page.
        /// </summary>
        public Func<Task>? OnReceiptCreated { get; set; }

        // ─── Load from API ───
        public async Task LoadAsync()
        {
            IsLoading = true;
            bool hasData = false;

            try
            {
                // A null result and a thrown exception both end in the same warning, and neither
                // replaces the current lists.
                var result = await _inventoryService.GetSuggestLowInventoryAsync(OnlyLowQuantity);
                if (result != null)
                {
                    // Built before the dispatcher call so that only the collection changes run on
                    // the UI thread.
                    var rawList = BuildItems(result.RawIngredients);
                    var convList = BuildItems(result.ConversionItems);
                    var cookList = BuildItems(result.CookConversions);

                    // UI-thread bound collections: clear/add + ApplyFilter must run here.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        RawIngredients.Clear();
                        foreach (var item in rawList) RawIngredients.Add(item);

                        ConversionItems.Clear();
                        foreach (var item in convList) ConversionItems.Add(item);

                        CookConversions.Clear();
                        foreach (var item in cookList) CookConversions.Add(item);

                        ApplyFilter();
                    });

                    // Decides whether the draft prompt runs. An empty load neither offers nor
                    // discards the draft.
                    hasData = rawList.Count > 0 || convList.Count > 0 || cookList.Count > 0;
                }
                else
                {
                    // The service answers null on any failure.
                    _ = Application.Current.Dispatcher.Invoke(() =>
                        MaterialDialogHelper.ShowWarningAsync("Không thể tải danh sách đề xuất. Vui lòng thử lại.", "Lỗi"));
                }
            }
            catch (Exception)
            {
                _ = Application.Current.Dispatcher.Invoke(() =>
                    MaterialDialogHelper.ShowWarningAsync("Không thể tải danh sách đề xuất. Vui lòng thử lại.", "Lỗi"));
            }
            finally
            {
                // Cleared before the draft prompt, so the list and the empty state are already
                // shown while the dialog is open.
                IsLoading = false;
            }

            // Check temp must happen AFTER data is populated
            if (hasData)
            {
                await CheckAndOfferTempData();
            }
        }

        /// <summary>
        /// Mutates and reuses the service's DTOs rather than copying them. It returns an empty list
        /// for a null source.
        /// </summary>
        private static List<LowInventorySuggestionDto> BuildItems(List<LowInventorySuggestionDto>? source)
        {
            var items = new List<LowInventorySuggestionDto>();
            if (source == null) return items;

            foreach (var item in source)
            {
                //Bỏ qua item skip (SkipStaffRequestEnterInventory = true)
                if (item.Inventory?.SkipStaffRequestEnterInventory == true) continue;

                // Every loaded item starts ticked, so submitting without changes orders every
                // suggestion.
                item.IsSelected = true;
                // The text comes from double.ToString, which uses the current culture. A value of
                // 12.5 may show as "12,5", and the parsing below accepts either separator. A null
                // suggested quantity shows as "0".
                item.ActualQuantityInput = (item.ToRefillQuantityActual ?? 0).ToString() ?? "0";
                items.Add(item);
            }

            return items;
        }

        // ─── Temp data check & restore ───
        /// <summary>
        /// A saved draft is offered again only while it is at most 24 hours old.
        /// </summary>
        public static bool HasTempDataToOffer(DateTime now)
        {
            // Only offer if there's saved data
            if (_tempSavedItems.Count == 0 && string.IsNullOrWhiteSpace(_tempNote))
                return false;

            // Ignore temp data older than 24 hours
            if (_tempSavedAt.HasValue && (now - _tempSavedAt.Value).TotalHours > 24)
                return false; // don't prompt

            // Exactly 24 hours still passes, because only more than 24 is rejected. For example,
            // saved at 08:00 and checked at 09:00 the next day is 25 hours, so it is not offered.
            return true;
        }

        private async Task CheckAndOfferTempData()
        {
            if (!HasTempDataToOffer(DateTime.Now))
                return;

            // Waits 400 ms before showing the prompt.
            await Task.Delay(400);

            bool? apply = null;
            // InvokeAsync yields the dialog's Task. The first await gets that Task and the second
            // waits for the user's answer, so apply is set before it is read.
            await await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                apply = await MaterialDialogHelper.ShowConfirmYesNoAsync(
                    "Bạn đang có 1 Phiếu nhập hàng Lưu tạm. Bạn có muốn tiếp tục chỉnh sửa phiếu đó?",
                    "Áp dụng dữ liệu lưu tạm",
                    "Đồng ý",
                    "Không");
            });

            // A closed dialog returns null and counts as a refusal, so the draft is discarded just
            // as it is for "No".
            if (apply != true)
            {
                // User chose not to apply — discard temp data
                _tempSavedItems.Clear();
                _tempNote = "";
                _tempSavedAt = null;
                return;
            }

            // Apply saved data to current lists
            Application.Current.Dispatcher.Invoke(() =>
            {
                // A blank saved note keeps the current note instead of clearing it.
                if (!string.IsNullOrWhiteSpace(_tempNote))
                {
                    Note = _tempNote;
                }

                // Each saved entry is tried against all three lists, because the draft does not
                // record which tab it came from.
                foreach (var saved in _tempSavedItems)
                {
                    ApplyTempItem(RawIngredients, saved);
                    ApplyTempItem(ConversionItems, saved);
                    ApplyTempItem(CookConversions, saved);
                }

                ApplyFilter();

                MaterialDialogHelper.ShowSuccessToast("Đã áp dụng dữ liệu lưu tạm.", 5000);
            });
        }

        /// <summary>
        /// Only the first item whose inventory Id matches is updated in each list. Saved Ids that
        /// the new load no longer contains are ignored.
        /// </summary>
        private static void ApplyTempItem(ObservableCollection<LowInventorySuggestionDto> list, TempItemData saved)
        {
            // Items with a null Inventory never match, not even entries saved with Id 0.
            var item = list.FirstOrDefault(x => x.Inventory?.Id == saved.InventoryId);
            if (item == null) return;

            item.ActualQuantityInput = saved.ActualQuantityInput;
            item.IsSelected = saved.IsSelected;
        }

        // ─── Filter by tab + search ───
        private void ApplyFilter()
        {
            // Only the selected tab's filtered list is rebuilt. The other tabs are refreshed when
            // they are selected, because the tab change calls this method.
            var source = SelectedTabIndex switch
            {
                TAB_NL_THO => RawIngredients,
                TAB_NL_SO_CHE => ConversionItems,
                TAB_NL_CHE_BIEN => CookConversions,
                _ => RawIngredients
            };

            var filtered = CurrentFilteredList;
            filtered.Clear();

            // Trimmed and lower-cased once so that matching is case-insensitive. For example, "
            // Sữa " becomes "sữa". A whitespace-only query shows every item.
            var query = SearchText?.Trim().ToLowerInvariant() ?? "";

            foreach (var item in source)
            {
                if (!string.IsNullOrEmpty(query))
                {
                    // When a query is set, items with a null inventory or name are left out.
                    if (item.Inventory?.Name?.ToLowerInvariant().Contains(query) != true)
                        continue;
                }

                filtered.Add(item);
            }

            // Raised here because the filtered collection changing does not notify ShowEmpty by
            // itself.
            OnPropertyChanged(nameof(ShowEmpty));
        }

        /// <summary>
        /// Called by the generated setter only when the index actually changes, so selecting the
        /// current tab again does not refilter.
        /// </summary>
        partial void OnSelectedTabIndexChanged(int value)
        {
            OnPropertyChanged(nameof(ShowTabRaw));
            OnPropertyChanged(nameof(ShowTabConversion));
            OnPropertyChanged(nameof(ShowTabCook));
            ApplyFilter();
            OnPropertyChanged(nameof(ShowEmpty));
        }

        partial void OnSearchTextChanged(string value)
        {
            ApplyFilter();
        }

        partial void OnNoteChanged(string value)
        {
            OnPropertyChanged(nameof(HasNote));
        }

        // ─── Commands ───
        [RelayCommand]
        private void SelectTab(string? tabIndex)
        {
            // Non-numeric parameters are ignored. A numeric value outside 0 to 2 is still stored.
            if (int.TryParse(tabIndex, out var index))
                SelectedTabIndex = index;
        }

        [RelayCommand]
        private void SaveTemp()
        {
            // On failure nothing is stored and the earlier draft stays intact.
            if (!SaveTempData())
            {
                MaterialDialogHelper.ShowWarningAsync("Có giá trị số lượng không hợp lệ.", "Lỗi lưu tạm");
                return;
            }

            MaterialDialogHelper.ShowSuccessToast("Lưu tạm thành công!", 5000);
        }

        /// <summary>
        /// Stores the current entries and note as the draft; false, storing nothing, when an entry
        /// is not a number.
        /// </summary>
        public bool SaveTempData()
        {
            // Validate number input before saving
            var allItems = RawIngredients.Concat(ConversionItems).Concat(CookConversions).ToList();
            // Blank quantities are allowed in a draft, unlike CreateEnterReceipt, which requires a
            // valid number for every ticked item.
            if (allItems.Any(item => !string.IsNullOrWhiteSpace(item.ActualQuantityInput) && !IsValidNumber(item.ActualQuantityInput)))
                return false;

            // Save current state to static temp storage
            _tempSavedItems = allItems.Select(x => new TempItemData
            {
                InventoryId = x.Inventory?.Id ?? 0,
                ActualQuantityInput = x.ActualQuantityInput,
                IsSelected = x.IsSelected
            }).ToList();

            // Together with the items above, this replaces the whole draft. A save always stamps
            // the current time, which restarts the 24-hour window.
            _tempNote = Note;
            _tempSavedAt = DateTime.Now;
            return true;
        }

        [RelayCommand]
        private async Task CreateEnterReceipt()
        {
            // Collect selected items from all tabs
            var selectedRaw = RawIngredients.Where(x => x.IsSelected).ToList();
            // This first pass is only for validation. The selection is collected again after the
            // confirmation dialog, since ticks can change while it is open.
            var selectedConversion = ConversionItems.Where(x => x.IsSelected).ToList();
            var selectedCook = CookConversions.Where(x => x.IsSelected).ToList();

            // Includes all three full lists, not the filtered ones, so items hidden by the search
            // or by another tab are submitted too.
            var allSelected = selectedRaw.Concat(selectedConversion).Concat(selectedCook).ToList();
            if (allSelected.Count == 0)
            {
                await MaterialDialogHelper.ShowWarningAsync("Vui lòng chọn ít nhất 1 nguyên vật liệu.", "Chưa chọn NVL");
                return;
            }

            // Validate all selected items have valid quantity
            if (allSelected.Any(item => string.IsNullOrWhiteSpace(item.ActualQuantityInput) || !IsValidNumber(item.ActualQuantityInput)))
            {
                // A validation failure returns before IsCreatingReceipt is set, so no submission
                // happens.
                await MaterialDialogHelper.ShowWarningAsync("Vui lòng nhập số lượng hợp lệ cho tất cả NVL đã chọn.", "Lỗi nhập liệu");
                return;
            }

            // Confirm before creating
            var confirm = await MaterialDialogHelper.ShowConfirmYesNoAsync(
                "Bạn có muốn tạo phiếu nhập hàng này không?",
                "Xác nhận tạo phiếu",
                "Tạo phiếu",
                "Hủy");
            // Both "Cancel" and a closed dialog (null) stop the submission.
            if (confirm != true) return;

            // Raised for the whole service call and lowered in finally, whatever the outcome.
            IsCreatingReceipt = true;
            try
            {
                // Re-collect selection after confirmation
                selectedRaw = RawIngredients.Where(x => x.IsSelected).ToList();
                // These re-collected lists are what the summary sends, so the items submitted are
                // the ones ticked at the moment of confirming.
                selectedConversion = ConversionItems.Where(x => x.IsSelected).ToList();
                selectedCook = CookConversions.Where(x => x.IsSelected).ToList();

                // Apply entered quantities
                foreach (var item in selectedRaw.Concat(selectedConversion).Concat(selectedCook))
                {
                    // Commas become dots before invariant parsing, so "2,5" gives 2.5. A parse
                    // failure stores 0. The value is written back into the loaded DTO itself.
                    item.ToRefillQuantityActual = double.TryParse(item.ActualQuantityInput?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var quantity) ? quantity : 0;
                }

                // Build summary from all repopulated collections
                var summary = new LowInventorySuggestionSummary
                {
                    RawIngredients = selectedRaw,
                    ConversionItems = selectedConversion,
                    CookConversions = selectedCook,
                    Note = Note
                };

                // A false result keeps the draft and the lists so the user can retry, while an
                // exception leads to the catch below.
                if (await _inventoryService.CreateInventoryEnterReceiptAsync(summary))
                {
                    // Clear temp data since receipt was created successfully
                    _tempSavedItems.Clear();
                    _tempNote = "";
                    _tempSavedAt = null;

                    MaterialDialogHelper.ShowSuccessToast("Tạo phiếu nhập hàng thành công!", 5000);

                    // Notify host so it can navigate on.
                    if (OnReceiptCreated != null)
                    {
                        // When a callback is set, it replaces navigating back entirely.
                        await OnReceiptCreated();
                    }
                    else if (_nav.CanGoBack)
                    {
                        // Fallback: navigate back
                        _nav.GoBack(null);
                    }
                }
                else
                {
                    await MaterialDialogHelper.ShowWarningAsync("Tạo phiếu nhập hàng thất bại. Vui lòng thử lại.", "Lỗi");
                }
            }
            catch (Exception)
            {
                await MaterialDialogHelper.ShowWarningAsync("Tạo phiếu nhập hàng thất bại!", "Lỗi");
            }
            finally
            {
                IsCreatingReceipt = false;
            }
        }

        // ─── Helpers ───
        private static bool IsValidNumber(string? value)
        {
            // Blank input is invalid here. SaveTempData skips blank values before calling this,
            // while CreateEnterReceipt rejects them.
            if (string.IsNullOrWhiteSpace(value)) return false;
            // This accepts an optional leading minus, digits, and one dot or comma with optional
            // digits. For example, "-3,5", "7" and "4." pass, while "1.2.3", " 5" (leading space)
            // and "abc" fail. The trimmed checks reject a lone "-", "." or ",", which the pattern
            // alone would allow.
            return System.Text.RegularExpressions.Regex.IsMatch(value, @"^-?[0-9]*([.,][0-9]*)?$")
                   && value.Trim() != "" && value.Trim() != "-" && value.Trim() != "." && value.Trim() != ",";
        }

        // ─── Temp data DTO ───
        private class TempItemData
        {
            /// <summary>
            /// Matched against Inventory.Id on restore. An item without an inventory is saved as 0.
            /// </summary>
            public int InventoryId { get; set; }
            public string ActualQuantityInput { get; set; } = "";
            public bool IsSelected { get; set; }
        }
    }
}
