// Stand-in for the FirebaseDatabase.net package (not served by the registry): only the members this program calls.
namespace Firebase.Database.Query;

/// <summary>A named child of the database root; its name may hold several segments ("a/b").</summary>
public class ChildQuery : FirebaseQuery
{
    private readonly string _name;

    internal ChildQuery(FirebaseClient client, string name)
        : base(client)
    {
        _name = name.Trim('/');
    }

    internal override string Path => _name;
}
