/*
 * Drives the rota generator page from settings the constructor saves to storage: staff, daily
 * headcounts, roles per day, Monday cover and a holiday. Tests go from there through generating,
 * editing, saving, loading, deleting, publishing and exporting a week. Open renders the page,
 * waits for the staff list, then picks the week of 4 Jan 2027. Generate builds on Open and waits
 * for the result message, and StoredWeeks reads back what Save rota stored under
 * generatedRotasByWeek. A week switch, load, delete or navigation away with unsaved work only goes
 * ahead after its confirmation.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using Bunit;
using DayRequirements.Models;
using ElnoLor.Components.Pages;
using ElnoLor.Components.Pages.Employee;
using HolidayEntry.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using StaffInput.Models;

namespace ElnoLor.Tests;

public class RotaGeneratorTests : Support.AppContext
{
    /// <summary>
    /// Monday 4 Jan 2027, the week Open selects.
    /// </summary>
    private const string Week = "2027-01-04";

    /// <summary>
    /// Reads stored rows back. Records compare by value, so whole rows can be asserted at once.
    /// </summary>
    private sealed record StoredRow(string Day, string EmployeeID, string StaffName, string? Role, string StartTime, string EndTime);
    private sealed record StoredWeek(string WeekStartIso, List<StoredRow> Rows);

    /// <summary>
    /// Every staff member is active, available this week and available on Monday and Tuesday only.
    /// Roles default to none.
    /// </summary>
    private static StaffInput.Models.StaffInput Staff(string id, string name, string start, string end, decimal wage, bool manager = false, params string[] roles) => new()
    {
        EmployeeID = id, NewStaffName = name, StartTime = start, EndTime = end, HourlyWage = wage, IsManager = manager,
        IsActive = true, IsAvailableThisWeek = true, WorkingDays = "Monday, Tuesday", JobRoles = roles.ToList(),
        DailyAvailability = new() { ["Monday"] = true, ["Tuesday"] = true, ["Wednesday"] = false, ["Thursday"] = false, ["Friday"] = false, ["Saturday"] = false, ["Sunday"] = false }
    };

    public RotaGeneratorTests()
    {
        // Alex, the manager, starts at 08:00. Bea is the only Barista, and Cy and Eve share
        // 09:00–17:00.
        Storage.Set("stafflist", new List<StaffInput.Models.StaffInput>
        {
            Staff("1", "Alex", "08:00", "16:00", 14m, manager: true),
            Staff("2", "Bea", "10:00", "18:00", 11m, false, "Barista"),
            Staff("3", "Cy", "09:00", "17:00", 10m),
            Staff("4", "Eve", "09:00", "17:00", 10m)
        });
        Storage.Set("weeklyDayRequirements", new DayRequirements.Models.DayRequirements { Monday = 2, Tuesday = 2 });
        // Monday asks for a Barista. Tuesday asks for a Chef, a role nobody has, which the result
        // reports as uncovered.
        Storage.Set("daySpecificJobRoles", new DaySpecificJobRoles { JobRolesByDay = new() { ["Monday"] = ["Barista"], ["Tuesday"] = ["Chef"] } });
        var coverage = new DaySpecificCoverageRequirements();
        coverage.CoverageByDay["Monday"] = new CoverageRequirement { RequiredStaff = 1, RequiredByTime = new TimeOnly(9, 0) };
        Storage.Set("daySpecificCoverageRequirements", coverage);
        // Cy is off on Tuesday 5 Jan, leaving Alex, Bea and Eve for Tuesday's two places.
        Storage.Set("staffHolidays", new List<HolidayEntry.Models.HolidayEntry>
        {
            new() { Id = "h1", Reason = "Trip", StartDate = new DateOnly(2027, 1, 5), EndDate = new DateOnly(2027, 1, 5), StaffIds = ["3"] }
        });
    }

    /// <summary>
    /// Waiting for the staff count makes sure the stored list is loaded before the week is set.
    /// </summary>
    private IRenderedComponent<RotaGenerator> Open()
    {
        var page = Render<RotaGenerator>();
        page.WaitForAssertion(() => Assert.Contains("Loaded 4 active staff", page.Markup));
        Act(page, () => page.Find("input[type=date]").Change(Week));
        return page;
    }

    /// <summary>
    /// Clicks the first element in scope whose trimmed text matches exactly. The scope tells
    /// same-named buttons apart, such as Load in the history list and in its confirmation.
    /// </summary>
    private static void Click(IRenderedComponent<RotaGenerator> page, string text, string scope = "button") =>
        Act(page, () => page.FindAll(scope).First(b => b.TextContent.Trim() == text).Click());

    // Waits for the whole handler: signed in, saving and publishing go on to reload the published weeks.
    private static Task ClickAndWaitAsync(IRenderedComponent<RotaGenerator> page, string text) =>
        page.FindAll("button").First(b => b.TextContent.Trim() == text).ClickAsync(new());

    private IRenderedComponent<RotaGenerator> Generate()
    {
        var page = Open();
        Click(page, "Generate rota");
        page.WaitForAssertion(() => Assert.Contains("Rota generated with", page.Markup));
        return page;
    }

    /// <summary>
    /// Returns an empty list when nothing is stored, so a delete can be checked with Assert.Empty.
    /// </summary>
    private List<StoredWeek> StoredWeeks() => Storage.Get<List<StoredWeek>>("generatedRotasByWeek") ?? new();

    [Fact]
    public void Generating_fills_each_day_from_the_saved_staff_preferences_and_holidays()
    {
        var page = Generate();
        // The holiday row is no assignment.
        Assert.Contains("Rota generated with 4 assignments. 1 start times were adjusted by the rota rules.", page.Markup);
        Click(page, "Save rota");

        var rows = StoredWeeks().Single(w => w.WeekStartIso == Week).Rows;
        // Bea fills Monday's Barista role first; the 09:00 cover pulls her 10:00 start forward.
        Assert.Equal(new StoredRow("Monday", "2", "Bea", "Barista", "09:00", "18:00"), rows[0]);
        // Rows follow pick order, not start time: Alex, starting at 08:00, comes after Bea.
        Assert.Equal(("Monday", "Alex", "08:00"), (rows[1].Day, rows[1].StaffName, rows[1].StartTime));
        // Cy's holiday is a Tuesday row with the reason in its role. It sits alongside Tuesday's
        // two picks.
        Assert.Contains(rows, r => r is { Day: "Tuesday", StaffName: "Cy", Role: "Holiday – Trip" });
        Assert.Equal(2, rows.Count(r => r.Day == "Tuesday" && r.Role != "Holiday – Trip"));
        // Nobody has the Chef role, so Tuesday's one Chef slot stays open.
        Assert.Contains("Tuesday: 1 of 1 Chef slots are not covered.", page.Markup);
        Assert.Contains("Eve", page.Find(".rota-modal-dialog").TextContent);
        Assert.Contains("Coverage heatmap", page.Markup);
    }

    [Fact]
    public void Generation_schedules_only_staff_available_that_day_and_that_week()
    {
        // Eve (index 3) is switched off for the week. Wednesday needs one person, but everyone's
        // availability excludes it.
        var staff = Storage.Get<List<StaffInput.Models.StaffInput>>("stafflist")!;
        staff[3].IsAvailableThisWeek = false;
        Storage.Set("stafflist", staff);
        Storage.Set("weeklyDayRequirements", new DayRequirements.Models.DayRequirements { Monday = 2, Tuesday = 2, Wednesday = 1 });

        var page = Generate();
        Click(page, "Save rota");

        var rows = StoredWeeks().Single().Rows;
        // Nobody works Wednesdays, and Eve is switched off for the week.
        Assert.Equal("Unfilled", rows.Single(r => r.Day == "Wednesday").StaffName);
        Assert.DoesNotContain(rows, r => r.StaffName == "Eve");
        // The shortfall is reported as 0 of 1.
        Assert.Contains("Wednesday: 0 of 1 staff scheduled.", page.Markup);
    }

    [Fact]
    public void Picking_a_week_loads_its_saved_rota_and_asks_first_over_unsaved_changes()
    {
        var page = Generate();
        Click(page, "Close", ".rota-modal-dialog button");
        Click(page, "Save rota");

        // 11 Jan starts a week with nothing saved. Returning to 4 Jan reloads the saved week.
        Act(page, () => page.Find("input[type=date]").Change("2027-01-11"));
        page.WaitForAssertion(() => Assert.Contains("No saved rota exists for 11 Jan 2027 to 17 Jan 2027 yet.", page.Markup));
        Act(page, () => page.Find("input[type=date]").Change(Week));
        page.WaitForAssertion(() => Assert.Contains("Loaded 10 saved rota rows for 04 Jan 2027 to 10 Jan 2027.", page.Markup));

        Click(page, "Edit rota");
        // Editing a time makes the rota unsaved, so changing week asks first and only switches
        // after Switch week.
        Act(page, () => page.FindAll("tbody input[type=time]")[0].Change("07:30"));
        Act(page, () => page.Find("input[type=date]").Change("2027-01-11"));
        Assert.Contains("Switching week will discard your unsaved changes.", page.Markup);
        Click(page, "Switch week", ".modal-custom button");
        page.WaitForAssertion(() => Assert.Contains("No saved rota exists for 11 Jan 2027 to 17 Jan 2027 yet.", page.Markup));
    }

    [Fact]
    public void With_no_active_staff_generation_says_so()
    {
        Storage.Set("stafflist", new List<StaffInput.Models.StaffInput>());
        var page = Render<RotaGenerator>();
        page.WaitForAssertion(() => Assert.Contains("Loaded 0 active staff", page.Markup));

        Click(page, "Generate rota");

        Assert.Contains("No active staff found. Add staff on the Staff page first.", page.Markup);
    }

    [Fact]
    public void A_generated_rota_is_edited_row_by_row_and_saved()
    {
        var page = Generate();
        Click(page, "Close", ".rota-modal-dialog button");
        Click(page, "Edit rota");

        // The first row's selects are day, then staff. Choosing staff "4" puts Eve on Bea's former
        // Monday Barista row, and its role is kept.
        Act(page, () => page.FindAll("tbody select.form-select")[0].Change("Saturday"));
        Act(page, () => page.FindAll("tbody select.form-select")[1].Change("4"));
        // The first two time inputs are that row's start and end.
        Act(page, () => page.FindAll("tbody input[type=time]")[0].Change("07:30"));
        Act(page, () => page.FindAll("tbody input[type=time]")[1].Change("12:00"));
        // Removes the last row that has a Remove button.
        Act(page, () => page.FindAll("tbody button").Last(b => b.TextContent == "Remove").Click());
        Click(page, "Add manual row");
        Click(page, "Save rota");

        var rows = StoredWeeks().Single().Rows;
        Assert.Equal(new StoredRow("Saturday", "4", "Eve", "Barista", "07:30", "12:00"), rows[0]);
        Assert.Equal(new StoredRow("Monday", "", "Unfilled", "General", "09:00", "17:00"), rows[^1]);
        // The last removable row was Tuesday's second pick; the holiday row stays.
        Assert.Equal(2, rows.Count(r => r.Day == "Tuesday"));
    }

    [Fact]
    public void Saved_weeks_are_loaded_after_confirming_and_deleted_after_confirming()
    {
        var page = Generate();
        Click(page, "Close", ".rota-modal-dialog button");
        Click(page, "Save rota");
        Act(page, () => page.Find("input[type=date]").Change("2027-01-11"));
        // Generating 11 Jan leaves unsaved work, so loading the saved week asks first.
        Click(page, "Generate rota");
        Assert.Contains("Week of 11 Jan 2027", page.Markup);

        Click(page, "Load", ".rota-history-actions button");
        Assert.Contains("Loading this week will discard your unsaved changes.", page.Markup);
        Click(page, "Load", ".modal-custom button");
        page.WaitForAssertion(() => Assert.Contains("Week of 04 Jan 2027", page.Markup));
        page.WaitForAssertion(() => Assert.Contains("Rota loaded.", page.Find(".rota-history-actions").TextContent));

        Click(page, "Delete", ".rota-history-actions button");
        Assert.Contains("Delete the saved rota for", page.Markup);
        Click(page, "Delete", ".modal-custom button");
        page.WaitForAssertion(() => Assert.Empty(StoredWeeks()));
    }

    [Fact]
    public async Task A_saved_week_is_published_to_the_team_and_republished_after_a_change()
    {
        // Employee 2 gets an account so the published rota can later be viewed as Bea.
        await SignUpTeamAsync("2");
        var page = Generate();
        Click(page, "Close", ".rota-modal-dialog button");
        // The week is kept and published in the Gregorian calendar whatever the device's culture.
        var culture = CultureInfo.CurrentCulture;
        // th-TH's default Thai Buddhist calendar would shift any culture-formatted year. The
        // culture is restored in finally.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            await ClickAndWaitAsync(page, "Save rota");
            await ClickAndWaitAsync(page, "Publish to team");
        }
        finally { CultureInfo.CurrentCulture = culture; }
        Assert.Contains("Rota for 04 Jan – 10 Jan 2027 published to your team.", page.Markup);
        Assert.Contains("Published", page.Find(".rota-history-actions").TextContent);

        Click(page, "Edit rota");
        // The second time input is Bea's Monday end, which changes from 18:00 to 17:00. Once that
        // is saved, the button offers Republish changes.
        Act(page, () => page.FindAll("tbody input[type=time]")[1].Change("17:00"));
        await ClickAndWaitAsync(page, "Save rota");
        await ClickAndWaitAsync(page, "Republish changes");
        Assert.Contains(">Republish<", page.Markup);

        // Bea's card shows 09:00 and the new 17:00 end, so the republished rows reached the
        // server.
        await Auth.LoginAsync("staff2@example.com", "password1");
        var shifts = Render<MyShifts>();
        shifts.WaitForAssertion(() => Assert.Contains("Week of 04 Jan 2027", shifts.Markup));
        Assert.Contains("09:00", shifts.Find(".card tbody").TextContent);
        Assert.Contains("17:00", shifts.Find(".card tbody").TextContent);
    }

    [Fact]
    public void The_rota_exports_to_a_one_page_pdf_in_Documents()
    {
        var documents = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
        Directory.CreateDirectory(documents);
        var page = Generate();
        Click(page, "Close", ".rota-modal-dialog button");

        Click(page, "Export to PDF");

        // The saved path is taken from the status message and must lie inside Documents.
        page.WaitForState(() => System.Text.RegularExpressions.Regex.IsMatch(page.Markup, @"the PDF was saved to \S+\.pdf"));
        var path = System.Text.RegularExpressions.Regex.Match(page.Markup, @"the PDF was saved to (\S+\.pdf)").Groups[1].Value;
        Assert.StartsWith(documents, path);
        // Latin-1 maps each byte to one character, so the binary file can be searched as text.
        var pdf = Encoding.Latin1.GetString(File.ReadAllBytes(path!));
        Assert.StartsWith("%PDF", pdf);
        // \b keeps the pattern from matching /Type /Pages, so the count is the number of page
        // objects, here one.
        Assert.Equal(1, System.Text.RegularExpressions.Regex.Matches(pdf, @"/Type\s*/Page\b").Count);
        // PDF text strings sit in parentheses. Bea's Monday 09:00 - 18:00 shift is printed.
        Assert.Contains("(Bea)", pdf);
        Assert.Contains("09:00 - 18:00", pdf);
    }

    [Fact]
    public void Leaving_with_unsaved_changes_asks_first()
    {
        var navigation = Services.GetRequiredService<NavigationManager>();
        var page = Generate();
        Click(page, "Close", ".rota-modal-dialog button");

        // With the generated rota unsaved, this navigation is held back and the URI stays put. It
        // goes through to /dashboard only after Leave without saving is chosen.
        navigation.NavigateTo("/dashboard");
        Assert.DoesNotContain("/dashboard", navigation.Uri);
        Click(page, "Leave without saving");

        Assert.EndsWith("/dashboard", navigation.Uri);
    }
}
