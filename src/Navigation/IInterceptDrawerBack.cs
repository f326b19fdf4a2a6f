/*
 * Lets a view take over a drawer back action, reporting through the bool result whether it handled
 * it.
 */
using System.Windows.Controls;

namespace Ralvelia.Navigation
{
    public interface IInterceptDrawerBack
    {
        bool TryHandleDrawerBack();
    }
}
