using Ralvelia.Models.Attendance;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace Ralvelia.ViewModels.DialogViewModels
{
    /// <summary>
    /// ViewModel of the shift editor dialog. Holds the dialog's state and rules; the view only
    /// renders it and toggles the shift chips.
    ///
    /// A shift is a start–end PAIR. An end earlier than the start is read as a shift crossing midnight.
    /// A shift whose two ends are the same time is refused here, so it is never submitted.
    /// </summary>
    public partial class ShiftEditorDialogVM : ObservableObject
    {
        private readonly List<EmployeeShiftDto> _templates;
        private readonly DateTime _date;
        private readonly Func<ShiftEditorPayload, Task<(bool ok, string? error)>> _onSubmit;

        // While a template chip is being applied, the hours it writes must not be read back as a
        // custom edit (which would clear the chip it just selected).
        private bool _applyingTemplate;

        /// <summary>Editing a saved shift, as opposed to creating a new one.</summary>
        public bool IsEditing { get; }

        /// <summary>The dialog's heading: "Thêm ca" when creating, "Sửa ca" when editing.</summary>
        public string Title => IsEditing ? "Sửa ca" : "Thêm ca";

        // ── View-rendered data ────────────────────────────────────────────
        /// <summary>The date the shift is for, ready to show.</summary>
        public string DateLabel { get; }

        /// <summary>The preset shift chips, one per template plus the trailing custom chip.</summary>
        public ObservableCollection<ShiftTemplateChip> Chips { get; } = new();

        /// <summary>Start–end hours, typed as the admin writes them or chosen from a chip.</summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsStartInvalid), nameof(SameTime), nameof(IsOvernight), nameof(ShowMeta), nameof(MetaText), nameof(TimeError))]
        [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
        private string startInput = "";

        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEndInvalid), nameof(SameTime), nameof(IsOvernight), nameof(ShowMeta), nameof(MetaText), nameof(TimeError))]
        [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
        private string endInput = "";

        /// <summary>Optional note shown alongside the shift.</summary>
        [ObservableProperty]
        private string notes = "";

        /// <summary>Error line shown at the foot of the panel.</summary>
        [ObservableProperty]
        private string errorMessage = "";

        [ObservableProperty, NotifyPropertyChangedFor(nameof(SubmitText))]
        [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
        private bool isSaving;

        public string SubmitText => IsSaving ? "Đang lưu…" : IsEditing ? "Lưu thay đổi" : "Thêm ca";

        /// <summary>Closes the dialog; true when it saved a shift, false when cancelled.</summary>
        public event Action<bool>? RequestClose;

        public ShiftEditorDialogVM(
            DateTime date,
            string dateLabel,
            EmployeeScheduleDto? editing,
            List<EmployeeShiftDto> templates,
            Func<ShiftEditorPayload, Task<(bool ok, string? error)>> onSubmit)
        {
            // Only the day is kept, so any time part does not shift the next-day label.
            _date = date.Date;
            _templates = templates;
            _onSubmit = onSubmit;
            IsEditing = editing is not null;
            DateLabel = dateLabel;

            var templateIds = templates.Select(t => t.Id).ToList();
            foreach (var template in templates)
                Chips.Add(new ShiftTemplateChip
                {
                    Id = template.Id,
                    Template = template,
                    Title = template.DisplayName,
                    Hint = $"{ScheduleTime.ToHHmm(template.ShiftStartTime)} – {ScheduleTime.ToHHmm(template.ShiftEndTime)}",
                    Color = ScheduleTime.GetShiftColor(template.Id, templateIds),
                });
            // The custom chip is always last and has no Id or Template.
            Chips.Add(new ShiftTemplateChip { Title = "Tùy chỉnh giờ", Hint = "Tự chọn giờ", Color = "#394ACB" });

            // The flag stays set through the whole initial fill so writing the hours does not
            // re-run template matching and override the chip chosen just above.
            _applyingTemplate = true;
            if (editing is not null)
            {
                // A shift that fits a template's hours shows that chip as the reference point; one
                // that fits none shows the custom chip selected as its starting point.
                var template = ScheduleTime.ResolveTemplate(editing, templates);
                // A null template (no match) selects the custom chip.
                MarkSelected(template?.Id);
                StartInput = ScheduleTime.ToHHmm(editing.ShiftStartTime);
                EndInput = ScheduleTime.ToHHmm(editing.ShiftEndTime);
                // A null note becomes empty so Notes.Trim() on submit has a string to work on.
                Notes = editing.Notes ?? "";
            }
            else
            {
                // New shift: the first template, if there are any.
                var first = templates.FirstOrDefault();
                // With no templates, first is null, so the custom chip is selected and both hours
                // are filled from a null time.
                MarkSelected(first?.Id);
                StartInput = ScheduleTime.ToHHmm(first?.ShiftStartTime);
                EndInput = ScheduleTime.ToHHmm(first?.ShiftEndTime);
            }
            _applyingTemplate = false;
        }

        partial void OnStartInputChanged(string value) => OnHoursEdited();

        partial void OnEndInputChanged(string value) => OnHoursEdited();

        /// <summary>Whichever side the edit was, clears the error and re-syncs the selected chip.</summary>
        private void OnHoursEdited()
        {
            ErrorMessage = "";
            // The error clears on every keystroke, but the chip is only re-synced once both hours
            // parse; a half-typed hour leaves the current selection as it was.
            if (_applyingTemplate || !HasBoth) return;
            // Typed hours that happen to match a template's hours select that template's chip;
            // hours matching none fall to null, which selects the custom chip.
            MarkSelected(ScheduleTime.FindTemplateByTime(_templates, StartText, EndText)?.Id);
        }

        /// <summary>The typed hours in their parsed form, or empty when they can't be read.</summary>
        private string StartText => ScheduleTime.TryParseTimeInput(StartInput) ?? "";
        private string EndText => ScheduleTime.TryParseTimeInput(EndInput) ?? "";

        private bool HasBoth => StartText != "" && EndText != "";

        /// <summary>
        /// Blank input is not flagged as invalid; only text that fails to parse is.
        /// </summary>
        public bool IsStartInvalid => !string.IsNullOrWhiteSpace(StartInput) && StartText == "";
        public bool IsEndInvalid => !string.IsNullOrWhiteSpace(EndInput) && EndText == "";

        /// <summary>The time box's red error: shown when the shift can't be read or its two ends are the same.</summary>
        public string TimeError => IsStartInvalid || IsEndInvalid
            ? "Giờ không hợp lệ. Nhập theo dạng hh:mm, ví dụ 08:30."
            : SameTime
                ? "Giờ kết thúc phải khác giờ bắt đầu."
                : "";

        /// <summary>A shift that starts and ends at the same time is not a shift.</summary>
        public bool SameTime => HasBoth && StartText == EndText;

        /// <summary>The shift ends earlier than it starts, so it crosses midnight.</summary>
        public bool IsOvernight => ScheduleTime.IsOvernight(StartText, EndText) && !SameTime;

        /// <summary>
        /// Length and overnight text only show for a readable pair with distinct ends; otherwise
        /// MetaText is empty.
        /// </summary>
        public bool ShowMeta => HasBoth && !SameTime;

        /// <summary>Length, plus where the shift runs on to.</summary>
        public string MetaText
        {
            get
            {
                if (!ShowMeta) return "";
                var length = ScheduleTime.FormatDuration(ScheduleTime.GetShiftMinutes(StartText, EndText));
                // An overnight shift ends on the next calendar day, so its end is labelled with
                // the date plus one, e.g. a shift on 14/03 running 22:00–06:00 shows ending 06:00
                // on 15/03.
                return IsOvernight ? $"{length} · Ca qua đêm, kết thúc {EndText} ngày {_date.AddDays(1):dd/MM}" : length;
            }
        }

        /// <summary>
        /// Tidies what the admin typed: each readable hour is rewritten in its parsed form.
        /// </summary>
        public void FormatInputs()
        {
            if (StartText != "" && StartInput != StartText) StartInput = StartText;
            if (EndText != "" && EndInput != EndText) EndInput = EndText;
        }

        /// <summary>Picking a template fills both hours; the custom chip keeps whatever was typed.</summary>
        [RelayCommand]
        private void SelectChip(ShiftTemplateChip chip)
        {
            MarkSelected(chip.Id);
            // The custom chip has no template, so the typed hours are left as they were.
            if (chip.Template is null) return;
            // Guarded so the two writes below do not re-match the hours; after the first write
            // only the start has changed and the pair could match another template or none, moving
            // the selection away from the chip just picked.
            _applyingTemplate = true;
            StartInput = ScheduleTime.ToHHmm(chip.Template.ShiftStartTime);
            EndInput = ScheduleTime.ToHHmm(chip.Template.ShiftEndTime);
            _applyingTemplate = false;
        }

        /// <summary>
        /// Mirrors the inputs the button depends on; each of these properties raises
        /// SubmitCommand's CanExecuteChanged when it changes.
        /// </summary>
        private bool CanSubmit() => HasBoth && !SameTime && !IsSaving;

        [RelayCommand(CanExecute = nameof(CanSubmit))]
        private async Task Submit()
        {
            // Rewrites the hours in their parsed form before sending, so the boxes show what is
            // actually saved.
            FormatInputs();
            IsSaving = true;
            ErrorMessage = "";
            try
            {
                var selected = Chips.FirstOrDefault(c => c.IsSelected);
                // The selected chip's Id goes with the hours; it is null when the custom chip is
                // selected.
                var result = await _onSubmit(new ShiftEditorPayload(selected?.Id, StartText, EndText, Notes.Trim()));
                // Only a successful save closes the dialog; a failure keeps it open with the
                // error.
                if (result.ok) RequestClose?.Invoke(true);
                else ErrorMessage = string.IsNullOrWhiteSpace(result.error) ? "Không thể lưu ca. Thử lại." : result.error;
            }
            finally
            {
                // Runs even if the callback throws, so the button never stays locked in its saving
                // state.
                IsSaving = false; // -> also re-checks CanSubmit
            }
        }

        [RelayCommand]
        private void Cancel() => RequestClose?.Invoke(false);

        private void MarkSelected(long? id)
        {
            // Chips with no Id (the custom chip) match a null id, so passing null selects the
            // custom chip and clears every template chip.
            foreach (var c in Chips) c.IsSelected = c.Id == id;
        }
    }
}
