/*
 * Holds the detail page's delivery-partner, preparation-time, rating, shared order and driver
 * display state as fields marked with CommunityToolkit's ObservableProperty, each of which gets a
 * generated public property that raises change notifications for the view. Most sections pair
 * display strings that start with placeholder text with bool Show flags that start false, so
 * everything stays hidden until the flags are set.
 */
using Ralvelia.Helpers;
using Ralvelia.Services.Api;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class DetailPageVM : ObservableObject
    {
        // Restaurant partner grab opt
        [ObservableProperty]
        private string driverPickupTimeDisplay = "ใช้เวลาประมาณ 14 นาที.";
        /// <summary>
        /// Defaults to false, so the pickup-time text above stays hidden even though it has a
        /// preset value.
        /// </summary>
        [ObservableProperty]
        private bool showDriverPickupTime;
        [ObservableProperty]
        private bool showActualShipFee;
        /// <summary>URL for "ช่วยเหลือ หรือแจ้งปัญหาการส่ง".</summary>
        [ObservableProperty]
        private string grabSupportLink =
            "https://partner-portal.grab.com/functions/help?formId=500099";
        [ObservableProperty]
        private bool showGrabSupportLink;
        [ObservableProperty]
        private bool showCancelDeliveryPartnerButton;

        // GrabAdjustOpt
        [ObservableProperty]
        private bool showGrabEstimateOptSection;
        [ObservableProperty]
        private string grabOptTimeDisplay = "45";
        /// <summary>
        /// Stored as text rather than a number, so any stepping of this time has to parse it and
        /// write it back as a string.
        /// </summary>
        [ObservableProperty]
        private bool grabOptDecreaseEnabled = true;
        /// <summary>
        /// Both step buttons start enabled, along with the decrease flag above.
        /// </summary>
        [ObservableProperty]
        private bool grabOptIncreaseEnabled = true;
        [ObservableProperty]
        private bool showGrabOptConfirmButton;
        /// <summary>
        /// A flag that can mark the time-adjust request as in progress.
        /// </summary>
        [ObservableProperty]
        private bool isLoadingGrabAdjustOpt;

        // Driver vs Customer vs Jalnoro rating
        [ObservableProperty]
        private bool showDriverReviewButton;
        [ObservableProperty]
        private bool showCustomerReviewButton;
        [ObservableProperty]
        private bool showCustomerAnalysisButton;
        [ObservableProperty]
        private bool showDriverPlatformRating;
        /// <summary>
        /// Five hollow stars show an empty rating until a value is set.
        /// </summary>
        [ObservableProperty]
        private string driverPlatformRatingStars = "☆☆☆☆☆";
        /// <summary>
        /// Shown with the stars as a score out of five, with "-" before any rating is set.
        /// </summary>
        [ObservableProperty]
        private string driverPlatformRatingFractionText = "-/5";

        // Shared section
        [ObservableProperty]
        private string connectorMerchantNameDisplay = "Grab Connector";
        [ObservableProperty]
        private bool showConnectorMerchantName;
        /// <summary>
        /// Default text for zero items.
        /// </summary>
        [ObservableProperty]
        private string itemCountSummary = "0 รายการ";

        [ObservableProperty]
        private string jalnoroReceiveTimeDisplay = "-";
        [ObservableProperty]
        private string expectedDeliveryTimeDisplay = "-";
        [ObservableProperty]
        private string orderIdShort = "-";
        [ObservableProperty]
        private bool showJalnoroReceiveTime;
        [ObservableProperty]
        private bool showExpectedDeliveryTime;
        [ObservableProperty]
        private bool showPickupTime;

        [ObservableProperty]
        private bool showVatIncludedSection;

        // Driver assigned
        [ObservableProperty]
        private bool showDriverSection;
        [ObservableProperty]
        private bool showShippingSection;
        [ObservableProperty]
        private string shippingNameDisplay = "Grab Courier";
        /// <summary>
        /// Placeholder text for when no driver name or phone number is available.
        /// </summary>
        [ObservableProperty]
        private string nonRestoDriverName = "ไม่พบข้อมูล";
        [ObservableProperty]
        private string nonRestoDriverPhone = "ไม่พบข้อมูล";
        [ObservableProperty]
        private bool showPaymentTypeBadge;
    }
}
