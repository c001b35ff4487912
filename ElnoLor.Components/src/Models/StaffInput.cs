namespace StaffInput.Models;

/// <summary>
/// A staff member, stored in the "stafflist" list; the property names are the stored names.
/// </summary>
public class StaffInput
{
    public string EmployeeID { get; set; } = string.Empty;
    public string NewStaffName { get; set; } = string.Empty;
    public string LastNameInitial { get; set; } = string.Empty;
    public bool IsManager { get; set; }
    /// <summary>Comma-separated English day names.</summary>
    public string WorkingDays { get; set; } = string.Empty;
    public string StartTime { get; set; } = string.Empty;
    public string EndTime { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public decimal HourlyWage { get; set; }
    public bool IsAvailableThisWeek { get; set; }
    public int PreferredDaysPerWeek { get; set; }
    public List<string> JobRoles { get; set; } = new();
    public Dictionary<string, bool> DailyAvailability { get; set; } = new();
}
