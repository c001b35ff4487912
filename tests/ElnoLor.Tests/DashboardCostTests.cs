/*
 * Checks the dashboard's labour-cost figures against two saved weeks stored by the constructor.
 * Picking a date opens that date's week, which shows cost per day and per staff member plus an
 * employer-tax uplift that the rate box changes. The same data drives the yearly month totals, the
 * Excel files written to Documents, and a CSV preview copied to the clipboard. Each test starts
 * from OpenWeek, which waits for the week's gross total to render.
 */
using Bunit;
using ClosedXML.Excel;
using ElnoLor.Components.Pages;
using ElnoLor.Services;
using Microsoft.Extensions.DependencyInjection;
using StaffInput.Models;

namespace ElnoLor.Tests;

public class DashboardCostTests : Support.AppContext
{
    private static readonly string Documents = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");

    public DashboardCostTests()
    {
        // Hourly wages: Alex £12 and Bea £10. Costs are hours times wage, so Monday's 09:00–17:00
        // is 8 × £12 = £96.
        Storage.Set("stafflist", new List<StaffInput.Models.StaffInput>
        {
            new() { EmployeeID = "1", NewStaffName = "Alex", HourlyWage = 12m, IsActive = true },
            new() { EmployeeID = "2", NewStaffName = "Bea", HourlyWage = 10m, IsActive = true }
        });
        // Builds rows with the same property names as the stored rota rows. The Wednesday row has
        // an empty ID and the name Unfilled, and adds nothing: the week is £96 + £40 = £136.
        object Row(string day, string id, string name, string start, string end) => new { Day = day, EmployeeID = id, StaffName = name, Role = "General", StartTime = start, EndTime = end };
        Storage.Set("generatedRotasByWeek", new[]
        {
            new { WeekStartIso = "2027-01-04", Rows = new[] { Row("Monday", "1", "Alex", "09:00", "17:00"), Row("Tuesday", "2", "Bea", "10:00", "14:00"), Row("Wednesday", "", "Unfilled", "09:00", "17:00") } },
            new { WeekStartIso = "2027-03-01", Rows = new[] { Row("Friday", "2", "Bea", "09:00", "19:00") } }
        });
    }

    /// <summary>
    /// Any date inside a saved week opens it: 2027-01-06 is the Wednesday of the week starting
    /// Monday 4 Jan. Waiting for its £136.00 total makes sure the costs are computed before the
    /// test reads them.
    /// </summary>
    private IRenderedComponent<Dashboard> OpenWeek(string date)
    {
        var page = Render<Dashboard>();
        Act(page, () => page.Find("#rotaDate").Change(date));
        page.WaitForAssertion(() => Assert.Contains("£136.00", page.Markup));
        return page;
    }

    /// <summary>
    /// Returns the body rows of the dashboard table at that index, each as its trimmed cell texts
    /// joined by '|', e.g. "Monday|£96.00|£115.20".
    /// </summary>
    private static List<string> Rows(IRenderedComponent<Dashboard> page, int table) =>
        page.FindAll("table.dashboard-table")[table].QuerySelectorAll("tbody tr").Select(r => string.Join("|", r.QuerySelectorAll("td").Select(c => c.TextContent.Trim()))).ToList();

    [Fact]
    public void A_saved_week_gives_costs_per_day_and_staff_with_the_tax_uplift()
    {
        var page = OpenWeek("2027-01-06");

        // The third column adds the default 20% employer tax: £96 × 1.2 = £115.20, and the week
        // gives £136 × 1.2 = £163.20.
        Assert.Equal("Monday|£96.00|£115.20", Rows(page, 0)[0]);
        Assert.Equal("Tuesday|£40.00|£48.00", Rows(page, 0)[1]);
        Assert.Equal(new[] { "Alex|£96.00|£115.20", "Bea|£40.00|£48.00" }, Rows(page, 1));
        Assert.Contains("£163.20", page.Markup);

        // A 10% rate recomputes the uplift: £136 × 1.1 = £149.60.
        Act(page, () => page.Find("#employerTaxRate").Change("10"));
        page.WaitForAssertion(() => Assert.Contains("£149.60", page.Markup));
    }

