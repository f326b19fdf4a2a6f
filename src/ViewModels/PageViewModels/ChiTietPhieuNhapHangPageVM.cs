/*
 * Backs the detail page for one inventory entry receipt, where actual quantities are edited per
 * tab and the receipt's status is changed. SetData must run first: it stores the receipt and the
 * list-page view model and splits the receipt's items into three tab collections of
 * EditableReceiptItem. Approve, Reject and Complete all go through UpdateStatusAsync. It writes
 * the edited quantities back into the receipt's items and sends a fresh receipt object to the
 * inventory service. On success it updates the local status, refreshes the parent list, lowers a
 * shared counter and navigates back. Status-dependent properties are computed, so they are raised
 * by hand through RefreshStatusProperties.
 */
using Ralvelia.Models.Inventory;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class ChiTietPhieuNhapHangPageVM : ObservableObject
    {
        private readonly IInventoryService _inventoryService;
        private readonly IPageNavigationService _nav;
        /// <summary>
        /// Set in SetData and may be null; it is used only after a successful status update.
        /// </summary>
        private DanhSachPhieuNhapHangPageVM _parentVM;

        /// <summary>
        /// Values for SelectedTabIndex; SelectTab parses its string command parameter into one of
        /// these, so "2" shows the cook tab and a non-numeric string leaves the tab unchanged.
        /// </summary>
        public const int TAB_NL_THO = 0;
        public const int TAB_NL_SO_CHE = 1;
        public const int TAB_NL_CHE_BIEN = 2;

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private RestoInventoryEnterReceipt receipt;

        [ObservableProperty]
        private int selectedTabIndex;

        [ObservableProperty]
        private bool showNoteEditor;

        [ObservableProperty]
        private bool isUpdateFailed;

        public bool ShowTabRaw => SelectedTabIndex == TAB_NL_THO;
        public bool ShowTabConversion => SelectedTabIndex == TAB_NL_SO_CHE;
        public bool ShowTabCook => SelectedTabIndex == TAB_NL_CHE_BIEN;

        [ObservableProperty]
        private string note = "";

        [ObservableProperty]
        private string tempNote = "";

        public ObservableCollection<EditableReceiptItem> RawItems { get; } = new();
        public ObservableCollection<EditableReceiptItem> ConversionItems { get; } = new();
        public ObservableCollection<EditableReceiptItem> CookItems { get; } = new();

        /// <summary>
        /// Any index other than the three tab constants counts as empty.
        /// </summary>
        public bool CurrentTabEmpty =>
            SelectedTabIndex switch
            {
                TAB_NL_THO => RawItems.Count == 0,
                TAB_NL_SO_CHE => ConversionItems.Count == 0,
                TAB_NL_CHE_BIEN => CookItems.Count == 0,
                _ => true
            };

        /// <summary>
        /// True for any status other than REJECTED and COMPLETED, and false while no receipt is
        /// set.
        /// </summary>
        public bool IsEditable => Receipt != null && Receipt.EnterReceiptStatus != RestoInventoryEnterReceiptStatus.REJECTED && Receipt.EnterReceiptStatus != RestoInventoryEnterReceiptStatus.COMPLETED;

        /// <summary>
        /// With a null Receipt each comparison is against null and is false, so no action button
        /// shows before SetData.
        /// </summary>
        public bool ShowApproveButton => Receipt?.EnterReceiptStatus == RestoInventoryEnterReceiptStatus.CREATED || Receipt?.EnterReceiptStatus == RestoInventoryEnterReceiptStatus.REJECTED;
        public bool ShowRejectButton => Receipt?.EnterReceiptStatus == RestoInventoryEnterReceiptStatus.CREATED || Receipt?.EnterReceiptStatus == RestoInventoryEnterReceiptStatus.APPROVED;
        public bool ShowCompleteButton => Receipt?.EnterReceiptStatus == RestoInventoryEnterReceiptStatus.APPROVED;
        public bool ShowCompletedBadge => Receipt?.EnterReceiptStatus == RestoInventoryEnterReceiptStatus.COMPLETED;

        public string StatusText => Receipt == null ? "" : DanhSachPhieuNhapHangPageVM.GetStatusText(Receipt.EnterReceiptStatus);

        public string StatusColor => Receipt == null ? "#888" : DanhSachPhieuNhapHangPageVM.GetStatusColor(Receipt.EnterReceiptStatus);

        /// <summary>
        /// EnterDate is nullable; when present it is shown in local time, day first, with a 24-hour
        /// clock.
        /// </summary>
        public string EnterDateDisplay => Receipt?.EnterDate?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "";

        public string ReceiptIdDisplay => Receipt == null ? "" : $"Phiếu #{Receipt.Id}";

        public ChiTietPhieuNhapHangPageVM(IInventoryService inventoryService, IPageNavigationService nav)
        {
            _inventoryService = inventoryService;
            _nav = nav;
        }

        /// <summary>
        /// Each item goes into the first list whose flag is set, checked in the order raw,
        /// conversion, cook. An item with none of these flags appears in no tab but is still sent
        /// on update, because UpdateStatusAsync walks Receipt.ReceiptItems.
        /// </summary>
        public void SetData(RestoInventoryEnterReceipt receipt, DanhSachPhieuNhapHangPageVM parentVM)
        {
            _parentVM = parentVM;
            Receipt = receipt;
            Note = receipt.Note ?? "";

            RawItems.Clear();
            ConversionItems.Clear();
            CookItems.Clear();

            foreach (var item in receipt.ReceiptItems)
            {
                var editable = new EditableReceiptItem(item);
                if (item.IsRawIngredient)
                    RawItems.Add(editable);
                else if (item.IsConversion)
                    ConversionItems.Add(editable);
                else if (item.IsCookConversion)
                    CookItems.Add(editable);
            }

            // The generated Receipt setter raises only Receipt, so the computed status and display
            // properties are raised here.
            RefreshStatusProperties();
        }

        private void RefreshStatusProperties()
        {
            OnPropertyChanged(nameof(IsEditable));
            OnPropertyChanged(nameof(ShowApproveButton));
            OnPropertyChanged(nameof(ShowRejectButton));
            OnPropertyChanged(nameof(ShowCompleteButton));
            OnPropertyChanged(nameof(ShowCompletedBadge));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(StatusColor));
            OnPropertyChanged(nameof(EnterDateDisplay));
            OnPropertyChanged(nameof(ReceiptIdDisplay));
        }

        /// <summary>
        /// Generated hook that runs after SelectedTabIndex changes, so the three tab flags and the
        /// empty state follow the selection.
        /// </summary>
        partial void OnSelectedTabIndexChanged(int value)
        {
            OnPropertyChanged(nameof(ShowTabRaw));
            OnPropertyChanged(nameof(ShowTabConversion));
            OnPropertyChanged(nameof(ShowTabCook));
            OnPropertyChanged(nameof(CurrentTabEmpty));
        }

        [RelayCommand]
        private void SelectTab(string tabIndex)
        {
            if (int.TryParse(tabIndex, out var index))
                SelectedTabIndex = index;
        }

        [RelayCommand]
        private void OpenNoteEditor()
        {
            // The editor works on a draft, so cancelling leaves Note unchanged.
            TempNote = Note;
            ShowNoteEditor = true;
        }

        [RelayCommand]
        private void SaveNote()
        {
            // Note is kept only in this view model until the next status update sends it.
            Note = TempNote;
            ShowNoteEditor = false;
        }

        [RelayCommand]
        private void CancelNoteEditor()
        {
            ShowNoteEditor = false;
        }

        [RelayCommand]
        private async Task Approve()
        {
            await UpdateStatusAsync(RestoInventoryEnterReceiptStatus.APPROVED);
        }

        [RelayCommand]
        private async Task Reject()
        {
            await UpdateStatusAsync(RestoInventoryEnterReceiptStatus.REJECTED);
        }

        [RelayCommand]
        private async Task Complete()
        {
            await UpdateStatusAsync(RestoInventoryEnterReceiptStatus.COMPLETED);
        }

        /// <summary>
        /// Returns quietly when no receipt is set. Service failures and exceptions both set
        /// IsUpdateFailed and show a warning, and IsLoading is cleared on every path by the outer
        /// finally.
        /// </summary>
        private async Task UpdateStatusAsync(RestoInventoryEnterReceiptStatus newStatus)
        {
            if (Receipt == null) return;
            IsLoading = true;
            IsUpdateFailed = false;

            try
            {
                try
                {
                    // Edited quantities are matched to receipt items by InventoryId, and the first
                    // match wins. If two items share InventoryId 5, both get the quantity of the
                    // first editable with that id.
                    var allEditable = RawItems.Concat(ConversionItems).Concat(CookItems).ToList();

                    // The assignment changes the existing item objects of Receipt.ReceiptItems in
                    // place before the service is called, whatever the call returns.
                    var updatedItems = Receipt.ReceiptItems.Select(item =>
                    {
                        var editable = allEditable.FirstOrDefault(e => e.InventoryId == item.InventoryId);
                        if (editable != null)
                        {
                            item.ActualQuantity = editable.ActualQuantity;
                        }
                        return item;
                    }).ToList();

                    // A new object carries newStatus, while Receipt keeps its old status until the
                    // service reports success, so the buttons stay as they were on failure.
                    var updated = new RestoInventoryEnterReceipt
                    {
                        Id = Receipt.Id,
                        EnterReceiptStatus = newStatus,
                        EnterDate = Receipt.EnterDate,
                        CompleteEnterInventory = Receipt.CompleteEnterInventory,
                        Note = Note,
                        ReceiptItems = updatedItems
                    };

                    var success = await _inventoryService.UpdateEnterReceiptAsync(updated);
                    if (!success)
                    {
                        IsUpdateFailed = true;
                        await MaterialDialogHelper.ShowWarningAsync("Cập nhật trạng thái thất bại, vui lòng thử lại.", "Lỗi");
                        return;
                    }

                    Receipt.EnterReceiptStatus = newStatus;
                    Receipt.Note = Note;
                    OnPropertyChanged(nameof(Receipt));
                    RefreshStatusProperties();

                    if (_parentVM != null)
                    {
                        _parentVM.NeedsRefresh = true;
                        // The refresh is started without awaiting it, so navigation below does not
                        // wait for the list to reload.
                        _ = _parentVM.ForceRefreshAsync();
                    }

                    // The three commands pass only APPROVED, REJECTED or COMPLETED, so this branch
                    // runs on every successful update. It lowers the counter by one but never
                    // below zero.
                    if (newStatus != RestoInventoryEnterReceiptStatus.CREATED)
                    {
                        var count = Ralvelia.State.CountOrderState.Instance.PhieuNhapHangMoiCount;
                        if (count > 0)
                            Ralvelia.State.CountOrderState.Instance.PhieuNhapHangMoiCount = count - 1;
                    }

                    MaterialDialogHelper.ShowSuccessToast("Cập nhật trạng thái thành công", 5000);
                    _nav.GoBack(null);
                }
                catch (Exception)
                {
                    IsUpdateFailed = true;
                    await MaterialDialogHelper.ShowWarningAsync("Cập nhật trạng thái thất bại, vui lòng thử lại.", "Lỗi");
                }
            }
            finally
            {
                IsLoading = false;
            }
        }
    }

    public partial class EditableReceiptItem : ObservableObject
    {
        /// <summary>
        /// Wraps one receipt item for display and editing; only ActualQuantity can change, and
        /// every other value is copied once in the constructor.
        /// </summary>
        public int Id { get; }
        public int InventoryId { get; }
        public string InventoryName { get; }
        public double RequestingQuantity { get; }

        [ObservableProperty]
        private double actualQuantity;

        public string Unit { get; }
        public bool IsRawIngredient { get; }
        public bool IsConversion { get; }
        public bool IsCookConversion { get; }

        /// <summary>
        /// With a requested 10 and an actual 8.5, Difference is -1.5, shown as "-1.50" in the red
        /// color. An actual of exactly 10 shows "+0.00" in green, because zero takes the plus
        /// branch.
        /// </summary>
        public double Difference => ActualQuantity - RequestingQuantity;
        public string DifferenceDisplay => Difference >= 0 ? $"+{Difference:N2}" : $"{Difference:N2}";
        public string DifferenceColor => Difference >= 0 ? "#3c903f" : "#df2c20";

        public EditableReceiptItem(RestoInventoryEnterReceiptItem source)
        {
            Id = source.Id;
            InventoryId = source.InventoryId;
            InventoryName = source.InventoryName;
            RequestingQuantity = source.RequestingQuantity;
            ActualQuantity = source.ActualQuantity;
            Unit = source.Unit;
            IsRawIngredient = source.IsRawIngredient;
            IsConversion = source.IsConversion;
            IsCookConversion = source.IsCookConversion;
        }

        /// <summary>
        /// Generated hook after ActualQuantity changes, so the three derived difference properties
        /// update as the user edits.
        /// </summary>
        partial void OnActualQuantityChanged(double value)
        {
            OnPropertyChanged(nameof(Difference));
            OnPropertyChanged(nameof(DifferenceDisplay));
            OnPropertyChanged(nameof(DifferenceColor));
        }
    }
}
