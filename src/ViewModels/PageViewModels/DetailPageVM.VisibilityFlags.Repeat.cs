/*
 * Keeps the detail page's display state as observable fields: booleans that show or hide sections
 * and buttons, and strings that hold the text shown in them. Each field carries
 * ObservableProperty, so the CommunityToolkit source generator emits a public property with an
 * upper-case first letter, for example showTaxFee becoming ShowTaxFee, that raises PropertyChanged
 * when assigned. Every flag starts false and every string starts empty, so the page first renders
 * with each optional part hidden and blank.
 */
using Ralvelia.Models.Cache;
using Ralvelia.Models.ModelViews;
using Ralvelia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class DetailPageVM : ObservableObject
    {
        /// <summary>
        /// The generated setter compares old and new values and only raises PropertyChanged when
        /// they differ, so assigning the same value again does not refresh bindings.
        /// </summary>
        [ObservableProperty]
        private bool showTaxFee = false;

        [ObservableProperty]
        private bool showOrderNote = false;

        /// <summary>
        /// Initialised to an empty string rather than null, so a binding always reads a non-null
        /// value before any note is assigned.
        /// </summary>
        [ObservableProperty]
        private string primaryOrderNote = string.Empty;

        [ObservableProperty]
        private string secondaryOrderNote = string.Empty;

        [ObservableProperty]
        private bool showSecondaryOrderNote = false;

        [ObservableProperty]
        private bool showCancelReason = false;

        [ObservableProperty]
        private bool showMergedOrderInfo = false;

        [ObservableProperty]
        private bool showOrderIndexRow = false;

        [ObservableProperty]
        private string orderIndexValueDisplay = string.Empty;

        [ObservableProperty]
        private bool showActionButtons = false;

        [ObservableProperty]
        private bool showCompleteOrderButton = false;

        [ObservableProperty]
        private bool hasDiscounts = false;

        [ObservableProperty]
        private bool hasSurcharges = false;

        [ObservableProperty]
        private bool showRemainAmountInsteadOfSurchargeLabel = false;

        [ObservableProperty]
        private string remainAmountDisplay = string.Empty;

        [ObservableProperty]
        private bool showStaffName = false;

        [ObservableProperty]
        private bool showDishFormulaButton = false;

        [ObservableProperty]
        private bool showShareButton = false;

        [ObservableProperty]
        private bool showPrepaidButton = false;

        /// <summary>
        /// The generated property is ShowKDeliveryActionButton; code and XAML must use that casing.
        /// </summary>
        [ObservableProperty]
        private bool showKDeliveryActionButton = false;

        [ObservableProperty]
        private string kDeliveryActionLabel = string.Empty;

        [ObservableProperty]
        private bool showKDeliveryCancelButton = false;

        /// <summary>
        /// Starts false, so no loading state is shown until it is set to true.
        /// </summary>
        [ObservableProperty]
        private bool isKDeliveryActionLoading = false;

        [ObservableProperty]
        private bool isHoTroAccount = false;

        [ObservableProperty]
        private bool showShippingMethodLabel = false;

        [ObservableProperty]
        private string shippingMethodText = string.Empty;

        [ObservableProperty]
        private string shippingMethodIcon = string.Empty;

        [ObservableProperty]
        private bool showElectronicInvoiceSection = false;

        [ObservableProperty]
        private bool isElectronicInvoiceIssued = false;

        [ObservableProperty]
        private string electronicInvoiceStatusText = string.Empty;

        [ObservableProperty]
        private bool isInvoiceInfoModalVisible = false;

        [ObservableProperty]
        private bool hasInvoiceData = false;

        [ObservableProperty]
        private bool isInvoiceAutoSigned = false;

        [ObservableProperty]
        private string invoiceAutoSignText = string.Empty;

        /// <summary>
        /// The generated property is InvoiceInvoiceName, with the word repeated as in the field
        /// name.
        /// </summary>
        [ObservableProperty]
        private string invoiceInvoiceName = string.Empty;
    }
}
