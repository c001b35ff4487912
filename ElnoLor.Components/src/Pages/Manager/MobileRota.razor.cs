/*
 * Renders a manager page that fetches up to four published rota weeks from the API after the first
 * render and shows each week as a grid of staff by day. LoadRotasAsync fills `weeks` and
 * `errorMessage`, and its finally block clears `isLoading`. BuildRenderTree reads those three
 * fields to choose between loading text, a warning, an empty notice or one card per week. Within a
 * card, GetGridStaff gives one grid row per distinct employee id and name pair, and GetCellRows
 * picks that pair's shifts for each day name.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElnoLor.Components.Layout;
using ElnoLor.Services;
using System.Net.Http.Headers;
using System.Text.Json;

namespace ElnoLor.Components.Pages.Manager;

[Route("/manager/rota")]
[Layout(typeof(ManagerMobileLayout))]
public class MobileRota : LocalizedComponentBase
{
    [Inject]
    private IAuthService Auth { get; set; } = default!;

    [Inject]
    private IHttpClientFactory HttpFactory { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render shows loading text; only the finally block in LoadRotasAsync
    /// sets it to false.
    /// </summary>
    private bool isLoading = true;
    private string errorMessage = string.Empty;

    private record RotaRowItem(string Day, string EmployeeID, string StaffName, string StartTime, string EndTime, string Role);
    /// <summary>
    /// Holds the chosen week keys; the page reads only `weeks`, which is filled from these keys.
    /// </summary>
    private List<string> weekStarts = new();
    private record WeekData(string WeekStart, DateTimeOffset PublishedAt, List<RotaRowItem> Rows);
    private List<WeekData> weeks = new();

    /// <summary>
    /// These strings serve as localizer keys for the column headers and as exact match values
    /// against RotaRowItem.Day, so a row whose day differs in case or spelling lands in no cell.
    /// </summary>
    private static readonly string[] DayNames = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Rota — ElnoLor");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "employee-page");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "mb-4");
        builder.OpenElement(8, "h1");
        builder.AddAttribute(9, "class", "h4 mb-1");
        builder.AddContent(10, Localizer.T("MobileRotaTitle"));
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n        ");
        builder.OpenElement(12, "p");
        builder.AddAttribute(13, "class", "text-muted mb-0");
        builder.AddContent(14, Localizer.T("MobileRotaSubtitle"));
        builder.CloseElement();
        builder.CloseElement();

        // Loading wins over an error, and an error wins over the empty notice. Weeks whose request
        // failed are skipped without an error, so an empty list can also mean every week request
        // failed.
        if (isLoading)
        {
            builder.OpenElement(15, "p");
            builder.AddAttribute(16, "class", "text-muted");
            builder.AddContent(17, Localizer.T("Loading"));
            builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(errorMessage))
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "alert alert-warning");
            builder.AddContent(20, errorMessage);
            builder.CloseElement();
        }
        else if (weeks.Count == 0)
        {
            builder.OpenElement(21, "p");
            builder.AddAttribute(22, "class", "text-muted");
            builder.AddContent(23, Localizer.T("MyShiftsNoPublishedRotas"));
            builder.CloseElement();
        }
        else
        {
            foreach (var week in weeks)
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "card mb-3 p-3");
                builder.OpenElement(26, "h2");
                builder.AddAttribute(27, "class", "h6 mb-2 text-muted");
                // FormatWeekLabel returns the raw key when it cannot parse it as a date, so the
                // heading always has text.
                builder.AddContent(28, Localizer.T("WeekOf", FormatWeekLabel(week.WeekStart)));
                builder.CloseElement();

                if (week.Rows.Count == 0)
                {
                    builder.OpenElement(29, "p");
                    builder.AddAttribute(30, "class", "text-muted mb-0");
                    builder.AddContent(31, Localizer.T("MyShiftsNoShiftsPublished"));
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(32, "div");
                    builder.AddAttribute(33, "class", "table-responsive");
                    builder.OpenElement(34, "table");
                    builder.AddAttribute(35, "class", "table table-sm table-bordered align-middle mb-0");

                    builder.OpenElement(36, "thead");
                    builder.OpenElement(37, "tr");
                    builder.OpenElement(38, "th");
                    builder.AddContent(39, Localizer.T("StaffName"));
                    builder.CloseElement();
                    foreach (var dayName in DayNames)
                    {
                        builder.OpenElement(40, "th");
                        builder.AddContent(41, Localizer.T(dayName));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(42, "\n                            ");

                    builder.OpenElement(43, "tbody");
                    // Rows are sorted by name, ignoring case; two entries with the same name but
                    // different ids appear as separate lines.
                    foreach (var staff in GetGridStaff(week.Rows))
                    {
                        builder.OpenElement(44, "tr");
                        builder.OpenElement(45, "td");
                        builder.AddAttribute(46, "class", "fw-semibold");
                        builder.AddContent(47, staff.StaffName);
                        builder.CloseElement();

                        foreach (var day in DayNames)
                        {
                            // Each cell rescans every row of the week, so 10 staff and 70 rows
                            // give 7 × 10 scans of 70 rows each.
                            var cellRows = GetCellRows(week.Rows, staff.EmployeeID, staff.StaffName, day);
                            builder.OpenElement(48, "td");
                            if (cellRows.Count == 0)
                            {
                                builder.AddMarkupContent(49, "<span class=\"text-muted\">—</span>");
                            }
                            else
                            {
                                // Several shifts for one person on one day stack as separate
                                // blocks, in the order the API returned them.
                                foreach (var shift in cellRows)
                                {
                                    builder.OpenElement(50, "div");
                                    builder.AddAttribute(51, "class", "mb-1");
                                    builder.AddContent(52, shift.StartTime);
                                    builder.AddMarkupContent(53, "–");
                                    builder.AddContent(54, shift.EndTime);
                                    if (!string.IsNullOrEmpty(shift.Role))
                                    {
                                        builder.OpenElement(55, "div");
                                        builder.AddAttribute(56, "class", "text-muted");
                                        builder.AddAttribute(57, "style", "font-size:0.7rem;");
                                        builder.AddContent(58, shift.Role);
                                        builder.CloseElement();
                                    }
                                    builder.CloseElement();
                                }
                            }
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Loading starts only after the first render has drawn the loading state. StateHasChanged is
    /// needed because field changes made here do not cause a re-render by themselves.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;

        await LoadRotasAsync();
        StateHasChanged();
    }

    private async Task LoadRotasAsync()
    {
        try
        {
            // When the token is null, the method returns early; the finally block still clears
            // isLoading, so the not-signed-in message shows.
            var token = await Auth.GetAccessTokenAsync();
            if (token is null)
            {
                errorMessage = Localizer.T("NotSignedIn");
                return;
            }

            var client = HttpFactory.CreateClient("ElnoLorApi");
            // The bearer header is set on the client's defaults, so both the week list and each
            // week request carry it.
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);

            var weeksResp = await client.GetAsync("rotas/weeks");
            if (!weeksResp.IsSuccessStatusCode)
            {
                errorMessage = Localizer.T("MobileRotaLoadError");
                return;
            }

            var weeksJson = await weeksResp.Content.ReadAsStringAsync();
            using var weeksDoc = JsonDocument.Parse(weeksJson);
            // Missing or empty weekStart values are dropped. A descending string sort puts the
            // newest week first only when the keys sort chronologically as text, as year-month-day
            // strings do. Take(4) then keeps at most four weeks.
            weekStarts = weeksDoc.RootElement.EnumerateArray()
                .Select(e => e.GetProperty("weekStart").GetString() ?? "")
                .Where(s => !string.IsNullOrEmpty(s))
                .OrderByDescending(s => s)
                .Take(4)
                .ToList();

            foreach (var weekStart in weekStarts)
            {
                // A failed request for one week skips that week and continues with the next.
                var viewResp = await client.GetAsync($"rotas/{weekStart}?viewAll=true");
                if (!viewResp.IsSuccessStatusCode)
                    continue;

                var json = await viewResp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A missing or unparseable publishedAt throws into the catch below. That stops the
                // loop and sets an error, and the error branch then hides any weeks already added.
                var publishedAt = root.GetProperty("publishedAt").GetDateTimeOffset();
                var rowsElement = root.GetProperty("rows").EnumerateArray();

                // day, startTime and endTime are required and throw into the catch when absent.
                // employeeID, staffName and role default to empty, so rows without id and name all
                // group under one blank-named staff line.
                var rows = rowsElement.Select(r => new RotaRowItem(
                    Day: r.GetProperty("day").GetString() ?? "",
                    EmployeeID: r.TryGetProperty("employeeID", out var idProp) ? idProp.GetString() ?? "" : "",
                    StaffName: r.TryGetProperty("staffName", out var nameProp) ? nameProp.GetString() ?? "" : "",
                    StartTime: r.GetProperty("startTime").GetString() ?? "",
                    EndTime: r.GetProperty("endTime").GetString() ?? "",
                    Role: r.TryGetProperty("role", out var roleProp) ? roleProp.GetString() ?? "" : ""
                )).ToList();

                weeks.Add(new WeekData(weekStart, publishedAt, rows));
            }
        }
        catch
        {
            // Any failure falls here, including network errors, non-array JSON or a missing
            // property, and it replaces the page with a single connection message.
            errorMessage = Localizer.T("ConnectionError");
        }
        finally
        {
            isLoading = false;
        }
    }

    /// <summary>
    /// Distinct compares both tuple fields by value, so one employee listed under two different
    /// names gives two grid rows.
    /// </summary>
    private static IEnumerable<(string EmployeeID, string StaffName)> GetGridStaff(List<RotaRowItem> rows) =>
        rows.Select(r => (r.EmployeeID, r.StaffName))
            .Distinct()
            .OrderBy(s => s.StaffName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The match uses both id and name, so a grid row shows only the shifts whose pair matches the
    /// row returned by GetGridStaff.
    /// </summary>
    private static List<RotaRowItem> GetCellRows(List<RotaRowItem> rows, string employeeId, string staffName, string day) =>
        rows.Where(r => r.EmployeeID == employeeId && r.StaffName == staffName && r.Day == day).ToList();

    private string FormatWeekLabel(string weekStart)
    {
        // An unparseable key is shown unchanged. A parsed key is printed as day, abbreviated month
        // and year in the localizer's culture, so month names follow the chosen language.
        if (!DateOnly.TryParse(weekStart, out var date))
            return weekStart;

        return date.ToString("dd MMM yyyy", Localizer.Culture);
    }
}
