/*
 * Runs the staff holiday page. After the first render it loads the staff list and saved holiday
 * entries from browser local storage, prunes entries that ended over a year ago, then merges
 * approved PTO fetched from the API as entries whose ids carry a fixed prefix. The render tree
 * draws a month grid, a form for logging a holiday, and a list grouped by month. Calendar clicks
 * and the date inputs share the formStartDate, formEndDate and isSelectingEndDate state, which
 * both the grid highlighting and the manager-coverage warning read. Saves, deletes and successful
 * revokes each write the whole staffHolidays list back under one storage key. Deletes and revokes
 * first go through a confirm modal, which opens when a pending field is set.
 */
using System.Linq;

using System.Text.Json;

using Blazored.LocalStorage;
using HolidayEntry.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElnoLor.Services;
using StaffInput.Models;

namespace ElnoLor.Components.Pages;

[Route("/holidays")]
public class HolidayCalendar : LocalizedComponentBase
{
    /// <summary>
    /// Supplies the bearer token for the API calls in SyncApprovedPtoAsync and
    /// ConfirmRevokeHolidayAsync; a null token makes both stop before sending any request.
    /// </summary>
    [Inject] private IAuthService Auth { get; set; } = default!;
    /// <summary>
    /// Both API calls create the client by the name "ElnoLorApi", so their base address comes from
    /// that named registration; each call sets its own Authorization header on the client it
    /// creates.
    /// </summary>
    [Inject] private IHttpClientFactory HttpFactory { get; set; } = default!;
    /// <summary>
    /// This page reads two keys: "stafflist", which it only reads, and StorageKey, where every
    /// change to staffHolidays is written back as a whole list.
    /// </summary>
    [Inject] private ILocalStorageService localStorage { get; set; } = default!;

    /// <summary>
    /// Working copy of every holiday, both user-entered and PTO-derived. The calendar, the list,
    /// the warning and the tooltips all read from it, and it stays empty until OnAfterRenderAsync
    /// loads it.
    /// </summary>
    private List<HolidayEntry.Models.HolidayEntry> staffHolidays = [];
    /// <summary>
    /// Source of names, active flags and manager flags; a staff id with no match here is shown as
    /// the raw id.
    /// </summary>
    private List<StaffInput.Models.StaffInput> staffList = [];

    /// <summary>
    /// Stays true until the first-render load finishes, so BuildRenderTree shows only the loading
    /// text and never builds the calendar while viewMonth is still default.
    /// </summary>
    private bool isLoading = true;

    /// <summary>
    /// Shown in an alert only when non-empty; SaveHoliday clears it first, and other actions
    /// overwrite it.
    /// </summary>
    private string statusMessage = string.Empty;
    /// <summary>
    /// Bootstrap alert modifier placed after "alert" in the status div's class; always set together
    /// with statusMessage.
    /// </summary>
    private string statusMessageCss = "alert-success";

    /// <summary>
    /// Always the first day of the displayed month, because GetCalendarCells reads its DayOfWeek as
    /// the weekday of day 1.
    /// </summary>
    private DateOnly viewMonth;

    /// <summary>
    /// The single local storage key under which the full holiday list is saved and loaded.
    /// </summary>
    private const string StorageKey = "staffHolidays";

    /// <summary>
    /// A PTO-derived id is this prefix followed by the PTO Guid, so ConfirmRevokeHolidayAsync can
    /// slice the Guid back out using the prefix length.
    /// </summary>
    private const string PtoHolidayIdPrefix = "pto-";

    /// <summary>
    /// Bound to the reason input and trimmed when saved.
    /// </summary>
    private string formReason = string.Empty;
    /// <summary>
    /// Employee ids ticked in the form. Because it is a set, ticking the same person again adds
    /// them only once. AllManagersWouldBeOff also reads it.
    /// </summary>
    private HashSet<string> formSelectedStaffIds = [];

    /// <summary>
    /// Non-null while the delete confirm modal is open; the Delete button sets it, and the modal's
    /// confirm or cancel clears it.
    /// </summary>
    private HolidayEntry.Models.HolidayEntry? pendingDeleteHoliday;

