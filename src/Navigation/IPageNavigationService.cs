/*
 * Page-level navigation between UserControl pages. It supports forward, replace, reset-to-root and
 * back moves, plus default forward and back transitions. The Navigated event reports the page
 * shown.
 */
using Ralvelia.Animations;
using System.Windows.Controls;

namespace Ralvelia.Navigation
{
    public interface IPageNavigationService
    {
        event System.EventHandler<System.Windows.Controls.UserControl> Navigated;
        void NavigateTo(System.Windows.Controls.UserControl page, object? parameter = null);
        void NavigateReplace(System.Windows.Controls.UserControl page, object? parameter = null);
        void ResetToRoot(object? parameter = null);

        /// <summary>
        /// The typed overloads bind the parameter type to the page through
        /// INavigatablePage&lt;TParameter&gt;, so a mismatched argument fails at compile time.
        /// </summary>
        void NavigateTo<TPage, TParameter>(TParameter parameter) where TPage : System.Windows.Controls.UserControl, INavigatablePage<TParameter>;
        void NavigateTo<TPage>() where TPage : System.Windows.Controls.UserControl, INavigatablePage;

        bool CanGoBack { get; }
        void GoBack(object? parameter = null);
        void SetDefaultTransition(TransitionType forwardTransition, TransitionType backTransition);
    }
}
