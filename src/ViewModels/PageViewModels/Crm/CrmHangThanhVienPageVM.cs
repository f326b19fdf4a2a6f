using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.Views.Pages.Crm;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace Ralvelia.ViewModels.PageViewModels.Crm
{
    /// <summary>
    /// Trang cấu hình hạng thành viên (quy đổi điểm + các hạng).
    /// </summary>
    public partial class CrmHangThanhVienPageVM : ObservableObject
    {
        /// <summary>
        /// Chip "Tất cả nguồn đơn" — được chọn khi danh sách nguồn đơn rỗng.
        /// </summary>
        private const string AllSourcesId = "ALL";

        private readonly ICrmManagementService _crmService;
        private readonly IPageNavigationService _nav;

        private bool _started;

        [ObservableProperty]
        private bool isLoading = true;

        [ObservableProperty]
        private string? loadError;

        [ObservableProperty]
        private bool isSaving;

        /// <summary>Đã bấm lưu ít nhất một lần — chỉ từ đó trở đi mới đánh dấu ô lỗi.</summary>
        [ObservableProperty]
        private bool submitted;

        [ObservableProperty]
        private bool dirty;

        public ObservableCollection<CrmTierRowVM> Tiers { get; } = new();
        public ObservableCollection<CrmSelectableChip> SourceChips { get; } = new();

        public CrmHangThanhVienPageVM(ICrmManagementService crmService, IPageNavigationService nav)
        {
            _crmService = crmService;
            _nav = nav;

            // Every tier except the last passes on the next tier's color; the last tier gets null.
            for (var i = 0; i < CrmFormat.MemberTiers.Count; i++)
            {
                var isLast = i == CrmFormat.MemberTiers.Count - 1;
                Tiers.Add(new CrmTierRowVM(
                    this,
                    CrmFormat.MemberTiers[i],
                    isLast,
                    isLast ? null : CrmFormat.MemberTiers[i + 1].Color));
            }

            SourceChips.Add(new CrmSelectableChip(AllSourcesId, "Tất cả nguồn đơn", "#394ACB"));
            foreach (var src in CrmFormat.LoyaltySourceOrder)
            {
                var info = CrmFormat.OrderSources[src];
                SourceChips.Add(new CrmSelectableChip(src, info.Label, info.Color));
            }
        }

        internal CrmLoyaltyPointConfiguration Form { get; private set; } = new();

        /// <summary>Hiện form nhập chỉ khi đã tải xong và không lỗi.</summary>
        public bool ShowForm => !IsLoading && LoadError == null;

        /// <summary>Đã có cấu hình hay chưa — dựa vào id của cấu hình.</summary>
        public bool Configured => Form.Id.HasValue;

        public string ConfiguredText => Configured ? "Đã cấu hình" : "Chưa cấu hình";
        public MaterialDesignThemes.Wpf.PackIconKind ConfiguredIcon =>
            Configured ? MaterialDesignThemes.Wpf.PackIconKind.CheckDecagram
                       : MaterialDesignThemes.Wpf.PackIconKind.MinusCircleOutline;

        /// <summary>"100.000 ₫ = 1 điểm".</summary>
        public string RuleText =>
            CrmFormat.FormatVnd(Form.AmountSource) + " = " + CrmFormat.FormatNumber(Form.PointTarget) + " điểm";

        /// <summary>"Ví dụ: đơn 1.000.000 ₫ → khách nhận 10 điểm" — đơn 10 lần mức quy đổi.</summary>
        public string ExampleText =>
            Form.AmountSource >= 1 && Form.PointTarget >= 1
                ? $"Ví dụ: đơn {CrmFormat.FormatVnd(Form.AmountSource * 10)} → khách nhận {CrmFormat.FormatNumber(Form.PointTarget * 10)} điểm"
                : "Nhập mức quy đổi để xem ví dụ.";

        /// <summary>Ô nhập tiền — giữ kiểu chuỗi để định dạng khi hiển thị.</summary>
        public string AmountSourceText
        {
            get => CrmFormat.FormatInput(Form.AmountSource);
            set
            {
                // Typed text is reduced to its digits, and Touch then marks the form as changed
                // and refreshes the dependent fields.
                Form.AmountSource = CrmFormat.ParseDigits(value);
                Touch();
            }
        }

        public string PointTargetText
        {
            get => CrmFormat.FormatInput(Form.PointTarget);
            set
            {
                Form.PointTarget = CrmFormat.ParseDigits(value);
                Touch();
            }
        }

        /// <summary>Giá trị nhỏ hơn 1 sau khi đã bấm lưu.</summary>
        public bool AmountSourceInvalid => Submitted && Form.AmountSource < 1;
        public bool PointTargetInvalid => Submitted && Form.PointTarget < 1;

        /// <summary>Lỗi toàn cấu hình — null khi hợp lệ.</summary>
        public string? ValidationError => CrmFormat.ValidateLoyaltyConfig(Form);

        /// <summary>
        /// Lỗi được phép HIỆN trên khung báo — null cho tới khi nhân sự bấm lưu ít nhất một lần.
        /// </summary>
        public string? VisibleValidationError => Submitted ? ValidationError : null;

        /// <summary>Được lưu khi không đang lưu và có thay đổi hoặc chưa có cấu hình.</summary>
        public bool CanSave => !IsSaving && (Dirty || !Configured);

        public string SaveText => Dirty || !Configured ? "Lưu cấu hình" : "Đã lưu";

        /// <summary>
        /// Cập nhật một mức trần điểm theo tên trường rồi phát lại trạng thái form.
        /// </summary>
        internal void SetTierMax(string field, long value)
        {
            // An unknown field name changes nothing, but the form is still marked as changed.
            switch (field)
            {
                case "newMemberMaxPoint":
                    Form.NewMemberMaxPoint = value;
                    break;
                case "hangDongMaxPoint":
                    Form.HangDongMaxPoint = value;
                    break;
                case "hangBacMaxPoint":
                    Form.HangBacMaxPoint = value;
                    break;
                case "hangVangMaxPoint":
                    Form.HangVangMaxPoint = value;
                    break;
            }
            Touch();
        }

        private void Touch()
        {
            Dirty = true;
            RaiseFormState();
        }

        /// <summary>
        /// Cập nhật các hàng hạng, các chip nguồn đơn và phát lại mọi thuộc tính phụ thuộc vào Form.
        /// </summary>
        private void RaiseFormState()
        {
            // Mốc tối thiểu của một hạng = mức trần hạng TRƯỚC ĐÓ + 1.
            long prevMax = 0;
            for (var i = 0; i < Tiers.Count; i++)
            {
                var row = Tiers[i];
                // The first tier always starts at 0; each later tier starts one above the previous
                // tier's ceiling, e.g. ceilings 100 and 500 give minimums 0, 101 and 501.
                var min = i == 0 ? 0 : prevMax + 1;
                row.MinText = CrmFormat.FormatNumber(min) + " –";
                row.MinValueText = CrmFormat.FormatNumber(min);

                // A tier with no field has no ceiling of its own, so it only shows its starting
                // point and is never flagged.
                if (row.Tier.Field != null)
                {
                    // Mức trần không hợp lệ khi nhỏ hơn 1 hoặc không lớn hơn mức trần hạng trước.
                    var max = CrmFormat.TierMax(Form, row.Tier.Field);
                    // A ceiling must be at least 1 and strictly above the ceiling before it;
                    // prevMax advances even when this row is invalid, so the next row is compared
                    // with the value as entered.
                    row.Invalid = Submitted && (max < 1 || max <= prevMax);
                    prevMax = max;
                }
                else
                {
                    row.Invalid = false;
                    row.AutoText = "Từ " + CrmFormat.FormatNumber(min) + " điểm trở lên, tự động áp dụng";
                }
            }

            var sources = Form.AllowExchangeOrderSources ?? new List<string>();
            foreach (var chip in SourceChips)
            {
                // An empty source list means every source earns points, so only the "all" chip is
                // lit then; no single source chip is lit alongside it.
                chip.IsSelected = chip.Id == AllSourcesId
                    ? sources.Count == 0
                    : sources.Count > 0 && sources.Contains(chip.Id);
            }

            OnPropertyChanged(nameof(Configured));
            OnPropertyChanged(nameof(ConfiguredText));
            OnPropertyChanged(nameof(ConfiguredIcon));
            OnPropertyChanged(nameof(RuleText));
            OnPropertyChanged(nameof(ExampleText));
            OnPropertyChanged(nameof(AmountSourceInvalid));
            OnPropertyChanged(nameof(PointTargetInvalid));
            OnPropertyChanged(nameof(ValidationError));
            OnPropertyChanged(nameof(VisibleValidationError));
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(SaveText));
        }

        public void OnNavigatedTo()
        {
            // Loading happens only on the first visit; returning to the page keeps the current
            // edits, and Retry is the way to reload.
            if (_started) return;
            _started = true;
            _ = FetchConfigAsync();
        }

        partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(ShowForm));
        partial void OnLoadErrorChanged(string? value) => OnPropertyChanged(nameof(ShowForm));
        partial void OnIsSavingChanged(bool value) => OnPropertyChanged(nameof(CanSave));
        /// <summary>
        /// Changing Submitted changes whether rows count as invalid, so the whole form state is
        /// refreshed.
        /// </summary>
        partial void OnSubmittedChanged(bool value) => RaiseFormState();
        partial void OnDirtyChanged(bool value)
        {
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(SaveText));
        }

        [RelayCommand]
        private void OpenLookup() => _nav.NavigateTo<CrmTraCuuDiemPage>();

        [RelayCommand]
        private void Retry()
        {
            IsLoading = true;
            _ = FetchConfigAsync();
        }

        [RelayCommand]
        private void ToggleSource(string? id)
        {
            var current = Form.AllowExchangeOrderSources ?? new List<string>();

            List<string> next;
            // A null id is handled the same as the "all" chip and clears the list.
            if (id == null || id == AllSourcesId)
            {
                next = new List<string>();
            }
            else
            {
                if (!current.Contains(id))
                {
                    // A new list is built instead of changing the current one, so the old list in
                    // Form is never edited in place.
                    next = new List<string>(current) { id };
                }
                else
                {
                    next = current.Where(s => s != id).ToList();
                }

                // Chọn đủ tất cả nguồn thì quy về trạng thái "Tất cả" (danh sách rỗng).
                if (next.Count == CrmFormat.LoyaltySourceOrder.Count)
                    next = new List<string>();
            }

            Form.AllowExchangeOrderSources = next;
            Touch();
        }

        [RelayCommand]
        private async Task Save()
        {
            // Setting Submitted first makes invalid fields and the error banner show, even when
            // validation then stops the save.
            Submitted = true;
            var error = ValidationError;
            if (error != null)
            {
                await MaterialDialogHelper.ShowWarningAsync(error, "Thông báo");
                return;
            }

            IsSaving = true;
            try
            {
                var result = await _crmService.SaveLoyaltyConfigurationAsync(Form);
                if (!result.Success)
                {
                    await MaterialDialogHelper.ShowErrorAsync(
                        result.Error ?? "Chưa lưu được cấu hình, vui lòng thử lại", "Lỗi");
                    return;
                }

                MaterialDialogHelper.ShowSuccessToast("Đã lưu cấu hình hạng thành viên", 3000);
                // Submitted is reset before reloading so the fresh values are not flagged until
                // the next save attempt.
                Submitted = false;
                // Reloading picks up what the back office stored, including the id, so Configured
                // turns true after the first save.
                await FetchConfigAsync();
            }
            finally
            {
                // This runs on every exit path, including a failed save or an exception, so the
                // save button is enabled again.
                IsSaving = false;
            }
        }

        private async Task FetchConfigAsync()
        {
            LoadError = null;
            var result = await _crmService.GetLoyaltyConfigurationAsync();

            if (result.Success)
            {
                // A success with no data gives an empty configuration with no id, so the page
                // shows as not configured and can still be saved.
                var cfg = result.Data ?? new CrmLoyaltyPointConfiguration();
                // Nguồn đơn luôn phải là danh sách (rỗng = tất cả).
                cfg.AllowExchangeOrderSources ??= new List<string>();
                Form = cfg;
                // Loading replaces Form, so earlier edits are thrown away and the form counts as
                // unchanged.
                Dirty = false;
                RaiseFormState();
                // Each tier row reads its value from Form, so it has to be refreshed once Form has
                // been replaced.
                foreach (var row in Tiers)
                    row.RaiseValue();
                // These text fields are raised by hand because Form is replaced without going
                // through their setters.
                OnPropertyChanged(nameof(AmountSourceText));
                OnPropertyChanged(nameof(PointTargetText));
            }
            else
            {
                LoadError = result.Error;
            }

            // On a failure LoadError stays set and ShowForm stays false, so the entry fields are
            // hidden.
            IsLoading = false;
        }

    }
}
