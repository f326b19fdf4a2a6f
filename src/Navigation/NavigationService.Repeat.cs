/*
 * Opens windows resolved from the service provider and closes them by type. NavigateTo passes the
 * parameter in first, then makes the window the application's main window and the tray icon's
 * window, and shows it last, so setup is done before it appears.
 */
using Ralvelia.Navigation;
using Ralvelia.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using System.Windows;

namespace Ralvelia.Navigation
{
    public class NavigationService : INavigationService
    {
        public void NavigateTo<T>(object parameter = null) where T : Window
        {
            // Resolve từ DI (để inject service)
            var newWindow = App.ServiceProvider.GetRequiredService<T>();

            // Nếu window implement INavigatable → call lifecycle
            if (newWindow is INavigatable navigatable)
            {
                navigatable.OnNavigatedTo(parameter);
            }

            Application.Current.MainWindow = newWindow;
            App.ServiceProvider.GetService<TrayIconService>()?.SetMainWindow(newWindow);

            newWindow.Show();            
        }

        public void CloseWindow<T>() where T : Window
        {
            // Closes only the first open window of type T; if none is open, nothing happens.
            var window = Application.Current.Windows.OfType<T>().FirstOrDefault();
            window?.Close();
        }

       
    }
}
