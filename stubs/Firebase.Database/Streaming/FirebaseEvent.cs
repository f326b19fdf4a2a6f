// Stand-in for the FirebaseDatabase.net package (not served by the registry): only the members this program calls.
namespace Firebase.Database.Streaming;

/// <summary>One change seen on a stream: the node's key and its new value (default for a delete).</summary>
public class FirebaseEvent<T> : FirebaseObject<T>
{
    public FirebaseEvent(string key, T obj)
        : base(key, obj)
    {
    }
}
