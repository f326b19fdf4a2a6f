/*
 * Names the print sheet steps Menu, Bill and Label. Menu is zero, so a default value starts there.
 */
using Ralvelia.Models;
using Ralvelia.ViewModels.CommonViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.DialogViewModels;

public enum OrderPrintSheetStep
{
    Menu,
    Bill,
    Label,
}
