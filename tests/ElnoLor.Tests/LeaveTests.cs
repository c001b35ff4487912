/*
 * Exercises the time-off workflow against the test app's server and local storage. Employees
 * request leave through the API or the MyPto page, and owners approve or decline it on the
 * dashboard or the phone pages. Approved leave becomes staffHolidays entries, which the holiday
 * calendar shows and can revoke. RequestLeaveAsync switches the signed-in user to the employee and
 * back to the owner, so owner calls made after it depend on that order. A second class checks the
 * employee shifts page over several published weeks.
 */
using System.Globalization;
using System.Net.Http.Json;
using Bunit;
using ElnoLor.Components.Pages;
using ElnoLor.Components.Pages.Employee;
using ElnoLor.Components.Pages.Manager;
using HolidayEntry.Models;
using StaffInput.Models;

namespace ElnoLor.Tests;

public class LeaveTests : Support.AppContext
{
    /// <summary>
    /// Builds an active staff member who works Mondays. The manager flag drives the calendar's
    /// all-managers-off warning.
    /// </summary>
    private static StaffInput.Models.StaffInput Staff(string id, string name, bool manager = false) =>
        new() { EmployeeID = id, NewStaffName = name, IsManager = manager, IsActive = true, WorkingDays = "Monday" };

    /// <summary>
    /// Signs in with the address built from the employee ID, posts the request, then signs the
    /// owner back in, so every caller acts as the owner afterwards.
    /// </summary>
    private async Task RequestLeaveAsync(string employeeId, string start, string end)
    {
        await Auth.LoginAsync($"staff{employeeId}@example.com", "password1");
        await (await ApiClientAsync()).PostAsJsonAsync("pto", new { startDate = start, endDate = end, reason = "Trip" });
        await Auth.LoginAsync("owner@example.com", "password1");
    }

    [Fact]
    public async Task An_employee_requests_leave_and_sees_its_status()
    {
        var businessId = await SignUpTeamAsync();
        await Auth.RegisterEmployeeAsync(businessId, "1024", "Alex", "alex@example.com", "password1");
        var page = Render<MyPto>();
        page.WaitForAssertion(() => Assert.Contains("You have not requested any time off yet.", page.Markup));

        Act(page, () => page.FindAll("input[type=date]")[0].Change("2027-01-06"));
        // An end date (5 Jan) before the start date (6 Jan) is rejected before anything is sent.
        Act(page, () => page.FindAll("input[type=date]")[1].Change("2027-01-05"));
        page.Find("button.btn-primary").Click();
        page.WaitForAssertion(() => Assert.Contains("The end date cannot be before the start date.", page.Markup));
        page.FindAll("input[type=date]")[1].Change("2027-01-08");
        page.Find("input[type=text]").Change("Family trip");
        // The dates go to the server in the Gregorian calendar whatever the device's culture.
        var culture = CultureInfo.CurrentCulture;
        // th-TH defaults to the Thai Buddhist calendar, where 2027 is 2570, so a culture-formatted
        // date would not read 2027-01-06. The culture is restored in finally so later code keeps
        // its own.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try { page.Find("button.btn-primary").Click(); }
        finally { CultureInfo.CurrentCulture = culture; }

        page.WaitForAssertion(() => Assert.Contains("Request submitted.", page.Markup));
        var row = page.WaitForElement("tbody tr").TextContent;
        Assert.Contains("2027-01-06", row);
        Assert.Contains("Family trip", row);
        Assert.Contains("Pending", row);
    }

    [Fact]
    public async Task The_dashboard_approves_one_request_into_a_holiday_and_declines_another()
    {
        // 3000's leave is approved straight through the API before the dashboard opens, so the
        // page has to pick it up itself.
        await SignUpTeamAsync("1024", "2048", "3000");
        await RequestLeaveAsync("3000", "2027-03-01", "2027-03-01");
        var owner = await ApiClientAsync();
        // At this point 3000's request is the only pending one, so index 0 is it.
        await owner.PutAsJsonAsync($"pto/{(await owner.GetFromJsonAsync<List<Pto>>("pto/pending"))![0].Id}/review", new { decision = "approved" });
        await RequestLeaveAsync("1024", "2027-01-06", "2027-01-08");
        await RequestLeaveAsync("2048", "2027-02-01", "2027-02-02");
        var page = Render<Dashboard>();
        // The page's own sync brings in leave approved elsewhere once it has loaded.
        page.WaitForAssertion(() => Assert.Single(Storage.Get<List<HolidayEntry.Models.HolidayEntry>>("staffHolidays")!));

        // The first approve button is taken to be 1024's request, the earlier of the two. The
        // check further down that the new holiday belongs to 1024 depends on that order.
        Act(page, () => page.FindAll("button.btn-outline-success")[0].Click());
        page.WaitForAssertion(() => Assert.Contains("Request approved.", page.Markup));
        // Only 2048's request remains, so this declines it.
        Act(page, () => page.Find("button.btn-outline-danger").Click());
        page.WaitForAssertion(() => Assert.Contains("Request declined.", page.Markup));

        // 1024's approval adds one 6–8 Jan entry and the decline adds none, which leaves 2 entries
        // counting 3000's.
        var holiday = Storage.Get<List<HolidayEntry.Models.HolidayEntry>>("staffHolidays")!.Single(h => h.StaffIds.Contains("1024"));
        Assert.Equal((new DateOnly(2027, 1, 6), new DateOnly(2027, 1, 8)), (holiday.StartDate, holiday.EndDate));
        Assert.Equal(2, Storage.Get<List<HolidayEntry.Models.HolidayEntry>>("staffHolidays")!.Count);
        await Auth.LoginAsync("staff1024@example.com", "password1");
        var mine = Render<MyPto>();
        mine.WaitForAssertion(() => Assert.Contains("Approved", mine.Find("tbody tr").TextContent));
    }

