namespace HolidayEntry.Models;

/// <summary>A holiday of one or more staff members, stored in the "staffHolidays" list.</summary>
public class HolidayEntry
{
    public string Id { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public DateOnly StartDate { get; set; }
    public DateOnly EndDate { get; set; }
    public List<string> StaffIds { get; set; } = new();
    public DateTimeOffset CreatedAt { get; set; }

    public bool CoversDate(DateOnly date) => date >= StartDate && date <= EndDate;
}
