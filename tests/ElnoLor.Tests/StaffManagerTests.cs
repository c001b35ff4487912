/*
 * Tests that drive the staff manager page through its add, edit, availability and delete controls,
 * then check the alert text and what is stored in in-memory local storage under "stafflist" and
 * related keys. OpenAddForm fills in and saves the add form. Alex seeds a stored member whose ID
 * 1024 is reused for the duplicate-ID and ID-change cases. One test also checks that an ID
 * generated for a blank entry works with employee registration.
 */
using Bunit;
using ElnoLor.Components.Pages;
using ElnoLor.Tests.Support;
using StaffInput.Models;

namespace ElnoLor.Tests;

public class StaffManagerTests : Support.AppContext
{
    /// <summary>
    /// Works Monday and Tuesday only, on a 09:00 to 17:00 day; its ID 1024 is the one the duplicate
    /// and ID-change tests collide with.
    /// </summary>
    private static StaffInput.Models.StaffInput Alex() => new()
    {
        EmployeeID = "1024", NewStaffName = "Alex Johnson", WorkingDays = "Monday, Tuesday", IsActive = true,
        HourlyWage = 12.5m, IsAvailableThisWeek = true, StartTime = "09:00", EndTime = "17:00",
        DailyAvailability = new() { ["Monday"] = true, ["Tuesday"] = true, ["Wednesday"] = false, ["Thursday"] = false, ["Friday"] = false, ["Saturday"] = false, ["Sunday"] = false }
    };

    /// <summary>
    /// Change raises each field's change event; each day is ticked through its #day_ checkbox. The
    /// page is returned after saving so its alert can be read.
    /// </summary>
    private IRenderedComponent<StaffManager> OpenAddForm(string name, string id, string wage, params string[] days)
    {
        var page = Render<StaffManager>();
        page.FindAll("button").First(b => b.TextContent == "Add staff").Click();
        page.Find("#newStaffName").Change(name);
        page.Find("#newEmployeeId").Change(id);
        page.Find("#hourlyWage").Change(wage);
        foreach (var day in days)
            page.Find("#day_" + day).Change(true);
        page.FindAll("button").First(b => b.TextContent == "Save staff member").Click();
        return page;
    }

    [Fact]
    public void Adding_a_member_stores_them_and_reports_their_id()
    {
        var page = OpenAddForm("Alex Johnson", "1024", "12.50", "Monday", "Tuesday");

        var stored = Assert.Single(Storage.Get<List<StaffInput.Models.StaffInput>>("stafflist")!);
        Assert.Equal(("1024", "Alex Johnson", "Monday, Tuesday", 12.50m), (stored.EmployeeID, stored.NewStaffName, stored.WorkingDays, stored.HourlyWage));
        Assert.True(stored.DailyAvailability["Tuesday"]);
        Assert.False(stored.DailyAvailability["Friday"]);
        Assert.Equal("Alex Johnson added with ID 1024.", page.Find(".alert").TextContent);
    }

    [Fact]
    public async Task A_member_added_with_a_blank_id_can_register_as_an_employee_with_the_generated_id()
    {
        var businessId = await SignUpOwnerAsync();
        // The ID is left blank, so the page generates one; it is then read back from storage.
        OpenAddForm("Bea", "", "12", "Monday");
        var id = Storage.Get<List<StaffInput.Models.StaffInput>>("stafflist")![0].EmployeeID;

        var register = Render<RegisterEmployee>();
        foreach (var (field, value) in new[] { ("businessId", businessId), ("employeeLocalId", id), ("displayName", "Bea"), ("email", "bea@example.com"), ("password", "password1") })
            register.Find("#" + field).Change(value);
        register.Find("form").Submit();

        // Passes once registration has signed the employee in with the generated ID as their local
        // ID.
        register.WaitForAssertion(() => Assert.Equal(id, Auth.GetEmployeeLocalIdAsync().Result));
    }

    [Theory]
    [InlineData("0", true, "Bea added with ID 7. — Bea has no hourly wage set.")]
    [InlineData("12", false, "Bea was added with no working days.")]
    public void The_added_message_reads_the_saved_days_and_wage(string wage, bool worksMonday, string expected)
    {
        var page = OpenAddForm("Bea", "7", wage, worksMonday ? new[] { "Monday" } : Array.Empty<string>());

        Assert.Equal(expected, page.Find(".alert").TextContent);
    }

