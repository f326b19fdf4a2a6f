// Stand-in for the FirebaseDatabase.net package (not served by the registry): only the members this program calls.
namespace Firebase.Database.Streaming;

public enum FirebaseEventType
{
    InsertOrUpdate,
    Delete
}

/// <summary>One change seen on a stream: the node's key, its new value (default for a delete), and the kind of change.</summary>
public class FirebaseEvent<T> : FirebaseObject<T>
{
    public FirebaseEvent(string key, T obj, FirebaseEventType eventType)
        : base(key, obj)
    {
        EventType = eventType;
    }

    public FirebaseEventType EventType { get; }
}
