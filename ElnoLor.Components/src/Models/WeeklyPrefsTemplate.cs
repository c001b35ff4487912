/*
 * Bundles one copy of every weekly preference model under an Id and a Name. Every section starts
 * as a fresh default instance, so a new template never has a null section.
 */
using DayRequirements.Models;

namespace WeeklyPrefsTemplate.Models;

/// <summary>A named copy of the weekly preferences, stored in the "weeklyPrefsTemplates" list.</summary>
public class WeeklyPrefsTemplate
{
    /// <summary>
    /// Each new instance gets a fresh random GUID string.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Fully qualified because DayRequirements alone would name the namespace here, not the class.
    /// </summary>
    public DayRequirements.Models.DayRequirements WeeklyRequirements { get; set; } = new();
    public StartTimeRequirements StartTimeRequirements { get; set; } = new();
    public EndTimeRequirements EndTimeRequirements { get; set; } = new();
    public JobRoleRequirements JobRoleRequirements { get; set; } = new();
    public DaySpecificStartTimes DaySpecificStartTimes { get; set; } = new();
    public DaySpecificCoverageRequirements DaySpecificCoverageRequirements { get; set; } = new();
    public RotaGenerationOptions RotaGenerationOptions { get; set; } = new();
    public DaySpecificJobRoles DaySpecificJobRoles { get; set; } = new();
    public DayShiftBands DayShiftBands { get; set; } = new();
}
