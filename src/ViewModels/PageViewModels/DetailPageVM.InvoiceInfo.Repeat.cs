using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class DetailPageVM
    {
        /// <summary>
        /// Display information about invoice provider.
        /// </summary>
        [ObservableProperty] private string invoiceProviderDisplay;

        /// <summary>
        /// Display information about invoice code.
        /// </summary>
        [ObservableProperty] private string invoiceCodeDisplay;

        /// <summary>
        /// Display information about invoice sign.
        /// </summary>
        [ObservableProperty] private string invoiceInvSign;

        /// <summary>
        /// Display information about invoice date.
        /// </summary>
        [ObservableProperty] private string invoiceDateDisplay;

        /// <summary>
        /// Display information about invoice total amount.
        /// </summary>
        [ObservableProperty] private string invoiceTotalAmountDisplay;

        /// <summary>
        /// Display information about invoice ID.
        /// </summary>
        [ObservableProperty] private string invoiceOid;

        /// <summary>
        /// Display information about invoice reference number.
        /// </summary>
        [ObservableProperty] private string invoiceRefDisplay;

        /// <summary>
        /// Display information about invoice private code.
        /// </summary>
        [ObservableProperty] private string invoicePrivateCode;

        /// <summary>
        /// Flag to determine if invoice private code should be shown.
        /// </summary>
        [ObservableProperty] private bool showInvoicePrivateCode;

        /// <summary>
        /// Display information about invoice return date.
        /// </summary>
        [ObservableProperty] private string invoiceReturnDateDisplay;

        /// <summary>
        /// Display information about customer name.
        /// </summary>
        [ObservableProperty] private string invoiceCustomerName;

        /// <summary>
        /// Display information about customer address.
        /// </summary>
        [ObservableProperty] private string invoiceCustomerAddress;

        /// <summary>
        /// Display information about customer email.
        /// </summary>
        [ObservableProperty] private string invoiceCustomerEmail;

        /// <summary>
        /// Display information about company name.
        /// </summary>
        [ObservableProperty] private string invoiceCompanyName;

        /// <summary>
        /// Display information about company tax number.
        /// </summary>
        [ObservableProperty] private string invoiceTaxNumber;

        /// <summary>
        /// Flag to determine if invoice viewer button should be shown.
        /// </summary>
        [ObservableProperty] private bool showViewInvoiceButton;

        /// <summary>
        /// URL for the invoice viewer.
        /// </summary>
        [ObservableProperty] private string invoiceViewerUrl;

        /// <summary>
        /// Flag to determine if the time usage billing section should be shown
        /// </summary>
        [ObservableProperty] private bool showTimeUsageBillingSection = false;

        /// <summary>
        /// Flag to indicate if we're currently calculating time usage
        /// </summary>
        [ObservableProperty] private bool isCalculatingTimeUsage = false;

        /// <summary>
        /// Display information about order start time.
        /// </summary>
        [ObservableProperty] private string orderStartTimeDisplay;

        /// <summary>
        /// Display information about order end time.
        /// </summary>
        [ObservableProperty] private string orderEndTimeDisplay;

        /// <summary>
        /// Display information about hour usage.
        /// </summary>
        [ObservableProperty] private string hourUsageDisplay;

        /// <summary>
        /// Flag to determine if the order amount has been finalized (time usage completed)
        /// </summary>
        [ObservableProperty] private bool isOrderAmountFinalized = false;

        /// <summary>
        /// Flag to determine if the combo hourly section should be shown
        /// </summary>
        [ObservableProperty] private bool showComboHourlySection = false;

        /// <summary>
        /// Flag to determine if the combo order time can be modified
        /// </summary>
        [ObservableProperty] private bool canChangeComboOrderTime = false;

        /// <summary>
        /// Display information about combo order start time.
        /// </summary>
        [ObservableProperty] private string comboStartTimeDisplay;

        /// <summary>
        /// Display information about combo order end time.
        /// </summary>
        [ObservableProperty] private string comboEndTimeDisplay;

        /// <summary>
        /// Display information about combo hour usage.
        /// </summary>
        [ObservableProperty] private string comboHourUsageDisplay;

        /// <summary>
        /// Display information about combo countdown timer.
        /// </summary>
        [ObservableProperty] private string comboCountdownDisplay;

        /// <summary>
        /// Flag to determine if combo countdown has expired.
        /// </summary>
        [ObservableProperty] private bool isComboCountdownExpired = false;

        /// <summary>
        /// Flag to determine if combo countdown has a warning state.
        /// </summary>
        [ObservableProperty] private bool isComboCountdownWarning = false;

        /// <summary>
        /// Flag to determine if the combo order has not started yet.
        /// </summary>
        [ObservableProperty] private bool isComboNotStartedYet = false;

        /// <summary>
        /// Flag to determine if the regular order time can be modified.
        /// </summary>
        [ObservableProperty] private bool canChangeOrderTime = false;
    }
}