    /// <summary>
    /// Holiday id was synthesised from an approved Staff PTO request by
    /// <see cref="SyncApprovedPtoAsync"/>. These are revoked through the
    /// server rather than deleted locally.
    /// </summary>
    private static bool IsPtoDerived(HolidayEntry.Models.HolidayEntry h) =>
        h.Id.StartsWith(PtoHolidayIdPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Removes entries whose <see cref="HolidayEntry.Models.HolidayEntry.EndDate"/>
    /// is more than 12 months before today. Persisted immediately so the
    /// browser's local storage doesn't accumulate forever-stale rows.
    /// </summary>
    private async Task PruneOldHolidaysAsync()
    {
        // The cutoff is strict: an entry ending exactly twelve months ago stays, one ending a day
        // earlier is removed. Only the end date counts, so a long entry with an old start survives
        // while its end is recent.
        DateOnly cutoff = DateOnly.FromDateTime(DateTime.Today).AddMonths(-12);
        int removed = staffHolidays.RemoveAll(h => h.EndDate < cutoff);
        // Storage is written only when something was removed, so an ordinary load does not rewrite
        // it.
        if (removed > 0)
        {
            await localStorage.SetItemAsync(StorageKey, staffHolidays);
        }
    }

    /// <summary>
    /// Pulls the approved PTO from the server and reconciles the local
    /// staffHolidays view:
    /// <list type="bullet">
    ///   <item>Adds a synthetic <see cref="HolidayEntry.Models.HolidayEntry"/>
    ///         for each approved PTO the local calendar doesn't already know
    ///         about - bridges the gap between "the PTO is approved in the
    ///         database" and "the calendar shows that person as off".</item>
    ///   <item>Removes synthetic entries whose source PTO is no longer
    ///         approved, so the calendar always reflects the current
    ///         approved set.</item>
    /// </list>
    /// Synthetic ids are tagged with the prefix
    /// <see cref="PtoHolidayIdPrefix"/> + the PTO's server
    /// <see cref="Guid"/> so the next sync can detect them.
    ///
    /// Silently no-ops when there's no signed-in user or the request fails -
    /// the calendar still renders from whatever's local.
    /// </summary>
    private async Task SyncApprovedPtoAsync()
    {
        try
        {
            // Without a signed-in user the sync does nothing and the local list stays as loaded.
            string? token = await Auth.GetAccessTokenAsync();
            if (token is null) return;

            HttpClient http = HttpFactory.CreateClient("ElnoLorApi");
            http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            // A non-success status leaves the local list untouched; only exceptions from the
            // network, the read or the JSON parse reach the catch.
            HttpResponseMessage response = await http.GetAsync("pto/all");
            if (!response.IsSuccessStatusCode) return;

            string json = await response.Content.ReadAsStringAsync();
            // Case-insensitive matching lets camelCase JSON fields bind to the PascalCase
            // PtoSummary properties. A JSON null result becomes an empty list, which adds and
            // removes nothing.
            var ptoOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            List<PtoSummary> all = JsonSerializer.Deserialize<List<PtoSummary>>(json, ptoOptions)
                                   ?? [];

            // Tracks whether either pass changed the list, so storage is written at most once per
            // sync.
            bool changed = false;

            // 1) Add anything newly approved that we don't yet have a synthetic
            //    HolidayEntry for.
            foreach (PtoSummary row in all.Where(r => r.Status == "approved"))
            {
                // A row whose date strings do not parse with DateOnly.TryParse under the current
                // culture is skipped and never reaches the calendar.
                if (!DateOnly.TryParse(row.StartDate, out DateOnly start) ||
                    !DateOnly.TryParse(row.EndDate, out DateOnly end))
                {
                    continue;
                }

                // For a PTO with Guid g this gives the prefix followed by g's default string form.
                // An existing entry with that id blocks a duplicate, and an entry already present
                // keeps its stored dates and reason.
                string holidayId = $"{PtoHolidayIdPrefix}{row.Id}";
                if (staffHolidays.Any(h => h.Id == holidayId)) continue;

                // Each PTO entry covers exactly one staff member, EmployeeLocalId. Its reason is
                // "Approved PTO", or "Approved PTO: " plus the server reason when that is not
                // blank.
                staffHolidays.Add(new HolidayEntry.Models.HolidayEntry
                {
                    Id = holidayId,
                    Reason = string.IsNullOrWhiteSpace(row.Reason)
                        ? "Approved PTO"
                        : $"Approved PTO: {row.Reason}",
                    StartDate = start,
                    EndDate = end,
                    StaffIds = [row.EmployeeLocalId]
                });
                changed = true;
            }

            // 2) Remove synthetic entries whose PTO is no longer approved.
            HashSet<string> noLongerApprovedIds = all
                .Where(r => r.Status != "approved")
                .Select(r => $"{PtoHolidayIdPrefix}{r.Id}")
                .ToHashSet();

            // Removal only covers rows present in the response with a status other than
            // "approved"; the comparison is exact and case-sensitive.
            if (noLongerApprovedIds.Count > 0)
            {
                // User-entered entries get plain Guid ids without the prefix, so this can match
                // only PTO-derived entries.
                int removed = staffHolidays.RemoveAll(h => noLongerApprovedIds.Contains(h.Id));
                if (removed > 0) changed = true;
            }

            if (changed)
            {
                await localStorage.SetItemAsync(StorageKey, staffHolidays);
            }
        }
        catch
        {
            // Swallow - the calendar still renders from local storage.
        }
    }

    /// <summary>
    /// Performs <c>PUT /pto/{id}/revoke</c> for a synthetic PTO-derived
    /// holiday and removes the corresponding local entry on success.
    /// Driven by the "Revoke" button in the scheduled-holidays list, which
    /// only renders for PTO-derived rows.
    /// </summary>
    private async Task ConfirmRevokeHolidayAsync()
    {
        // Guards against a confirm that arrives with no pending entry.
        if (pendingRevokeHoliday is null) return;

        // The pending field is cleared before any await. The next render therefore closes the
        // modal, and a second confirm finds null and returns.
        HolidayEntry.Models.HolidayEntry holiday = pendingRevokeHoliday;
        pendingRevokeHoliday = null;

        // Only prefixed ids map to a server PTO, so any other entry is left untouched here.
        if (!IsPtoDerived(holiday)) return;

        // Strips the prefix by its length, leaving the Guid text that goes into the URL.
        string ptoId = holiday.Id[PtoHolidayIdPrefix.Length..];
        // isRevoking disables every Revoke button, and the explicit StateHasChanged shows that
        // before the awaited calls.
        isRevoking = true;
        StateHasChanged();

        try
        {
            string? token = await Auth.GetAccessTokenAsync();
            // Returning here still runs the finally block, so isRevoking is reset.
            if (token is null)
            {
                statusMessage = Localizer.T("HolidayRevokeNotSignedIn");
                statusMessageCss = "alert-warning";
                return;
            }

            HttpClient http = HttpFactory.CreateClient("ElnoLorApi");
            http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            // A PUT with no body; the PTO id travels in the path.
            HttpResponseMessage response = await http.PutAsync($"pto/{ptoId}/revoke", null);
            // The local entry is removed only when the server reports success; on failure it stays
            // and can be revoked again.
            if (response.IsSuccessStatusCode)
            {
                staffHolidays.RemoveAll(h => h.Id == holiday.Id);
                await localStorage.SetItemAsync(StorageKey, staffHolidays);
                statusMessage = Localizer.T("HolidayRevoked");
                statusMessageCss = "alert-success";
            }
            else
            {
                statusMessage = Localizer.T("HolidayRevokeFailed");
                statusMessageCss = "alert-warning";
            }
        }
        catch
        {
            // Any exception from the token call, the request or the storage write ends here with
            // the generic connection message.
            statusMessage = Localizer.T("ConnectionError");
            statusMessageCss = "alert-warning";
        }
        finally
        {
            isRevoking = false;
        }
    }

    /// <summary>
    /// View model for a single row in GET /pto/all. Only the fields this page
    /// needs are bound; the rest are ignored by the deserializer.
    /// </summary>
    private sealed class PtoSummary
    {
        /// <summary>
        /// Used to build and match the prefixed holiday ids.
        /// </summary>
        public Guid Id { get; set; }
        /// <summary>
        /// Becomes the single StaffIds value. It shows as a name only if it matches an EmployeeID
        /// in the local staff list.
        /// </summary>
        public string EmployeeLocalId { get; set; } = "";
        /// <summary>
        /// Dates arrive as text and are parsed per row in SyncApprovedPtoAsync; if either StartDate
        /// or EndDate fails to parse, the row is dropped from the add pass.
        /// </summary>
        public string StartDate { get; set; } = "";
        public string EndDate { get; set; } = "";
        public string? Reason { get; set; }
        /// <summary>
        /// Compared against the literal "approved"; any other value, including the same word in
        /// different casing, counts as not approved.
        /// </summary>
        public string Status { get; set; } = "";
    }

    // Form
    private DateOnly formStartDate;
    /// <summary>
    /// A default value means unset. SaveHoliday and AllManagersWouldBeOff then use the start date
    /// as the end, and IsInSelectedRange treats it as no selection.
    /// </summary>
    private DateOnly formEndDate;
    /// <summary>
    /// Disables the Save button during the storage write.
    /// </summary>
    private bool formIsSaving;

    // Click-to-select state
    private bool isSelectingEndDate;

    // ------------------------------------------------------------------
    // Init
    // ------------------------------------------------------------------

    private HolidayEntry.Models.HolidayEntry? pendingRevokeHoliday;
    /// <summary>
    /// Disables all Revoke buttons while a revoke is running; the finally block in
    /// ConfirmRevokeHolidayAsync resets it.
    /// </summary>
    private bool isRevoking;

    /// <summary>
    /// Loading waits until after the first render, which is when Blazor allows JS interop calls
    /// such as browser storage access. Later renders return at once, so the load runs once per
    /// component instance.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        // Day 1 of the current month, the form GetCalendarCells expects.
        viewMonth = new DateOnly(today.Year, today.Month, 1);

        // A missing key yields null, so both lists fall back to empty.
        staffList = await localStorage.GetItemAsync<List<StaffInput.Models.StaffInput>>("stafflist") ?? [];

        staffHolidays = await localStorage.GetItemAsync<List<HolidayEntry.Models.HolidayEntry>>(StorageKey) ?? [];

        // Pruning runs before the sync, so the sync's write, if it makes one, stores the already
        // pruned list.
        await PruneOldHolidaysAsync();
        await SyncApprovedPtoAsync();

        isLoading = false;
        // OnAfterRenderAsync does not re-render by itself, so this call swaps the loading text for
        // the loaded page.
        StateHasChanged();
    }

