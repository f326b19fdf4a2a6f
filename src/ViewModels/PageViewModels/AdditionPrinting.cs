using Ralvelia.Models;
using CommunityToolkit.Mvvm.Messaging;
using Ralvelia.Resources.Assets;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Ralvelia.Messages;
using Ralvelia.ViewModels.UserControlViewModels;
using System.Management;
using Ralvelia.Resources.IconFonts;
using Ralvelia.Helper;
using Ralvelia.Enums;
using Ralvelia.ViewModels.UserControlViewModels.NetworkPrinting;
using Ralvelia.Constants;
using Ralvelia.Helper.MqttManeger;
using Ralvelia.Helper.FireBase;
using Newtonsoft.Json.Linq;
using Ralvelia.Helper.MqttManeger.Arg;
using Firebase.Auth;
using System.Text.Json;
using Ralvelia.Constants.MqttConst;
using Ralvelia.Resources.IconFonts.Material;
using Ralvelia.Views.WindowCustom;
using QRCoder;
using System.Drawing.Imaging;
using System.Windows.Controls;
using System.Linq.Expressions;
using Ralvelia.Resources.Fonts;
using System.Windows.Interop;
using System.Windows.Xps.Packaging;
using WinRT;
using System.Windows.Documents;
using Ralvelia.ViewModels.UserControlViewModels.Shop;
using Ralvelia.Views.UserControls.Shop;

namespace Ralvelia.ViewModels.PageViewModels;

/// <summary>
/// Credentials received for the message broker connection. The ids default to 0 and the username to
/// an empty string, so an unset value looks the same as a real zero or empty one.
/// </summary>
internal class MqttUserCredentials
{
    public int uid { get; set; }
    public int foodyUid { get; set; }
    public string username { get; set; } = string.Empty;
}

/// <summary>
/// Class for managing additional printing states to prevent duplicates
/// </summary>
public class AdditionPrintingInfo
{
    /// <summary>
    /// This property indicates whether a print job is currently in progress.
    /// to prevent multiple print jobs from being processed simultaneously.
    /// </summary>
    public bool IsPrinting { get; set; } = false;
    /// <summary>
    /// Null until a print task is assigned.
    /// </summary>
    public Task? CurrentTask { get; set; }
    /// <summary>
    /// Starts empty, so at first no order counts as printed. A List keeps duplicate ids and checks
    /// membership by scanning every entry.
    /// </summary>
    public List<string> PrintedOrderIds { get; set; } = new();
}
