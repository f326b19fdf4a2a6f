/*
 * Holds one delivery quote as bindable state: raw amount and distance plus formatted strings and
 * boolean flags, each field becoming a generated public property that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;

namespace Ralvelia.ViewModels.PageViewModels;

public partial class DeliveryQuoteDisplayRow : ObservableObject
{
    [ObservableProperty]
    private decimal amount;

    [ObservableProperty]
    private double distance;

    /// <summary>
    /// Display strings start empty rather than null, so bound text is blank until a value is
    /// assigned.
    /// </summary>
    [ObservableProperty]
    private string distanceDisplay = string.Empty;

    [ObservableProperty]
    private bool hasDiscount;

    [ObservableProperty]
    private string originalAmountDisplay = string.Empty;

    [ObservableProperty]
    private string amountDisplay = string.Empty;

    [ObservableProperty]
    private bool showAmount;

    [ObservableProperty]
    private string codDisplay = string.Empty;

    [ObservableProperty]
    private bool showCod;

    [ObservableProperty]
    private bool isSandbox;
}
