/*
 * Partial change hooks that the CommunityToolkit property generator calls after a generated
 * property takes a new value. Most hooks raise change notifications for dependent read-only
 * properties so that WPF bindings re-read them. Others call a refresh method that recomputes the
 * enabled state of a modal button. The three select-all hooks copy the new value onto every
 * printer row. The prepaid amount hook strips everything except digits from its input before it
 * refreshes the suggested amounts.
 */
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Ralvelia.ViewModels.DialogViewModels;
using Ralvelia.Views.Pages;
using MaterialDesignThemes.Wpf;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class DetailPageVM : ObservableObject
    {
        #region Property changed handlers

        partial void OnOtherPaymentSubOptionChanged(OtherPaymentSubOption value)
        {
            // Only the sub-option itself is stored, so the four selection flags must be announced
            // by name here or bound controls would keep showing the old choice.
            OnPropertyChanged("IsOtherPaymentMomoSelected");
            OnPropertyChanged("IsOtherPaymentCardScanningSelected");
            OnPropertyChanged("IsOtherPaymentGrabVoucherSelected");
            OnPropertyChanged("IsOtherPaymentPayLaterSelected");
        }

        partial void OnHasDynamicQrCodeChanged(bool value)
        {
            // The dynamic QR flag, the success icon flag and the cash drawer result flag all
            // trigger this same refresh of the manual complete button.
            RefreshPaymentModalManualCompleteButton();
        }

        partial void OnShowPaymentSuccessIconChanged(bool value)
        {
            RefreshPaymentModalManualCompleteButton();
        }

        partial void OnIsCompleteMerchantStaffValidChanged(bool value)
        {
            OnPropertyChanged("ShowCompleteMerchantStaffValidation");
        }

        partial void OnConfirmCompleteMessageChanged(string value)
        {
            OnPropertyChanged("HasConfirmCompleteMessage");
            // A change to the confirm message can show or hide both the staff input and its
            // validation text, so both are re-announced along with the message flag.
            OnPropertyChanged("ShowManualCompleteStaffInput");
            OnPropertyChanged("ShowCompleteMerchantStaffValidation");
        }

        partial void OnShowCashDrawerResultChanged(bool value)
        {
            RefreshPaymentModalManualCompleteButton();
            OnPropertyChanged("CashDrawerSuccessVisible");
            OnPropertyChanged("CashDrawerFailureVisible");
        }

        partial void OnIsCashDrawerOpeningChanged(bool value)
        {
            OnPropertyChanged("CashDrawerSuccessVisible");
            OnPropertyChanged("CashDrawerFailureVisible");
        }

        partial void OnCashDrawerOpenedSuccessfullyChanged(bool value)
        {
            OnPropertyChanged("CashDrawerSuccessVisible");
            OnPropertyChanged("CashDrawerFailureVisible");
        }

        partial void OnIsMarkingCompleteChanged(bool value)
        {
            OnPropertyChanged("IsPaymentConfirmEnabled");
        }

        partial void OnIsPrintingOrderChanged(bool value)
        {
            OnPropertyChanged("IsAnyPrintJobActive");
        }

        partial void OnIsPrintingLabelChanged(bool value)
        {
            OnPropertyChanged("IsAnyPrintJobActive");
        }

        partial void OnSelectAllBillPrintersChanged(bool value)
        {
            // A nested call that arrives while the loop below is setting row checkboxes returns
            // here, so the rows are not overwritten a second time from inside the loop.
            if (_isUpdatingSelectAllBillPrinters)
                return;
            _isUpdatingSelectAllBillPrinters = true;
            try
            {
                foreach (var row in SelectBillPrinterModalOptions)
                    row.IsChecked = value;
            }
            finally
            {
                // The flag is cleared in finally so that an exception thrown by a row setter
                // cannot leave select-all permanently disabled.
                _isUpdatingSelectAllBillPrinters = false;
            }
            // The confirm button is refreshed once, after every row holds the new value, rather
            // than once per row.
            RefreshSelectBillPrinterConfirmEnabled();
        }

        partial void OnSelectAllCancelPrintersChanged(bool value)
        {
            if (_isUpdatingSelectAllCancelPrinters)
                return;
            _isUpdatingSelectAllCancelPrinters = true;
            try
            {
                foreach (var row in CancelPrinterModalOptions)
                    row.IsChecked = value;
            }
            finally
            {
                _isUpdatingSelectAllCancelPrinters = false;
            }
            RefreshCancelPrinterConfirmEnabled();
        }

        partial void OnSelectAllLabelPrintersChanged(bool value)
        {
            if (_isUpdatingSelectAllLabelPrinters)
                return;
            _isUpdatingSelectAllLabelPrinters = true;
            try
            {
                foreach (var row in SelectLabelPrinterModalOptions)
                    row.IsChecked = value;
            }
            finally
            {
                _isUpdatingSelectAllLabelPrinters = false;
            }
            RefreshSelectLabelPrinterConfirmEnabled();
        }

        partial void OnPrepaidPaymentAmountChanged(string value)
        {
            // For example, "12a3" becomes "123", while "450" comes out unchanged.
            var digitsOnly = new string(value.Where(char.IsDigit).ToArray());
            if (digitsOnly != value)
            {
                // Assigning the filtered text runs this hook again through the generated setter.
                // On that pass the text is already digits only, so the refresh below runs once
                // with the clean value.
                PrepaidPaymentAmount = digitsOnly;
                return;
            }
            RefreshPrepaidSuggestedAmounts();
        }

        partial void OnMultiPaymentBreakdownItemsChanged(ObservableCollection<MultiPaymentBreakdownItem> value)
        {
            OnPropertyChanged("ShowMultiPaymentBreakdown");
        }

        #endregion

    }
}
