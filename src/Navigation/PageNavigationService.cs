/*
 * Drives page navigation inside one host ContentControl and keeps live instances of the pages that
 * were left on a stack. Every move (forward, replace, back or reset to root) first calls
 * OnNavigatedTo on pages that implement INavigatablePage. It then hands the page to
 * PageTransitions.ApplyTransition and raises Navigated from that transition's completion callback.
 * Forward and replace moves use one transition, back and reset use another, and
 * SetDefaultTransition changes both. The generic overloads build pages by reflection, passing this
 * service for IPageNavigationService parameters and resolving everything else through
 * App.ServiceProvider.
 */
using Ralvelia.Animations;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Controls;

namespace Ralvelia.Navigation
{
    /// <summary>
    /// Keeps a back stack of page instances, so pages revisited with GoBack keep their state
    /// instead of being rebuilt.
    /// </summary>
    public class PageNavigationService : IPageNavigationService
    {
        private readonly ContentControl _host;
        /// <summary>
        /// Holds the pages that were left, with the most recent on top. The page now displayed is
        /// read from the host's Content, not from this stack.
        /// </summary>
        private readonly Stack<UserControl> _backStack = new();

        public event EventHandler<UserControl>? Navigated;

        /// <summary>
        /// ResetToRoot also uses this as its test for whether the host already shows the root page.
        /// </summary>
        public bool CanGoBack => _backStack.Count > 0;

        private TransitionType _defaultTransition = TransitionType.FadeSlideLeft;
        private TransitionType _backTransition = TransitionType.FadeSlideRight;

        /// <summary>
        /// The host is fixed for the service's lifetime and is not checked here. A null host
        /// surfaces as InvalidOperationException at the first NavigateTo, ResetToRoot or
        /// NavigateReplace call.
        /// </summary>
        public PageNavigationService(ContentControl host)
        {
            _host = host;
        }

        /// <summary>
        /// NavigateTo and NavigateReplace use the forward transition, and GoBack and ResetToRoot
        /// use the back transition.
        /// </summary>
        public void SetDefaultTransition(TransitionType forwardTransition, TransitionType backTransition)
        {
            _defaultTransition = forwardTransition;
            _backTransition = backTransition;
        }

        /// <summary>
        /// Navigate to page instance (khi tạo thủ công)
        /// </summary>
        public void NavigateTo(UserControl page, object? parameter = null)
        {
            if (_host == null)
                throw new InvalidOperationException("Navigation host not set");
            // Re-navigating to the page already shown does not push it, so the stack never holds
            // the current page twice in a row.
            if (_host.Content is UserControl current && current != page)
            {
                // Example: showing A, then B, then C leaves B on top of A in the stack, with C in
                // the host. A later GoBack shows B, and ResetToRoot shows A.
                _backStack.Push(current);
            }

            // The page receives its parameter before the transition starts, so bindings are ready
            // when it appears.
            if (page is INavigatablePage navigatable)
            {
                navigatable.OnNavigatedTo(parameter);
            }

            // Navigated fires only after the transition completes, not when content is swapped.
            PageTransitions.ApplyTransition(_host, page, _defaultTransition, () =>
            {
                Navigated?.Invoke(this, page);
            });
        }

        /// <summary>
        /// Reset navigation về root page và không push vào back stack
        /// </summary>
        public void ResetToRoot(object? parameter = null)
        {
            if (_host == null)
                throw new InvalidOperationException("Navigation host not set");
            // With an empty stack the current page is already the root; it is only refreshed when
            // a parameter is given.
            if (!CanGoBack)
            {
                if (parameter != null && _host.Content is INavigatablePage currentPage)
                {
                    currentPage.OnNavigatedTo(parameter);
                }
                return;
            }

            UserControl? root = null;
            // Pops everything, so root ends as the bottom entry: the first page ever navigated
            // from. Intermediate pages are dropped.
            while (_backStack.Count > 0)
            {
                root = _backStack.Pop();
            }

            if (root == null)
                return;

            // Unlike the empty-stack branch above, the root is notified here even when the
            // parameter is null.
            if (root is INavigatablePage navigatable)
            {
                navigatable.OnNavigatedTo(parameter);
            }

            PageTransitions.ApplyTransition(_host, root, _backTransition, () =>
            {
                Navigated?.Invoke(this, root);
            });
        }

