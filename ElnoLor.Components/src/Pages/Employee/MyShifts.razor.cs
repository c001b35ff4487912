/*
 * Shows the employee's rota for up to four weeks, either as a list of the rows the API returns for
 * the default request or as a staff-by-day grid for the viewAll request. After the first render,
 * OnAfterRenderAsync fetches the employee's local ID, then LoadShiftsAsync reads the list of week
 * starts and LoadRotaDataAsync fetches each week's rows into weeks. SetView flips showAll and
 * refetches only the row data for the weeks already in weekStarts. BuildRenderTree checks
 * isLoading, then errorMessage, then weeks, so a loading or error state hides any rows already
 * loaded.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElnoLor.Services;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ElnoLor.Components.Pages.Employee;

[Layout(typeof(Layout.EmployeeLayout))]
[Route("/employee/shifts")]
public class MyShifts : LocalizedComponentBase
{
    [Inject] private IAuthService Auth { get; set; } = default!;
    [Inject] private IHttpClientFactory HttpFactory { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render, which happens before any data is fetched, shows the loading
    /// text, and so SetView ignores clicks until the initial load's finally clears it.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Empty means no error; when set it wins over weeks in BuildRenderTree, so an error raised
    /// partway through a load hides any weeks already appended.
    /// </summary>
    private string errorMessage = "";
    /// <summary>
    /// Filled once by LoadShiftsAsync and reused by every later LoadRotaDataAsync call, so toggling
    /// views refetches the same weeks.
    /// </summary>
    private List<string> weekStarts = new();
    private record WeekData(string WeekStart, DateTimeOffset PublishedAt, List<RotaRowItem> Rows);
    /// <summary>
    /// Appended to by LoadRotaDataAsync in weekStarts order and cleared only in SetView; it holds
    /// one entry per week whose request succeeded.
    /// </summary>
    private List<WeekData> weeks = new();
    private record RotaRowItem(string Day, string EmployeeID, string StaffName, string StartTime, string EndTime, string Role);

    /// <summary>
    /// Fixed Monday-first order used for the grid columns and, through DayOrder, for sorting; the
    /// same strings are passed to the localizer as keys.
    /// </summary>
    private static readonly string[] DayNames = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

    // "My" view (my own shifts only) vs "Rota" view (everyone's shifts).
    private bool showAll = false;

    // The logged-in employee's local ID, used to highlight their own
    // row in the full-rota grid. Null if not yet loaded (treated as simply
    // no highlight).
    private string? myEmployeeLocalId;

    /// <summary>
    /// Sequence numbers are fixed per source position, so elements emitted inside loops reuse the
    /// same number on each pass and the renderer's diff matches them by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "My Shifts — ElnoLor")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "employee-page");

        // Header: title, subtitle and the My / Rota toggle
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "d-flex align-items-start justify-content-between flex-wrap gap-2 mb-4");
        builder.OpenElement(8, "div");
        builder.OpenElement(9, "h1");
        builder.AddAttribute(10, "class", "h4 mb-1");
        builder.AddContent(11, showAll ? Localizer.T("MyShiftsFullRota") : Localizer.T("MyShiftsTitle"));
        builder.CloseElement();
        builder.OpenElement(13, "p");
        builder.AddAttribute(14, "class", "text-muted mb-0");
        builder.AddContent(15, showAll ? Localizer.T("MyShiftsFullRotaSubtitle") : Localizer.T("MyShiftsSubtitle"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "btn-group");
        builder.AddAttribute(19, "role", "group");
        builder.AddAttribute(20, "aria-label", Localizer.T("MyShiftsRotaViewAriaLabel"));
        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "type", "button");
        // The button for the active view gets btn-primary and the other gets the outline style;
        // the second button mirrors this with the condition inverted.
        builder.AddAttribute(23, "class", "btn btn-sm " + (!showAll ? "btn-primary" : "btn-outline-secondary"));
        // Clicks go through SetView, which ignores a click on the view already shown or any click
        // during a load.
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView(false)));
        builder.AddContent(25, Localizer.T("MyShiftsTitle"));
        builder.CloseElement();
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "class", "btn btn-sm " + (showAll ? "btn-primary" : "btn-outline-secondary"));
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView(true)));
        builder.AddContent(31, Localizer.T("MyShiftsFullRota"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Checked in the order loading, error, empty, data, so weeks is only read once no load is
        // running and no error is set.
        if (isLoading)
        {
            builder.OpenElement(32, "p");
            builder.AddAttribute(33, "class", "text-muted");
            builder.AddContent(34, Localizer.T("Loading"));
            builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(errorMessage))
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "alert alert-warning");
            builder.AddContent(37, errorMessage);
            builder.CloseElement();
        }
        else if (weeks.Count == 0)
        {
            builder.OpenElement(38, "p");
            builder.AddAttribute(39, "class", "text-muted");
            builder.AddContent(40, Localizer.T("MyShiftsNoPublishedRotas"));
            builder.CloseElement();
        }
        else
        {
            foreach (var week in weeks)
            {
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "card mb-3 p-3");
                builder.OpenElement(43, "h2");
                builder.AddAttribute(44, "class", "h6 mb-2 text-muted");
                // FormatWeekLabel falls back to the raw week-start string when it cannot parse a
                // date.
                builder.AddContent(45, Localizer.T("WeekOf", FormatWeekLabel(week.WeekStart)));
                builder.CloseElement();

                // A week that was fetched but has no rows still gets a card, with the message
                // chosen by the current view.
                if (week.Rows.Count == 0)
                {
                    builder.OpenElement(46, "p");
                    builder.AddAttribute(47, "class", "text-muted mb-0");
                    builder.AddContent(48, showAll ? Localizer.T("MyShiftsNoShiftsPublished") : Localizer.T("MyShiftsNotScheduled"));
                    builder.CloseElement();
                }
                else if (showAll)
                {
                    // Full rota: staff rows x day columns
                    builder.OpenElement(49, "div");
                    builder.AddAttribute(50, "class", "table-responsive");
                    builder.OpenElement(51, "table");
                    builder.AddAttribute(52, "class", "table table-sm table-bordered align-middle mb-0");
                    builder.OpenElement(53, "thead");
                    builder.OpenElement(54, "tr");
                    builder.OpenElement(55, "th");
                    builder.AddContent(56, Localizer.T("StaffName"));
                    builder.CloseElement();
                    foreach (var dayName in DayNames)
                    {
                        builder.OpenElement(57, "th");
                        builder.AddContent(58, Localizer.T(dayName));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(60, "tbody");
                    // Each distinct (EmployeeID, StaffName) pair becomes one row, so the same name
                    // under two IDs gives two rows.
                    foreach (var (employeeId, staffName) in GetGridStaff(week.Rows))
                    {
                        // A null myEmployeeLocalId never matches, because missing row IDs are
                        // stored as empty strings rather than null, so no row is highlighted.
                        bool isMe = employeeId == myEmployeeLocalId;
                        builder.OpenElement(61, "tr");
                        builder.AddAttribute(62, "class", isMe ? "employee-my-row" : "");
                        builder.OpenElement(63, "td");
                        builder.AddAttribute(64, "class", "fw-semibold");
                        builder.AddContent(65, staffName);
                        if (isMe)
                        {
                            builder.OpenElement(66, "span");
                            builder.AddAttribute(67, "class", "badge bg-primary ms-1");
                            builder.AddAttribute(68, "style", "font-size:0.7rem;");
                            builder.AddContent(69, Localizer.T("You"));
                            builder.CloseElement();
                        }
                        builder.CloseElement();

                        foreach (var dayName in DayNames)
                        {
                            // A cell lists its matching shifts in the order the API returned them,
                            // not sorted by start time, and two shifts on the same day stack as
                            // two divs.
                            var cellRows = GetCellRows(week.Rows, employeeId, staffName, dayName);
                            builder.OpenElement(70, "td");
                            if (cellRows.Count == 0)
                            {
                                // A dash marks a day with no shift, so empty cells stay visibly
                                // distinct from cells that hold shifts.
                                builder.AddMarkupContent(71, "<span class=\"text-muted\">—</span>");
                            }
                            else
                            {
                                foreach (var shift in cellRows)
                                {
                                    builder.OpenElement(72, "div");
                                    builder.AddAttribute(73, "class", "mb-1");
                                    builder.AddContent(74, shift.StartTime);
                                    builder.AddMarkupContent(75, "–");
                                    builder.AddContent(76, shift.EndTime);
                                    // The role line is left out when Role is empty, which includes
                                    // rows whose response had no role property.
                                    if (!string.IsNullOrEmpty(shift.Role))
                                    {
                                        builder.OpenElement(77, "div");
                                        builder.AddAttribute(78, "class", "text-muted");
                                        builder.AddAttribute(79, "style", "font-size:0.7rem;");
                                        builder.AddContent(80, shift.Role);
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
                else
                {
                    // My shifts: one row per shift, ordered by day then start time
                    builder.OpenElement(81, "table");
                    builder.AddAttribute(82, "class", "table table-sm mb-0");
                    builder.OpenElement(83, "thead");
                    builder.OpenElement(84, "tr");
                    builder.OpenElement(85, "th");
                    builder.AddContent(86, Localizer.T("Day"));
                    builder.CloseElement();
                    builder.OpenElement(88, "th");
                    builder.AddContent(89, Localizer.T("Start"));
                    builder.CloseElement();
                    builder.OpenElement(91, "th");
                    builder.AddContent(92, Localizer.T("End"));
                    builder.CloseElement();
                    builder.OpenElement(94, "th");
                    builder.AddContent(95, Localizer.T("Role"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(97, "tbody");
                    // DayOrder puts any unrecognised day string after Sunday, and within a day
                    // StartTime is compared as strings.
                    foreach (var shift in week.Rows.OrderBy(r => DayOrder(r.Day)).ThenBy(r => r.StartTime))
                    {
                        builder.OpenElement(98, "tr");
                        builder.OpenElement(99, "td");
                        builder.AddContent(100, Localizer.T(shift.Day));
                        builder.CloseElement();
                        builder.OpenElement(102, "td");
                        builder.AddContent(103, shift.StartTime);
                        builder.CloseElement();
                        builder.OpenElement(105, "td");
                        builder.AddContent(106, shift.EndTime);
                        builder.CloseElement();
                        builder.OpenElement(108, "td");
                        // An empty role shows a dash instead of a blank cell.
                        builder.AddContent(109, string.IsNullOrEmpty(shift.Role) ? "—" : shift.Role);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Maps a day name to its index in DayNames, so Monday is 0 and Sunday is 6; a name that is not
    /// found, such as a differently cased day, gets 99 and sorts last.
    /// </summary>
    private static int DayOrder(string day)
    {
        int index = Array.IndexOf(DayNames, day);
        return index < 0 ? 99 : index;
    }

    // Pivots raw rows into a staff-row x day-column grid for the full-rota view.
    // One entry per distinct staff (EmployeeID, StaffName), ordered by name.
    private static IEnumerable<(string EmployeeID, string StaffName)> GetGridStaff(List<RotaRowItem> rows) =>
        rows.Select(r => (r.EmployeeID, r.StaffName)).Distinct().OrderBy(s => s.StaffName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A shift appears in a cell only if its day, EmployeeID and StaffName all match exactly, so a
    /// row whose Day is not one of DayNames appears in no cell of the grid.
    /// </summary>
    private static List<RotaRowItem> GetCellRows(List<RotaRowItem> rows, string employeeId, string staffName, string day) =>
        rows.Where(r => r.EmployeeID == employeeId && r.StaffName == staffName && r.Day == day).ToList();

    /// <summary>
    /// The firstRender check makes the load run once; OnAfterRenderAsync does not re-render on its
    /// own, so StateHasChanged is needed to show the loaded weeks or the error.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;

        // Fetched before the shifts so the grid can highlight the user's row as soon as the data
        // appears.
        myEmployeeLocalId = await Auth.GetEmployeeLocalIdAsync();
        await LoadShiftsAsync();
        StateHasChanged();
    }

    // Toggles between "My" and "Rota" views, refetching the published rota
    // data (/rotas/{weekStart} with viewAll flips the grid to
    // everyone's shifts instead of just the asker's mapped identity).
    // Re-discovering available week starts (LoadShiftsAsync) is skipped on
    // toggle - only the published data itself differs between the views.
    private async Task SetView(bool all)
    {
        // Clicking the already active button, or either button while a load is running, does
        // nothing and triggers no refetch, so two loads never append to the same weeks list.
        if (showAll == all || isLoading) return;
        // Assigned before the fetch because LoadRotaDataAsync reads showAll to choose the request
        // URL.
        showAll = all;
        // Clearing first stops the previous view's weeks from mixing with the refetched ones,
        // because LoadRotaDataAsync only appends. An earlier load's error is cleared with them, so
        // it does not hide the refetched shifts.
        weeks.Clear();
        errorMessage = "";
        // Setting isLoading blocks further toggles, and the following StateHasChanged shows the
        // loading text while the fetch runs.
        isLoading = true;
        StateHasChanged();
        try
        {
            // Only row data is refetched; weekStarts keeps the list from the initial load, so if
            // that list was empty the view stays empty.
            await LoadRotaDataAsync();
        }
        catch { errorMessage = Localizer.T("ConnectionError"); }
        finally { isLoading = false; }
        // A second render is needed because the await above lets the earlier render show the
        // loading state.
        StateHasChanged();
    }

    /// <summary>
    /// Any exception, including network failures and malformed JSON, becomes the connection-error
    /// message, and finally clears isLoading even on the early returns for a missing token or a
    /// failed status.
    /// </summary>
    private async Task LoadShiftsAsync()
    {
        try
        {
            var token = await Auth.GetAccessTokenAsync();
            if (token is null) { errorMessage = Localizer.T("NotSignedIn"); return; }

            var client = HttpFactory.CreateClient("ElnoLorApi");
            // Each call takes a new client from the factory and sets the bearer header on that
            // instance.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // Find available weeks (most recent first)
            var weeksResp = await client.GetAsync("rotas/weeks");
            // A non-success status on the week list ends the load with a load error, and no week
            // rows are fetched.
            if (!weeksResp.IsSuccessStatusCode) { errorMessage = Localizer.T("MyShiftsLoadError"); return; }

            var weeksJson = await weeksResp.Content.ReadAsStringAsync();
            using var weeksDoc = JsonDocument.Parse(weeksJson);
            // An entry without weekStart throws and ends in the connection-error message; null or
            // empty values are dropped, and the rest are sorted descending by string comparison
            // and cut to four, so six valid entries leave the four that sort highest.
            weekStarts = weeksDoc.RootElement.EnumerateArray()
                .Select(e => e.GetProperty("weekStart").GetString() ?? "")
                .Where(s => !string.IsNullOrEmpty(s))
                .OrderByDescending(s => s)
                .Take(4) // Show last 4 published weeks
                .ToList();

            // Runs inside the same try, so a failure while fetching rows still reaches this
            // method's catch and finally.
            await LoadRotaDataAsync();
        }
        catch { errorMessage = Localizer.T("ConnectionError"); }
        finally { isLoading = false; }
    }

    // Fetches published rota data for each week in weekStarts, using the
    // current view mode (My vs full Rota) for the query shape.
    private async Task LoadRotaDataAsync()
    {
        // Looks up the token itself because SetView calls this method directly, without
        // LoadShiftsAsync.
        var token = await Auth.GetAccessTokenAsync();
        // A missing token returns with nothing appended, which renders as the no-rotas message
        // rather than as an error.
        if (token is null) return;

        var client = HttpFactory.CreateClient("ElnoLorApi");
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

        foreach (var weekStart in weekStarts)
        {
            var url = showAll ? $"rotas/{weekStart}?viewAll=true" : $"rotas/{weekStart}";
            var detailResp = await client.GetAsync(url);
            // A week whose request fails is skipped, so weeks can end up shorter than weekStarts
            // without any message.
            if (!detailResp.IsSuccessStatusCode) continue;

            var detailJson = await detailResp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(detailJson);
            var root = doc.RootElement;
            // publishedAt, day, startTime and endTime are required: a missing one throws, which
            // ends the whole load in the caller's catch, and the weeks fetched so far stay in the
            // list but are hidden behind the error.
            var publishedAt = root.GetProperty("publishedAt").GetDateTimeOffset();
            var rows = root.GetProperty("rows").EnumerateArray()
                .Select(r => new RotaRowItem(
                    r.GetProperty("day").GetString() ?? "",
                    // Optional in the "My" view contract, always present in full-rota view.
                    r.TryGetProperty("employeeID", out var empEl) ? (empEl.GetString() ?? "") : "",
                    r.TryGetProperty("staffName", out var nameEl) ? (nameEl.GetString() ?? "") : "",
                    r.GetProperty("startTime").GetString() ?? "",
                    r.GetProperty("endTime").GetString() ?? "",
                    r.TryGetProperty("role", out var el) ? (el.GetString() ?? "") : ""))
                .ToList();

            // Weeks are appended in weekStarts order, which is the descending order set by
            // LoadShiftsAsync.
            weeks.Add(new WeekData(weekStart, publishedAt, rows));
        }
    }

    private string FormatWeekLabel(string weekStart)
    {
        // Parses with DateOnly.TryParse under the current culture and reformats as two-digit day,
        // abbreviated month and four-digit year in the localizer's culture; a string that does not
        // parse is shown unchanged.
        if (!DateOnly.TryParse(weekStart, out var d)) return weekStart;
        return d.ToString("dd MMM yyyy", Localizer.Culture);
    }
}
