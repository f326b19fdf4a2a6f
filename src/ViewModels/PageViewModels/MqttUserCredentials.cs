using System.Collections.Generic;

namespace Ralvelia.ViewModels.PageViewModels;

/// <summary>
/// Represents MQTT user credentials.
///
/// This class encapsulates user identification information used for MQTT connections,
/// including the username and associated user IDs.
/// </summary>
internal class MqttUserCredentials {
    /// <summary>
    /// Gets or sets the username for MQTT connection authentication.
    /// </summary>
    public string username { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the MQTT user ID.
    /// </summary>
    public int uid { get; set; } = 0;

    /// <summary>
    /// Gets or sets the associated store user ID.
    /// </summary>
    public int foodyUid { get; set; } = 0;
}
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
