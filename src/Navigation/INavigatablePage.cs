/*
 * Contract for a page that receives an untyped parameter on navigation.
 */
namespace Ralvelia.Navigation
{
    public interface INavigatablePage
    {
        void OnNavigatedTo(object? parameter);
    }
}
