/*
 * Holds the bindable state for the detail page's VietQR payment block, its invoice, feedback and
 * loyalty QR sections, and its printing controls. Each property is a partial property marked
 * [ObservableProperty], so the CommunityToolkit source generator supplies its storage and raises
 * PropertyChanged on every value change, which lets bound views update. The invoice, feedback and
 * loyalty QR sections share one pattern: a show flag, an expanded flag, a URL and a bitmap image.
 */
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;


namespace Ralvelia.ViewModels.PageViewModels;

public partial class DetailPageVM : ObservableObject
{
    #region VietQR Fields
    /// <summary>
    /// The VietQR account strings have no initializer, so they are null until assigned.
    /// </summary>
    [ObservableProperty]
    public partial string VietQrAccountName { get; set; }

    [ObservableProperty]
    public partial string VietQrBankName { get; set; }

    [ObservableProperty]
    public partial string VietQrAccountNo { get; set; }

    [ObservableProperty]
    public partial bool HasVietQrCode { get; set; }

    [ObservableProperty]
    public partial BitmapImage VietQrCodeImage { get; set; }

    /// <summary>
    /// The VAT summary collection has no initializer and stays null until a new collection is
    /// assigned.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<VatSummaryRow> VatSummaries { get; set; }

    [ObservableProperty]
    public partial bool ShowContactSubscribeQrOffline { get; set; } = false;

    [ObservableProperty]
    public partial bool ShowInvoiceQrSection { get; set; }

    [ObservableProperty]
    public partial bool IsInvoiceQrExpanded { get; set; }

    /// <summary>
    /// Changing this flag also raises PropertyChanged for InvoiceQrValueDiffSeparator and
    /// InvoiceQrValueDiffNote, so views bound to those two names re-read them whenever the note is
    /// shown or hidden.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InvoiceQrValueDiffSeparator))]
    [NotifyPropertyChangedFor(nameof(InvoiceQrValueDiffNote))]
    public partial bool ShowInvoiceQrValueDiffNote { get; set; }

    [ObservableProperty]
    public partial string InvoiceQrUrl { get; set; }

    [ObservableProperty]
    public partial BitmapImage InvoiceQrCodeImage { get; set; }

    [ObservableProperty]
    public partial bool ShowFeedbackSection { get; set; }

    [ObservableProperty]
    public partial bool IsFeedbackExpanded { get; set; }

    [ObservableProperty]
    public partial string FeedbackQrUrl { get; set; }

    [ObservableProperty]
    public partial BitmapImage FeedbackQrCodeImage { get; set; }

    [ObservableProperty]
    public partial bool ShowLoyaltyQrSection { get; set; }

    [ObservableProperty]
    public partial bool IsLoyaltyQrExpanded { get; set; }

    [ObservableProperty]
    public partial string LoyaltyQrUrl { get; set; }

    [ObservableProperty]
    public partial BitmapImage LoyaltyQrCodeImage { get; set; }

    [ObservableProperty]
    public partial string LoyaltyTotalAmountText { get; set; }

    /// <summary>
    /// There are three separate busy flags, one per print kind, and all start false; nothing here
    /// stops more than one from being true at once.
    /// </summary>
    [ObservableProperty]
    public partial bool IsPrintingOrder { get; set; } = false;

    [ObservableProperty]
    public partial bool IsPrintingQRCode { get; set; } = false;

    [ObservableProperty]
    public partial bool IsPrintingLabel { get; set; } = false;

    /// <summary>
    /// The print button flags start false, so every print button is hidden until one is set.
    /// </summary>
    [ObservableProperty]
    public partial bool ShowPrintButtons { get; set; } = false;

    [ObservableProperty]
    public partial bool ShowPrintEditedButton { get; set; } = false;

    [ObservableProperty]
    public partial bool ShowPrintCancelButton { get; set; } = false;

    [ObservableProperty]
    public partial bool ShowPrintLabelButton { get; set; } = false;

    [ObservableProperty]
    public partial bool ShowPrintLabelAllButton { get; set; } = false;

    [ObservableProperty]
    public partial bool IsPrintEditedModalVisible { get; set; } = false;

    /// <summary>
    /// The edited-print options collection has no initializer, unlike the modal flags around it,
    /// and is null until assigned.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<DetailPrintEditedOptionRow> PrintEditedModalOptions { get; set; }

    [ObservableProperty]
    public partial bool IsSelectBillPrinterModalVisible { get; set; } = false;

    [ObservableProperty]
    public partial bool SelectAllBillPrinters { get; set; } = false;
    #endregion
}
