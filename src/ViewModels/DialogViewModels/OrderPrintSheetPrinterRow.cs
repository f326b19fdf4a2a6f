/*
 * Holds one printer choice on an order print sheet, with its bill or label setting and a checkbox
 * state the view binds to.
 */
using Ralvelia.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.DialogViewModels;

public sealed partial class OrderPrintSheetPrinterRow : ObservableObject
{
    public string Title { get; init; } = string.Empty;

    public string Description { get; init; }

    public bool IsMain { get; init; }

    public AdditionPrinterSetting? BillSetting { get; init; }

    public AdditionPrinterLabelSetting? LabelSetting { get; init; }

    [ObservableProperty]
    private bool isChecked;
}
