// Stand-in for the FirebaseDatabase.net package (not served by the registry): only the members this program calls.
namespace Firebase.Database.Streaming;

/// <summary>
/// Raised for an error on a stream. Setting <see cref="IgnoreAndContinue"/> to true makes the
/// stream reconnect; false ends it and passes the exception to the observer's OnError.
/// </summary>
public class ContinueExceptionEventArgs<T> : EventArgs where T : Exception
{
    public ContinueExceptionEventArgs(bool ignoreAndContinue) => IgnoreAndContinue = ignoreAndContinue;

    public bool IgnoreAndContinue { get; set; }
}
