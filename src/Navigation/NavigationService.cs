/*
 * Resolves windows of a requested type from the app's service provider and shows them. A window
 * that implements INavigatable is given the optional parameter first. Windows are closed by type.
 */
using Ralvelia.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using System.Windows;

namespace Ralvelia.Navigation;

public class NavigationService : INavigationService
{
    public void NavigateTo<T>(object? parameter = null) where T : Window
    {
        var window = App.ServiceProvider.GetRequiredService<T>();

        if (window is INavigatable navigatable)
        {
            navigatable.OnNavigatedTo(parameter);
        }

        // Main window and tray icon target are repointed before Show, so the tray acts on the
        // newly shown window.
        Application.Current.MainWindow = window;
        App.ServiceProvider.GetService<TrayIconService>()?.SetMainWindow(window);
        window.Show();
    }

    public void CloseWindow<T>() where T : Window
    {
        // Only the first open window of type T is closed. If none is open, this does nothing.
        var window = Application.Current.Windows.OfType<T>().FirstOrDefault();
        window?.Close();
    }
}
