/*
 * Configuration holders: StoreJsonAppConfig pairs the user's session details (access token, email,
 * phone, logged-in and checked flags) with the entered username and password, both created empty
 * so neither is null.
 */
namespace Ralvelia.Models.Config;

public class EnteredConfigModel
{
    public string EnteredUserName { get; set; } = "";

    public string EnteredPassword { get; set; } = "";
}

public class StoreJsonAppConfig
{
    public UserConfigModel User { get; set; } = new();

    public EnteredConfigModel Entered { get; set; } = new();
}

public class UserConfigModel
{
    public string UserAccessToken { get; set; } = "";

    public string UserEmail { get; set; } = "";

    public string UserPhone { get; set; } = "";

    public bool LoggedIn { get; set; }

    public bool Checked { get; set; }
}