    [Fact]
    public async Task The_phone_pages_review_leave_and_show_published_weeks_as_a_grid()
    {
        await SignUpTeamAsync("1024");
        await RequestLeaveAsync("1024", "2027-01-06", "2027-01-08");
        await (await ApiClientAsync()).PostAsJsonAsync("rotas/publish", new { weekStart = "2027-01-04", rows = new[] { new { day = "Tuesday", employeeID = "1024", staffName = "Alex", role = "General", startTime = "09:00", endTime = "17:00" } } });

        var review = Render<MobilePto>();
        Act(review, () => review.Find("button.btn-outline-danger").Click());
        review.WaitForAssertion(() => Assert.Contains("Request declined.", review.Markup));

        var rota = Render<MobileRota>();
        rota.WaitForAssertion(() => Assert.Contains("Week of 04 Jan 2027", rota.Markup));
        // Cells are the name, then one column per day from Monday, so index 2 is Tuesday with
        // Alex's 09:00–17:00 (en dash).
        var cells = rota.FindAll("tbody tr")[0].QuerySelectorAll("td").Select(c => c.TextContent.Trim()).ToList();
        Assert.Equal("Alex", cells[0]);
        Assert.StartsWith("09:00–17:00", cells[2]);

        // With NetworkDown set, the next server call fails, and the page shows the connection
        // message.
        NetworkDown = true;
        review.Find("button.btn-outline-secondary").Click();
        review.WaitForAssertion(() => Assert.Contains("Could not reach the server.", review.Markup));
    }

    [Fact]
    public void Holidays_are_logged_for_chosen_staff_with_their_checks_and_deleted_after_confirmation()
    {
        // Alex is the one manager in this list, which drives the warning further down.
        Storage.Set("stafflist", new List<StaffInput.Models.StaffInput> { Staff("1", "Alex", manager: true), Staff("2", "Bea") });
        var page = Render<HolidayCalendar>();
        // Ticking Alex but giving no dates fails on the start date, and nothing is stored: the
        // staffHolidays key is never created.
        page.FindAll("input[type=checkbox]")[0].Change(true);
        page.FindAll("button").First(b => b.TextContent == "Save holiday").Click();
        Assert.Contains("Choose a start date.", page.Markup);
        Assert.False(Storage.Items.ContainsKey("staffHolidays"));
        page.FindAll("input[type=checkbox]")[0].Change(false);
        // The › button must move the month label to a different month.
        var month = page.Find("h2, .calendar-month-label, .holiday-month-title").TextContent;
        page.FindAll("button").First(b => b.TextContent.Contains('›')).Click();
        Assert.NotEqual(month, page.Find("h2, .calendar-month-label, .holiday-month-title").TextContent);

        page.FindAll("input[type=date]")[0].Change("2027-01-04");
        page.FindAll("input[type=date]")[1].Change("2027-01-05");
        page.FindAll("button").First(b => b.TextContent == "Save holiday").Click();
        Assert.Contains("Choose at least one staff member.", page.Markup);
        // Ticking the sole manager raises the warning at once, before any save. It does not block
        // the successful save later on.
        page.FindAll("input[type=checkbox]")[0].Change(true);
        Assert.Contains("All managers would be off on some of these days.", page.Markup);
        // End 3 Jan before start 4 Jan is rejected.
        page.FindAll("input[type=date]")[1].Change("2027-01-03");
        page.FindAll("button").First(b => b.TextContent == "Save holiday").Click();
        Assert.Contains("The end date cannot be before the start date.", page.Markup);
        page.FindAll("input[type=date]")[1].Change("2027-01-05");
        page.FindAll("button").First(b => b.TextContent == "Save holiday").Click();

        var saved = Assert.Single(Storage.Get<List<HolidayEntry.Models.HolidayEntry>>("staffHolidays")!);
        Assert.Equal(new[] { "1" }, saved.StaffIds);
        // Delete only opens a confirmation. The entry goes once its danger button is clicked.
        page.FindAll("button").First(b => b.TextContent.Trim() == "Delete").Click();
        page.Find(".modal-custom .btn-danger").Click();
        Assert.Empty(Storage.Get<List<HolidayEntry.Models.HolidayEntry>>("staffHolidays")!);
    }

