/*
 * Immutable record bundling an optional shift id, start and end time strings, and notes.
 */
namespace Ralvelia.ViewModels.DialogViewModels;

public record ShiftEditorPayload(
    long? EmployeeShiftId,
    string ShiftStartTime,
    string ShiftEndTime,
    string Notes);
