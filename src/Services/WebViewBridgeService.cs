using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace Ralvelia.Services;

/// <summary>
/// Chuẩn bị WebView2 cho các trang web (Jalnoro-web, trang đối tác, nội dung thông báo) mở trong
/// app. Every WebView2 of the app that is created without its own environment uses the folder
/// named by WEBVIEW2_USER_DATA_FOLDER, so this points it at the local app folder (the install
/// folder may not be writable) and creates the environment once, which fails early and is
/// logged by the caller when the WebView2 runtime is missing.
/// </summary>
public sealed class WebViewBridgeService
{
    public static WebViewBridgeService Instance { get; } = new();

    private CoreWebView2Environment? _environment;

    private WebViewBridgeService()
    {
    }

    public async Task InitializeAsync(Window owner)
    {
        if (_environment != null) return;

        var userDataFolder = Path.Combine(AppEnvironment.LocalFolder, "WebView2");
        Directory.CreateDirectory(userDataFolder);
        Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", userDataFolder);

        _environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
    }
}
