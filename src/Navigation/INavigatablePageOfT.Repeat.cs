/*
 * Typed form of INavigatablePage whose default implementation routes the untyped OnNavigatedTo to
 * the typed overload.
 */
using System;

namespace Ralvelia.Navigation
{
    public interface INavigatablePage<in TParameter> : INavigatablePage
    {
        void OnNavigatedTo(TParameter parameter);

        void INavigatablePage.OnNavigatedTo(object parameter)
        {
            if (parameter is TParameter typed)
            {
                OnNavigatedTo(typed);
            }
            else if (parameter == null && default(TParameter) == null)
            {
                // Null is accepted only when TParameter's default is null. For a value type such
                // as int, a null parameter falls through to the exception instead.
                OnNavigatedTo(default!);
            }
            else
            {
                throw new ArgumentException(
                    $"Expected parameter of type {typeof(TParameter).Name}, " +
                    $"but received {parameter?.GetType().Name ?? "null"}");
            }
        }
    }
}
