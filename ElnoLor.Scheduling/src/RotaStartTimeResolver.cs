namespace ElnoLor.Scheduling;

/// <summary>
/// Resolves the effective start time for a staff member on an open day by
/// applying the rota business rules.
/// </summary>
/// <remarks>
/// The rules are applied in a fixed order:
/// <list type="number">
/// <item><description><b>Required-staff-on-the-day rule:</b> If a
/// <c>RequiredStaffOnTheDay</c> job must start before the member's own
/// start time, that member's start time is pulled forward to that job's
/// required-by time.</description></item>
/// <item><description><b>Capacity-strain rule:</b> If the start time is
/// earlier than the time a capacity-strain covering role needs staff, the
/// member is moved to that time, unless a required-by time earlier than
/// that time applies.</description></item>
/// </list>
/// </remarks>
public static class RotaStartTimeResolver
{
    /// <summary>
    /// Computes the effective start time for a staff member.
    /// </summary>
    /// <param name="staffOwnStartTime">The member's own <c>StartTime</c> if
    /// they are rostered on the day being built, or <see langword="null"/>
    /// if their work days/hours exclude the day. If
    /// <paramref name="staffOwnStartTime"/> is <see langword="null"/>, the
    /// rules are applied starting from <paramref name="openingTime"/>.</param>
    /// <param name="openingTime">The venue's opening time, used as the
    /// starting value when the member has no own start time.</param>
    /// <param name="earliestStaffNeededTime">The earliest start time any
    /// <b>capacity-strain covering role</b> requires this day, or
    /// <see langword="null"/> if no role's member count falls below
    /// one-third of the required staff.</param>
    /// <param name="requiredByTime">The soonest <c>RequiredByDateTime</c>
    /// among this member's roles if any role on that job is
    /// <c>RequiredStaffOnTheDay</c>, otherwise <see langword="null"/>. When
    /// <see langword="null"/>, the required-staff-on-the-day rule does not
    /// fire.</param>
    public static StartTimeResolution Resolve(
        TimeOnly? staffOwnStartTime,
        TimeOnly openingTime,
        TimeOnly? earliestStaffNeededTime,
        TimeOnly? requiredByTime)
    {
        // With no own start time, the opening time becomes the baseline, and WasAdjusted is
        // measured against it.
        var original = staffOwnStartTime ?? openingTime;
        var effective = original;

        // Required-staff-on-the-day rule: if a RequiredStaffOnTheDay job
        // requires staff before this member's own start time, bring the
        // member's start time forward to that job's required-by time.
        if (requiredByTime is { } reqTime && effective > reqTime)
        {
            // This only ever moves the start earlier.
            effective = reqTime;
        }

        // Capacity-strain rule: move the member to the time the covering
        // role needs staff, unless an earlier required-by time applies.
        if (earliestStaffNeededTime is { } needTime && effective < needTime)
        {
            // This guard checks requiredByTime even when the first rule did not fire. Example: own
            // 07:00, required-by 08:00, need 09:00 stays 07:00. Once the first rule has fired,
            // this branch can never fire, so at most one rule changes the time.
            if (!(requiredByTime is { } r && r < needTime))
            {
                // This only ever moves the start later.
                effective = needTime;
            }
        }

        // A time equal to the baseline reports false.
        return new StartTimeResolution(effective, effective != original);
    }
}