    [Fact]
    public async Task Approved_leave_appears_on_the_calendar_and_revoking_it_declines_it_on_the_server()
    {
        await SignUpTeamAsync("1024");
        await RequestLeaveAsync("1024", "2027-01-06", "2027-01-08");
        var owner = await ApiClientAsync();
        var id = (await owner.GetFromJsonAsync<List<Pto>>("pto/pending"))![0].Id;
        await owner.PutAsJsonAsync($"pto/{id}/review", new { decision = "approved" });
        Storage.Set("stafflist", new List<StaffInput.Models.StaffInput> { Staff("1024", "Alex") });

        var page = Render<HolidayCalendar>();
        // Revoke opens a confirmation that names the leave's start date, 06 Jan 2027.
        Act(page, () => page.FindAll("button").First(b => b.TextContent.Trim() == "Revoke").Click());
        Assert.Contains("06 Jan 2027", page.Markup);
        page.Find(".modal-custom .btn-danger").Click();

        page.WaitForAssertion(() => Assert.Contains("Time off revoked.", page.Markup));
        // Confirming removes the local holiday and declines the request on the server, which
        // pto/all then reports.
        Assert.Empty(Storage.Get<List<HolidayEntry.Models.HolidayEntry>>("staffHolidays")!);
        Assert.Equal("declined", (await owner.GetFromJsonAsync<List<Pto>>("pto/all"))![0].Status);
    }

    /// <summary>
    /// Only Id and Status are read from the API's JSON, and other properties are ignored.
    /// </summary>
    private sealed record Pto(Guid Id, string Status);
}

public class MyShiftsTests : Support.AppContext
{
    [Fact]
    public async Task An_employee_sees_their_shifts_of_the_last_four_published_weeks_and_the_full_rota()
    {
        await SignUpTeamAsync("1024");
        var owner = await ApiClientAsync();
        // Five consecutive Monday week starts, 30 Nov to 28 Dec 2026. Each has Alex on Tuesday as
        // Barista and Bea (ID 7) on Monday.
        foreach (var week in new[] { "2026-11-30", "2026-12-07", "2026-12-14", "2026-12-21", "2026-12-28" })
            await owner.PostAsJsonAsync("rotas/publish", new
            {
                weekStart = week,
                rows = new[]
                {
                    new { day = "Tuesday", employeeID = "1024", staffName = "Alex", role = "Barista", startTime = "09:00", endTime = "17:00" },
                    new { day = "Monday", employeeID = "7", staffName = "Bea", role = "General", startTime = "10:00", endTime = "14:00" }
                }
            });
        await Auth.LoginAsync("staff1024@example.com", "password1");

        var page = Render<MyShifts>();

        // Four of the five weeks are listed, newest first: 28 Dec leads and 30 Nov is dropped. My
        // shifts lists only Alex's rows, so Bea is absent.
        page.WaitForAssertion(() => Assert.Equal(4, page.FindAll(".card").Count));
        Assert.Equal("Week of 28 Dec 2026", page.Find(".card h6, .card .h6").TextContent.Trim());
        Assert.DoesNotContain("30 Nov 2026", page.Markup);
        Assert.DoesNotContain("Bea", page.Markup);
        Assert.Contains("Barista", page.Find(".card tbody").TextContent);

        // The full rota adds everyone's rows and marks the signed-in employee's row with "You".
        Act(page, () => page.FindAll("button").First(b => b.TextContent == "Full rota").Click());
        page.WaitForAssertion(() => Assert.Contains("Bea", page.Markup));
        var mine = page.Find(".employee-my-row");
        Assert.Contains("Alex", mine.TextContent);
        Assert.Contains("You", mine.TextContent);

        // A failed load's error goes once the other view loads.
        NetworkDown = true;
        // With the network down, switching to My shifts shows the error.
        Act(page, () => page.FindAll("button").First(b => b.TextContent == "My shifts").Click());
        page.WaitForAssertion(() => Assert.Contains("Could not reach the server.", page.Markup));
        NetworkDown = false;
        // Back online, loading Full rota brings its four weeks and clears the earlier error.
        Act(page, () => page.FindAll("button").First(b => b.TextContent == "Full rota").Click());
        page.WaitForAssertion(() => Assert.Equal(4, page.FindAll(".card").Count));
        Assert.DoesNotContain("Could not reach the server.", page.Markup);
    }
}
