/*
 * Tests of the weekly preferences page: saving headcounts, start times, job roles and shift bands
 * to local storage, refusing a band that ends before it starts, managing named templates, and
 * holding back navigation while changes are unsaved. Each test uses the page's buttons by their
 * visible text and reads the results back from in-memory storage.
 */
using Bunit;
using DayRequirements.Models;
using ElnoLor.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using WeeklyPrefsTemplate.Models;

namespace ElnoLor.Tests;

public class WeeklyPrefsTests : Support.AppContext
{
    /// <summary>
    /// Matches on trimmed text and clicks the first button that matches.
    /// </summary>
    private static void Click(IRenderedComponent<WeeklyPrefs> page, string text) =>
        page.FindAll("button").First(b => b.TextContent.Trim() == text).Click();

    [Fact]
    public void Saving_stores_headcount_times_roles_and_bands()
    {
        var page = Render<WeeklyPrefs>();

        // The first headcount input is Monday's, as the assertion on Monday below confirms.
        page.Find(".day-strip-input").Change(3);
        Click(page, "Add start time");
        Click(page, "Add job role");
        // "Show" opens the shift-bands section, where the add button appears.
        Click(page, "Show");
        page.Find(".shift-bands-add-btn").Click();
        Click(page, "Save preferences");

        Assert.Contains("Weekly preferences saved on this device.", page.Markup);
        Assert.Equal(3, Storage.Get<DayRequirements.Models.DayRequirements>("weeklyDayRequirements")!.Monday);
        // An added start time defaults to 09:00, and an added band runs 09:00 to 17:00 with one
        // staff member.
        Assert.Equal(new TimeOnly(9, 0), Assert.Single(Storage.Get<StartTimeRequirements>("startTimeRequirements")!.StartTimes));
        Assert.Equal("New Role", Assert.Single(Storage.Get<JobRoleRequirements>("jobRoleRequirements")!.JobRoles));
        var band = Assert.Single(Storage.Get<DayShiftBands>("dayShiftBands")!.BandsByDay["Monday"]);
        Assert.Equal((new TimeOnly(9, 0), new TimeOnly(17, 0), 1), (band.StartTime, band.EndTime, band.RequiredStaff));
        // Sunday's day-specific start time of 10:00 is saved even though the test never set it.
        Assert.Equal(new TimeOnly(10, 0), Storage.Get<DaySpecificStartTimes>("daySpecificStartTimes")!.StartTimesByDay["Sunday"]);
    }

    [Fact]
    public void A_band_that_ends_before_it_starts_is_not_saved()
    {
        var page = Render<WeeklyPrefs>();

        Click(page, "Show");
        page.Find(".shift-bands-add-btn").Click();
        // The second time input is the band's end; 08:00 comes before the default 09:00 start, so
        // saving is refused and nothing is written under dayShiftBands.
        page.FindAll(".shift-band-time")[1].Change("08:00:00");
        Click(page, "Save preferences");

        Assert.Contains("A shift band's end time must be after its start time.", page.Find(".alert").TextContent);
        Assert.False(Storage.Items.ContainsKey("dayShiftBands"));
    }

    [Fact]
    public void Templates_are_saved_once_per_name_loaded_updated_and_deleted_after_confirmation()
    {
        var page = Render<WeeklyPrefs>();
        page.Find(".day-strip-input").Change(2);
        page.Find(".template-save-new input").Input("Summer");
        Click(page, "Save as new template");
        // Names are compared without case, so "summer" clashes with "Summer" and only one template
        // is stored.
        page.Find(".template-save-new input").Input("summer");
        Click(page, "Save as new template");

        Assert.Contains("A template named \"summer\" already exists.", page.Markup);
        var saved = Assert.Single(Storage.Get<List<WeeklyPrefsTemplate.Models.WeeklyPrefsTemplate>>("weeklyPrefsTemplates")!);
        Assert.Equal(2, saved.WeeklyRequirements.Monday);

        page.Find(".day-strip-input").Change(5);
        Click(page, "Update template");
        Assert.Equal(5, Storage.Get<List<WeeklyPrefsTemplate.Models.WeeklyPrefsTemplate>>("weeklyPrefsTemplates")![0].WeeklyRequirements.Monday);

        // The value is changed to 1 before loading, so a field showing 5 proves the template
        // overwrote the unsaved value.
        page.Find(".day-strip-input").Change(1);
        Click(page, "Load template");
        Assert.Equal("5", page.Find(".day-strip-input").GetAttribute("value"));

        Click(page, "Delete template");
        page.Find(".modal-custom .btn-danger").Click();
        Assert.Empty(Storage.Get<List<WeeklyPrefsTemplate.Models.WeeklyPrefsTemplate>>("weeklyPrefsTemplates")!);
    }

    [Fact]
    public void Leaving_with_unsaved_changes_asks_first()
    {
        var navigation = Services.GetRequiredService<NavigationManager>();
        var page = Render<WeeklyPrefs>();

        // Input marks the page as changed without saving, so the navigation below is held at "/"
        // and the unsaved-changes dialog shows instead.
        page.Find(".day-strip-input").Input("4");
        navigation.NavigateTo("/StaffManager");
        Assert.EndsWith("/", navigation.Uri);
        Assert.Contains("Unsaved preferences", page.Markup);

        Click(page, "Leave without saving");
        // Choosing to leave without saving completes the navigation that was held back.
        Assert.EndsWith("/StaffManager", navigation.Uri);
    }
}
