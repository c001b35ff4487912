/*
 * Builds a weekly staff rota from the active staff list and loads saved rotas for a chosen week.
 * AutoGenerateRota visits each day in WeekDays, writes holiday rows first, then fills the day
 * either from configured time bands or from a plain staff count with an optional required-by time.
 * Both paths pick people through PickBestCandidate, share one weekly per-employee assignment
 * counter, and recompute which required roles are still uncovered after each pick. Shortfalls
 * become coverage warnings and "Unfilled" placeholder rows. LoadRotaForSelectedWeek swaps
 * generatedRows for the rows stored under the selected week's key.
 */
using DayRequirements.Models;
using HolidayEntry.Models;
using StaffInput.Models;

namespace ElnoLor.Components.Pages
{
    public partial class RotaGenerator
    {
        /// <summary>
        /// Rebuilds generatedRows, coverageWarnings and the unassigned-staff list from scratch,
        /// then refreshes the coverage grid and sets a status message. It turns edit mode off, so
        /// it starts from a clean, non-edit state.
        /// </summary>
        private async Task AutoGenerateRota()
        {
            // Every collection the method fills is emptied first. A second run therefore replaces
            // the earlier result rather than adding to it.
            coverageWarnings.Clear();
            generatedRows.Clear();
            unassignedStaffNames.Clear();
            showUnassignedStaffModal = false;
            isEditMode = false;
            EnsureRotaGenerationOptions();

            var availableStaff = staffList
                .Where(s => s.IsActive)
                .ToList();

            // With no active staff the method returns here. No rows are produced, and
            // generatedRows stays empty after the clears above.
            if (!availableStaff.Any())
            {
                statusMessage = Localizer.T("NoActiveStaffFound");
                return;
            }

            // This counter is made once for the whole week and shared by the band path and the
            // staff-count path. Each pick on any day adds one to it, and every PickBestCandidate
            // call receives it.
            var staffAssignments = availableStaff.ToDictionary(s => s.EmployeeID, _ => 0);
            // Used in the no-double-manager check to turn an assigned ID back into its staff
            // record and read IsManager.
            var staffLookup = availableStaff.ToDictionary(s => s.EmployeeID);
            var totalStartTimeOverrideCount = 0;

            foreach (var day in WeekDays)
            {
                var dayDate = GetDateForDay(day);

                // The set compares IDs without regard to case, so "e01" and "E01" are treated as
                // the same person on holiday.
                var staffOnHolidayIds = staffHolidays
                    .Where(h => h.CoversDate(dayDate))
                    .SelectMany(h => h.StaffIds)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (var holidayStaff in availableStaff
                    .Where(s => staffOnHolidayIds.Contains(s.EmployeeID)))
                {
                    // When several holiday entries cover this date for the same person, the reason
                    // comes from the first one in staffHolidays.
                    var holidayReason = staffHolidays
                        .FirstOrDefault(h => h.CoversDate(dayDate) && h.StaffIds.Contains(holidayStaff.EmployeeID, StringComparer.OrdinalIgnoreCase))?.Reason;

                    generatedRows.Add(new GeneratedRotaRow
                    {
                        Day = day,
                        EmployeeID = holidayStaff.EmployeeID,
                        StaffName = holidayStaff.NewStaffName,
                        Role = string.IsNullOrWhiteSpace(holidayReason) ? "Holiday" : $"Holiday – {holidayReason}",
                        StartTime = "—",
                        EndTime = "—"
                    });
                }

                var dayBands = GetDayBands(day);

                // When the day has bands, the band path runs and then continues to the next day.
                // The staff-count, manager-first and role-warning logic below is skipped for that
                // day.
                if (dayBands.Any())
                {
                    // This set is shared by all bands of one day. Once someone is placed in a
                    // band, they are not offered for any later band that day.
                    var bandAssignedIds = new HashSet<string>();
                    var dayRows = new List<GeneratedRotaRow>();
                    var remainingDayRoles = dailyJobRoles.JobRolesByDay.TryGetValue(day, out var dayRoles)
                        ? dayRoles
                            .Select(NormalizeRoleName)
                            .Where(r => !string.IsNullOrWhiteSpace(r))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList()
                        : new List<string>();

                    // A fixed copy of the day's roles, deduplicated above. Uncovered roles are
                    // always recomputed from this copy and the rows built so far, not from the
                    // shrinking list.
                    var baseRemainingDayRoles = remainingDayRoles.ToList();

                    var availableForDayBands = availableStaff
                        .Where(staff => !staffOnHolidayIds.Contains(staff.EmployeeID) && IsStaffAvailableForDay(staff, day))
                        .ToList();

                    // ---- band-based algorithm ----
                    foreach (var band in dayBands)
                    {
                        int slot = 0;
                        // slot is declared outside the loop so that after a break it still holds
                        // the number of places filled.
                        for (; slot < band.RequiredStaff; slot++)
                        {
                            var candidates = availableForDayBands
                                .Where(s => !bandAssignedIds.Contains(s.EmployeeID)
                                         && StaffOverlapsBand(s, band))
                                .ToList();

                            var chosen = PickBestCandidate(candidates, bandAssignedIds, staffAssignments, day, band.StartTime);
                            if (chosen == null) break;

                            bandAssignedIds.Add(chosen.EmployeeID);
                            staffAssignments[chosen.EmployeeID]++;

                            dayRows.Add(BuildBandRotaRow(day, chosen, band, ChooseDisplayRole(chosen, remainingDayRoles)));
                            remainingDayRoles = GetUncoveredRoles(baseRemainingDayRoles, dayRows);
                        }

                        // Example: a band needs 3 and only 2 overlapping staff are free. slot ends
                        // at 2, the warning reports 2 of 3, and one Unfilled row is added with the
                        // band's times.
                        if (slot < band.RequiredStaff)
                        {
                            coverageWarnings.Add(Localizer.T("CoverageWarningBandUnderstaffed", Localizer.T(day), band.Name, slot, band.RequiredStaff));
                            // fill remaining slots with placeholder
                            for (int unfilledSlot = slot; unfilledSlot < band.RequiredStaff; unfilledSlot++)
                            {
                                dayRows.Add(new GeneratedRotaRow
                                {
                                    Day = day,
                                    StaffName = "Unfilled",
                                    Role = string.IsNullOrWhiteSpace(band.Name) ? "General" : band.Name,
                                    StartTime = band.StartTime.ToString("HH:mm"),
                                    EndTime = band.EndTime.ToString("HH:mm")
                                });
                            }
                        }
                    }

                    generatedRows.AddRange(dayRows);
                    continue;
                }

                var requiredStaffCount = GetRequiredStaffForDay(day);
                // Unlike the band path, roles are not deduplicated here. Listing "Cook" three
                // times means three Cook requirements, which roleCounts depends on below.
                var requiredRoles = dailyJobRoles.JobRolesByDay.TryGetValue(day, out var configuredDayRoles)
                    ? configuredDayRoles
                        .Select(NormalizeRoleName)
                        .Where(role => !string.IsNullOrWhiteSpace(role))
                        .ToList()
                    : new List<string>();

                var remainingAvailableRequiredRoles = requiredRoles.ToList();

                // A required count of zero or less produces no assignments for the day.
                if (requiredStaffCount <= 0)
                {
                    // Holiday rows for the day are already present, so the "No staff required" row
                    // is added only when nobody is on holiday.
                    if (!staffOnHolidayIds.Any())
                    {
                        generatedRows.Add(new GeneratedRotaRow
                        {
                            Day = day,
                            StaffName = "No staff required",
                            Role = "—",
                            StartTime = "—",
                            EndTime = "—"
                        });
                    }

                    continue;
                }

                var openingTimeForDay = GetOpeningTimeForDay(day);
                var dayCoverageRequirement = GetCoverageRequirementForDay(day);
                // The timed requirement is clamped to 0..requiredStaffCount. Example: required 4
                // and coverage 6 gives 4 and triggers the capped warning below. A coverage value
                // of -1 gives 0.
                var timedRequirement = Math.Min(requiredStaffCount, Math.Max(0, dayCoverageRequirement.RequiredStaff));
                var timedRequirementTime = dayCoverageRequirement.RequiredByTime;

                if (dayCoverageRequirement.RequiredStaff > requiredStaffCount)
                {
                    coverageWarnings.Add(Localizer.T("CoverageWarningByTimeCapped", Localizer.T(day), requiredStaffCount));
                }

                var assignedIds = new HashSet<string>();
                var dayRotaRows = new List<GeneratedRotaRow>();
                var availableForDay = availableStaff
                    .Where(staff => !staffOnHolidayIds.Contains(staff.EmployeeID) && IsStaffAvailableForDay(staff, day))
                    .ToList();

                if (rotaGenerationOptions.AlwaysScheduleManagerFirst)
                {
                    // The manager starts at whichever is earlier: the required-by time or the
                    // opening time.
                    var managerStartTime = timedRequirementTime < openingTimeForDay ? timedRequirementTime : openingTimeForDay;
                    var manager = PickBestCandidate(
                        availableForDay.Where(staff => staff.IsManager),
                        assignedIds,
                        staffAssignments,
                        day,
                        managerStartTime);

                    if (manager == null)
                    {
                        coverageWarnings.Add(Localizer.T("CoverageWarningManagerFirstUnavailable", Localizer.T(day)));
                    }
                    else
                    {
                        if (NeedsStartTimeOverride(manager, day, managerStartTime))
                        {
                            totalStartTimeOverrideCount++;
                        }

                        // The manager row counts toward dayRotaRows, so it fills the first timed
                        // slot and one of the required places.
                        assignedIds.Add(manager.EmployeeID);
                        staffAssignments[manager.EmployeeID]++;
                        dayRotaRows.Add(BuildRotaRow(day, manager, ChooseDisplayRole(manager, remainingAvailableRequiredRoles), managerStartTime));
                        remainingAvailableRequiredRoles = GetUncoveredRoles(requiredRoles, dayRotaRows);
                    }
                }

                // Fill up to the total staff required; the first slots keep the coverage start time.
                while (dayRotaRows.Count < requiredStaffCount)
                {
                    // The first timedRequirement rows get the required-by time, and later rows get
                    // null. Example: timedRequirement 2 with a manager already placed means the
                    // next pick (Count 1) is timed and the one after (Count 2) is not.
                    TimeOnly? timedStartTime = dayRotaRows.Count < timedRequirement
                        ? timedRequirementTime
                        : null;

                    var timedAvailableForDay = availableForDay.AsEnumerable();
                    // Managers are removed from the pool only when the rule covers this day,
                    // either for all days or by a case-insensitive day name match, and a manager
                    // is already assigned today.
                    if (rotaGenerationOptions.NoDoubleManager.IsEnabled
                        && (rotaGenerationOptions.NoDoubleManager.ApplyToAllDays
                            || (rotaGenerationOptions.NoDoubleManager.Days?.Contains(day, StringComparer.OrdinalIgnoreCase) ?? false))
                        && assignedIds.Any(assignedId => staffLookup.TryGetValue(assignedId, out var assignedStaff) && assignedStaff.IsManager))
                    {
                        timedAvailableForDay = timedAvailableForDay.Where(staff => !staff.IsManager);
                    }

                    timedAvailableForDay = ApplyStaffConflictRules(timedAvailableForDay, assignedIds, day);

                    var timedAvailableList = timedAvailableForDay.ToList();
                    // While required roles remain, the first attempt looks only at staff matching
                    // one of them. With no roles left, the whole filtered list is used.
                    var timedPreferredCandidates = !remainingAvailableRequiredRoles.Any()
                        ? timedAvailableList
                        : timedAvailableList.Where(staff => StaffMatchesAnyRequirement(staff, remainingAvailableRequiredRoles));

                    // If nobody matching a role can be picked, the second call tries anyone in the
                    // same filtered list.
                    var chosenTimedStaff = PickBestCandidate(
                        timedPreferredCandidates,
                        assignedIds,
                        staffAssignments,
                        day,
                        timedStartTime)
                        ?? PickBestCandidate(
                            timedAvailableList,
                            assignedIds,
                            staffAssignments,
                            day,
                            timedStartTime);

                    // A last attempt, made only while roles are uncovered. It rebuilds the pool
                    // from every unassigned staff member for the day, with the conflict rules
                    // applied again.
                    if (chosenTimedStaff == null && remainingAvailableRequiredRoles.Any())
                    {
                        // no one matching remaining roles – just take anyone available
                        chosenTimedStaff = PickBestCandidate(
                            ApplyStaffConflictRules(availableForDay.Where(staff => !assignedIds.Contains(staff.EmployeeID)), assignedIds, day).Where(staff => !assignedIds.Contains(staff.EmployeeID)),
                            assignedIds,
                            staffAssignments,
                            day,
                            timedStartTime);
                    }

                    if (chosenTimedStaff == null)
                    {
                        // Nobody else can be placed. The shortfall is handled by the warning and
                        // placeholder steps after the loop.
                        break;
                    }

                    // Counts picks whose shift start had to be moved to the slot's start time. The
                    // total goes into the status summary.
                    if (NeedsStartTimeOverride(chosenTimedStaff, day, timedStartTime))
                    {
                        totalStartTimeOverrideCount++;
                    }

                    assignedIds.Add(chosenTimedStaff.EmployeeID);
                    staffAssignments[chosenTimedStaff.EmployeeID]++;
                    dayRotaRows.Add(BuildRotaRow(day, chosenTimedStaff, ChooseDisplayRole(chosenTimedStaff, remainingAvailableRequiredRoles), timedStartTime));

                    remainingAvailableRequiredRoles = GetUncoveredRoles(requiredRoles, dayRotaRows);
                }

                // Maps each required role to how many times it was listed, ignoring case. The
                // warnings below use it as the required count.
                var roleCounts = requiredRoles
                    .GroupBy(role => role, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

                // Warn about role requirements that are still uncovered.
                foreach (var role in remainingAvailableRequiredRoles.GroupBy(role => role, StringComparer.OrdinalIgnoreCase))
                {
                    var requiredCount = roleCounts[role.Key];
                    // role.Count() is the number still uncovered. With 3 "Cook" required and 1
                    // uncovered, this gives 1.
                    var missingCount = role.Count();
                    coverageWarnings.Add(Localizer.T("CoverageWarningRoleUncovered", Localizer.T(day), role.Key, missingCount, requiredCount));
                }

                if (dayRotaRows.Count < requiredStaffCount)
                {
                    coverageWarnings.Add(Localizer.T("CoverageWarningUnderstaffed", Localizer.T(day), dayRotaRows.Count, requiredStaffCount));
                }

                while (dayRotaRows.Count < requiredStaffCount)
                {
                    // Placeholders follow the same slot rule as real picks. The first
                    // timedRequirement rows use the required-by time and the rest use the opening
                    // time, with the end time taken from GetFallbackEndTime.
                    var unassignedTime = dayRotaRows.Count < timedRequirement
                        ? timedRequirementTime
                        : openingTimeForDay;
                    // remainingAvailableRequiredRoles is not updated inside this loop, so every
                    // placeholder for the day gets the same role.
                    var fallbackRole = remainingAvailableRequiredRoles.FirstOrDefault() ?? "General";
                    dayRotaRows.Add(new GeneratedRotaRow
                    {
                        Day = day,
                        StaffName = "Unfilled",
                        Role = fallbackRole,
                        StartTime = unassignedTime.ToString("HH:mm"),
                        EndTime = GetFallbackEndTime(unassignedTime).ToString("HH:mm")
                    });
                }

                generatedRows.AddRange(dayRotaRows);
            }

            var startTimeAdjustmentMessage = totalStartTimeOverrideCount > 0
                ? Localizer.T("RotaAdjustmentSummaryStartTimes", totalStartTimeOverrideCount)
                : string.Empty;

            // Lists staff who are available this week on at least one day but appear in no
            // generated row. Holiday rows carry an EmployeeID, so staff on holiday are not listed.
            unassignedStaffNames = availableStaff
                .Where(staff => staff.IsAvailableThisWeek && CountAvailableDays(staff) > 0)
                .Where(staff => !generatedRows.Any(row => string.Equals(row.EmployeeID, staff.EmployeeID, StringComparison.OrdinalIgnoreCase)))
                .Select(staff => staff.NewStaffName)
                .OrderBy(name => name)
                .ToList();

            showUnassignedStaffModal = unassignedStaffNames.Any();

            // Generated rows exist only in memory until saved, so the page is flagged as having
            // unsaved changes.
            hasUnsavedRotaChanges = true;

            UpdateCoverageGrid();

            // The assignment count leaves out placeholder rows by their display names, and holiday
            // rows by their role.
            statusMessage = Localizer.T(
                "RotaGeneratedWithAssignments",
                generatedRows.Count(r => r.StaffName != "Unfilled" && r.StaffName != "No staff required"
                    && !(r.Role?.StartsWith("Holiday", StringComparison.OrdinalIgnoreCase) ?? false)),
                startTimeAdjustmentMessage);
        }

        /// <summary>
        /// Replaces the current rows with those saved for rotaWeekStartDate. When nothing is
        /// stored, it clears them instead.
        /// </summary>
        private async Task LoadRotaForSelectedWeek(bool showStatus = true)
        {
            // The key is the week start as an invariant-culture yyyy-MM-dd string, and it must
            // match WeekStartIso exactly to find a saved rota.
            var weekKey = rotaWeekStartDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // A missing storage entry is read as an empty list, so the lookup below simply finds
            // nothing.
            var rotas = await localStorage.GetItemAsync<List<StoredWeeklyRota>>(WeeklyRotaStorageKey) ?? new List<StoredWeeklyRota>();
            var storedRota = rotas.FirstOrDefault(r => r.WeekStartIso == weekKey);

            // A missing rota or a rota with null Rows both give an empty row list. Found rows pass
            // through CloneRow before use.
            generatedRows = storedRota?.Rows?.Select(CloneRow).ToList() ?? new List<GeneratedRotaRow>();
            UpdateCoverageGrid();

            // Callers can pass false to reload silently and keep the current status message.
            if (showStatus)
            {
                statusMessage = generatedRows.Any()
                    ? $"Loaded {generatedRows.Count} saved rota rows for {GetSelectedWeekDisplayLabel()}."
                    : $"No saved rota exists for {GetSelectedWeekDisplayLabel()} yet.";
            }
        }
    }
}
