namespace Ralvelia.Models;

/// <summary>
/// Stands in for the user argument of a test print: a test page prints no user data, so it
/// carries nothing.
/// </summary>
public class EmptyReverseTask
{
}
