/*
 * Holds the bindable state of the detail page: display strings for order status, print status and
 * timestamps, preformatted money amounts, and boolean flags that decide which sections and buttons
 * the view shows. Each property is a partial property whose body the CommunityToolkit MVVM source
 * generator supplies, with a backing field and a setter that raises PropertyChanging and
 * PropertyChanged only when the new value differs from the stored one. This part holds no logic:
 * it only stores values assigned elsewhere and announces their changes to bindings.
 */
using Ralvelia.Configuration;
using Ralvelia.Globals;
using Ralvelia.Models.Others;
using Ralvelia.Models.RESTObject;
using Ralvelia.Models.StaticAppMessage;
using Ralvelia.Models.UiModel.Notification;
using Ralvelia.Presentation.MaterialDesign.ToastMessages.Helpers;
using Ralvelia.Services.BackendResServ;
using Ralvelia.Services.BackendResServ.MqttServ;
using Ralvelia.Services.CacheServ;
using Ralvelia.Services.ExceptionHandler;
using Ralvelia.Services.FormatData;
using Ralvelia.Services.HardwareServices.Printing113GPTServ;
using Ralvelia.Services.NavigationServices.Service;
using Ralvelia.Services.NotificationSendingServices.LoggingServ.DirectLocalStorageEntryPoint;
using Ralvelia.Services.NotificationSendingServices.LoggingServ.FireBaseEntryPoint;
using Ralvelia.Services.NotificationSendingServices.LoggingServ.SendingOptionFacade;
using Ralvelia.Services.NotificationSendingServices.SocketSendingServ;
using Ralvelia.Services.PrinterService;
using Ralvelia.Services.PrinterService.Notifier;
using Ralvelia.Services.Repository.OrderRepo;
using Ralvelia.Services.ToastServ;
using Ralvelia.Services.UiNavigationServices;
using Ralvelia.Stores.PageStores;
using Ralvelia.Utils;
using Ralvelia.Utils.ClassExtentions;
using Ralvelia.Utils.MoneyConvert;
using Ralvelia.Utils.NumberTransfer;
using Ralvelia.Utils.OrderStatus;
using Ralvelia.Utils.PrintReceipt;
using Ralvelia.ViewModels.UiSharedComponents.AlertDialog;
using Ralvelia.ViewModels.UiSharedComponents.CustomerInfo;
using Ralvelia.ViewModels.UiSharedComponents.DeliveryInfo;
using Ralvelia.ViewModels.UiSharedComponents.DeliverySearching;
using Ralvelia.ViewModels.UiSharedComponents.DriverInfo;
using Ralvelia.ViewModels.UiSharedComponents.MainShareResources;
using Ralvelia.ViewModels.UiSharedComponents.OrderApprovalNotifyView;
using Ralvelia.ViewModels.UiSharedComponents.PendingOrder;
using Ralvelia.ViewModels.UiSharedComponents.PendingOrderDetails;
using Ralvelia.ViewModels.UiSharedComponents.TableSelect;
using Ralvelia.Views.Pages.TakeAways;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Timers;
using System.Windows;
using static Ralvelia.Models.UiModel.UiAppDataModel;
using static Ralvelia.Services.CacheServ.CacheTableManager;
using static Ralvelia.Services.UiNavigationServices.UiNavigationLogic;
using static Ralvelia.Utils.OrderStatus.OrderDataStatus;
using static Ralvelia.Utils.PrintReceipt.PaperPrinterUtils;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;


namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class DetailPageVM : ObservableObject
    {
        // Display texts
        [ObservableProperty]
        public partial string OrderStatusDisplay { get; set; }
        /// <summary>
        /// String display properties start as null until first assigned, so a bound text element
        /// shows nothing before the first assignment.
        /// </summary>
        [ObservableProperty]
        public partial string PrintStatusDisplay { get; set; }
        [ObservableProperty]
        public partial string PrintLabelStatusDisplay { get; set; }
        [ObservableProperty]
        public partial string OrderTimeDisplay { get; set; }
        /// <summary>
        /// Assigning an equal string does not raise PropertyChanged, because the generated setter
        /// compares old and new values first, so repeated refreshes with unchanged text cause no
        /// extra view updates.
        /// </summary>
        [ObservableProperty]
        public partial string PickupTimeDisplay { get; set; }
        [ObservableProperty]
        public partial string CompleteTimeDisplay { get; set; }
        [ObservableProperty]
        public partial string CanceledTimeDisplay { get; set; }

        // Financials
        [ObservableProperty]
        public partial string TotalDisplay { get; set; }
        /// <summary>
        /// Amounts are held as already formatted strings, so no arithmetic or rounding happens here
        /// and the view shows exactly the text it is given.
        /// </summary>
        [ObservableProperty]
        public partial string SubTotalDisplay { get; set; }
        [ObservableProperty]
        public partial string MerchantFeeDisplay { get; set; }
        [ObservableProperty]
        public partial string TaxFeeDisplay { get; set; }
        [ObservableProperty]
        public partial string PrepaidAmountDisplay { get; set; }
        [ObservableProperty]
        public partial string RemainingAmountDisplay { get; set; }
        [ObservableProperty]
        public partial string TotalBeforePrepaidDisplay { get; set; }
        /// <summary>
        /// Boolean properties default to false, so every section and button guarded by one of these
        /// flags stays hidden or off until something sets it to true.
        /// </summary>
        [ObservableProperty]
        public partial bool ShowTotalBeforePrepaidInfo { get; set; }

        // Flags and visibility

        [ObservableProperty]
        public partial bool IsRestoOrWebsite { get; set; }
        /// <summary>
        /// These order state flags are independent properties; nothing here keeps completed,
        /// canceled and active mutually exclusive, so any combination is possible if assigned that
        /// way.
        /// </summary>
        [ObservableProperty]
        public partial bool IsOrderCompleted { get; set; }
     
        [ObservableProperty]
        public partial bool IsOrderCanceled { get; set; }

        [ObservableProperty]
        public partial bool IsOrderActive { get; set; }

        [ObservableProperty]
        public partial bool ShowCustomerInfo { get; set; }

        [ObservableProperty]
        public partial bool ShowDriverInfo { get; set; }

        [ObservableProperty]
        public partial bool ShowDeliverySearching { get; set; }
  
        [ObservableProperty]
        public partial bool ShowDeliveryInfo { get; set; }

        /// <summary>
        /// Each button flag is separate from the order state flags above, so it does not change by
        /// itself when those flags change and must be assigned on its own.
        /// </summary>
        [ObservableProperty]
        public partial bool ShowCancelButton { get; set; }
    
        [ObservableProperty]
        public partial bool ShowCancelCompletedButton { get; set; }
    
        [ObservableProperty]
        public partial bool ShowEditButton { get; set; }
        [ObservableProperty]
        public partial bool ShowPayButton { get; set; }
        [ObservableProperty]
        public partial bool ShowDeliveryButton { get; set; }
        [ObservableProperty]
        public partial bool ShowReOrderButton { get; set; }
        [ObservableProperty]
        public partial bool ShowVietQrSection { get; set; }

        // Company info
        [ObservableProperty]
        public partial bool ShowCompanyInfo { get; set; }

        /// <summary>
        /// Setting the name alone does not reveal it, because its visibility depends on a separate
        /// flag.
        /// </summary>
        [ObservableProperty]
        public partial string CompanyName { get; set; }

        /// <summary>
        /// Change notification fires only when a different list instance is assigned, since the
        /// generated setter compares references; adding or removing lines in the existing list
        /// leaves bindings stale, so replace the whole list to refresh the view.
        /// </summary>
        [ObservableProperty]
        public partial List<string> CompanyInfoDetailLines { get; set; }

        [ObservableProperty]
        public partial bool ShowPrepaidInfo { get; set; }

        /// <summary>
        /// Like the other display flags, this starts as false and only governs visibility, so the
        /// matching fee text can hold a value while still hidden.
        /// </summary>
        [ObservableProperty]
        public partial bool ShowMerchantFee { get; set; }
    }
}
