using System.Linq;
using CynoVo.Services;
using static CynoVo.Services.BillsCalendar;

namespace CynoVo.ViewModels;

/// <summary>
/// One tile of the month calendar.
/// </summary>
public sealed class CalendarCell
{
    /// <summary>The underlying scheduled day.</summary>
    public required CalendarDay Day { get; init; }

    /// <summary>Day number (1-31).</summary>
    public string DayNumber => Day.Date.Day.ToString();

    /// <summary>True when the day belongs to the centred month.</summary>
    public bool InMonth => Day.InMonth;

    /// <summary>True when the day is today.</summary>
    public bool IsToday => Day.IsToday;

    /// <summary>True when the day has anything scheduled.</summary>
    public bool HasItems => Day.HasItems;

    /// <summary>The day's total money out ("−$123"), or empty.</summary>
    public string DueText => Day.Due > 0 ? $"−{Day.Due:C0}" : "";

    /// <summary>The day's total money in ("+$123"), or empty.</summary>
    public string InText => Day.In > 0 ? $"+{Day.In:C0}" : "";

    /// <summary>True when the day has an outflow.</summary>
    public bool HasDue => Day.Due > 0;

    /// <summary>True when the day has an inflow.</summary>
    public bool HasIn => Day.In > 0;

    /// <summary>Newline-separated lines shown on hover.</summary>
    public string Tooltip => !Day.HasItems
        ? ""
        : string.Join("\n", Day.Items.Select(i =>
            (i.IsIncome ? "+ " : "− ") + i.Name + " " + i.AmountDisplay));

    /// <summary>Opacity — mute days outside the centred month.</summary>
    public double Fade => InMonth ? 1.0 : 0.35;
}
