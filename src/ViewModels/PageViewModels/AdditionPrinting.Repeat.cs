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
