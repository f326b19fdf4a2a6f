/*
 * Holds the state of a dialog where the user decides whether to dispose of a counted inventory
 * item: not at all, all of it, or part of it with a quantity and a reason. The constructor fills
 * the fields from the item's stored disposal values. It also builds the three mode cards,
 * disabling the two disposal cards when the count is zero or less. Quantity text is parsed on
 * every read, and the derived texts, bar widths and error flags are re-announced through
 * NotifyQuantity whenever the text or its error changes. After the caller runs TrySave, the Result
 * properties hold values only if it returned true in partial mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Ralvelia.Models.Inventory;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.ViewModels.DialogViewModels
{
    /// <summary>MVVM cho dialog nhập hủy: không hủy, hủy hết, hoặc hủy 1 phần.</summary>
    public partial class DisposalDialogVM : ObservableObject
    {
        public partial class ModeOption : ObservableObject
        {
            public DisposalMode Mode { get; init; }
            public string Title { get; init; } = "";
            public string Hint { get; init; } = "";
            public PackIconKind Icon { get; init; }
            public string IconColor { get; init; } = "";
            public string IconBackground { get; init; } = "";
            /// <summary>
            /// When false, SelectMode ignores the card. This is the case for All and Partial when
            /// nothing was counted.
            /// </summary>
            public bool IsEnabled { get; init; } = true;
            /// <summary>
            /// Set only by UpdateModeSelection, so exactly the card whose Mode equals the dialog's
            /// Mode reads as selected.
            /// </summary>
            [ObservableProperty] private bool _isSelected;
        }

        public partial class ReasonOption : ObservableObject
        {
            /// <summary>
            /// The code kept as the reason type and compared against "OTHER". Label is the text
            /// shown for it.
            /// </summary>
            public string Value { get; init; } = "";
            public string Label { get; init; } = "";
            [ObservableProperty] private bool _isSelected;
        }

        public string ItemName { get; }
        public string Unit { get; }
        public bool HasUnit => !string.IsNullOrEmpty(Unit);
        public double CountedQuantity { get; }
        public bool NothingToDispose => CountedQuantity <= 0;

        /// <summary>
        /// The unit is appended with a leading space only when one is present, through UnitSuffix.
        /// </summary>
        public string SubtitleText => ItemName + ", đã đếm được " + Qty(CountedQuantity) + UnitSuffix;
        private string UnitSuffix => HasUnit ? " " + Unit : "";
        private string MaxText => "Tối đa " + Qty(CountedQuantity) + UnitSuffix;
        private string OverText => "Vượt quá số đã đếm. " + MaxText;

        public IReadOnlyList<ModeOption> ModeOptions { get; }
        public IReadOnlyList<ReasonOption> ReasonOptions { get; }

        /// <summary>
        /// Remain null unless a partial-mode TrySave passes validation.
        /// </summary>
        public double? ResultDisposeQuantity { get; private set; }
        public string ResultReasonType { get; private set; }
        public string ResultReason { get; private set; }

        [ObservableProperty] private DisposalMode _mode;
        [ObservableProperty] private string _quantityText = "";
        [ObservableProperty] private string _selectedReasonType;
        [ObservableProperty] private string _reasonText = "";
        /// <summary>
        /// A null error means valid. TrySave sets these, while edits and the select commands clear
        /// them.
        /// </summary>
        [ObservableProperty] private string _quantityError;
        [ObservableProperty] private string _reasonTypeError;
        [ObservableProperty] private string _reasonError;

        public DisposalDialogVM(ReportImpactInventorySummary item, double countedQuantity)
        {
            ItemName = item.InventoryName ?? "";
            Unit = item.ReducedInventoryUnit ?? "";
            CountedQuantity = countedQuantity;

            bool noStock = countedQuantity <= 0;
            ModeOptions = new[]
            {
                new ModeOption
                {
                    Mode = DisposalMode.None, Title = "Không hủy",
                    Hint = "Nhập SL còn (thực tế) như bình thường",
                    Icon = PackIconKind.PillOff,
                    IconColor = "#6B7280", IconBackground = "#E5E7EB"
                },
                new ModeOption
                {
                    Mode = DisposalMode.All, Title = "Hủy hết",
                    Hint = noStock ? "Không còn số lượng để hủy" : "Hủy toàn bộ " + Qty(countedQuantity) + UnitSuffix,
                    Icon = PackIconKind.CloseCircleOutline,
                    IconColor = "#C62828", IconBackground = "#F9D4CF",
                    IsEnabled = !noStock
                },
                new ModeOption
                {
                    Mode = DisposalMode.Partial, Title = "Hủy 1 phần",
                    Hint = noStock ? "Không còn số lượng để hủy" : "Nhập số lượng và lý do hủy",
                    Icon = PackIconKind.FileDocumentOutline,
                    IconColor = "#B45309", IconBackground = "#FDE3B8",
                    IsEnabled = !noStock
                }
            };

            // Each reason source pair maps Item1 to Value and Item2 to Label.
            ReasonOptions = InventoryDisposal.ReasonOptions
                .Select(o => new ReasonOption { Value = o.Item1, Label = o.Item2 })
                .ToList();

            // A stored quantity of null or 0 leaves the box empty instead of showing zero. Writing
            // the backing fields directly skips the change handlers during construction.
            _quantityText = item.DisposeQuantity is { } v && v != 0 ? Qty(v) : "";
            _reasonText = item.DisposeReason ?? "";
            // Blank stored types become null, so no reason option starts selected.
            SelectReasonInternal(item.DisposeReasonType);

            // OnModeChanged fires only when the value differs from the default.
            // UpdateModeSelection is therefore called explicitly so a card is marked in every
            // case.
            Mode = item.DisposalMode;
            UpdateModeSelection();
        }

        private static string Qty(double v) => InventoryDisposal.FormatQtyText(v, 4);

        /// <summary>
        /// Commas become dots before an invariant-culture parse, so "1,5" reads as 1.5. Blank or
        /// unparsable text gives NaN.
        /// </summary>
        private double NumericQuantity =>
            string.IsNullOrWhiteSpace(QuantityText)
                ? double.NaN
                : double.TryParse(QuantityText.Trim().Replace(',', '.'), NumberStyles.Any,
                      CultureInfo.InvariantCulture, out var v)
                    ? v
                    : double.NaN;

        /// <summary>
        /// NaN never counts as over the limit, so empty or bad text shows no over-limit state.
        /// </summary>
        public bool IsOverLimit => !double.IsNaN(NumericQuantity) && NumericQuantity > CountedQuantity;

        /// <summary>
        /// Counts as disposed only when the amount is positive and within the count. With a count
        /// of 10, "4" gives 4, while "12" or "-3" give 0.
        /// </summary>
        private double Disposed =>
            !double.IsNaN(NumericQuantity) && NumericQuantity > 0 && !IsOverLimit ? NumericQuantity : 0;

        public string RemainingText => Qty(CountedQuantity - Disposed);
        public string DisposedText => Qty(Disposed);
        public bool HasDisposed => Disposed > 0;

        /// <summary>
        /// Example: a count of 10 with 4 disposed gives 40, so the star widths are 60 and 40. It is
        /// capped at 100, and it is 0 when nothing was counted.
        /// </summary>
        private double DisposedPercent => CountedQuantity > 0 ? Math.Min(100, Disposed / CountedQuantity * 100) : 0;
        public GridLength RemainingBarWidth => new GridLength(Math.Max(0, 100 - DisposedPercent), GridUnitType.Star);
        public GridLength DisposedBarWidth => new GridLength(DisposedPercent, GridUnitType.Star);
        /// <summary>
        /// The 2-unit gap between segments appears only when both bars are visible.
        /// </summary>
        public Thickness DisposedBarMargin =>
            HasDisposed && DisposedPercent < 100 ? new Thickness(2, 0, 0, 0) : new Thickness(0);

        public bool HasReasonTypeError => !string.IsNullOrEmpty(ReasonTypeError);
        public bool HasReasonError => !string.IsNullOrEmpty(ReasonError);
        public bool QuantityHasError => !string.IsNullOrEmpty(QuantityError) || IsOverLimit;
        /// <summary>
        /// An explicit error message wins. Otherwise the text warns about exceeding the count or
        /// shows the maximum.
        /// </summary>
        public string QuantityHelperText => QuantityError ?? (IsOverLimit ? OverText : MaxText);

        public bool IsPartial => Mode == DisposalMode.Partial;
        public string ModeHint => ModeOptions.First(o => o.Mode == Mode).Hint;
        public string SaveText => IsPartial ? "Lưu phần hủy" : "Lưu";
        public bool IsOtherReason => SelectedReasonType == "OTHER";
        public string NotePlaceholder => IsOtherReason ? "Ghi rõ lý do hủy" : "Thêm ghi chú nếu cần";
        public int NoteMaxLength => InventoryDisposal.DisposeReasonMaxLength;

        /// <summary>
        /// Re-announces the mode-derived properties, since they are computed and have no change
        /// events of their own.
        /// </summary>
        partial void OnModeChanged(DisposalMode value)
        {
            UpdateModeSelection();
            OnPropertyChanged(nameof(IsPartial));
            OnPropertyChanged(nameof(ModeHint));
            OnPropertyChanged(nameof(SaveText));
        }

        partial void OnQuantityTextChanged(string value)
        {
            // Any edit drops the previous validation message, and the live over-limit check then
            // takes over.
            QuantityError = null;
            NotifyQuantity();
        }

        partial void OnReasonTextChanged(string value) => ReasonError = null;

        partial void OnSelectedReasonTypeChanged(string value)
        {
            OnPropertyChanged(nameof(IsOtherReason));
            OnPropertyChanged(nameof(NotePlaceholder));
        }

        /// <summary>
        /// QuantityHasError and QuantityHelperText depend on the error, so every quantity-derived
        /// property is raised again.
        /// </summary>
        partial void OnQuantityErrorChanged(string value) => NotifyQuantity();
        partial void OnReasonTypeErrorChanged(string value) => OnPropertyChanged(nameof(HasReasonTypeError));
        partial void OnReasonErrorChanged(string value) => OnPropertyChanged(nameof(HasReasonError));

        private void NotifyQuantity()
        {
            OnPropertyChanged(nameof(IsOverLimit));
            OnPropertyChanged(nameof(RemainingText));
            OnPropertyChanged(nameof(DisposedText));
            OnPropertyChanged(nameof(HasDisposed));
            OnPropertyChanged(nameof(RemainingBarWidth));
            OnPropertyChanged(nameof(DisposedBarWidth));
            OnPropertyChanged(nameof(DisposedBarMargin));
            OnPropertyChanged(nameof(QuantityHasError));
            OnPropertyChanged(nameof(QuantityHelperText));
        }

        private void UpdateModeSelection()
        {
            foreach (var option in ModeOptions)
                option.IsSelected = option.Mode == Mode;
        }

        private void SelectReasonInternal(string value)
        {
            // Normalizing empty to null makes TrySave and option matching treat it as "no reason
            // chosen".
            SelectedReasonType = string.IsNullOrEmpty(value) ? null : value;
            foreach (var option in ReasonOptions)
                option.IsSelected = option.Value == SelectedReasonType;
        }

        [RelayCommand]
        private void SelectMode(ModeOption option)
        {
            // Disabled or missing cards are ignored, so the mode cannot become All or Partial when
            // nothing was counted.
            if (option == null || !option.IsEnabled) return;
            Mode = option.Mode;
            // Errors from an earlier save attempt belong to the old mode and are cleared.
            QuantityError = null;
            ReasonTypeError = null;
            ReasonError = null;
        }

        [RelayCommand]
        private void SelectReason(ReasonOption option)
        {
            if (option == null) return;
            SelectReasonInternal(option.Value);
            ReasonTypeError = null;
            ReasonError = null;
        }

        /// <summary>Validate; nếu hợp lệ ghi kết quả và trả true.</summary>
        public bool TrySave()
        {
            // Only partial mode is validated. None and All succeed at once and leave the Result
            // properties untouched.
            if (Mode != DisposalMode.Partial) return true;

            string note = (ReasonText ?? "").Trim();
            double qty = NumericQuantity;

            // Blank, unparsable, zero and negative amounts all get the "must be greater than 0"
            // message. An amount above the count gets the over-limit text.
            QuantityError = double.IsNaN(qty) || qty <= 0 ? "Nhập số lượng hủy lớn hơn 0"
                : IsOverLimit ? OverText : null;
            ReasonTypeError = string.IsNullOrEmpty(SelectedReasonType) ? "Chọn một lý do hủy" : null;
            // A note is required only when the reason is "OTHER". Length is checked against
            // NoteMaxLength after trimming.
            ReasonError = IsOtherReason && note.Length == 0 ? "Ghi rõ lý do khi chọn \"Khác\""
                : note.Length > NoteMaxLength ? "Ghi chú tối đa 500 ký tự"
                : null;

            // All three errors are assigned before this check, so every invalid field shows its
            // message in the same attempt.
            if (QuantityError != null || ReasonTypeError != null || ReasonError != null)
                return false;

            ResultDisposeQuantity = qty;
            ResultReasonType = SelectedReasonType;
            // An empty note is stored as null rather than as an empty string.
            ResultReason = note.Length > 0 ? note : null;
            return true;
        }
    }
}
