/*
 * Header settings a component exposes: visibility, title, optional custom content, and back-button
 * display and availability.
 */
using System.Windows;

namespace Ralvelia.Navigation
{
    public interface IComponentHeaderConfig
    {
        bool ShowHeader { get; }
        string HeaderTitle { get; }
        UIElement? CustomHeaderContent { get; }
        bool ShowBackButton { get; }
        bool CanGoBack { get; }
    }
}
