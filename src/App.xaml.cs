/*
 * Runs the WPF app as a single instance. A named mutex decides which process owns the app; a later
 * launch signals a named auto-reset event and shuts down, and the owner waits on that event from
 * the thread pool and brings its window forward. The owner then runs Velopack startup, tries to
 * set up toast notifications, shows a splash, loads config and settings, and opens the dashboard
 * or the onboarding window. That window is handed to the tray service and the signing and web
 * bridge services, and OnExit releases the handles and the mutex.
 */
using System.Runtime.InteropServices;
using System.Threading;
using Velopack;
using Ralvelia.Services;
using Ralvelia.Views;
using Ralvelia.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Threading.Tasks;
using System.Windows;
using Ralvelia.Config;
using System;
using System.Linq;

namespace Ralvelia;

public partial class App : Application
{
    /// <summary>
    /// The same identifier goes to the process AppUserModelID call, the Start Menu shortcut helper
    /// and the COM toast registration below.
    /// </summary>
    private const string AppUserModelId = "RalveLia";
    /// <summary>
    /// Both names are system-wide, so processes meet only when they use identical strings.
    /// </summary>
    private const string SingleInstanceMutexName = "Ralvelia_RELEASE_SINGLE_INSTANCE_MUTEX";
    private const string SingleInstanceActivationEventName = "Ralvelia_RELEASE_SINGLE_INSTANCE_MUTEX_ACTIVATE_EVENT";
    /// <summary>
    /// Static copy assigned in Application_Startup; it stays null until then, and DashboardWindow
    /// reads it from its constructor.
    /// </summary>
    public static System.IServiceProvider ServiceProvider { get; private set; } = null!;

    private System.IServiceProvider _serviceProvider;
    private Mutex? _singleInstanceMutex;
    private EventWaitHandle? _singleInstanceActivationEvent;
    private RegisteredWaitHandle? _singleInstanceActivationRegistration;
    private TrayIconService? _trayService;
    /// <summary>
    /// Set only in the process that created the mutex; OnExit releases the mutex only then, because
    /// ReleaseMutex throws when the caller does not own it.
    /// </summary>
    private bool _isSingleInstanceOwner;

    public App()
    {
        // Vô hiệu hoá proxy môi trường trước khi khởi tạo DI (bao gồm
        // AuthService và mọi service REST/Firebase) để mọi HttpClient
        // phía sau đi thẳng tới server.
        ProxyEnvironment.IgnoreEnvironmentProxy();
        _serviceProvider = DependencyInjection.ServiceProviderConfiguration.ConfigureServices();
    }
    
