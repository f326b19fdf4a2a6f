/*
 * Holds the two shift action strings, one for starting and one for closing a shift.
 */
namespace Ralvelia.Services;

public static class RestoShiftAction
{
    public const string StartShift = "START_SHIFT";
    public const string ClosedShift = "CLOSED_SHIFT";
}
