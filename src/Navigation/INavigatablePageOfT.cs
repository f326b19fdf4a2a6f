/*
 * Typed form of the navigation contract. Its default implementation of the untyped OnNavigatedTo
 * checks the object's type and forwards it to the typed overload, so implementers write only the
 * typed method.
 */
using System;

namespace Ralvelia.Navigation;

public interface INavigatablePage<in TParameter> : INavigatablePage
{
    void OnNavigatedTo(TParameter parameter);

    void INavigatablePage.OnNavigatedTo(object? parameter)
    {
        if (parameter is TParameter typedParameter)
        {
            OnNavigatedTo(typedParameter);
        }
        else if (parameter is null && default(TParameter) is null)
        {
            OnNavigatedTo(default!);
        }
        else
        {
            throw new ArgumentException($"Expected parameter of type {typeof(TParameter).Name}, but received {parameter?.GetType().Name ?? "null"}");
        }
    }
}