    [Fact]
    public void A_blank_name_or_a_taken_id_is_refused()
    {
        Storage.Set("stafflist", new List<StaffInput.Models.StaffInput> { Alex() });

        // A name of only a space counts as blank; the form stays open, so the next fields are set
        // on the same form.
        var page = OpenAddForm(" ", "", "0");
        Assert.Equal("Enter a staff name before saving.", page.Find(".alert").TextContent);

        page.Find("#newStaffName").Change("Bea");
        page.Find("#newEmployeeId").Change("1024");
        page.FindAll("button").First(b => b.TextContent == "Save staff member").Click();
        Assert.Contains("Staff ID already in use", page.Markup);
        // The list still holds only the seeded member, so the duplicate was not stored.
        Assert.Single(Storage.Get<List<StaffInput.Models.StaffInput>>("stafflist")!);
    }

    [Fact]
    public void Changing_an_id_rewrites_the_stored_rota_rows()
    {
        Storage.Set("stafflist", new List<StaffInput.Models.StaffInput> { Alex() });
        // Seeds a week of generated rota rows that name the member by ID 1024.
        Storage.Set("generatedRotasByWeek", new[] { new { WeekStartIso = "2026-12-14", Rows = new[] { new { Day = "Monday", EmployeeID = "1024", StaffName = "Alex Johnson", Role = "General", StartTime = "09:00", EndTime = "17:00" } } } });
        var page = Render<StaffManager>();

        page.Find("button[title='Edit staff details']").Click();
        // The second text field in the edit modal is the ID field.
        page.FindAll(".staff-modal-content input.form-control")[1].Change("2048");
        page.FindAll(".staff-modal-content button").First(b => b.TextContent == "Save changes").Click();

        Assert.Equal("Alex Johnson (2048) updated.", page.Find(".alert").TextContent);
        Assert.Equal("2048", Storage.Get<List<StaffInput.Models.StaffInput>>("stafflist")![0].EmployeeID);
        // Checks the raw stored JSON, so the rota rows have been rewritten with the new ID, not
        // just the staff list.
        Assert.Contains("\"EmployeeID\":\"2048\"", Storage.Items["generatedRotasByWeek"]);
    }

    [Fact]
    public void Availability_this_week_and_per_day_are_saved()
    {
        Storage.Set("stafflist", new List<StaffInput.Models.StaffInput> { Alex() });
        var page = Render<StaffManager>();

        page.Find("button[title='Edit availability']").Click();
        page.Find("#edit_avail_Friday").Change(true);
        page.FindAll(".staff-modal-content button").First(b => b.TextContent == "Save changes").Click();
        // The first checkbox in the table row is the member's this-week availability toggle, which
        // saves on change.
        page.Find("td input[type=checkbox]").Change(false);

        var stored = Storage.Get<List<StaffInput.Models.StaffInput>>("stafflist")![0];
        Assert.True(stored.DailyAvailability["Friday"]);
        Assert.False(stored.IsAvailableThisWeek);
    }

    [Fact]
    public void Bad_data_under_another_key_keeps_the_stored_staff_list()
    {
        Storage.Set("stafflist", new List<StaffInput.Models.StaffInput> { Alex() });
        // An object where a list is expected; loading it must not wipe the staff list or hide its
        // rows.
        Storage.Items["jobRoleRequirements"] = "{\"JobRoles\":5}";

        var page = Render<StaffManager>();

        Assert.Contains("Alex Johnson", page.Find("tbody").TextContent);
        Assert.Single(Storage.Get<List<StaffInput.Models.StaffInput>>("stafflist")!);
    }

    [Fact]
    public void Deleting_asks_first_and_cancel_keeps_the_member()
    {
        Storage.Set("stafflist", new List<StaffInput.Models.StaffInput> { Alex() });
        var page = Render<StaffManager>();

        page.Find("button[title='Delete staff member']").Click();
        // The secondary button cancels, so the member is kept; the danger button below confirms
        // the delete.
        page.Find(".modal-custom .btn-secondary").Click();
        Assert.Single(Storage.Get<List<StaffInput.Models.StaffInput>>("stafflist")!);

        page.Find("button[title='Delete staff member']").Click();
        Assert.Contains("Delete Alex Johnson from the staff list?", page.Find(".modal-custom").TextContent);
        page.Find(".modal-custom .btn-danger").Click();
        Assert.Empty(Storage.Get<List<StaffInput.Models.StaffInput>>("stafflist")!);
    }
}