    // ------------------------------------------------------------------
    // Rendering
    // ------------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals. Elements emitted inside loops reuse the same
        // numbers on every pass, so the renderer can match each iteration's structure.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "holiday-page");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "holiday-page-header");
        builder.OpenElement(4, "h3");
        builder.AddAttribute(5, "class", "holiday-page-title");
        builder.AddContent(6, Localizer.T("StaffHolidays"));
        builder.CloseElement();
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "holiday-page-subtitle");
        builder.AddContent(9, Localizer.T("HolidayPageSubtitle"));
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(statusMessage))
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", $"alert {statusMessageCss} holiday-status");
            builder.AddContent(12, statusMessage);
            builder.CloseElement();
        }

        // While loading, only the header, the status alert and the loading text are built; the two
        // confirm modals are still emitted after the page div.
        if (isLoading)
        {
            builder.OpenElement(13, "p");
            builder.AddAttribute(14, "class", "holiday-loading");
            builder.AddContent(15, Localizer.T("Loading"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "holiday-main-grid");

            // Calendar card
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "hol-card holiday-calendar-card");

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "calendar-nav");
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "calendar-nav-btn");
            // The month buttons only change viewMonth; the event callback created with this
            // component re-renders it afterwards.
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevMonth));
            builder.AddAttribute(25, "title", Localizer.T("HolidayPrevMonth"));
            builder.AddContent(26, "‹");
            builder.CloseElement();
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "calendar-month-label");
            // The month label and the list dates format with the localizer's culture.
            builder.AddContent(29, viewMonth.ToString("MMMM yyyy", Localizer.Culture));
            builder.CloseElement();
            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "class", "calendar-nav-btn");
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextMonth));
            builder.AddAttribute(33, "title", Localizer.T("HolidayNextMonth"));
            builder.AddContent(34, "›");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "calendar-grid");

            // English day names serve as localizer keys, and the list starts on Monday to match
            // the offset in GetCalendarCells.
            foreach (string weekday in new[] { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" })
            {
                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "calendar-weekday");
                builder.AddContent(39, GetWeekdayAbbrev(weekday));
                builder.CloseElement();
            }

            // Null cells are the padding before day 1 and after the last day.
            foreach (DateOnly? cell in GetCalendarCells())
            {
                if (cell is null)
                {
                    builder.AddMarkupContent(40, "<div class=\"calendar-cell calendar-cell--empty\"></div>");
                }
                else
                {
                    DateOnly date = cell.Value;
                    List<HolidayEntry.Models.HolidayEntry> holidays = GetHolidaysForDate(date);
                    // The today, selected-range and has-holidays modifiers can combine on a single
                    // cell.
                    string cellCss = "calendar-cell"
                        + (IsToday(date) ? " calendar-cell--today" : "")
                        + (IsInSelectedRange(date) ? " calendar-cell--selected" : "")
                        + (holidays.Any() ? " calendar-cell--has-holidays" : "");

                    builder.OpenElement(41, "div");
                    builder.AddAttribute(42, "class", cellCss);
                    // The lambda captures this iteration's date local, so each cell's click passes
                    // its own date.
                    builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCalendarCellClick(date)));
                    builder.AddAttribute(44, "title", GetCalendarCellTooltip(date, holidays));

                    builder.OpenElement(45, "span");
                    builder.AddAttribute(46, "class", "calendar-day-num");
                    builder.AddContent(47, date.Day);
                    builder.CloseElement();

                    if (holidays.Any())
                    {
                        builder.OpenElement(48, "div");
                        builder.AddAttribute(49, "class", "calendar-chips");

                        // At most four initial chips are drawn per cell, in entry order and then
                        // StaffIds order. The same person listed in two overlapping entries gets
                        // two chips.
                        int chipCount = 0;
                        foreach (HolidayEntry.Models.HolidayEntry holiday in holidays)
                        {
                            foreach (string staffId in holiday.StaffIds)
                            {
                                if (chipCount < 4)
                                {
                                    string name = GetStaffDisplayName(staffId);
                                    builder.OpenElement(50, "span");
                                    builder.AddAttribute(51, "class", "calendar-chip");
                                    // Chip text is the upper-cased first character of the display
                                    // name, or "?" when the name is empty.
                                    builder.AddContent(52, name.Length > 0 ? name[0].ToString().ToUpper() : "?");
                                    builder.CloseElement();
                                    chipCount++;
                                }
                            }
                        }

                        // The "+" chip appears when the StaffIds counts across the day's entries
                        // add up to more than four. For example, entries with 3 and 2 staff give
                        // 5, so the cell shows four chips plus "+".
                        if (holidays.Sum(h => h.StaffIds.Count) > 4)
                        {
                            builder.AddMarkupContent(53, "<span class=\"calendar-chip calendar-chip--more\">+</span>");
                        }

                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
            }

            builder.CloseElement();

            // After a first click the hint asks for the end date; once a range is complete, it
            // invites a fresh selection instead.
            if (isSelectingEndDate)
            {
                builder.AddMarkupContent(54, "<p class=\"calendar-hint\">&#128197; Click a date to set the end of the holiday period</p>");
            }
            else if (formStartDate != default)
            {
                builder.AddMarkupContent(55, "<p class=\"calendar-hint\">&#128197; Click a date to start a new selection</p>");
            }

            builder.CloseElement();

            // Form card
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "hol-card holiday-form-card");
            builder.OpenElement(58, "h5");
            builder.AddAttribute(59, "class", "hol-card-title");
            builder.AddContent(60, Localizer.T("LogHoliday"));
            builder.CloseElement();

            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "row g-2 mb-3");

            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "col-6");
            builder.OpenElement(65, "label");
            builder.AddAttribute(66, "class", "form-label hol-label");
            builder.AddContent(67, Localizer.T("HolidayStartDate"));
            builder.CloseElement();
            builder.OpenElement(68, "input");
            builder.AddAttribute(69, "type", "date");
            builder.AddAttribute(70, "class", "form-control");
            // Date inputs take and report yyyy-MM-dd, and an unset field renders empty.
            builder.AddAttribute(71, "value", formStartDate == default ? "" : formStartDate.ToString("yyyy-MM-dd"));
            builder.AddAttribute(72, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnStartDateChanged));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "col-6");
            builder.OpenElement(75, "label");
            builder.AddAttribute(76, "class", "form-label hol-label");
            builder.AddContent(77, Localizer.T("HolidayEndDate"));
            builder.CloseElement();
            builder.OpenElement(78, "input");
            builder.AddAttribute(79, "type", "date");
            builder.AddAttribute(80, "class", "form-control");
            builder.AddAttribute(81, "value", formEndDate == default ? "" : formEndDate.ToString("yyyy-MM-dd"));
            builder.AddAttribute(82, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnEndDateChanged));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "mb-3");
            builder.OpenElement(85, "label");
            builder.AddAttribute(86, "class", "form-label hol-label");
            builder.AddContent(87, Localizer.T("HolidayReason"));
            builder.CloseElement();
            builder.OpenElement(88, "input");
            builder.AddAttribute(89, "type", "text");
            builder.AddAttribute(90, "class", "form-control");
            builder.AddAttribute(91, "placeholder", Localizer.T("HolidayReasonPlaceholder"));
            builder.AddAttribute(92, "value", BindConverter.FormatValue(formReason));
            // The binder writes the typed reason into formReason on change.
            // SetUpdatesAttributeName tells the renderer that the browser updates the input's
            // value attribute.
            builder.AddAttribute(93, "onchange", EventCallback.Factory.CreateBinder(this, value => formReason = value, formReason));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "mb-3");
            builder.OpenElement(96, "label");
            builder.AddAttribute(97, "class", "form-label hol-label");
            builder.AddContent(98, Localizer.T("HolidayStaffMembers"));
            builder.CloseElement();

            // With no active staff no checkboxes are drawn, so this form cannot get past
            // SaveHoliday's staff check.
            if (!staffList.Any(s => s.IsActive))
            {
                builder.OpenElement(99, "p");
                builder.AddAttribute(100, "class", "text-muted small");
                builder.AddContent(101, Localizer.T("HolidayNoActiveStaff"));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(102, "div");
                builder.AddAttribute(103, "class", "holiday-staff-list");

                // Only active staff are offered, sorted by name; existing entries still show
                // inactive staff by name if they are in the list.
                foreach (StaffInput.Models.StaffInput staff in staffList.Where(s => s.IsActive).OrderBy(s => s.NewStaffName))
                {
                    // The id links the label's for attribute to its checkbox, so clicking the name
                    // toggles the box.
                    string checkboxId = "hol-staff-" + staff.EmployeeID;

                    builder.OpenElement(104, "div");
                    builder.AddAttribute(105, "class", "form-check holiday-staff-check");

                    builder.OpenElement(106, "input");
                    builder.AddAttribute(107, "class", "form-check-input");
                    builder.AddAttribute(108, "type", "checkbox");
                    builder.AddAttribute(109, "id", checkboxId);
                    builder.AddAttribute(110, "checked", formSelectedStaffIds.Contains(staff.EmployeeID));
                    // The lambda captures this staff member's EmployeeID on each pass.
                    builder.AddAttribute(111, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnStaffCheckboxChanged(e, staff.EmployeeID)));
                    builder.CloseElement();

                    builder.OpenElement(112, "label");
                    builder.AddAttribute(113, "class", "form-check-label");
                    builder.AddAttribute(114, "for", checkboxId);
                    builder.AddContent(115, staff.NewStaffName);
                    if (staff.IsManager)
                    {
                        builder.OpenElement(116, "span");
                        builder.AddAttribute(117, "class", "badge hol-manager-badge");
                        builder.AddContent(118, Localizer.T("HolidayManagerTag"));
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();

            // Evaluated on every render, so the warning follows each change to the dates or the
            // ticked staff.
            if (AllManagersWouldBeOff())
            {
                builder.OpenElement(119, "div");
                builder.AddAttribute(120, "class", "alert alert-warning hol-warning mb-3");
                builder.AddMarkupContent(121, "&#9888;&#65039; ");
                builder.AddContent(122, Localizer.T("HolidayAllManagersOffWarning"));
                builder.CloseElement();
            }

            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "d-flex gap-2");
            builder.OpenElement(125, "button");
            builder.AddAttribute(126, "class", "btn btn-primary");
            builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveHoliday));
            builder.AddAttribute(128, "disabled", formIsSaving);
            builder.AddContent(129, Localizer.T("HolidaySaveButton"));
            builder.CloseElement();
            builder.OpenElement(130, "button");
            builder.AddAttribute(131, "class", "btn btn-outline-secondary");
            builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearForm));
            builder.AddContent(133, Localizer.T("HolidayClear"));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.CloseElement();

            // Scheduled holidays list
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "hol-card holiday-list-card");
            builder.OpenElement(136, "h5");
            builder.AddAttribute(137, "class", "hol-card-title");
            builder.AddContent(138, Localizer.T("ScheduledHolidays"));
            builder.CloseElement();

            if (!staffHolidays.Any())
            {
                builder.OpenElement(139, "p");
                builder.AddAttribute(140, "class", "text-muted");
                builder.AddContent(141, Localizer.T("HolidayNoneScheduled"));
                builder.CloseElement();
            }
            else
            {
                // Entries are grouped by the month of their start date, so a holiday spanning two
                // months is listed once, under its first month. Sorting by start date before
                // grouping keeps both the groups and their entries in date order.
                IEnumerable<IGrouping<DateOnly, HolidayEntry.Models.HolidayEntry>> months = staffHolidays
                    .OrderBy(x => x.StartDate)
                    .GroupBy(h => new DateOnly(h.StartDate.Year, h.StartDate.Month, 1));

                foreach (IGrouping<DateOnly, HolidayEntry.Models.HolidayEntry> month in months)
                {
                    builder.OpenElement(142, "div");
                    builder.AddAttribute(143, "class", "holiday-month-group");
                    builder.OpenElement(144, "h6");
                    builder.AddAttribute(145, "class", "holiday-month-heading");
                    builder.AddContent(146, month.Key.ToString("MMMM yyyy", Localizer.Culture));
                    builder.CloseElement();

                    builder.OpenElement(147, "div");
                    builder.AddAttribute(148, "class", "holiday-entries");

                    foreach (HolidayEntry.Models.HolidayEntry h in month)
                    {
                        // An entry counts as past when its end date is before today. It gets a
                        // muted modifier but stays until pruning removes it.
                        bool isPast = h.EndDate < DateOnly.FromDateTime(DateTime.Today);
                        bool isPto = IsPtoDerived(h);

                        builder.OpenElement(149, "div");
                        builder.AddAttribute(150, "class", "holiday-entry " + (isPast ? "holiday-entry--past" : ""));

                        builder.OpenElement(151, "div");
                        builder.AddAttribute(152, "class", "holiday-entry-left");

                        builder.OpenElement(153, "div");
                        builder.AddAttribute(154, "class", "holiday-entry-dates");
                        builder.AddContent(155, h.StartDate.ToString("dd MMM yyyy", Localizer.Culture));
                        if (h.EndDate != h.StartDate)
                        {
                            builder.AddMarkupContent(156, "<span class=\"holiday-entry-to\">–</span>");
                            builder.AddContent(157, h.EndDate.ToString("dd MMM yyyy", Localizer.Culture));
                        }
                        builder.CloseElement();

                        if (!string.IsNullOrWhiteSpace(h.Reason))
                        {
                            builder.OpenElement(158, "div");
                            builder.AddAttribute(159, "class", "holiday-entry-reason");
                            builder.AddContent(160, h.Reason);
                            builder.CloseElement();
                        }

                        builder.OpenElement(161, "div");
                        builder.AddAttribute(162, "class", "holiday-entry-staff");
                        foreach (string staffId in h.StaffIds)
                        {
                            builder.OpenElement(163, "span");
                            builder.AddAttribute(164, "class", "holiday-entry-staff-pill");
                            builder.AddContent(165, GetStaffDisplayName(staffId));
                            builder.CloseElement();
                        }
                        builder.CloseElement();

                        builder.CloseElement();

                        // PTO-derived entries can only be revoked through the server; all others
                        // are deleted locally. Either button only sets a pending field, which
                        // opens the matching modal below.
                        if (isPto)
                        {
                            builder.OpenElement(166, "button");
                            builder.AddAttribute(167, "class", "btn btn-sm btn-outline-warning holiday-entry-delete");
                            builder.AddAttribute(168, "title", Localizer.T("HolidayRevokeHelp"));
                            builder.AddAttribute(169, "disabled", isRevoking);
                            builder.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => pendingRevokeHoliday = h));
                            builder.AddContent(171, Localizer.T("HolidayRevoke"));
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.OpenElement(172, "button");
                            builder.AddAttribute(173, "class", "btn btn-sm btn-outline-danger holiday-entry-delete");
                            builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => pendingDeleteHoliday = h));
                            builder.AddContent(175, Localizer.T("HolidayDelete"));
                            builder.CloseElement();
                        }

                        builder.CloseElement();
                    }

                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        // Each modal stays open while its pending field is non-null. Cancel clears that field, and
        // confirm calls the handler, which also clears it.
        builder.OpenComponent<ElnoLor.Components.Shared.ConfirmModal>(176);
        builder.AddComponentParameter(177, "IsOpen", pendingDeleteHoliday is not null);
        builder.AddComponentParameter(178, "Title", Localizer.T("HolidayDeleteConfirmTitle"));
        // The message is formatted only while an entry is pending, because FormatHolidayDateRange
        // needs a non-null entry.
        builder.AddComponentParameter(179, "Message", pendingDeleteHoliday is not null
            ? Localizer.T("HolidayDeleteConfirm", FormatHolidayDateRange(pendingDeleteHoliday))
            : string.Empty);
        builder.AddComponentParameter(180, "ConfirmText", Localizer.T("HolidayDelete"));
        builder.AddComponentParameter(181, "IsDangerous", true);
        builder.AddComponentParameter(182, "OnConfirm", EventCallback.Factory.Create(this, ConfirmDeleteHolidayAsync));
        builder.AddComponentParameter(183, "OnCancel", EventCallback.Factory.Create(this, () => pendingDeleteHoliday = null));
        builder.CloseComponent();

        builder.OpenComponent<ElnoLor.Components.Shared.ConfirmModal>(184);
        builder.AddComponentParameter(185, "IsOpen", pendingRevokeHoliday is not null);
        builder.AddComponentParameter(186, "Title", Localizer.T("HolidayRevokeConfirmTitle"));
        builder.AddComponentParameter(187, "Message", pendingRevokeHoliday is not null
            ? Localizer.T("HolidayRevokeConfirm", FormatHolidayDateRange(pendingRevokeHoliday))
            : string.Empty);
        builder.AddComponentParameter(188, "ConfirmText", Localizer.T("HolidayRevoke"));
        builder.AddComponentParameter(189, "IsDangerous", true);
        builder.AddComponentParameter(190, "OnConfirm", EventCallback.Factory.Create(this, ConfirmRevokeHolidayAsync));
        builder.AddComponentParameter(191, "OnCancel", EventCallback.Factory.Create(this, () => pendingRevokeHoliday = null));
        builder.CloseComponent();
    }

    // ------------------------------------------------------------------
    // Calendar
    // ------------------------------------------------------------------

    private void PrevMonth() => viewMonth = viewMonth.AddMonths(-1);

    /// <summary>
    /// Like PrevMonth, this moves by whole months. Since viewMonth is always day 1, AddMonths keeps
    /// it on day 1.
    /// </summary>
    private void NextMonth() => viewMonth = viewMonth.AddMonths(1);

    /// <summary>
    /// Keys come from the fixed English day list in BuildRenderTree.
    /// </summary>
    private string GetWeekdayAbbrev(string day)
    {
        // Localise the day name and keep at most its first three characters.
        string localised = Localizer.T(day);
        return localised.Length > 3 ? localised[..3] : localised;
    }

    /// <summary>
    /// Yields a Monday-first grid whose length is always a multiple of seven. Example: a 30-day
    /// month starting on Wednesday gives 2 leading nulls and 30 dates, and since 32 % 7 = 4, it
    /// adds 3 trailing nulls for 35 cells in all.
    /// </summary>
    private IEnumerable<DateOnly?> GetCalendarCells()
    {
        // Monday = 0, Tuesday = 1 ... Sunday = 6
        int startOffset = viewMonth.DayOfWeek == DayOfWeek.Sunday ? 6 : (int)viewMonth.DayOfWeek - 1;

        // Sunday maps to 6 instead of -1 because DayOfWeek numbers Sunday as 0. A month that
        // starts on Sunday therefore gets six leading blanks.
        for (int i = 0; i < startOffset; i++)
        {
            yield return null;
        }

        int daysInMonth = DateTime.DaysInMonth(viewMonth.Year, viewMonth.Month);
        for (int d = 1; d <= daysInMonth; d++)
        {
            yield return new DateOnly(viewMonth.Year, viewMonth.Month, d);
        }

        // Pad trailing cells to complete the last row
        int total = startOffset + daysInMonth;
        // No trailing cells are added when the days already fill the last row. For example, a
        // 28-day month starting on Monday gives a total of 28 and zero padding.
        int trailing = (total % 7) == 0 ? 0 : 7 - (total % 7);
        for (int i = 0; i < trailing; i++)
        {
            yield return null;
        }
    }

    /// <summary>
    /// Both ends are inclusive, so a one-day entry matches only its own date.
    /// </summary>
    private List<HolidayEntry.Models.HolidayEntry> GetHolidaysForDate(DateOnly date)
    {
        return staffHolidays
            .Where(h => date >= h.StartDate && date <= h.EndDate)
            .ToList();
    }

    /// <summary>
    /// Today is read again on every call and compared as a local date.
    /// </summary>
    private bool IsToday(DateOnly date) => date == DateOnly.FromDateTime(DateTime.Today);

    private bool IsInSelectedRange(DateOnly date)
    {
        // A default DateOnly marks an unset field, and with either end unset nothing is
        // highlighted.
        if (formStartDate == default || formEndDate == default)
        {
            return false;
        }

        return date >= formStartDate && date <= formEndDate;
    }

    /// <summary>
    /// Two-click selection: the first click sets a one-day range and waits for the end, and the
    /// second click completes the range, swapping the dates if it falls earlier. Example: click the
    /// 10th (start and end are the 10th), then the 5th; the range becomes the 5th to the 10th.
    /// </summary>
    private void OnCalendarCellClick(DateOnly date)
    {
        if (!isSelectingEndDate)
        {
            formStartDate = date;
            formEndDate = date;
            isSelectingEndDate = true;
        }
        else
        {
            if (date >= formStartDate)
            {
                formEndDate = date;
            }
            else
            {
                formEndDate = formStartDate;
                formStartDate = date;
            }

            isSelectingEndDate = false;
        }
    }

    private string GetCalendarCellTooltip(DateOnly date, List<HolidayEntry.Models.HolidayEntry> holidays)
    {
        if (!holidays.Any())
        {
            // Tooltips format with the current culture rather than Localizer.Culture.
            return date.ToString("dd MMM yyyy");
        }

        // Names are deduplicated, so someone in two overlapping entries appears only once.
        IEnumerable<string> names = holidays
            .SelectMany(h => h.StaffIds)
            .Select(GetStaffDisplayName)
            .Distinct();

        return $"{date:dd MMM yyyy}: {string.Join(", ", names)}";
    }

    // ------------------------------------------------------------------
    // Staff helpers
    // ------------------------------------------------------------------

    private string GetStaffDisplayName(string staffId)
    {
        // A linear, case-sensitive match on EmployeeID. An unknown id, such as a PTO employee
        // missing from the local staff list, falls back to the id itself.
        StaffInput.Models.StaffInput? staff = staffList.FirstOrDefault(s => s.EmployeeID == staffId);
        return staff?.NewStaffName ?? staffId;
    }

    // ------------------------------------------------------------------
    // Form actions
    // ------------------------------------------------------------------

    private void OnStartDateChanged(ChangeEventArgs e)
    {
        // Unparseable or cleared input leaves the fields unchanged.
        if (DateOnly.TryParse(e.Value?.ToString(), out DateOnly d))
        {
            formStartDate = d;

            // This also fills an unset end date: default is earlier than any parsed date, so
            // choosing only the start gives a one-day range.
            if (formEndDate < formStartDate)
            {
                formEndDate = formStartDate;
            }

            // Typing a date ends any half-finished calendar click selection.
            isSelectingEndDate = false;
        }
    }

    private void OnEndDateChanged(ChangeEventArgs e)
    {
        // The order is not corrected here; SaveHoliday's date-order check rejects an end date
        // before the start.
        if (DateOnly.TryParse(e.Value?.ToString(), out DateOnly d))
        {
            formEndDate = d;
            isSelectingEndDate = false;
        }
    }

    private void OnStaffCheckboxChanged(ChangeEventArgs e, string staffId)
    {
        // The checkbox change reports a bool, and anything other than true unticks the staff
        // member.
        if (e.Value is bool val && val)
        {
            formSelectedStaffIds.Add(staffId);
        }
        else
        {
            formSelectedStaffIds.Remove(staffId);
        }
    }

    /// <summary>
    /// Checks for a "fully covered" conflict on any day in the requested range.
    /// Returns true when the set of <i>all</i> active managers (regardless of
    /// department) would be off on at least one day - the condition that
    /// should trigger the "shop may be unstaffed" warning.
    /// </summary>
    private bool AllManagersWouldBeOff()
    {
        // No warning appears before any staff are ticked or a start date is chosen.
        if (formSelectedStaffIds.Count == 0 || formStartDate == default)
        {
            return false;
        }

        HashSet<string> managerIds = staffList
            .Where(s => s.IsActive && s.IsManager)
            .Select(s => s.EmployeeID)
            .ToHashSet();

        // With no active managers there is nobody to cover, so the check ends here.
        if (managerIds.Count == 0)
        {
            return false;
        }

        // Walks each day of the form's range and stops at the first day on which every manager is
        // off; membership in the day's set ignores case. Example: managers A and B, A already off
        // on the third day, B ticked in the form. That day's set then holds both, so the result is
        // true.
        DateOnly rangeEnd = formEndDate == default ? formStartDate : formEndDate;

        for (DateOnly d = formStartDate; d <= rangeEnd; d = d.AddDays(1))
        {
            // Existing off-set for the day, plus the form's currently-selected set.
            HashSet<string> offOnDay = staffHolidays
                .Where(h => d >= h.StartDate && d <= h.EndDate)
                .SelectMany(h => h.StaffIds)
                .Union(formSelectedStaffIds)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // If every manager is in the off-set for this day, no senior staff
            // remain on shift - trigger the warning.
            if (managerIds.All(id => offOnDay.Contains(id)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks staff, then the start date, then the date order. Each failed check shows a warning
    /// and leaves the list unchanged. An unset end date means a one-day holiday.
    /// </summary>
    private async Task SaveHoliday()
    {
        statusMessage = string.Empty;

        if (!formSelectedStaffIds.Any())
        {
            statusMessage = Localizer.T("HolidayValidationNoStaff");
            statusMessageCss = "alert-warning";
            return;
        }

        if (formStartDate == default)
        {
            statusMessage = Localizer.T("HolidayValidationNoStartDate");
            statusMessageCss = "alert-warning";
            return;
        }

        DateOnly endDate = formEndDate == default ? formStartDate : formEndDate;

        if (endDate < formStartDate)
        {
            statusMessage = Localizer.T("HolidayValidationDateOrder");
            statusMessageCss = "alert-warning";
            return;
        }

        // Disables Save while the storage write is awaited.
        formIsSaving = true;

        try
        {
            // The new entry gets a fresh Guid id without the PTO prefix, a list built from the
            // ticked ids, and the trimmed reason, which may be empty.
            staffHolidays.Add(new HolidayEntry.Models.HolidayEntry
            {
                Id = Guid.NewGuid().ToString(),
                Reason = formReason.Trim(),
                StartDate = formStartDate,
                EndDate = endDate,
                StaffIds = formSelectedStaffIds.ToList(),
                CreatedAt = DateTimeOffset.UtcNow
            });

            await localStorage.SetItemAsync(StorageKey, staffHolidays);
            statusMessage = Localizer.T("HolidaySaved");
            statusMessageCss = "alert-success";
            // The status message set above survives, because ClearForm resets only the form fields
            // and the click selection.
            ClearForm();
        }
        catch
        {
            // A failed write takes the new entry back out, so saving the kept form again adds it
            // only once.
            staffHolidays.RemoveAt(staffHolidays.Count - 1);
            // The exception is rethrown after the rollback, so this method sets no status message
            // for the failure.
            throw;
        }
        finally
        {
            formIsSaving = false;
        }
    }

    /// <summary>
    /// The date inputs render empty again because their fields go back to default, and the calendar
    /// highlight disappears for the same reason.
    /// </summary>
    private void ClearForm()
    {
        formStartDate = default;
        formEndDate = default;
        formReason = string.Empty;
        formSelectedStaffIds.Clear();
        isSelectingEndDate = false;
    }

    /// <summary>
    /// Removes the entry by id from the working list, then rewrites storage; unlike a revoke, no
    /// server call is made.
    /// </summary>
    private async Task ConfirmDeleteHolidayAsync()
    {
        if (pendingDeleteHoliday is null)
        {
            return;
        }

        // The pending field is cleared before the await, which closes the modal on the next
        // render.
        string id = pendingDeleteHoliday.Id;
        pendingDeleteHoliday = null;

        staffHolidays.RemoveAll(h => h.Id == id);
        await localStorage.SetItemAsync(StorageKey, staffHolidays);
        statusMessage = Localizer.T("HolidayDeleted");
        statusMessageCss = "alert-success";
    }

    /// <summary>
    /// Builds the date text passed into both confirm messages: a single date for a one-day entry,
    /// otherwise the start, an en dash and the end, in the localizer's culture.
    /// </summary>
    private string FormatHolidayDateRange(HolidayEntry.Models.HolidayEntry h)
    {
        string start = h.StartDate.ToString("dd MMM yyyy", Localizer.Culture);

        if (h.EndDate == h.StartDate)
        {
            return start;
        }

        string end = h.EndDate.ToString("dd MMM yyyy", Localizer.Culture);

        return $"{start} – {end}";
    }
}