        /// <summary>
        /// Navigate replace (KHÔNG push back stack)
        /// </summary>
        public void NavigateReplace(UserControl page, object? parameter = null)
        {
            if (_host == null)
                throw new InvalidOperationException("Navigation host not set");
            // Replace does not push the current page, so GoBack skips over it.
            if (page is INavigatablePage navigatable)
            {
                // The page being replaced is neither notified nor kept anywhere by this service.
                navigatable.OnNavigatedTo(parameter);
            }

            PageTransitions.ApplyTransition(_host, page, _defaultTransition, () =>
            {
                Navigated?.Invoke(this, page);
            });
        }

        /// <summary>
        /// Navigate to page type (tự động inject DI)
        /// </summary>
        public void NavigateTo<TPage>() where TPage : UserControl, INavigatablePage
        {
            // The page is built without a parameter, so its OnNavigatedTo receives null.
            var page = CreatePageInstance<TPage>();
            NavigateTo(page);
        }

        public void NavigateTo<TPage, TParameter>(TParameter parameter)
            where TPage : UserControl, INavigatablePage<TParameter>
        {
            // The typed parameter is passed on as object, and the page receives it through
            // OnNavigatedTo.
            var page = CreatePageInstance<TPage>();
            NavigateTo(page, parameter);
        }

        /// <summary>
        /// Uses only the first public constructor; a page with several constructors depends on
        /// their declaration order.
        /// </summary>
        private TPage CreatePageInstance<TPage>() where TPage : UserControl
        {
            // GetConstructors returns only public instance constructors. A page type with none
            // makes constructors[0] throw IndexOutOfRangeException.
            var constructors = typeof(TPage).GetConstructors();
            var ctor = constructors[0];
            var parameters = ctor.GetParameters();

            var args = new object[parameters.Length];

            for (int i = 0; i < parameters.Length; i++)
            {
                var paramType = parameters[i].ParameterType;

                // 🔥 Nếu constructor cần IPageNavigationService → inject this
                if (paramType == typeof(IPageNavigationService))
                {
                    // The page receives this same service instance rather than one taken from the
                    // container.
                    args[i] = this;
                    continue;
                }

                // Resolve từ DI (hỗ trợ cả concrete type và interface)
                args[i] = ResolveDependency(paramType);
            }

            // The args array follows the parameter order of the constructor inspected above.
            return (TPage)Activator.CreateInstance(typeof(TPage), args);
        }


        /// <summary>
        /// Any type with a public constructor, interfaces excepted, is built here with a new
        /// instance each call, even if DI registers it as a singleton.
        /// </summary>
        private object ResolveDependency(Type type)
        {
            // Hỗ trợ kiểu concrete đồng thời có constructor DI
            // ví dụ: ReceiptPreviewUtil nhận INotificationService.
            var concreteCtor = System.Linq.Enumerable.FirstOrDefault(type.GetConstructors());
            // Only one level is built by hand. This constructor's own parameters come straight
            // from the container or from this service and are never built recursively.
            if (concreteCtor != null)
            {
                var ctorParameters = concreteCtor.GetParameters();
                var ctorArgs = new object[ctorParameters.Length];

                for (int i = 0; i < ctorParameters.Length; i++)
                {
                    var paramType = ctorParameters[i].ParameterType;
                    if (paramType == typeof(IPageNavigationService))
                    {
                        ctorArgs[i] = this;
                    }
                    else
                    {
                        // Each constructor argument must be registered in DI, otherwise
                        // GetRequiredService throws.
                        ctorArgs[i] = App.ServiceProvider.GetRequiredService(paramType);
                    }
                }

                return Activator.CreateInstance(type, ctorArgs)!;
            }

            // Interfaces have no constructors, so they alone reach the container here.
            return App.ServiceProvider.GetRequiredService(type);
        }

        public void GoBack(object? parameter = null)
        {
            // Going back with an empty stack does nothing.
            if (!CanGoBack)
                return;

            // The page currently shown is not pushed, so a later GoBack cannot return to it.
            var previousPage = _backStack.Pop();

            if (previousPage is INavigatablePage navigatable)
            {
                // The revisited instance keeps its earlier state, and OnNavigatedTo is its chance
                // to refresh with the new parameter, which is null by default.
                navigatable.OnNavigatedTo(parameter);
            }

            PageTransitions.ApplyTransition(_host, previousPage, _backTransition, () =>
            {
                Navigated?.Invoke(this, previousPage);
            });
        }
    }
}
