/*
 * Keeps one week's staff, requirements and generated rota rows, and derives coverage from them:
 * roles still unfilled, required head-counts per day from shift bands, and an hourly per-day
 * staffing heatmap. Past weeks live in browser local storage under WeeklyRotaStorageKey, and
 * publish timestamps come from the "ElnoLorApi" server using a bearer token from Auth.
 * RefreshHistoryAsync reloads the stored list and then the published-weeks cache, and the delete
 * and publish paths both end by refreshing that state. Deleting a week, or loading one over
 * unsaved edits, goes through RequestConfirmation, which later runs the matching Apply method.
 */
using Blazored.LocalStorage;
using DayRequirements.Models;
using HolidayEntry.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using ElnoLor.Services;
using StaffInput.Models;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ElnoLor.Components.Pages
{
    public partial class RotaGenerator : LocalizedComponentBase
    {
        /// <summary>
        /// Auth supplies the access token that both server calls need; when it returns null,
        /// neither call is sent.
        /// </summary>
        [Inject] private IAuthService Auth { get; set; } = default!;
        [Inject] private IHttpClientFactory HttpFactory { get; set; } = default!;
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private ILocalStorageService localStorage { get; set; } = default!;

        /// <summary>
        /// Order matters: a day's position here is its offset from rotaWeekStartDate, and these
        /// exact strings are the keys used for bands, job roles and heatmap counts.
        /// </summary>
        private readonly string[] WeekDays =
        [
            "Monday", "Tuesday", "Wednesday", "Thursday",
            "Friday", "Saturday", "Sunday"
        ];

        private List<StaffInput.Models.StaffInput> staffList = new();
        private List<HolidayEntry.Models.HolidayEntry> staffHolidays = new();
        private List<StoredWeeklyRota> savedRotaHistory = new();
        private List<CoverageSlot> coverageGrid = new();
        private bool showHistory = true;

        /// <summary>Cached publish timestamps keyed by week-start ISO. Fetched from the server on load.</summary>
        private Dictionary<string, DateTimeOffset> publishedWeeks = new();

        /// <summary>
        /// All seven values start at zero and are read only for days that have no non-zero shift
        /// band.
        /// </summary>
        private DayRequirements.Models.DayRequirements weeklyRequirements = CreateDefaultRequirements();
        private DayRequirements.Models.DaySpecificStartTimes dailyOpeningTimes = new();
        private DayRequirements.Models.DaySpecificCoverageRequirements dailyCoverageTargets = new();
        private DayRequirements.Models.RotaGenerationOptions rotaGenerationOptions = new();
        private DayRequirements.Models.EndTimeRequirements weeklyEndTimes = new();
        private DayRequirements.Models.DaySpecificJobRoles dailyJobRoles = new();
        private DayShiftBands dayShiftBands = new();

        /// <summary>
        /// Source for the coverage grid and for IsUnscheduled, so UpdateCoverageGrid must be called
        /// after it is replaced.
        /// </summary>
        private List<GeneratedRotaRow> generatedRows = new();
        private List<string> coverageWarnings = new();
        private List<string> unassignedStaffNames = new();

        private bool isLoading = true;
        private string statusMessage = string.Empty;
        /// <summary>
        /// Also compared against storage keys as a yyyy-MM-dd string when a saved week is deleted.
        /// </summary>
        private DateOnly rotaWeekStartDate = GetDefaultWeekStart();
        private string confirmModalTitle = string.Empty;
        private string confirmModalMessage = string.Empty;

        /// <summary>
        /// Returns role names (with multiple copies if needed) that have no staff assigned
        /// across any of the given rows. Uses OrdinalIgnoreCase so "chef" and "Chef" count together.
        /// </summary>
        private List<string> GetUncoveredRoles(
            IEnumerable<string> requiredRoles,
            IEnumerable<GeneratedRotaRow> scheduledRows)
        {
            // Trims roles, drops blanks and counts duplicates case-insensitively, e.g. ["Chef", "
            // chef", "Waiter"] gives Chef=2, Waiter=1, keyed by the first spelling seen.
            var requiredCounts = requiredRoles
                .Select(NormalizeRoleName)
                .Where(role => !string.IsNullOrWhiteSpace(role))
                .GroupBy(role => role, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

            // Rows are matched back to staff by exact EmployeeID; rows whose ID is not in
            // staffList are ignored, and a person with several rows appears once per row.
            var assignedStaff = scheduledRows
                .Where(row => !string.IsNullOrWhiteSpace(row.EmployeeID))
                .Select(row => staffList.FirstOrDefault(staff => staff.EmployeeID == row.EmployeeID))
                .Where(staff => staff is not null)
                .Select(staff => staff!)
                .ToList();

            var result = new List<string>();

            foreach (var (role, requiredCount) in requiredCounts)
            {
                var assignedCount = CountStaffCoveringRole(role, assignedStaff);

                // Adds one copy of the role for each missing slot: required 3 and assigned 1 adds
                // it twice, and assigned at or above required adds nothing.
                for (int i = assignedCount; i < requiredCount; i++)
                {
                    result.Add(role);
                }
            }

            return result;
        }
        private static string NormalizeRoleName(string role)
        {
            // Null becomes an empty string, so the blank-role filters drop it instead of throwing.
            return role?.Trim() ?? string.Empty;
        }

        private string GetAssignedRoleForStaffAndDay(StaffInput.Models.StaffInput staff, string day)
        {
            // A day with no configured roles passes an empty list, so the choice falls through to
            // the manager and personal-role fallbacks.
            return ChooseDisplayRole(staff, dailyJobRoles.JobRolesByDay.GetValueOrDefault(day) ?? new List<string>());
        }

        private string ChooseDisplayRole(StaffInput.Models.StaffInput staff, IEnumerable<string> dayRoles)
        {
            // The day's role order decides: the first role in the list that StaffHasRole accepts
            // for this person wins.
            var matchedDayRole = dayRoles
                .Select(NormalizeRoleName)
                .FirstOrDefault(role => StaffHasRole(staff, role));

            if (!string.IsNullOrWhiteSpace(matchedDayRole))
                return matchedDayRole;

            // Fallback order is the matched day role, then "Manager" for managers, then the
            // person's first non-blank role, then "General".
            if (staff.IsManager)
                return "Manager";

            return staff.JobRoles
                       .Select(NormalizeRoleName)
                       .FirstOrDefault(role => !string.IsNullOrWhiteSpace(role))
                   ?? "General";
        }

        /// <summary>
        /// Required staff for a day = sum of every shift band's count.
        /// Falls back to the legacy single-requirement value only when no bands exist.
        /// </summary>
        private int GetRequiredStaffForDay(string day)
        {
            // Bands are summed, e.g. 2 + 3 = 5. Zero bands are filtered out, so a day whose bands
            // are all zero still falls back to the per-day value.
            var bands = GetDayBands(day);
            if (bands.Any())
                return bands.Sum(b => b.RequiredStaff);

            // Any name outside the seven weekdays requires no staff.
            return day switch
            {
                "Monday" => weeklyRequirements.Monday,
                "Tuesday" => weeklyRequirements.Tuesday,
                "Wednesday" => weeklyRequirements.Wednesday,
                "Thursday" => weeklyRequirements.Thursday,
                "Friday" => weeklyRequirements.Friday,
                "Saturday" => weeklyRequirements.Saturday,
                "Sunday" => weeklyRequirements.Sunday,
                _ => 0
            };
        }

        private int GetTotalRequiredSlots()
        {
            // Weekly total, built from the same per-day rule that the band and fallback logic
            // uses.
            return WeekDays.Sum(day => GetRequiredStaffForDay(day));
        }

        /// <summary>Returns the ordered list of non-zero bands for a day, or empty when no bands exist yet.</summary>
        private List<ShiftBand> GetDayBands(string day)
        {
            // A day with no entry yields an empty list, which GetRequiredStaffForDay treats as "no
            // bands".
            if (!dayShiftBands.BandsByDay.TryGetValue(day, out var bands))
                return new List<ShiftBand>();
            // Keeps the stored band order and drops only bands that need nobody.
            return bands.Where(b => b.RequiredStaff > 0).ToList();
        }

        /// <summary>
        /// True when the staff member's own start/end window overlaps the given band's window.
        /// Mirrors the generator's check so manual assignment feels symmetric with auto-fill.
        /// </summary>
        private static bool StaffOverlapsBand(StaffInput.Models.StaffInput staff, ShiftBand band)
        {
            // If either of the person's times fails to parse, they count as overlapping, so
            // missing hours never block an assignment.
            if (!TimeOnly.TryParse(staff.StartTime, out var staffStart)
                || !TimeOnly.TryParse(staff.EndTime, out var staffEnd))
            {
                return true;
            }
            // Strict comparisons mean touching windows don't overlap: a 09:00–12:00 person does
            // not fit a 12:00–16:00 band.
            return staffStart < band.EndTime && staffEnd > band.StartTime;
        }

        /// <summary>
        /// Builds a rota row for a manual drop into a specific band of a specific day.
        /// </summary>
        private static GeneratedRotaRow BuildBandRotaRow(
            string day,
            StaffInput.Models.StaffInput staff,
            ShiftBand band,
            string role)
        {
            // Role falls back to the band name, then "General"; times are written as HH:mm from
            // the band rather than the person's own hours.
            return new GeneratedRotaRow
            {
                Day = day,
                EmployeeID = staff.EmployeeID,
                StaffName = staff.NewStaffName,
                Role = string.IsNullOrWhiteSpace(role)
                    ? (string.IsNullOrWhiteSpace(band.Name) ? "General" : band.Name)
                    : role,
                StartTime = band.StartTime.ToString("HH:mm"),
                EndTime = band.EndTime.ToString("HH:mm")
            };
        }

        private DateOnly GetDateForDay(string day)
        {
            // An unknown day name gives index -1, which is clamped to offset 0, so it maps to the
            // week start date.
            var index = Array.IndexOf(WeekDays, day);
            return rotaWeekStartDate.AddDays(index < 0 ? 0 : index);
        }

        private static DayRequirements.Models.DayRequirements CreateDefaultRequirements()
        {
            return new DayRequirements.Models.DayRequirements
            {
                Monday = 0,
                Tuesday = 0,
                Wednesday = 0,
                Thursday = 0,
                Friday = 0,
                Saturday = 0,
                Sunday = 0
            };
        }

        private async Task RefreshHistoryAsync()
        {
            // A missing storage key yields an empty history instead of null.
            var rotas = await localStorage.GetItemAsync<List<StoredWeeklyRota>>(WeeklyRotaStorageKey)
                        ?? new List<StoredWeeklyRota>();

            // Descending string order is newest first because yyyy-MM-dd keys sort lexically in
            // date order.
            savedRotaHistory = rotas
                .OrderByDescending(r => r.WeekStartIso)
                .ToList();

            // Publish badges are refreshed on every history refresh so they match the listed
            // weeks.
            await LoadPublishedWeeksAsync();
        }

        /// <summary>
        /// Pulls the set of weeks that have been published to the server, including when each one
        /// was last pushed. Failures are silent — the panel just keeps whatever was last loaded.
        /// </summary>
        private async Task LoadPublishedWeeksAsync()
        {
            try
            {
                var token = await Auth.GetAccessTokenAsync();
                if (token is null) return;

                var client = HttpFactory.CreateClient("ElnoLorApi");
                // The bearer header is set on each client returned by the factory before the
                // request is sent.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var response = await client.GetAsync("rotas/weeks");
                if (!response.IsSuccessStatusCode) return;

                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);

                // Expects an array of objects with weekStart and publishedAt. A missing property,
                // an unparsable date or a repeated week throws into the catch, so the previous
                // dictionary is kept whole.
                publishedWeeks = doc.RootElement.EnumerateArray()
                    .Select(e => (
                        Week: e.GetProperty("weekStart").GetString() ?? "",
                        Published: e.GetProperty("publishedAt").GetDateTimeOffset()))
                    .Where(e => !string.IsNullOrEmpty(e.Week))
                    .ToDictionary(e => e.Week, e => e.Published);
            }
            catch
            {
                // Network or auth issue — leave the cache untouched so the UI doesn't flap.
            }
        }

        private async Task PublishRotaAsync(string weekKey)
        {
            // Only weeks present in the loaded history can be published; an unknown key returns
            // without changing the status.
            var rota = savedRotaHistory.FirstOrDefault(r => r.WeekStartIso == weekKey);
            if (rota is null) return;

            isPublishing = true;
            statusMessage = Localizer.T("RotaPublishing");
            // Renders before the first await so the publishing message shows while the request is
            // pending.
            StateHasChanged();

            try
            {
                var token = await Auth.GetAccessTokenAsync();
                if (token is null)
                {
                    statusMessage = Localizer.T("RotaPublishNotSignedIn");
                    // Returning here still runs the finally block, so the busy flag is reset and
                    // the banner is scrolled into view.
                    return;
                }

                // Property names are written lower-camel as declared here, since JsonSerializer
                // keeps member names by default.
                var payload = new
                {
                    weekStart = weekKey,
                    rows = rota.Rows.Select(r => new
                    {
                        day = r.Day,
                        employeeID = r.EmployeeID,
                        staffName = r.StaffName,
                        role = r.Role,
                        startTime = r.StartTime,
                        endTime = r.EndTime
                    })
                };

                var client = HttpFactory.CreateClient("ElnoLorApi");
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                var jsonContent = new StringContent(
                    JsonSerializer.Serialize(payload),
                    Encoding.UTF8,
                    "application/json");

                var response = await client.PostAsync("rotas/publish", jsonContent);

                if (response.IsSuccessStatusCode)
                {
                    // Capture the server-assigned publish timestamp so the badge here can refresh immediately.
                    var respJson = await response.Content.ReadAsStringAsync();
                    using var respDoc = JsonDocument.Parse(respJson);
                    // Adds the week or overwrites its earlier timestamp without reloading the
                    // whole published list.
                    publishedWeeks[weekKey] = respDoc.RootElement.GetProperty("publishedAt").GetDateTimeOffset();
                    statusMessage = Localizer.T("RotaPublishedToTeam", GetWeekLabel(weekKey));
                }
                else
                {
                    var errorDetails = await response.Content.ReadAsStringAsync();
                    // The message includes the numeric status, its name and the raw response body.
                    statusMessage = Localizer.T("RotaPublishFailed",
                        (int)response.StatusCode, response.StatusCode, errorDetails);
                }
            }
            catch
            {
                // Catches every failure, including a success response whose body lacks
                // publishedAt.
                statusMessage = Localizer.T("ConnectionError");
            }
            finally
            {
                isPublishing = false;
                // Renders first so the status banner exists in the page before the JS scroll
                // targets it.
                StateHasChanged();
                // Scroll the result banner into view so the user definitely sees whether the publish worked.
                // Without this the banner can sit above the fold on long rotas and feel like nothing happened.
                await JS.InvokeVoidAsync("scrollElementIntoView", ".rota-status");
            }
        }

        private void ToggleHistory()
        {
            showHistory = !showHistory;
        }

        private Task DeleteSavedRota(string weekKey)
        {
            // Only opens the confirmation; the removal runs later through
            // ApplyDeleteSavedRotaAsync if the user confirms.
            RequestConfirmation(
                Localizer.T("RotaDeleteSavedTitle"),
                Localizer.T("RotaDeleteSavedConfirm", GetWeekLabel(weekKey)),
                () => ApplyDeleteSavedRotaAsync(weekKey),
                dangerous: true,
                confirmText: Localizer.T("Delete"));
            return Task.CompletedTask;
        }

        private async Task ApplyDeleteSavedRotaAsync(string weekKey)
        {
            // Re-reads storage instead of using savedRotaHistory, so the write-back starts from
            // what is actually stored.
            var rotas = await localStorage.GetItemAsync<List<StoredWeeklyRota>>(WeeklyRotaStorageKey)
                        ?? new List<StoredWeeklyRota>();

            // Exact ordinal match on the key; every entry for that week is removed.
            rotas.RemoveAll(r => string.Equals(r.WeekStartIso, weekKey, StringComparison.Ordinal));
            await localStorage.SetItemAsync(WeeklyRotaStorageKey, rotas);

            // On-screen rows are cleared only when the deleted week is the one currently selected.
            if (string.Equals(weekKey, rotaWeekStartDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal))
            {
                generatedRows = new List<GeneratedRotaRow>();
                UpdateCoverageGrid();
                // Nothing left to lose — let the user navigate away freely.
                hasUnsavedRotaChanges = false;
                statusMessage = Localizer.T("RotaDeletedForWeek", GetWeekLabel(weekKey));
            }

            // Reloads the sorted history and the publish cache so the deleted week disappears from
            // the panel.
            await RefreshHistoryAsync();
        }

        private Task LoadHistoryRota(string weekStartIso)
        {
            // Switching weeks discards any in-place edits the user has made to the current
            // rota but not yet published. Confirm before throwing them away.
            if (hasUnsavedRotaChanges)
            {
                RequestConfirmation(
                    Localizer.T("RotaUnsavedChangesTitle"),
                    Localizer.T("RotaLoadWeekConfirm"),
                    () => ApplyLoadHistoryRotaAsync(weekStartIso),
                    dangerous: true,
                    confirmText: Localizer.T("RotaLoadWeekConfirmButton"));
                return Task.CompletedTask;
            }

            return ApplyLoadHistoryRotaAsync(weekStartIso);
        }

        private async Task ApplyLoadHistoryRotaAsync(string weekStartIso)
        {
            // A key that doesn't parse as a date leaves the current week and rows untouched.
            if (!TryParseIsoDate(weekStartIso, out var parsedDate))
            {
                return;
            }

            // Assigned before the loader is awaited, so the load runs against the newly chosen
            // week.
            rotaWeekStartDate = parsedDate;

            // Reuse the standard loader so future changes to saved-rota derivation only need to live in one
            // code path. The loader recomputes generatedRows + coverageGrid from the storage record.
            await LoadRotaForSelectedWeek(showStatus: true);
            // Cleared after loading, because the rows now match what is stored.
            hasUnsavedRotaChanges = false;
            isEditMode = false;
            // Clear any stale post-generation panels (coverage warnings / unassigned
            // staff) so they don't linger over a freshly loaded rota.
            showUnassignedStaffModal = false;
            coverageWarnings.Clear();
            unassignedStaffNames.Clear();
            StateHasChanged();
        }

        private string GetWeekLabel(string weekStartIso)
        {
            // Range bar shows both the start and end of the week so the user doesn't have to do the
            // +6 mental math when scanning the list (e.g. "13 Apr – 19 Apr 2026" reads better than just
            // "13 Apr 2026"). ISO storage key remains the source of truth — only the display is decorative.
            if (!DateOnly.TryParseExact(
                    weekStartIso,
                    "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var start))
            {
                // An unparsable key is shown as-is rather than failing the list.
                return weekStartIso;
            }

            var end = start.AddDays(6);
            // Only the end date carries the year, e.g. 2025-12-29 shows as "29 Dec – 04 Jan 2026"
            // in an English culture; month names follow Localizer.Culture.
            return $"{start.ToString("dd MMM", Localizer.Culture)} – {end.ToString("dd MMM yyyy", Localizer.Culture)}";
        }

        /// <summary>Short relative-timestamp label used by the row badge.</summary>
        private string GetRelativeDate(DateTimeOffset updatedUtc)
        {
            // Worked cases: 90 minutes gives HoursAgo(1), 36 hours gives Yesterday, and 75 days
            // gives MonthsAgo(2), since 75/30 truncates to 2. A future timestamp gives a negative
            // difference and shows JustNow.
            var diff = DateTimeOffset.UtcNow - updatedUtc;
            if (diff.TotalMinutes < 2) return Localizer.T("JustNow");
            if (diff.TotalHours < 1) return Localizer.T("MinutesAgo", (int)diff.TotalMinutes);
            if (diff.TotalDays < 1) return Localizer.T("HoursAgo", (int)diff.TotalHours);
            if (diff.TotalDays < 2) return Localizer.T("Yesterday");
            if (diff.TotalDays < 30) return Localizer.T("DaysAgo", (int)diff.TotalDays);
            if (diff.TotalDays < 60) return Localizer.T("LastMonth");
            return Localizer.T("MonthsAgo", (int)(diff.TotalDays / 30));
        }

        private void RenderTitle(RenderTreeBuilder builder)
        {
            // Sequence number 3 is fixed for this single content frame.
            builder.AddContent(3, Localizer.T("RotaGenerator"));
        }

        private bool HasAvailableDays(StaffInput.Models.StaffInput staff)
        {
            // Needs both the weekly availability flag and at least one available day.
            return staff.IsAvailableThisWeek && CountAvailableDays(staff) > 0;
        }

        private bool IsUnscheduled(StaffInput.Models.StaffInput staff)
        {
            // Matches IDs case-insensitively, unlike the exact ID match in GetUncoveredRoles.
            return !generatedRows.Any(row => string.Equals(row.EmployeeID, staff.EmployeeID, StringComparison.OrdinalIgnoreCase));
        }

        private sealed class PdfTableRow
        {
            public List<List<string>> Cells { get; init; } = new();
            public bool IsUnfilled { get; init; }
        }

        private sealed class CoverageSlot
        {
            public string TimeLabel { get; set; } = string.Empty;
            /// <summary>
            /// Keyed by the WeekDays names; every day gets an entry, zero included.
            /// </summary>
            public Dictionary<string, int> StaffCountByDay { get; set; } = new();
        }

        private void UpdateCoverageGrid()
        {
            coverageGrid = BuildCoverageGrid();
        }

        private List<CoverageSlot> BuildCoverageGrid()
        {
            // Placeholder rows are excluded by exact StaffName text or a dash time, and rows with
            // unparsable times are excluded too, so the Parse calls below cannot throw.
            var realShifts = generatedRows
                .Where(r =>
                    r.StaffName != "Unfilled"
                    && r.StaffName != "No staff required"
                    && !string.IsNullOrWhiteSpace(r.StartTime)
                    && r.StartTime != "—"
                    && !string.IsNullOrWhiteSpace(r.EndTime)
                    && r.EndTime != "—"
                    && TimeOnly.TryParse(r.StartTime, out _)
                    && TimeOnly.TryParse(r.EndTime, out _))
                .ToList();

            if (!realShifts.Any()) return new();

            // Range is rounded outward to whole hours, e.g. earliest start 08:30 and latest end
            // 17:15 give hours 8 to 18, which is ten slots from 08:00 to 17:00.
            var earliestHour = realShifts.Min(r => TimeOnly.Parse(r.StartTime).Hour);
            var latestEnd = realShifts.Max(r => TimeOnly.Parse(r.EndTime));
            var latestHour = latestEnd.Minute > 0 ? latestEnd.Hour + 1 : latestEnd.Hour;

            var slots = new List<CoverageSlot>();

            for (int h = earliestHour; h < latestHour; h++)
            {
                var slotStart = new TimeOnly(h, 0);
                // TimeOnly cannot hold 24:00, so the 23:00 slot ends at 23:59.
                var slotEnd = h < 23 ? new TimeOnly(h + 1, 0) : new TimeOnly(23, 59);

                var counts = new Dictionary<string, int>();
                foreach (var day in WeekDays)
                {
                    // A shift counts in every hour it touches, e.g. 09:30–10:15 counts in both the
                    // 09:00 and 10:00 slots.
                    counts[day] = realShifts.Count(r =>
                        r.Day == day
                        && TimeOnly.TryParse(r.StartTime, out var s)
                        && TimeOnly.TryParse(r.EndTime, out var e)
                        && s < slotEnd
                        && e > slotStart);
                }

                slots.Add(new CoverageSlot
                {
                    TimeLabel = slotStart.ToString("HH:mm"),
                    StaffCountByDay = counts
                });
            }

            return slots;
        }

        private string GetHeatmapCellStyle(int count, int required)
        {
            // Checks run in order: nothing required and nobody is grey, nothing required but
            // staffed is green, required but empty is bold red, under target is amber (e.g. 2 of
            // 3), and met or over is green.
            if (required == 0 && count == 0)
                return "background:#f8fafc;color:#94a3b8;";

            if (required == 0 && count > 0)
                return "background:#f0fdf4;color:#166534;";

            if (count == 0)
                return "background:#fef2f2;color:#991b1b;font-weight:600;";

            if (count < required)
                return "background:#fffbeb;color:#92400e;";

            return "background:#f0fdf4;color:#166534;";
        }
    }
}
