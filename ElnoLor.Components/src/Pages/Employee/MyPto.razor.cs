/*
 * Renders a page where the signed-in employee files a time-off request and reviews their earlier
 * requests, with the markup built by hand in BuildRenderTree. The date and reason inputs write
 * into newStartDate, newEndDate and newReason through change binders. The button runs
 * SubmitRequestAsync, which checks the dates, posts JSON to "pto" and, on success, reloads the
 * list through LoadMyRequestsAsync. The list is first fetched after the first render, and each
 * network call gets a fresh bearer token from the auth service. The loading, submitting and
 * message fields are the state the render reads to decide what to show.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElnoLor.Components.Layout;
using ElnoLor.Services;

namespace ElnoLor.Components.Pages.Employee;

/// <summary>
/// Employee time-off request page. Always shows the current employee's own
/// requests — there is no query parameter to specify a staff id.
/// </summary>
[Route("/employee/pto")]
[Layout(typeof(EmployeeLayout))]
public class MyPto : LocalizedComponentBase
{
    [Inject] private IAuthService Auth { get; set; } = default!;
    [Inject] private IHttpClientFactory HttpFactory { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render shows the loading text until the fetch started in
    /// OnAfterRenderAsync finishes.
    /// </summary>
    private bool isLoading = true;
    private bool isSubmitting;
    /// <summary>
    /// An empty message means no status paragraph is rendered, and submitSuccess only chooses its
    /// green or red class.
    /// </summary>
    private string submitMessage = "";
    private bool submitSuccess;

    /// <summary>
    /// Both dates default to today when the component is created, so submitting an untouched form
    /// asks for a single day.
    /// </summary>
    private DateOnly newStartDate = DateOnly.FromDateTime(DateTime.Today);
    private DateOnly newEndDate = DateOnly.FromDateTime(DateTime.Today);
    private string newReason = "";

    /// <summary>
    /// Replaced as a whole by each successful load and left unchanged when a load fails.
    /// </summary>
    private List<PtoItem> myRequests = new();

    /// <summary>A time-off request as returned by GET pto/my.</summary>
    private record PtoItem(
        Guid Id,
        string StartDate,
        string EndDate,
        string? Reason,
        string Status,
        DateTimeOffset RequestedAt
    );

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The numeric arguments are sequence numbers Blazor uses to diff renders, so each call
        // site must keep its own fixed number; gaps are harmless, and repeating them inside the
        // loop is expected.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Time Off — ElnoLor")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "employee-page");

        builder.OpenElement(6, "h1");
        builder.AddAttribute(7, "class", "h4 mb-1");
        builder.AddContent(8, Localizer.T("PtoPageTitle"));
        builder.CloseElement();

        builder.OpenElement(10, "p");
        builder.AddAttribute(11, "class", "text-muted mb-4");
        builder.AddContent(12, Localizer.T("PtoPageSubtitle"));
        builder.CloseElement();

        // New request form
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "card p-3 mb-4");

        builder.OpenElement(16, "h2");
        builder.AddAttribute(17, "class", "h6 mb-3");
        builder.AddContent(18, Localizer.T("PtoNewRequest"));
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "row g-2 align-items-end");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "col-sm-4");
        builder.OpenElement(24, "label");
        builder.AddAttribute(25, "class", "form-label");
        builder.AddContent(26, Localizer.T("From"));
        builder.CloseElement();
        builder.OpenElement(28, "input");
        builder.AddAttribute(29, "type", "date");
        builder.AddAttribute(30, "class", "form-control");
        // The HTML date input exchanges values as yyyy-MM-dd whatever the UI culture, so
        // formatting here and parsing in the binder both use that pattern with the invariant
        // culture.
        builder.AddAttribute(31, "value", BindConverter.FormatValue(newStartDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, (DateOnly value) => newStartDate = value, newStartDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Tells the renderer that onchange updates "value", so the browser's edited value is not
        // overwritten by a stale attribute.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "col-sm-4");
        builder.OpenElement(36, "label");
        builder.AddAttribute(37, "class", "form-label");
        builder.AddContent(38, Localizer.T("To"));
        builder.CloseElement();
        builder.OpenElement(40, "input");
        builder.AddAttribute(41, "type", "date");
        builder.AddAttribute(42, "class", "form-control");
        builder.AddAttribute(43, "value", BindConverter.FormatValue(newEndDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this, (DateOnly value) => newEndDate = value, newEndDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "col-sm-4");
        builder.OpenElement(48, "label");
        builder.AddAttribute(49, "class", "form-label");
        builder.AddContent(50, Localizer.T("PtoReasonOptional"));
        builder.CloseElement();
        builder.OpenElement(52, "input");
        builder.AddAttribute(53, "type", "text");
        builder.AddAttribute(54, "class", "form-control");
        // This limit applies only in the browser; the posted body carries whatever newReason
        // holds.
        builder.AddAttribute(55, "maxlength", "200");
        builder.AddAttribute(56, "placeholder", "e.g. Holiday");
        builder.AddAttribute(57, "value", BindConverter.FormatValue(newReason));
        // A null from the binder becomes an empty string, so newReason is never null and the JSON
        // always sends a string.
        builder.AddAttribute(58, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => newReason = value ?? "", newReason));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "col-12");
        builder.OpenElement(62, "button");
        builder.AddAttribute(63, "class", "btn btn-primary");
        // The handler takes no arguments, so the mouse event data is ignored; disabling the button
        // while isSubmitting is true blocks a second click during a post.
        builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitRequestAsync));
        builder.AddAttribute(65, "disabled", isSubmitting);
        builder.AddContent(66, isSubmitting ? Localizer.T("PtoSubmitting") : Localizer.T("PtoSubmitRequest"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        if (!string.IsNullOrEmpty(submitMessage))
        {
            builder.OpenElement(67, "p");
            builder.AddAttribute(68, "class", "mt-2 mb-0 " + (submitSuccess ? "text-success" : "text-danger"));
            builder.AddAttribute(69, "style", "font-size:0.875rem;");
            builder.AddContent(70, submitMessage);
            builder.CloseElement();
        }

        builder.CloseElement();

        // Existing requests
        builder.OpenElement(72, "h2");
        builder.AddAttribute(73, "class", "h6 mb-2");
        builder.AddContent(74, Localizer.T("PtoMyRequests"));
        builder.CloseElement();

        // Loading is checked first, so the empty-list text appears only after a load has finished
        // with no items.
        if (isLoading)
        {
            builder.OpenElement(75, "p");
            builder.AddAttribute(76, "class", "text-muted");
            builder.AddContent(77, Localizer.T("Loading"));
            builder.CloseElement();
        }
        else if (myRequests.Count == 0)
        {
            builder.OpenElement(78, "p");
            builder.AddAttribute(79, "class", "text-muted");
            builder.AddContent(80, Localizer.T("PtoNoRequestsYet"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(81, "table");
            builder.AddAttribute(82, "class", "table table-sm");

            builder.OpenElement(83, "thead");
            builder.OpenElement(84, "tr");
            builder.OpenElement(85, "th");
            builder.AddContent(86, Localizer.T("From"));
            builder.CloseElement();
            builder.OpenElement(88, "th");
            builder.AddContent(89, Localizer.T("To"));
            builder.CloseElement();
            builder.OpenElement(91, "th");
            builder.AddContent(92, Localizer.T("Reason"));
            builder.CloseElement();
            builder.OpenElement(94, "th");
            builder.AddContent(95, Localizer.T("Status"));
            builder.CloseElement();
            builder.OpenElement(97, "th");
            builder.AddContent(98, Localizer.T("PtoSubmitted"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(100, "tbody");
            // Rows carry no key, so Blazor matches them to the previous render by position.
            foreach (var item in myRequests)
            {
                builder.OpenElement(101, "tr");

                builder.OpenElement(102, "td");
                builder.AddContent(103, item.StartDate);
                builder.CloseElement();

                builder.OpenElement(105, "td");
                builder.AddContent(106, item.EndDate);
                builder.CloseElement();

                builder.OpenElement(108, "td");
                // A null or empty reason shows a dash instead of a blank cell.
                builder.AddContent(109, string.IsNullOrEmpty(item.Reason) ? "—" : item.Reason);
                builder.CloseElement();

                builder.OpenElement(111, "td");
                builder.OpenElement(112, "span");
                builder.AddAttribute(113, "class", "badge " + StatusBadgeClass(item.Status));
                // Unknown status strings fall back to the pending key, so every row gets some
                // label.
                builder.AddContent(114, Localizer.T(StatusKey(item.Status)));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(116, "td");
                builder.AddAttribute(117, "class", "text-muted");
                builder.AddAttribute(118, "style", "font-size:0.8rem;");
                // RequestedAt is shifted to the local time zone of the process running the
                // component, then shown as day, abbreviated month name in the localizer's culture,
                // and four-digit year.
                builder.AddContent(119, item.RequestedAt.LocalDateTime.ToString("dd MMM yyyy", Localizer.Culture));
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The firstRender guard makes the fetch run once. StateHasChanged is needed because finishing
    /// OnAfterRenderAsync does not render again by itself.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        await LoadMyRequestsAsync();
        StateHasChanged();
    }

    private async Task LoadMyRequestsAsync()
    {
        // Set again here because the submit path also calls this method to refresh the list.
        isLoading = true;
        try
        {
            // With no token the method returns quietly; finally still clears isLoading, so the
            // empty-list text appears.
            var token = await Auth.GetAccessTokenAsync();
            if (token is null)
                return;

            // A new client is taken from the factory for each call, so setting its default
            // Authorization header affects only this request.
            var http = HttpFactory.CreateClient("ElnoLorApi");
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var response = await http.GetAsync("pto/my");
            if (!response.IsSuccessStatusCode)
                return;

            var json = await response.Content.ReadAsStringAsync();
            // Case-insensitive matching lets camelCase JSON fill the record's PascalCase
            // parameters. A JSON null result becomes an empty list.
            myRequests = JsonSerializer.Deserialize<List<PtoItem>>(
                             json,
                             new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                         )
                         ?? new();
        }
        catch
        {
            // Keep the current list on error; the user can navigate away and back to retry.
        }
        finally
        {
            isLoading = false;
        }
    }

    private async Task SubmitRequestAsync()
    {
        // Clears the previous outcome so an old success or error is not shown next to a new
        // attempt.
        submitMessage = "";

        // Client-side guard against an end date before the start date.
        if (newEndDate < newStartDate)
        {
            // For example, a start on the 10th with an end on the 9th is rejected without any
            // network call. Equal dates pass.
            submitMessage = Localizer.T("PtoEndDateBeforeStart");
            submitSuccess = false;
            return;
        }

        // Set before the first await, so the button is disabled and relabelled in the render that
        // happens while the call is pending.
        isSubmitting = true;
        try
        {
            var token = await Auth.GetAccessTokenAsync();
            if (token is null)
            {
                submitMessage = Localizer.T("NotSignedIn");
                submitSuccess = false;
                return;
            }

            var http = HttpFactory.CreateClient("ElnoLorApi");
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // The anonymous type's lowercase property names are serialized as written. Dates go as
            // invariant yyyy-MM-dd strings to match the inputs.
            var body = JsonSerializer.Serialize(new
            {
                startDate = newStartDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                endDate = newEndDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                reason = newReason
            });
            var content = new StringContent(body, Encoding.UTF8, "application/json");

            var response = await http.PostAsync("pto", content);

            if (response.IsSuccessStatusCode)
            {
                submitMessage = Localizer.T("PtoSubmittedSuccess");
                submitSuccess = true;
                // Only the reason is reset; the chosen dates stay so a similar request can be
                // filed quickly.
                newReason = "";
                // Awaited before finally runs, so the refreshed list and the success message
                // appear in the same render.
                await LoadMyRequestsAsync();
            }
            else
            {
                submitMessage = Localizer.T("PtoSubmitFailed");
                submitSuccess = false;
            }
        }
        catch
        {
            // LoadMyRequestsAsync handles its own exceptions, so this catch covers failures from
            // getting the token, building the request, or the post itself.
            submitMessage = Localizer.T("ConnectionError");
            submitSuccess = false;
        }
        finally
        {
            isSubmitting = false;
            // Placed in finally so the message and button state are rendered on every path,
            // including the early return for a missing token.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive; any other value, including differently cased ones,
    /// gets the pending warning style.
    /// </summary>
    private static string StatusBadgeClass(string status) => status switch
    {
        "approved" => "bg-success",
        "declined" => "bg-danger",
        _ => "bg-warning text-dark"
    };

    private static string StatusKey(string status) => status switch
    {
        "approved" => "PtoStatusApproved",
        "declined" => "PtoStatusDeclined",
        _ => "PtoStatusPending"
    };
}
