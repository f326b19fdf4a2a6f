/*
 * A single payment-method row in the owner's option list. When the row becomes selected, it pushes
 * its Method into the owner's SelectedMethod, so the owner learns of the choice through that
 * setter.
 */
using System.Windows;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.ViewModels.DialogViewModels;

/// <summary>
/// Một dòng hình thức thanh toán
/// </summary>
public sealed partial class RestoSinglePaymentOptionVM : ObservableObject
{
    private readonly UpdatePaymentMethodForRestoOrderVM _owner;

    [ObservableProperty]
    private bool _isSelected;

    public RestoSinglePaymentOptionVM(UpdatePaymentMethodForRestoOrderVM owner, RestoPaymentMethod method, string label)
    {
        _owner = owner;
        Method = method;
        Label = label;
    }

    public RestoPaymentMethod Method { get; }
    public string Label { get; }

    partial void OnIsSelectedChanged(bool value)
    {
        // Only selection pushes a value. Deselecting a row leaves the owner's SelectedMethod
        // alone, so whichever row is selected last decides it.
        if (value)
            _owner.SelectedMethod = Method;
    }
}
