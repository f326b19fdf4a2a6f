/*
 * Holds bindable dashboard state: printer and sound choices, a printer-option confirmation dialog,
 * service-request and low-stock modals, store and user details, update and download status, and
 * connection text, color and icon for several delivery platforms. Each property is a partial
 * declaration that the CommunityToolkit.Mvvm source generator completes with a backing field and a
 * setter raising PropertyChanging and PropertyChanged, so bound views refresh on assignment. No
 * logic lives here.
 */
using Ralvelia.Assets.Structure;
using Ralvelia.Assets.Structure.Printer;
using Ralvelia.Services;
using Ralvelia.Services.DataStore;
using Ralvelia.Utils;
using Ralvelia.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using MaterialDesignThemes.Wpf;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Web.WebView2.Wpf;
using System.Text.Json;
using System.Windows;
using Velopack;
using Path = System.IO.Path;

namespace Ralvelia.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    /// <summary>
    /// The generated setter compares values with EqualityComparer&lt;string&gt;.Default and skips
    /// notification when nothing changed, so assigning the same option twice raises no events.
    /// </summary>
    [ObservableProperty]
    public partial string CurrentPrinterOption { get; set; }

    [ObservableProperty]
    public partial string CurrentSoundOption { get; set; }

    /// <summary>
    /// Like every bool in this list, it starts false because no initializer is given; the generator
    /// also emits partial OnShowPrinterOptionConfirmDialogChanged hooks that can react to each
    /// change.
    /// </summary>
    [ObservableProperty]
    public partial bool ShowPrinterOptionConfirmDialog { get; set; }

    [ObservableProperty]
    public partial string PrinterOptionConfirmTitle { get; set; }

    [ObservableProperty]
    public partial string PrinterOptionConfirmDescription { get; set; }

    /// <summary>
    /// With no initializer, this string starts null, as do all string properties declared here,
    /// until something assigns it.
    /// </summary>
    [ObservableProperty]
    public partial string PendingPrinterOption { get; set; }

    [ObservableProperty]
    public partial bool ShowRestoServiceRequestModal { get; set; }

    [ObservableProperty]
    public partial string RestoServiceRequestTableName { get; set; }

    [ObservableProperty]
    public partial string RestoServiceRequestTimeText { get; set; }

    [ObservableProperty]
    public partial bool ShowLowQtyInventoryModal { get; set; }

    [ObservableProperty]
    public partial string LowQtyInventoryMessage { get; set; }

    [ObservableProperty]
    public partial string StoreName { get; set; }

    [ObservableProperty]
    public partial string MyReferralCode { get; set; }

    [ObservableProperty]
    public partial string UserEmail { get; set; }

    [ObservableProperty]
    public partial string UserRole { get; set; }

    [ObservableProperty]
    public partial string StaffName { get; set; }

    [ObservableProperty]
    public partial string AppVersion { get; set; }

    [ObservableProperty]
    public partial bool HasUpdate { get; set; }

    [ObservableProperty]
    public partial string NewVersion { get; set; }

    [ObservableProperty]
    public partial bool IsDownloading { get; set; }

    /// <summary>
    /// Plain int defaulting to 0; the generated setter adds no range check, so any assigned value
    /// is stored and announced as is.
    /// </summary>
    [ObservableProperty]
    public partial int DownloadProgress { get; set; }

    [ObservableProperty]
    public partial bool RequiresAuthorization { get; set; }

    [ObservableProperty]
    public partial bool IsExternalViewer { get; set; }

    /// <summary>
    /// Each platform gets text, color and icon as separate strings; nothing here keeps the three in
    /// step, so each must be assigned on its own.
    /// </summary>
    [ObservableProperty]
    public partial string GrabFoodConnectionText { get; set; }

    [ObservableProperty]
    public partial string GrabFoodConnectionColor { get; set; }

    [ObservableProperty]
    public partial string GrabFoodConnectionIcon { get; set; }

    [ObservableProperty]
    public partial string ShopeeFoodConnectionText { get; set; }

    [ObservableProperty]
    public partial string ShopeeFoodConnectionColor { get; set; }

    [ObservableProperty]
    public partial string ShopeeFoodConnectionIcon { get; set; }

    [ObservableProperty]
    public partial string DeliveryKConnectionText { get; set; }

    [ObservableProperty]
    public partial string DeliveryKConnectionColor { get; set; }

    [ObservableProperty]
    public partial string DeliveryKConnectionIcon { get; set; }

    [ObservableProperty]
    public partial string BeFoodConnectionText { get; set; }

    /// <summary>
    /// Held as a string rather than a brush, so the property itself does not check that the value
    /// names a valid color.
    /// </summary>
    [ObservableProperty]
    public partial string BeFoodConnectionColor { get; set; }
}
