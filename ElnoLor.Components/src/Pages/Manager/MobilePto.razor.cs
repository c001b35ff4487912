/*
 * Manager mobile page that lists pending PTO requests from the API and lets the manager approve or
 * decline each one. The list loads once after the first render. Every call gets a bearer token and
 * a named HTTP client, then updates the shared loading, reviewing, status and list fields and
 * re-renders. A successful review removes the item locally instead of reloading.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using ElnoLor.Components.Layout;

namespace ElnoLor.Components.Pages.Manager;

[Layout(typeof(ManagerMobileLayout))]
[Route("/manager/pto")]
public partial class MobilePto : LocalizedComponentBase
{
    [Inject] private ElnoLor.Services.IAuthService Auth { get; set; } = default!;
    [Inject] private IHttpClientFactory HttpFactory { get; set; } = default!;

    private bool isLoading = true;
    private string statusMessage = "";
    private bool isReviewing;
    private List<PtoItem> ptoRequests = new();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // StateHasChanged inside the load causes further renders, so without this guard every
        // render would fetch again.
        if (!firstRender) return;
        await LoadPtoRequestsAsync();
    }

    private async Task LoadPtoRequestsAsync()
    {
        isLoading = true;
        statusMessage = "";
        // Render now so the loading state shows before the awaits.
        StateHasChanged();
        try
        {
            var token = await Auth.GetAccessTokenAsync();
            // A missing token or a failed status returns quietly. The finally block still clears
            // isLoading, and the previous list stays with no message.
            if (token is null) return;

            var client = HttpFactory.CreateClient("ElnoLorApi");
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);

            var resp = await client.GetAsync("pto/pending");
            if (!resp.IsSuccessStatusCode) return;

            var body = await resp.Content.ReadAsStringAsync();
            // A JSON body of null becomes an empty list.
            ptoRequests = JsonSerializer.Deserialize<List<PtoItem>>(body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        }
        catch { statusMessage = Localizer.T("ConnectionError"); }
        finally
        {
            isLoading = false;
            StateHasChanged();
        }
    }

    private async Task ReviewPtoAsync(Guid id, string decision)
    {
        isReviewing = true;
        statusMessage = "";
        try
        {
            var token = await Auth.GetAccessTokenAsync();
            if (token is null) return;

            var client = HttpFactory.CreateClient("ElnoLorApi");
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);

            // Sent as {"decision": value}. Any value other than "approved" shows the declined
            // message.
            var content = new StringContent(
                JsonSerializer.Serialize(new { decision }),
                Encoding.UTF8, "application/json");

            var resp = await client.PutAsync($"pto/{id}/review", content);
            if (resp.IsSuccessStatusCode)
            {
                // Removes only the reviewed request; a non-success status leaves the list
                // unchanged and the message empty.
                ptoRequests.RemoveAll(r => r.Id == id);
                statusMessage = decision == "approved" ? Localizer.T("DashboardPtoRequestApproved") : Localizer.T("DashboardPtoRequestDeclined");
            }
        }
        catch { statusMessage = Localizer.T("ConnectionError"); }
        finally
        {
            isReviewing = false;
            StateHasChanged();
        }
    }

    private sealed class PtoItem
    {
        public Guid Id { get; set; }
        public string EmployeeLocalId { get; set; } = "";
        public string? EmployeeName { get; set; }
        /// <summary>
        /// Dates stay as the strings the API returned.
        /// </summary>
        public string StartDate { get; set; } = "";
        public string EndDate { get; set; } = "";
        public string? Reason { get; set; }
        public DateTimeOffset RequestedAt { get; set; }
    }
}
