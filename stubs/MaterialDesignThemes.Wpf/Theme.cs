// Stand-in for the MaterialDesignThemes.Wpf package (not served by the registry): only the members this program calls.
namespace MaterialDesignThemes.Wpf;

/// <summary>Named by a `using static` in the program; none of its members are called.</summary>
public class Theme
{
}