    [DllImport("shell32.dll", SetLastError = true)]
    private static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string AppID);

    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        // With initiallyOwned true, this thread owns the mutex only when createdNew is true; if
        // another process already holds the name, nothing is owned here.
        _singleInstanceMutex = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out var createdNew);
        _singleInstanceActivationEvent = new EventWaitHandle(
            initialState: false,
            EventResetMode.AutoReset,
            SingleInstanceActivationEventName);

        // A later launch wakes the owner's waiter and exits before any window, DI lookup or
        // Velopack call.
        if (!createdNew)
        {
            _singleInstanceActivationEvent.Set();
            Shutdown();
            return;
        }

        _isSingleInstanceOwner = true;
        // executeOnlyOnce false re-arms the wait after each signal, so every later launch triggers
        // activation; the callback runs on a thread-pool thread.
        _singleInstanceActivationRegistration = ThreadPool.RegisterWaitForSingleObject(
            _singleInstanceActivationEvent,
            (_, _) => ActivateRunningInstanceWindow(),
            state: null,
            millisecondsTimeOutInterval: Timeout.Infinite,
            executeOnlyOnce: false);

        VelopackApp.Build().Run();

        // Khởi tạo notification backend (cái này để app có thể tiếp tục chạy khi đóng cửa sổ thể show toast được)
        try
        {
            SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
            ToastHelper.EnsureStartMenuShortcut(AppUserModelId);

            DesktopNotificationManagerCompat.RegisterAumidAndComServer<MyNotificationActivator>(AppUserModelId);
            DesktopNotificationManagerCompat.RegisterActivator<MyNotificationActivator>();
        }
        catch (Exception)
        {
            // Notification backend init is best-effort — app vẫn chạy được
            // không có toast.
        }
        
        ServiceProvider = _serviceProvider;
        // Either flag hides the chosen window in the tray instead of showing it.
        var startMinimized = e.Args.Contains("--minimized") || e.Args.Contains("-m");
        
        var splash = _serviceProvider.GetRequiredService<SplashWindow>();
        splash.Show();
        
        await Task.Delay(800);
        
        // Config must be loaded before CheckLoginStatus reads the stored token.
        ConfigService.Load();
        
        await AuthService.GetAppSettings();
        
        var allAccounts = SecureStorageService.GetUserAccounts();
        
        // Chỉ vào trang chủ khi token của user đang login còn hợp lệ
        // và máy đã có ít nhất một tài khoản lưu sẵn.
        Window nextWindow;
        
        // A valid token alone is not enough: a null or empty account list still leads to
        // onboarding.
        if (await CheckLoginStatus() && allAccounts != null && allAccounts.Count > 0)
        {
            nextWindow = _serviceProvider.GetRequiredService<DashboardWindow>();
        }
        else
        {
            nextWindow = _serviceProvider.GetRequiredService<OnboardingWindow>();
        }
        
        // Set explicitly; DashboardWindow's closing handler compares itself with MainWindow to
        // choose between hiding and really closing.
        MainWindow = nextWindow;
        
        _trayService = _serviceProvider.GetRequiredService<TrayIconService>();
        _trayService.Initialize(nextWindow);
        
        if (startMinimized)
        {
            _trayService.HideToTray();
        }
        else
        {
            nextWindow.Show();
        }

        // Init SPF signing service for desktop apps
        try
        {
            await SpfSigningService.Instance.InitializeAsync(nextWindow);
        }
        catch (Exception)
        {
            // SPF signing init is best-effort
        }

        // Init WebView2 bridge for Jalnoro-web
        try
        {
            await WebViewBridgeService.Instance.InitializeAsync(nextWindow);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"WebViewBridge init error: {ex}");
        }

        // The splash closes only after every await above, so it stays up during service setup.
        splash.Close();
    }

    /// <summary>
    /// Called on the thread pool, so the work is queued to the UI thread. It prefers the tray
    /// service and falls back to restoring MainWindow directly while the tray is still unset.
    /// </summary>
    private void ActivateRunningInstanceWindow()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                if (_trayService != null)
                {
                    _trayService.ShowMainWindow();
                    return;
                }

                if (MainWindow == null)
                {
                    return;
                }

                if (!MainWindow.IsVisible)
                {
                    MainWindow.Show();
                }

                if (MainWindow.WindowState == WindowState.Minimized)
                {
                    MainWindow.WindowState = WindowState.Normal;
                }

                MainWindow.Activate();
                MainWindow.Focus();
            }
            catch (Exception)
            {
                // Single-instance activation is best-effort.
            }
        }));
    }

    /// <summary>
    /// A null or empty token returns false without calling the server; otherwise the server's
    /// verification result is returned.
    /// </summary>
    private async Task<bool> CheckLoginStatus()
    {
        var token = ConfigService.Config.User.UserAccessToken;
        if (string.IsNullOrEmpty(token)) return false;
        
        return await AuthService.VerifyTokenAsync(token);
    }
    
    protected override void OnExit(ExitEventArgs e)
    {
        // Cleanup tray icon
        _serviceProvider.GetService<TrayIconService>()?.Dispose();

        // Stops the wait callback before disposing the event it waits on.
        _singleInstanceActivationRegistration?.Unregister(null);
        _singleInstanceActivationEvent?.Dispose();

        if (_isSingleInstanceOwner)
        {
            _singleInstanceMutex?.ReleaseMutex();
        }

        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }
}
