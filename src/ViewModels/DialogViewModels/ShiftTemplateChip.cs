/*
 * Observable chip model whose only change-notifying state is its selection flag, while the other
 * properties are fixed at creation.
 */
using Ralvelia.Models.Attendance;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralvelia.ViewModels.DialogViewModels;

public partial class ShiftTemplateChip : ObservableObject
{
    public long? Id { get; init; }
    public string Title { get; init; } = "";
    public string Hint { get; init; } = "";
    public string Color { get; init; } = "#64748B";
    public EmployeeShiftDto? Template { get; init; }
    /// <summary>
    /// A chip without an Id counts as custom.
    /// </summary>
    public bool IsCustom => !Id.HasValue;

    [ObservableProperty]
    private bool isSelected;
}
