using System.Windows;

namespace Ralvelia.Navigation
{
    /// <summary>
    /// Service for handling navigation between pages
    /// </summary>
    public interface INavigationService
    {
        /// <summary>
        /// This works on Window types, unlike IPageNavigationService, which swaps UserControls.
        /// </summary>
        void NavigateTo<T>(object? parameter = null) where T : Window;
        void CloseWindow<T>() where T : Window;
    }
}
