/*
 * Runs a two-step split-payment panel. In the first step the user picks payment methods. Their
 * pick order is kept in SelectedMethods and copied into each item's Order. Continue then gives the
 * whole total to the first pick, and the user edits one item's amount at a time through StartEdit
 * and CommitEdit. Derived totals and status are computed on read and must be re-announced through
 * RaiseAmountState after any amount or selection change. TryGetLines checks the split and builds
 * payment lines.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralvelia.Models;

namespace Ralvelia.ViewModels.DialogViewModels;

public sealed partial class MultiPaymentMethodPanelVM : ObservableObject
{
    /// <summary>
    /// At most one item is in edit mode. StopEditing clears its flag before another item can start.
    /// </summary>
    private MultiPaymentMethodItemVM? _editing;
    [ObservableProperty] private bool _isEnabled;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSelectStep))]
    private bool _isSplitStep;
    [ObservableProperty] private long _total;

    public ObservableCollection<MultiPaymentMethodItemVM> SelectedMethods { get; } = [];

    public MultiPaymentMethodPanelVM(IEnumerable<MultiPaymentMethodConfig.Meta>? methods = null)
    {
        // Each item gets this panel and one config entry. MultiPaymentMethodConfig.Methods is used
        // when no list is passed.
        Methods = (methods ?? MultiPaymentMethodConfig.Methods).Select(m => new MultiPaymentMethodItemVM(this, m)).ToList();
    }

    public IReadOnlyList<MultiPaymentMethodItemVM> Methods { get; }
    public bool IsSelectStep => !IsSplitStep;
    /// <summary>
    /// This and the properties below are computed on every read and raise no change events of their
    /// own.
    /// </summary>
    public long Allocated => SelectedMethods.Sum(m => m.Amount);
    public long Remaining => Total - Allocated;
    public bool CanContinue => SelectedMethods.Count >= MultiPaymentMethodConfig.MinMethods;
    public string SelectionCaption => CanContinue ? $"Đã chọn {SelectedMethods.Count}" : "Chọn ít nhất 2 phương thức thanh toán";
    public bool CanSubmit => IsEnabled && IsSplitStep && CanContinue && Remaining >= 0;
    public bool IsMatched => Remaining == 0;
    /// <summary>
    /// For example, with Total 100000 and Allocated 120000, Remaining is -20000, so this gives
    /// "danger".
    /// </summary>
    public string StatusKind => Remaining == 0 ? "ok" : Remaining > 0 ? "warn" : "danger";
    public string StatusText => Remaining == 0 ? "Đã khớp tổng đơn" :
        Remaining > 0 ? "Còn thiếu " + MultiPaymentMethodConfig.FormatAmount(Remaining) :
        "Vượt tổng đơn " + MultiPaymentMethodConfig.FormatAmount(-Remaining);
    public string AllocationSummary => MultiPaymentMethodConfig.FormatAmount(Allocated) + " / " + MultiPaymentMethodConfig.FormatAmount(Total);

    public void Reset()
    {
        IsEnabled = false;
        ClearSelection();
    }

    public void SetTotal(decimal totalAmount)
    {
        // Rounds half away from zero and clamps at zero. For example, 1234.5 becomes 1235 and -50
        // becomes 0.
        var total = Math.Max(0L, (long)Math.Round(totalAmount, MidpointRounding.AwayFromZero));
        if (Total == total) return;
        Total = total;
        // A new total in the split step re-seeds the amounts, which drops any manual split and any
        // open edit.
        if (IsSplitStep) { StopEditing(); SeedAmounts(); }
        RaiseAmountState();
    }

    public bool TryGetLines(out List<RestoOrderPaymentMethod> lines, out string message)
    {
        lines = [];
        message = string.Empty;
        // These checks run in order, and the first one that fails sets the message.
        if (SelectedMethods.Count < MultiPaymentMethodConfig.MinMethods) { message = "Chọn ít nhất 2 phương thức thanh toán"; return false; }
        if (!IsSplitStep) { message = "Bấm Tiếp tục để chia số tiền cho từng phương thức"; return false; }
        if (_editing != null) { message = "Xác nhận số tiền đang sửa trước khi thanh toán"; return false; }
        if (SelectedMethods.Any(m => m.Amount <= 0)) { message = "Mỗi phương thức phải có số tiền lớn hơn 0"; return false; }
        if (Allocated != Total) { message = "Tổng tiền các phương thức phải bằng tổng đơn"; return false; }
        lines = SelectedMethods.Select(m => new RestoOrderPaymentMethod { restoPaymentMethod = m.Method.ToString(), amount = m.Amount }).ToList();
        return true;
    }

    [RelayCommand] private void ToggleEnabled() => IsEnabled = !IsEnabled;
    internal void ToggleMethod(MultiPaymentMethodItemVM item)
    {
        // Remove returns false when the item is absent, so this call toggles it. New picks go to
        // the end.
        if (!SelectedMethods.Remove(item)) SelectedMethods.Add(item);
        RenumberSelection(); RaiseSelectionState();
    }

    [RelayCommand]
    private void Continue()
    {
        if (!CanContinue) return;
        StopEditing(); SeedAmounts(); IsSplitStep = true; RaiseAmountState();
    }

    [RelayCommand]
    private void BackToSelect()
    {
        StopEditing(); IsSplitStep = false;
    }

    internal void StartEdit(MultiPaymentMethodItemVM item)
    {
        if (_editing == item) return;
        StopEditing();
        // The suggestion fills what the other items leave. For example, with Total 500, Allocated
        // 500 and this item at 300, the others hold 200, so the suggestion is 300. If the others
        // already exceed the total, it clamps to 0.
        var suggestion = Math.Max(0, Total - (Allocated - item.Amount));
        item.Suggestion = suggestion;
        // The draft falls back to the item's current amount when there is nothing left to fill.
        item.Draft = (suggestion > 0 ? suggestion : item.Amount).ToString(System.Globalization.CultureInfo.InvariantCulture);
        item.IsEditing = true;
        _editing = item;
    }

    internal void CommitEdit(MultiPaymentMethodItemVM item, long value)
    {
        // The value is stored as given. TryGetLines later rejects amounts of 0 or less.
        item.Amount = value;
        StopEditing();
        RaiseAmountState();
    }

    internal void CancelEdit() => StopEditing();

    private void SeedAmounts()
    {
        // The first pick gets the full total, so Remaining starts at 0.
        for (var i = 0; i < SelectedMethods.Count; i++)
            SelectedMethods[i].Amount = i == 0 ? Total : 0;
    }

    private void StopEditing() { if (_editing != null) _editing.IsEditing = false; _editing = null; }

    private void ClearSelection()
    {
        StopEditing();
        SelectedMethods.Clear();
        foreach (var item in Methods) { item.Amount = 0; item.Order = 0; }
        IsSplitStep = false;
        RaiseSelectionState();
    }

    private void RenumberSelection()
    {
        // IndexOf returns -1 for unselected items, which gives them Order 0. Selected items are
        // numbered from 1.
        foreach (var item in Methods) item.Order = SelectedMethods.IndexOf(item) + 1;
    }

    private void RaiseSelectionState()
    {
        OnPropertyChanged(nameof(CanContinue)); OnPropertyChanged(nameof(SelectionCaption)); RaiseAmountState();
    }

    private void RaiseAmountState()
    {
        OnPropertyChanged(nameof(Allocated)); OnPropertyChanged(nameof(Remaining));
        OnPropertyChanged(nameof(IsMatched)); OnPropertyChanged(nameof(StatusKind));
        OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(AllocationSummary));
        OnPropertyChanged(nameof(CanSubmit));
    }

    partial void OnIsEnabledChanged(bool value)
    {
        // Turning the panel off wipes the selection and returns to the select step.
        if (!value) ClearSelection();
        OnPropertyChanged(nameof(CanSubmit));
    }

    partial void OnIsSplitStepChanged(bool value) => OnPropertyChanged(nameof(CanSubmit));
}
