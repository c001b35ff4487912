/*
 * Holds the weekly preference settings as plain data classes: per-day headcounts, start and end
 * time lists, job roles, per-day opening times and coverage targets, rota generation rules and
 * per-day shift bands. Only the two day-keyed classes seed themselves. They take their keys from
 * WeekDays, which supplies the seven English day names. Their default times come from
 * DefaultOpeningTime, which gives 10:00 for Saturday and Sunday and 09:00 for every other day.
 */
namespace DayRequirements.Models;

/// <summary>The baseline headcount per day ("weeklyDayRequirements").</summary>
public class DayRequirements
{
    public int Monday { get; set; }
    public int Tuesday { get; set; }
    public int Wednesday { get; set; }
    public int Thursday { get; set; }
    public int Friday { get; set; }
    public int Saturday { get; set; }
    public int Sunday { get; set; }
}

public class StartTimeRequirements
{
    public List<TimeOnly> StartTimes { get; set; } = new();
}

public class EndTimeRequirements
{
    public List<TimeOnly> EndTimes { get; set; } = new();
}

public class JobRoleRequirements
{
    public List<string> JobRoles { get; set; } = new();
}

/// <summary>The opening time per day, seeded as the Weekly preferences page seeds it.</summary>
public class DaySpecificStartTimes
{
    /// <summary>
    /// The method group DefaultOpeningTime is the value selector, so a new instance maps Monday to
    /// 09:00 and Sunday to 10:00.
    /// </summary>
    public Dictionary<string, TimeOnly> StartTimesByDay { get; set; } =
        WeekDays.All.ToDictionary(day => day, WeekDays.DefaultOpeningTime);
}

/// <summary>The coverage target per day, seeded as the Weekly preferences page seeds it.</summary>
public class DaySpecificCoverageRequirements
{
    /// <summary>
    /// Each day gets its own CoverageRequirement. RequiredStaff starts at 0, EarliestStaffTime at
    /// null, and RequiredByTime at that day's opening time.
    /// </summary>
    public Dictionary<string, CoverageRequirement> CoverageByDay { get; set; } =
        WeekDays.All.ToDictionary(day => day, day => new CoverageRequirement { RequiredByTime = WeekDays.DefaultOpeningTime(day) });
}

public class CoverageRequirement
{
    public int RequiredStaff { get; set; }
    public TimeOnly RequiredByTime { get; set; }
    public TimeOnly? EarliestStaffTime { get; set; }
}

public class RotaGenerationOptions
{
    public bool AlwaysScheduleManagerFirst { get; set; }
    public StaffConflictRule NoDoubleManager { get; set; } = new();
    public List<StaffConflictRule> StaffConflictRules { get; set; } = new();
}

public class StaffConflictRule
{
    public bool IsEnabled { get; set; }
    public bool ApplyToAllDays { get; set; }
    public string? StaffIdA { get; set; }
    public string? StaffIdB { get; set; }
    public List<string>? Days { get; set; }
}

public class DaySpecificJobRoles
{
    /// <summary>A role needed N times on a day stands N times in its list.</summary>
    public Dictionary<string, List<string>> JobRolesByDay { get; set; } = new();
}

public class DayShiftBands
{
    /// <summary>
    /// Starts empty, unlike the start-time and coverage dictionaries, so a day with no key has no
    /// bands.
    /// </summary>
    public Dictionary<string, List<ShiftBand>> BandsByDay { get; set; } = new();
}

public class ShiftBand
{
    public string Name { get; set; } = string.Empty;
    public TimeOnly StartTime { get; set; }
    public TimeOnly EndTime { get; set; }
    public int RequiredStaff { get; set; }
}

internal static class WeekDays
{
    public static readonly string[] All = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

    public static TimeOnly DefaultOpeningTime(string day) =>
        day is "Saturday" or "Sunday" ? new TimeOnly(10, 0) : new TimeOnly(9, 0);
}
