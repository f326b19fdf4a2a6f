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
