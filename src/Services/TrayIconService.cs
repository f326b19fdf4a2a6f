/*
 * Keeps a WPF window alive in the notification area: closing the window is turned into hiding it,
 * and the tray icon or its menu brings it back. Initialize hooks the window's Closing event
 * through SetMainWindow, then builds the TaskbarIcon and its two-item context menu on the
 * dispatcher thread. The _isExiting flag is the shared state: ExitApplication sets it before
 * shutting down, so OnMainWindowClosing lets that close go through instead of cancelling it.
 * ShowMainWindow and HideToTray fall back to Application.Current.MainWindow when the tracked
 * window is null or no longer among the application's open windows.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Hardcodet.Wpf.TaskbarNotification;

namespace Ralvelia.Services
{
    public class TrayIconService : IDisposable
    {
        /// <summary>
        /// Created only in Initialize, and every use goes through ?., so balloon tips and disposal
        /// do nothing until the icon exists.
        /// </summary>
        private TaskbarIcon? _taskbarIcon;
        private Window? _mainWindow;
        /// <summary>
        /// Set only by ExitApplication and never reset, so once true, closes are no longer
        /// cancelled.
        /// </summary>
        private bool _isExiting = false;

        public TrayIconService()
        {
        }

        public void Initialize(Window mainWindow)
        {
            // Bind Close event to detect exit
            SetMainWindow(mainWindow);

            // Invoke runs the block synchronously on the UI thread, where the TaskbarIcon and menu
            // controls must be created; if an exception is thrown inside, _taskbarIcon may stay
            // null.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // Create TaskbarIcon
                    _taskbarIcon = new TaskbarIcon
                    {
                        ToolTipText = "Jalnoro - Quản lý đơn hàng",
                        IconSource = GetApplicationIcon()
                    };

                    // Tạo ContextMenu theo style dark glossy
                    var contextMenu = new ContextMenu
                    {
                        Style = (Style)Application.Current.Resources["ModernTrayContextMenuStyle"]
                    };

                    // Menu item: Mở ứng dụng
                    var openMenuItem = new MenuItem
                    {
                        Header = "Mở ứng dụng Jalnoro",
                        FontWeight = FontWeights.Bold,
                        Style = (Style)Application.Current.Resources["ModernTrayMenuItemStyle"]
                    };
                    // A left click on the icon also leads to ShowMainWindow, so both paths restore
                    // the window the same way.
                    openMenuItem.Click += (s, e) => ShowMainWindow();

                    // Menu item: Thoát
                    var exitMenuItem = new MenuItem
                    {
                        Header = "Thoát",
                        Style = (Style)Application.Current.Resources["ModernTrayMenuItemStyle"]
                    };
                    exitMenuItem.Click += (s, e) => ExitApplication();

                    contextMenu.Items.Add(openMenuItem);
                    contextMenu.Items.Add(exitMenuItem);

                    _taskbarIcon.ContextMenu = contextMenu;

                    // Event handlers
                    _taskbarIcon.TrayLeftMouseDown += (s, e) => ShowMainWindow();
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// The handler is removed from the previous window first, so calling this again, even with
        /// the same window, leaves exactly one Closing subscription.
        /// </summary>
        public void SetMainWindow(Window mainWindow)
        {
            if (_mainWindow != null)
                _mainWindow.Closing -= OnMainWindowClosing;

            _mainWindow = mainWindow;
            _mainWindow.Closing += OnMainWindowClosing;
        }

        /// <summary>
        /// While not exiting, a user close (title bar button, Alt+F4) is cancelled and the window
        /// only hidden, so the process keeps running.
        /// </summary>
        private void OnMainWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isExiting)
                return;

            e.Cancel = true;
            HideToTray();
        }

        private ImageSource GetApplicationIcon()
        {
            try
            {
                // If loading this packed icon throws, the second icon is tried; a failure there is
                // not caught here and ends icon creation in Initialize.
                return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Logos/jalnoro-app-tray.ico"));
            }
            catch
            {
                return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Logos/jalnoro-trans-logo.ico"));
            }
        }

        public void ShowMainWindow()
        {
            // Picks up the current main window when the tracked one was closed; a window chosen
            // this way gets no Closing handler, since only SetMainWindow attaches it.
            if (_mainWindow == null || !Application.Current.Windows.OfType<Window>().Contains(_mainWindow))
            {
                _mainWindow = Application.Current.MainWindow;
            }

            if (_mainWindow == null)
                return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // Show comes first because a hidden window cannot be activated; setting Normal
                    // restores a minimized window before Activate brings it forward.
                    _mainWindow.Show();
                    _mainWindow.WindowState = WindowState.Normal;
                    _mainWindow.Activate();
                    _mainWindow.Focus();
                }
                catch (Exception)
                {
                }
            });
        }

        public void HideToTray()
        {
            if (_mainWindow == null || !Application.Current.Windows.OfType<Window>().Contains(_mainWindow))
            {
                _mainWindow = Application.Current.MainWindow;
            }

            if (_mainWindow == null)
                return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // Hide keeps the window object and its state, so ShowMainWindow can redisplay
                    // the same instance.
                    _mainWindow.Hide();
                    ShowBalloonTip(
                        "Jalnoro vẫn đang chạy",
                        "Ứng dụng đang chạy ngầm. Click vào icon để mở lại.",
                        BalloonIcon.Info
                    );
                }
                catch (Exception)
                {
                }
            });
        }

        public void ExitApplication()
        {
            try
            {
                // Must be set before Shutdown, because Shutdown closes windows and raises Closing,
                // which would otherwise be cancelled.
                _isExiting = true;
                // Removes the icon from the notification area before the process ends.
                _taskbarIcon?.Dispose();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    Application.Current.Shutdown();
                });
            }
            catch (Exception)
            {
            }
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon icon = BalloonIcon.Info)
        {
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Does nothing if Initialize has not created the icon.
                    _taskbarIcon?.ShowBalloonTip(title, message, icon);
                });
            }
            catch (Exception)
            {
            }
        }

        public bool IsExiting() => _isExiting;

        /// <summary>
        /// Unhooking Closing means the window closes normally after disposal instead of being
        /// hidden.
        /// </summary>
        public void Dispose()
        {
            if (_mainWindow != null)
                _mainWindow.Closing -= OnMainWindowClosing;
            _taskbarIcon?.Dispose();
        }
    }
}
