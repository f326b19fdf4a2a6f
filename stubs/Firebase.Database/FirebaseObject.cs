// Stand-in for the FirebaseDatabase.net package (not served by the registry): only the members this program calls.
namespace Firebase.Database;

/// <summary>A value read from the database together with the key of its node.</summary>
public class FirebaseObject<T>
{
    internal FirebaseObject(string key, T obj)
    {
        Key = key;
        Object = obj;
    }

    public string Key { get; }

    public T Object { get; }
}
