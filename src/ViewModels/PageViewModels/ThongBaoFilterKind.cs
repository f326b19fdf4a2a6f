/*
 * Holds the filter choices All and Unread. All is the zero-valued default.
 */
namespace Ralvelia.ViewModels.PageViewModels;

public enum ThongBaoFilterKind
{
    All,
    Unread,
}
