/*
 * Loads the loyalty-point exchange programs from ICrmManagementService the first time the page is
 * navigated to, sorts them by SortIndex and wraps each one in a row VM. Count texts and
 * frame-state properties (list, loading, empty, error) are computed, so they are re-raised by hand
 * whenever IsLoading or ErrorMessage changes. Create and edit open a new DoiDiemFormVM held in
 * Editor, and the internal CloseEditor and OnEditorSaved hooks close it. Toggling availability
 * flips the row first and reverts it if the service fails. The dish menu for the gift picker is
 * loaded lazily through EnsureMenu.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Linq;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.Views.Components.Crm;

namespace Ralvelia.ViewModels.PageViewModels.Crm
{
    /// <summary>
    /// VM cho page Chương trình đổi điểm (/crm/chuong-trinh-doi-diem): danh sách ưu đãi đổi
    /// điểm tích lũy, bật/tắt hiển thị, tạo & sửa trong flyout. Mở là tải ngay.
    /// </summary>
    public partial class CrmChuongTrinhDoiDiemPageVM : ObservableObject
    {
        private readonly ICrmManagementService _crmService;
        /// <summary>
        /// Set on the first OnNavigatedTo so that later navigations keep the list already loaded
        /// instead of fetching it again.
        /// </summary>
        private bool _started;

        public ObservableCollection<CrmExchangeProgramRowVM> Programs { get; } = new();

        /// <summary>
        /// Starts true so the frame shows the Loading state before the first fetch completes.
        /// </summary>
        [ObservableProperty] private bool isLoading = true;
        [ObservableProperty] private string? errorMessage;
        [ObservableProperty] private bool showNote;
        /// <summary>Flyout tạo/sửa chương trình; null = đóng.</summary>
        [ObservableProperty] private DoiDiemFormVM? editor;

        /// <summary>Cây món (danh mục ▸ món) cho bộ chọn món tặng — tải lazy khi mở flyout.</summary>
        [ObservableProperty] private List<RestoCategoryDishes>? menu;
        [ObservableProperty] private bool menuLoading;
        [ObservableProperty] private string? menuError;

        /// <summary>
        /// Computed properties raise no change notification of their own, so RaiseCounts must run
        /// after any change to Programs or to a row's IsAvailable.
        /// </summary>
        public string ActiveCountText => IsLoading ? "…"
            : CrmFormat.FormatNumber(Programs.Count(p => p.IsAvailable));

        public string TotalCountText => " / " + (IsLoading
            ? "…" : CrmFormat.FormatNumber(Programs.Count));

        // ─── Trạng thái khung (tải / rỗng / lỗi) — web chỉ hiển thị khi KHÔNG có danh sách ───
        public bool ShowList => !IsLoading && ErrorMessage == null && Programs.Count > 0;

        /// <summary>
        /// The state frame and the list are mutually exclusive: the frame shows while loading, on
        /// error, or when there are zero programs.
        /// </summary>
        public bool ShowState => !ShowList;

        /// <summary>
        /// Loading takes priority over everything else. Once loading ends, a null ErrorMessage can
        /// only mean an empty list, because this is read only when ShowList is false.
        /// </summary>
        public CrmStateKind StateKind => IsLoading ? CrmStateKind.Loading
            : ErrorMessage == null ? CrmStateKind.Empty : CrmStateKind.Error;

        public string StateTitle => ErrorMessage == null
            ? "Chưa có chương trình đổi điểm" : "Chưa tải được dữ liệu";

        public string StateMessage => ErrorMessage
            ?? "Tạo ưu đãi để khách dùng điểm tích lũy đổi lấy giảm giá hoặc món tặng.";

        public string StateActionText => ErrorMessage == null ? "Tạo chương trình" : "Thử lại";

        public bool IsEditorOpen => Editor != null;

        public CrmChuongTrinhDoiDiemPageVM(ICrmManagementService crmService)
        {
            _crmService = crmService;
        }

        public void OnNavigatedTo()
        {
            if (_started) return;
            _started = true;
            // The fetch is started without awaiting it, so navigation returns at once.
            FetchProgramsAsync();
        }

        // ═══════ Commands ═══════

        [RelayCommand] private void ToggleNote() => ShowNote = !ShowNote;

        [RelayCommand]
        private void Refresh()
        {
            // Switches the frame to Loading. The old Programs stay in memory until the fetch
            // succeeds.
            IsLoading = true;
            FetchProgramsAsync();
        }

        /// <summary>Nút hành động của trạng thái khung (Tạo chương trình / Thử lại).</summary>
        [RelayCommand]
        private void StateAction()
        {
            // The same button means retry when an error is showing and create otherwise, matching
            // StateActionText.
            if (ErrorMessage != null)
            {
                Refresh();
                return;
            }
            OpenEditor(null);
        }

        [RelayCommand] private void Create() => OpenEditor(null);

        [RelayCommand]
        private void Edit(CrmExchangeProgramRowVM? row)
        {
            if (row != null) OpenEditor(row.Program);
        }

        private void OpenEditor(CrmLoyaltyPointExchangeDishDto? program)
        {
            // A fresh form is built on every open. Assigning it triggers OnEditorChanged, which
            // detaches any previous form.
            Editor = new DoiDiemFormVM(_crmService, this, program);
        }

        /// <summary>Đóng flyout.</summary>
        internal void CloseEditor() => Editor = null;

        internal void OnEditorSaved(string message)
        {
            // Closing the editor first detaches the form. The reload that follows does not set
            // IsLoading, so the list stays visible while it refreshes.
            Editor = null;
            MaterialDialogHelper.ShowSuccessToast(message, 3000);
            FetchProgramsAsync();
        }

        /// <summary>Bật/tắt hiển thị ngoài app: optimistic rồi revert nếu lỗi (parity web).</summary>
        [RelayCommand]
        private async Task ToggleAvailable(CrmExchangeProgramRowVM? row)
        {
            // Ignores a null row, a program without an id, or a toggle already in flight, so a
            // double click sends only one request.
            if (row?.Program.Id is not long id || row.IsToggling) return;

            bool available = !row.IsAvailable;
            row.IsToggling = true;
            // Optimistic update: the row flips before the request, and RaiseCounts updates the
            // active count straight away.
            row.IsAvailable = available;
            RaiseCounts();

            try
            {
                var res = await _crmService.MarkExchangeProgramAvailableAsync(id, available);
                if (res.Success)
                {
                    // The DTO is written only on success, so row.Program keeps the last value the
                    // server confirmed.
                    row.Program.Available = available;
                    MaterialDialogHelper.ShowSuccessToast(available
                        ? "Đã bật chương trình" : "Đã tạm ngưng chương trình", 3000);
                    return;
                }
                // Revert the row to its previous state and recompute the counts.
                row.IsAvailable = !available;
                RaiseCounts();
                await MaterialDialogHelper.ShowErrorAsync(
                    res.Error ?? "Chưa cập nhật được trạng thái", "Lỗi");
            }
            finally
            {
                // Runs even when the service call or the error dialog throws, so the row never
                // stays locked.
                row.IsToggling = false;
            }
        }

        // ═══════ Tải dữ liệu ═══════

        /// <summary>Tải cây món phục vụ bộ chọn món tặng — lazy, gọi 1 lần khi cần.</summary>
        internal void EnsureMenu(bool force = false)
        {
            // Skips the load while one is running, and also once the menu has loaded or failed.
            // Passing force retries after a failure or reloads.
            if (MenuLoading || (!force && (Menu != null || MenuError != null))) return;
            _ = LoadMenuAsync();
        }

        private async Task LoadMenuAsync()
        {
            MenuLoading = true;
            MenuError = null;
            var res = await _crmService.GetMenuAsync();
            if (res.Success)
                Menu = res.Data ?? new List<RestoCategoryDishes>();
            else
                MenuError = res.Error;
            MenuLoading = false;
        }

        private async Task FetchProgramsAsync()
        {
            // Clearing the error before the await raises the view state through
            // OnErrorMessageChanged.
            ErrorMessage = null;
            var res = await _crmService.GetExchangeProgramsAsync();

            if (res.Success)
            {
                var list = res.Data ?? new List<CrmLoyaltyPointExchangeDishDto>();
                // Only replaced on success. On failure the old rows stay, but ShowList is false
                // while ErrorMessage is set.
                Programs.Clear();
                // Thứ tự hiển thị theo sortIndex backend trả.
                foreach (var p in list.OrderBy(p => p.SortIndex))
                    Programs.Add(new CrmExchangeProgramRowVM(p));
            }
            else
            {
                ErrorMessage = res.Error;
            }

            IsLoading = false;
            // If IsLoading was already false, as on a reload after a save, OnIsLoadingChanged does
            // not fire, so the state is raised explicitly here.
            RaiseViewState();
        }

        private void RaiseCounts()
        {
            OnPropertyChanged(nameof(ActiveCountText));
            OnPropertyChanged(nameof(TotalCountText));
        }

        private void RaiseViewState()
        {
            RaiseCounts();
            OnPropertyChanged(nameof(ShowList));
            OnPropertyChanged(nameof(ShowState));
            OnPropertyChanged(nameof(StateKind));
            OnPropertyChanged(nameof(StateTitle));
            OnPropertyChanged(nameof(StateMessage));
            OnPropertyChanged(nameof(StateActionText));
        }

        partial void OnIsLoadingChanged(bool value) => RaiseViewState();

        partial void OnErrorMessageChanged(string? value) => RaiseViewState();

        partial void OnEditorChanged(DoiDiemFormVM? oldValue, DoiDiemFormVM? newValue)
        {
            // Detaches the old form whenever the editor is replaced or closed with null.
            oldValue?.Detach();
            OnPropertyChanged(nameof(IsEditorOpen));
        }
    }
}
