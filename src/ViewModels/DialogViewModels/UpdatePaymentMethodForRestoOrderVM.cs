/*
 * Drives a dialog that switches an order between one payment method and a split across several.
 * The constructor works out the order's current single method, builds one selectable option per
 * SingleMethods entry, and gives the multi-payment panel the amount left to pay. Panel changes
 * clear the error and recompute IsConfirmEnabled. ConfirmAsync builds a request for the order
 * service and, on success, updates the order in place, closes, then passes the order to the change
 * callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.DialogViewModels;

public sealed partial class UpdatePaymentMethodForRestoOrderVM : ObservableObject
{
    /// <summary>
    /// Single-choice methods in display order; GetCurrentSingleMethod also checks the order's
    /// stored method against this list.
    /// </summary>
    private static readonly (RestoPaymentMethod Method, string Label)[] SingleMethods =
    {
        (RestoPaymentMethod.CASH, "Tiền mặt"),
        (RestoPaymentMethod.TRANSFER, "Chuyển khoản"),
        (RestoPaymentMethod.MOMO, "MoMo"),
        (RestoPaymentMethod.CARD_SCANNING, "Quẹt thẻ (VISA/Master)"),
        (RestoPaymentMethod.GRAB_VOUCHER, "Voucher Grab")
    };

    private readonly MerchantOrder _order;
    private readonly IOrderService _orderService;
    private readonly Action<MerchantOrder> _onChanged;
    private readonly Action _close;
    /// <summary>
    /// Captured once so IsUnchangedSingle compares against the order as it was when the dialog
    /// opened.
    /// </summary>
    private readonly bool _isCurrentMulti;
    private readonly RestoPaymentMethod _currentSingleMethod;

    public UpdatePaymentMethodForRestoOrderVM(
        MerchantOrder order,
        IOrderService orderService,
        Action<MerchantOrder> onChanged,
        Action close)
    {
        _order = order;
        _orderService = orderService;
        _onChanged = onChanged;
        _close = close;
        _isCurrentMulti = order.paymentMethod == RestoPaymentMethod.MULTIPLE_METHOD;
        _currentSingleMethod = GetCurrentSingleMethod(order);
        // Assigns the backing field directly, so no change notification or OnSelectedMethodChanged
        // runs during construction.
        _selectedMethod = _currentSingleMethod;
        SingleOptions = SingleMethods
            .Select(m => new RestoSinglePaymentOptionVM(this, m.Method, m.Label))
            .ToList();
        foreach (var option in SingleOptions)
        {
            option.IsSelected = option.Method == _currentSingleMethod;
        }
        // Example: a total of 500,000 with 100,000 prepaid leaves 400,000 to split; a null prepaid
        // amount counts as zero.
        MultiPayment.SetTotal(order.totalDisplay - (order.prepaidAmount ?? 0));
        MultiPayment.IsEnabled = _isCurrentMulti;
        // Removed again in Close.
        MultiPayment.PropertyChanged += OnMultiPaymentChanged;
    }

    public MultiPaymentMethodPanelVM MultiPayment { get; } =
        new(MultiPaymentMethodConfig.MethodsForEdit);

    public IReadOnlyList<RestoSinglePaymentOptionVM> SingleOptions { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConfirmEnabled))]
    private RestoPaymentMethod _selectedMethod;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConfirmEnabled))]
    [NotifyPropertyChangedFor(nameof(IsNotSubmitting))]
    private bool _isSubmitting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string _errorMessage = string.Empty;

    public bool HasErrorMessage => !string.IsNullOrEmpty(ErrorMessage);

    public bool IsNotSubmitting => !IsSubmitting;

    /// <summary>
    /// True when confirming would resend the single method the order already has; an order
    /// currently on multiple methods never counts as unchanged.
    /// </summary>
    private bool IsUnchangedSingle =>
        !MultiPayment.IsEnabled
        && !_isCurrentMulti
        && SelectedMethod == _currentSingleMethod;

    /// <summary>
    /// With the multi panel enabled, confirm also needs the panel's CanSubmit to be true.
    /// </summary>
    public bool IsConfirmEnabled =>
        !IsSubmitting
        && !IsUnchangedSingle
        && (!MultiPayment.IsEnabled || MultiPayment.CanSubmit);

    /// <summary>
    /// The cash flag wins over paymentMethod; a null or unlisted method, including MULTIPLE_METHOD,
    /// falls back to TRANSFER, so the value is read only once it matches a listed entry.
    /// </summary>
    private static RestoPaymentMethod GetCurrentSingleMethod(MerchantOrder order)
    {
        if (order.cash)
        {
            return RestoPaymentMethod.CASH;
        }

        if (!SingleMethods.Any(m => m.Method == order.paymentMethod))
        {
            return RestoPaymentMethod.TRANSFER;
        }

        return order.paymentMethod!.Value;
    }

    private void OnMultiPaymentChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only enable toggles and validity changes affect confirm state.
        if (e.PropertyName is nameof(MultiPaymentMethodPanelVM.IsEnabled)
            or nameof(MultiPaymentMethodPanelVM.CanSubmit))
        {
            ErrorMessage = string.Empty;
            OnPropertyChanged(nameof(IsConfirmEnabled));
        }
    }

    [RelayCommand]
    private void Close()
    {
        if (IsSubmitting)
        {
            return;
        }

        MultiPayment.PropertyChanged -= OnMultiPaymentChanged;
        _close();
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        if (IsSubmitting)
        {
            return;
        }

        // Three request shapes: multi-line card payment, cash with no method, or card with the
        // selected single method.
        RestoOrderChangePaymentTypeDto rq;
        if (MultiPayment.IsEnabled)
        {
            // A validation failure shows the panel's message and sends nothing.
            if (!MultiPayment.TryGetLines(out var lines, out var error))
            {
                ErrorMessage = error;
                return;
            }

            rq = new RestoOrderChangePaymentTypeDto
            {
                restoPaymentType = RestoPaymentType.RESTO_CARD,
                restoPaymentMethod = RestoPaymentMethod.MULTIPLE_METHOD,
                restoOrderPaymentMethods = lines
            };
        }
        else if (SelectedMethod == RestoPaymentMethod.CASH)
        {
            rq = new RestoOrderChangePaymentTypeDto
            {
                restoPaymentType = RestoPaymentType.RESTO_CASH,
                restoPaymentMethod = null
            };
        }
        else
        {
            rq = new RestoOrderChangePaymentTypeDto
            {
                restoPaymentType = RestoPaymentType.RESTO_CARD,
                restoPaymentMethod = SelectedMethod
            };
        }

        ErrorMessage = string.Empty;
        IsSubmitting = true;
        try
        {
            var ok = await _orderService.ChangeRestoPaymentMethodAsync(_order.orderId, rq);
            if (ok)
            {
                // Mirror the accepted request onto the shared order; paymentMethods becomes null
                // unless multi lines were sent.
                _order.cash = rq.restoPaymentType == RestoPaymentType.RESTO_CASH;
                _order.paymentMethod = rq.restoPaymentMethod;
                _order.paymentMethods = rq.restoOrderPaymentMethods?.Select(line =>
                    new MerchantOrderPaymentMethod
                    {
                        paymentMethod = line.restoPaymentMethod,
                        amount = line.amount
                    }).ToList();
                // Must be reset first, because Close returns early while submitting.
                IsSubmitting = false;
                Close();
                _onChanged(_order);
            }
            else
            {
                ErrorMessage = "Cập nhật phương thức thanh toán không thành công";
            }
        }
        catch
        {
            // Any exception shows the same failure message and leaves the dialog open.
            ErrorMessage = "Cập nhật phương thức thanh toán không thành công";
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    partial void OnSelectedMethodChanged(RestoPaymentMethod value)
    {
        // Picking another single method clears a stale error.
        ErrorMessage = string.Empty;
    }
}
