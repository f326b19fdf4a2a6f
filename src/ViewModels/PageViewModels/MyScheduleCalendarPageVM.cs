/*
 * Display models for a monthly schedule calendar: a day cell with date flags, shift chips and a
 * count of further shifts, a shift chip, a legend entry and a shift detail card. Only the cell's
 * selection state raises change notifications, and every other value is set once at
 * initialization.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Ralvelia.Models.Attendance;
using Ralvelia.Navigation;
using Ralvelia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.PageViewModels;

public partial class CalendarDayCell : ObservableObject
{
    public DateTime? Date { get; init; }
    /// <summary>
    /// A cell without a Date shows an empty day label.
    /// </summary>
    public string DayText => Date?.Day.ToString() ?? "";
    public bool IsOutsideMonth { get; init; }
    public bool IsToday { get; init; }
    public bool IsPast { get; init; }
    public bool IsWeekend { get; init; }
    public bool IsOnLeave { get; init; }

    [ObservableProperty]
    private bool isSelected;

    public List<CalendarShiftChip> Chips { get; init; } = new();
    public int MoreCount { get; init; }
    public bool HasMore => MoreCount > 0;
    /// <summary>
    /// E.g. a MoreCount of 2 gives "+2 ca"; HasMore lets the view hide it when the count is 0.
    /// </summary>
    public string MoreText => $"+{MoreCount} ca";
}

public class CalendarShiftChip
{
    public string TimeText { get; init; } = "";
    /// <summary>
    /// Colors are kept as hex strings, with the same default in the chip, legend and card models.
    /// </summary>
    public string Color { get; init; } = "#64748B";
    public string ToolTip { get; init; } = "";
}

public class ShiftLegendItem
{
    public string Name { get; init; } = "";
    public string TimeText { get; init; } = "";
    public string Color { get; init; } = "#64748B";
}

public class ScheduleShiftCard
{
    /// <summary>
    /// null! only silences the nullable warning, so whoever creates the card must set Schedule in
    /// its initializer.
    /// </summary>
    public EmployeeScheduleDto Schedule { get; init; } = null!;
    public string Name { get; init; } = "";
    public string Color { get; init; } = "#64748B";
    public string TimeText { get; init; } = "";
    public string DurationText { get; init; } = "";
    public bool IsOvernight { get; init; }
    public string? Notes { get; init; }
    /// <summary>
    /// Null, empty or whitespace-only notes all count as no notes.
    /// </summary>
    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);
}
