/*
 * Lets the user count cash by denomination and returns the total to the previous page. Each row
 * gets a callback to the page view model. Whenever a row's quantity changes, the row refreshes its
 * own text and line total, then calls back so TotalAmount is summed again. Confirm packs the
 * non-zero counts and the total into a result passed to GoBack.
 */
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Ralvelia.ViewModels.PageViewModels;

public partial class CashDenominationPageVM : ObservableObject
{
    private readonly IPageNavigationService _nav;

    public ObservableCollection<DenominationRow> Rows { get; } = new();

    [ObservableProperty] private decimal _totalAmount;

    public CashDenominationPageVM(IPageNavigationService nav)
    {
        _nav = nav;
        // One row per entry, in the array's largest-first order.
        foreach (var v in DenominationValues)
            Rows.Add(new DenominationRow(v, OnRowChanged));
    }

    private void OnRowChanged() => RecalculateTotal();

    /// <summary>
    /// For example, two 500000 notes and three 1000 notes give 1003000.
    /// </summary>
    private void RecalculateTotal() =>
        TotalAmount = Rows.Sum(r => (decimal)r.Value * r.Quantity);

    [RelayCommand]
    private void Confirm()
    {
        var dict = new System.Collections.Generic.Dictionary<string, int>();
        foreach (var r in Rows)
            if (r.Quantity > 0)
                dict[r.Value.ToString(CultureInfo.InvariantCulture)] = r.Quantity;

        _nav.GoBack(new CashDenominationResult
        {
            TotalAmount = TotalAmount,
            ByDenomination = dict
        });
    }

    public partial class DenominationRow : ObservableObject
    {
        private readonly Action _onChanged;
        private bool _internalDisplayUpdate;

        [ObservableProperty] private int _quantity;

        partial void OnQuantityChanged(int value)
        {
            // Set while writing DisplayText so that OnDisplayTextChanged does not parse the text
            // back into Quantity.
            _internalDisplayUpdate = true;
            try
            {
                DisplayText = value == 0
                    ? "0"
                    : value.ToString(CultureInfo.InvariantCulture);
            }
            finally
            {
                _internalDisplayUpdate = false;
            }
            OnPropertyChanged(nameof(LineTotal));
            _onChanged();
        }

        [ObservableProperty] private string _displayText = "0";

        partial void OnDisplayTextChanged(string value)
        {
            if (_internalDisplayUpdate) return;
            // Non-digits are dropped, so "1a2" becomes 12 and "-5" becomes 5.
            var digits = new string((value ?? "").Where(char.IsDigit).ToArray());
            if (string.IsNullOrEmpty(digits))
            {
                if (Quantity != 0) Quantity = 0;
                return;
            }
            // Too many digits make TryParse fail, which leaves Quantity unchanged.
            if (int.TryParse(digits, out var n) && n >= 0 && n != Quantity)
                Quantity = n;
        }

        public DenominationRow(int value, Action onChanged)
        {
            Value = value;
            _onChanged = onChanged;
        }

        public int Value { get; }
        public decimal LineTotal => (decimal)Value * Quantity;
    }

    private static readonly int[] DenominationValues =
        { 500000, 200000, 100000, 50000, 20000, 10000, 5000, 2000, 1000, 500 };
}
