using Ralvelia.Models;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Management;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using QRCoder;
using System.Drawing.Imaging;
using System.Windows.Controls;
using System.Linq.Expressions;
using System.Windows.Interop;
using System.Windows.Xps.Packaging;
using WinRT;
using System.Windows.Documents;

namespace Ralvelia.ViewModels.PageViewModels;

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
