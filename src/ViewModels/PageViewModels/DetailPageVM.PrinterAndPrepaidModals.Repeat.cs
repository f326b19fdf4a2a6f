using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using Ralvelia.Code.Classes;
using Ralvelia.Code.Models.RestaurantModels;
using Ralvelia.Services;
using Ralvelia.Stores;
using Ralvelia.ViewModels;
using Ralvelia.ViewModels.DialogViewModels;
using Ralvelia.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;

namespace Ralvelia.ViewModels.PageViewModels;

public partial class DetailPageVM : ObservableObject
{
    [ObservableProperty]
    private ObservableCollection<DetailPrintEditedOptionRow> selectBillPrinterModalOptions;

    [ObservableProperty]
    private bool isCancelPrinterModalVisible;

    [ObservableProperty]
    private bool selectAllCancelPrinters;

    [ObservableProperty]
    private ObservableCollection<DetailPrintEditedOptionRow> cancelPrinterModalOptions;

    [ObservableProperty]
    private bool isLabelSelectModalVisible;

    [ObservableProperty]
    private string labelNumberToPrint;

    [ObservableProperty]
    private bool labelNumberToPrintValid;

    [ObservableProperty]
    private bool isSelectLabelPrinterModalVisible;

    [ObservableProperty]
    private bool selectAllLabelPrinters;

    [ObservableProperty]
    private ObservableCollection<DetailPrintEditedOptionRow> selectLabelPrinterModalOptions;

    [ObservableProperty]
    private bool isPrepaidModalVisible;

    [ObservableProperty]
    private string prepaidPaymentAmount;

    [ObservableProperty]
    private bool isPrepaidAmountValid;

    [ObservableProperty]
    private string prepaidErrorMessage;

    [ObservableProperty]
    private string prepaidSelectedPaymentType;

    [ObservableProperty]
    private bool isPrepaidCashPayment;

    [ObservableProperty]
    private bool isMarkingPrepaid;

    [ObservableProperty]
    private bool isPrepaidGeneratingQr;

    [ObservableProperty]
    private bool hasPrepaidVietQrCode;

    [ObservableProperty]
    private BitmapImage prepaidVietQrCodeImage;

    [ObservableProperty]
    private string prepaidMaxAmountDisplay;

    [ObservableProperty]
    private ObservableCollection<string> prepaidSuggestedAmounts;

    [ObservableProperty]
    private bool showPrepaidQrRegistration;

    [ObservableProperty]
    private bool showPrepaidQrSection;

    [ObservableProperty]
    private ObservableCollection<MultiPaymentBreakdownItem> multiPaymentBreakdownItems;

    [ObservableProperty]
    private bool showCompletedPrepaidSection;

    [ObservableProperty]
    private ObservableCollection<CompletedPrepaidRow> completedPrepaidRows;

    [ObservableProperty]
    private bool showPaidOnCompleteGroup;

    [ObservableProperty]
    private bool showPaidOnCompleteSingleRow;

    [ObservableProperty]
    private string paidOnCompleteLabel;

    [ObservableProperty]
    private string paidOnCompleteAmountDisplay;
    
}
