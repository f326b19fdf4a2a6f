/*
 * A component reports whether the bottom tab bar is visible.
 */
namespace Ralvelia.Navigation
{
    public interface IComponentBottomTabConfig
    {
        bool ShowBottomTab { get; }
    }
}
