using System.Collections.Generic;

namespace Ralvelia.ViewModels.PageViewModels;

/// <summary>
/// Holds no logic of its own: IsPrinting and PrintedOrderIds change only when outside code sets
/// them. PrintedOrderIds starts as an empty list, never null, and nothing here stops the same order
/// id from being added twice.
/// </summary>
public class AdditionPrintingInfo {
    /// <summary>
    /// Whether addition printing is currently in progress.
    /// </summary>
    public bool IsPrinting { get; set; } = false;

    /// <summary>
    /// List of order IDs that have been printed by this addition printing instance.
    /// </summary>
    public List<string> PrintedOrderIds { get; set; } = [];
}