    [Fact]
    public void The_year_view_totals_by_month()
    {
        var page = OpenWeek("2027-01-06");

        Act(page, () => page.FindAll("button").First(b => b.TextContent == "Yearly").Click());
        Act(page, () => page.Find("#yearPicker").Change(2027));

        // January holds the whole first week. March, Bea's 10 hours at £10 = £100, sits at index
        // 2, so a February row lies between them. The year totals £136 + £100 = £236.
        page.WaitForAssertion(() => Assert.Equal("January|£136.00|£163.20", Rows(page, 0)[0]));
        Assert.Equal("March|£100.00|£120.00", Rows(page, 0)[2]);
        Assert.Contains("£236.00", page.Markup);
    }

    [Fact]
    public void The_week_and_the_year_export_to_Excel_in_Documents()
    {
        Directory.CreateDirectory(Documents);
        var page = OpenWeek("2027-01-06");

        Act(page, () => page.FindAll("button").First(b => b.TextContent == "Export Excel").Click());
        page.WaitForAssertion(() => Assert.Contains("the Excel file was saved to " + Path.Combine(Documents, "rota_export_2027-01-06.xlsx"), page.Markup));
        using (var week = new XLWorkbook(Path.Combine(Documents, "rota_export_2027-01-06.xlsx")))
        {
            // The week workbook has these four sheets in this order. Summary column B rows 5 and 6
            // hold the gross £136 and the uplifted £163.20.
            Assert.Equal(new[] { "Summary", "Daily Costs", "Staff Breakdown", "Rota Details" }, week.Worksheets.Select(w => w.Name));
            Assert.Equal(136m, week.Worksheet("Summary").Cell(5, 2).GetValue<decimal>());
            Assert.Equal(163.2m, week.Worksheet("Summary").Cell(6, 2).GetValue<decimal>());
            Assert.Equal("Bea", week.Worksheet("Staff Breakdown").Cell(3, 2).GetString());
        }

        Act(page, () => page.FindAll("button").First(b => b.TextContent == "Yearly").Click());
        Act(page, () => page.Find("#yearPicker").Change(2027));
        page.WaitForAssertion(() => Assert.Contains("£236.00", page.Markup));
        Act(page, () => page.FindAll("button").First(b => b.TextContent == "Export Excel").Click());
        page.WaitForAssertion(() => Assert.Contains("rota_export_year_2027.xlsx", page.Markup));
        using var year = new XLWorkbook(Path.Combine(Documents, "rota_export_year_2027.xlsx"));
        Assert.Equal(new[] { "Summary", "Monthly Costs" }, year.Worksheets.Select(w => w.Name));
        Assert.Equal(236m, year.Worksheet("Summary").Cell(5, 2).GetValue<decimal>());
        Assert.Equal(100m, year.Worksheet("Monthly Costs").Cell(4, 2).GetValue<decimal>());
    }

    [Fact]
    public async Task The_csv_preview_lists_the_summary_costs_and_rows_and_copies()
    {
        var page = OpenWeek("2027-01-06");
        // German money has a decimal comma, which must not split a CSV field.
        await page.InvokeAsync(() => Services.GetRequiredService<ILocalizationService>().SetLanguageAsync("de"));

        Act(page, () => page.FindAll("button").First(b => b.TextContent == "Export ansehen").Click());
        var csv = page.WaitForElement(".dashboard-modal-content textarea").TextContent;
        // Money fields are quoted, so the comma in "€136,00" stays inside one field. The Unfilled
        // row has no cost and is left out.
        Assert.Contains("Summary,Weekly Gross Cost,\"€136,00\"", csv);
        Assert.Contains("\"Tuesday\",\"€40,00\",\"€48,00\"", csv);
        Assert.Contains("\"2\",\"Bea\",\"€40,00\",\"€48,00\"", csv);
        Assert.DoesNotContain("Unfilled", csv);

        // The last footer button copies, and the text passed to navigator.clipboard.writeText must
        // equal the previewed CSV exactly.
        page.FindAll(".modal-footer button").Last().Click();
        page.WaitForAssertion(() => Assert.Contains("Export in die Zwischenablage kopiert.", page.Markup));
        Assert.Equal(csv, JSInterop.Invocations["navigator.clipboard.writeText"].Single().Arguments[0]);
    }
}
