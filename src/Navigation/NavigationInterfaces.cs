using System;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Navigation
{
    /// <summary>
    /// Window-level navigation; the type argument picks the window, and the optional parameter is
    /// passed along to it.
    /// </summary>
    public interface INavigationService
    {
        void NavigateTo<T>(object parameter = null) where T : Window;
        void CloseWindow<T>() where T : Window;
    }

    /// <summary>
    /// Windows that take a navigation parameter receive it here once they are shown.
    /// </summary>
    public interface INavigatable
    {
        void OnNavigatedTo(object parameter);
    }

    /// <summary>
    /// Các page bấm Quay lại trở về trang trước có thể implement interface này
    /// </summary>
    public interface IInterceptDrawerBack
    {
        /// <summary>
        /// Xử lýý sự kiện back click. Nếu trả về true, nác click bấm back xử lý sự kiện back 
        /// - Nếu trả về false thì sẽ default sẽ quay trở về trang trước
        /// </summary>
        bool TryHandleDrawerBack();
    }

    /// <summary>
    /// Interface cho navigation không cần parameter
    /// </summary>
    public interface INavigatablePage
    {
        /// <summary>
        /// Same signature as INavigatable but for pages hosted inside a window rather than whole
        /// windows.
        /// </summary>
        void OnNavigatedTo(object parameter);
    }

    /// <summary>
    /// Interface for components to configure header display
    /// </summary>
    public interface IComponentHeaderConfig
    {
        /// <summary>
        /// A host reads these values to build the header, so they should be ready as soon as the
        /// page is shown.
        /// </summary>
        bool ShowHeader { get; }
        string HeaderTitle { get; }
        UIElement CustomHeaderContent { get; }
        bool ShowBackButton { get; }
        bool CanGoBack { get; }
    }

    public interface IComponentBottomTabConfig
    {
        /// <summary>
        /// Read by the host to decide whether the bottom tab bar stays visible for this component.
        /// </summary>
        bool ShowBottomTab { get; }
    }

    public interface IPageNavigationService
    {
        /// <summary>
        /// Raised with the page that became current, after any kind of navigation.
        /// </summary>
        event EventHandler<UserControl> Navigated;

        void NavigateTo(UserControl page, object parameter = null);
        /// <summary>
        /// Replaces the current page instead of pushing, so going back skips the replaced page.
        /// </summary>
        void NavigateReplace(UserControl page, object parameter = null);
        /// <summary>
        /// Clears the page stack back to the root page; CanGoBack should afterwards reflect an
        /// empty history.
        /// </summary>
        void ResetToRoot(object parameter = null);
        void NavigateTo<TPage, TParameter>(TParameter parameter) where TPage : UserControl, INavigatablePage<TParameter>;
        void NavigateTo<TPage>() where TPage : UserControl, INavigatablePage;
        bool CanGoBack { get; }
        /// <summary>
        /// Callers should check CanGoBack first, since the stack may have nothing to return to.
        /// </summary>
        void GoBack(object parameter = null);
        // Cho phép page cập nhật hiệu ứng chuyển trang mặc định
        void SetDefaultTransition(Animations.TransitionType forwardTransition, Animations.TransitionType backTransition);
    }
}
