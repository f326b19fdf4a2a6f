// Stand-in for the FirebaseDatabase.net package (not served by the registry): only the members this program calls.
namespace Firebase.Database.Query;

/// <summary>A named child of the database root or of another query; its name may hold several segments ("a/b").</summary>
public class ChildQuery : FirebaseQuery
{
    private readonly string _name;

    internal ChildQuery(FirebaseClient client, FirebaseQuery? parent, string name)
        : base(client, parent)
    {
        _name = name.Trim('/');
    }

    internal override string Path => Parent == null || Parent.Path.Length == 0
        ? _name
        : _name.Length == 0 ? Parent.Path : $"{Parent.Path}/{_name}";

    public ChildQuery Child(string name) => new(Client, this, name);
}
