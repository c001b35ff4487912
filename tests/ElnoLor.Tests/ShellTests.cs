/*
 * Tests of the app's shell: routing by sign-in, role and device platform, the language switch, the
 * trial and paywall, the migration notice, the onboarding tour, the notification bell and the
 * settings page. Each test renders layouts and pages through the shared context, which registers
 * the app's services, keeps local storage in memory and runs the server in-process. RenderIn
 * places a page inside a layout as its Body. SignedInShellAsync signs an owner up first and
 * returns only once the layout's background loads have finished. Button waits for a button by its
 * exact text, so clicks only happen once that button has rendered.
 */
using Bunit;
using ElnoLor.Components.Layout;
using ElnoLor.Components.Pages;
using ElnoLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace ElnoLor.Tests;

public class ShellTests : Support.AppContext
{
    /// <summary>
    /// Resolved from the container on each use, so Uri checks read where the rendered components
    /// have navigated to.
    /// </summary>
    private NavigationManager Navigation => Services.GetRequiredService<NavigationManager>();

    /// <summary>
    /// The fragment passed as Body opens TPage at sequence 0 and closes it, so the layout renders
    /// with the page as its content.
    /// </summary>
    private IRenderedComponent<TLayout> RenderIn<TLayout, TPage>() where TLayout : LayoutComponentBase where TPage : IComponent =>
        Render<TLayout>(p => p.Add(l => l.Body, b => { b.OpenComponent<TPage>(0); b.CloseComponent(); }));

    private async Task<IRenderedComponent<MainLayout>> SignedInShellAsync<TPage>() where TPage : IComponent
    {
        // The owner must be signed in before rendering, because the layout decides what to show
        // from the sign-in state at render time.
        await SignUpOwnerAsync();
        var shell = RenderIn<MainLayout, TPage>();
        // The layout and the bell load on their own; both are done once the bell and a status show.
        shell.WaitForElement(".notification-bell");
        // The selector matches either element, so this wait ends whether the trial is still
        // running or has run out and the paywall is shown.
        shell.WaitForElement(".trial-pill, .paywall-backdrop");
        return shell;
    }

    /// <summary>
    /// Takes any rendered component, because calls pass both layouts and pages.
    /// </summary>
    private static AngleSharp.Dom.IElement Button(IRenderedComponent<IComponent> component, string text)
    {
        AngleSharp.Dom.IElement? button = null;
        // While no button matches, First throws, and WaitForAssertion retries after each render
        // until one appears or the context's wait timeout runs out.
        component.WaitForAssertion(() => button = component.FindAll("button").First(b => b.TextContent.Trim() == text));
        return button!;
    }

    [Fact]
    public async Task Opening_the_app_routes_by_sign_in_role_and_device()
    {
        // Nobody is signed in yet, so the layout sends the user to the login page.
        Render<MainLayout>();
        Assert.EndsWith("/login", Navigation.Uri);

        var businessId = await SignUpOwnerAsync();
        // Resets the address from /login so the next render starts at the root.
        Navigation.NavigateTo("/");
        var desktop = Render<MainLayout>();
        desktop.WaitForAssertion(() => Assert.Contains("href=\"/rotaGenerator\"", desktop.Markup));
        Assert.EndsWith("/", Navigation.Uri);
        // A desktop opens a phone manager's page only by its address, and is sent to "/".
        Navigation.NavigateTo("/manager/pto");
        Render<ManagerMobileLayout>();
        Assert.EndsWith("/", Navigation.Uri);

        // With the platform variable set to iOS, a signed-in owner is sent to the phone manager's
        // rota, and the phone layout keeps them there.
        Environment.SetEnvironmentVariable("ELNOLOR_DEVICE_PLATFORM", "iOS");
        try
        {
            Render<MainLayout>();
            Assert.EndsWith("/manager/rota", Navigation.Uri);
            Render<ManagerMobileLayout>();
            Assert.EndsWith("/manager/rota", Navigation.Uri);
        }
        finally
        {
            // Environment variables are process-wide, so this is cleared in finally; otherwise
            // later tests would be routed as a phone.
            Environment.SetEnvironmentVariable("ELNOLOR_DEVICE_PLATFORM", null);
        }

        // The test expects employee routing after this call, so registering an employee leaves
        // that employee signed in.
        await Auth.RegisterEmployeeAsync(businessId, "1024", "Alex", "alex@example.com", "password1");
        Navigation.NavigateTo("/");
        Render<MainLayout>();
        Assert.EndsWith("/employee/shifts", Navigation.Uri);
    }

    [Fact]
    public async Task The_language_is_switched_from_the_top_bar_and_kept()
    {
        var shell = await SignedInShellAsync<StaffManager>();

        shell.Find(".language-toggle").Click();
        // Opens the language menu, then picks the French option.
        shell.FindAll(".language-option").First(o => o.TextContent.Contains("Français")).Click();

        shell.WaitForAssertion(() => Assert.Contains("Ajouter du personnel", shell.Markup));
        Assert.Contains("Tableau de bord", shell.Find(".topbar").TextContent);
        // The chosen language is persisted under appLanguage, so it is still in effect after a
        // reload.
        Assert.Equal("fr", Storage.Get<string>("appLanguage"));
    }

    [Fact]
    public async Task The_trial_shows_its_days_then_the_paywall_refuses_payment()
    {
        var shell = await SignedInShellAsync<Home>();
        // A newly created business is shown seven days of trial.
        Assert.Equal("Trial: 7 days left", shell.Find(".trial-pill").TextContent);

        // Moves the business's creation time back eight days in the server's store, past the
        // seven-day trial; the shell is then rendered again so it reloads that status.
        Api.Store.Businesses[Guid.Parse((await Auth.GetBusinessIdAsync())!)].CreatedAt -= TimeSpan.FromDays(8);
        shell = RenderIn<MainLayout, Home>();
        shell.WaitForElement(".paywall-backdrop");
        // Without local test activation, the paywall offers no unlock actions.
        Assert.Empty(shell.FindAll(".paywall-actions"));

        // Picking the first tier only shows the note below; the paywall stays up.
        shell.FindAll(".tier-picker__option")[0].Click();
        shell.WaitForAssertion(() => Assert.Equal("This is a billing stand-in: no payment can be taken.", shell.Find(".paywall-note").TextContent));
        Assert.NotEmpty(shell.FindAll(".paywall-backdrop"));
    }

    [Fact]
    public async Task The_local_test_unlock_appears_only_where_a_test_allows_it()
    {
        // Registered after the context's own registration, so this entitlement service, with local
        // test activation allowed, is the one that gets resolved.
        Services.AddScoped<IEntitlementService>(sp => new EntitlementService(sp.GetRequiredService<IAuthService>(), sp.GetRequiredService<IHttpClientFactory>(), allowLocalTestActivation: true));
        await SignUpOwnerAsync();
        Api.Store.Businesses[Guid.Parse((await Auth.GetBusinessIdAsync())!)].CreatedAt -= TimeSpan.FromDays(8);
        var shell = RenderIn<MainLayout, Home>();

        // The unlock button shows only because of the registration above; clicking it activates
        // the subscription and the paywall closes.
        shell.WaitForElement(".paywall-actions button").Click();

        shell.WaitForAssertion(() => Assert.Equal("Subscription active", shell.Find(".trial-pill--active").TextContent));
        Assert.Empty(shell.FindAll(".paywall-backdrop"));
    }

    [Fact]
    public async Task The_migration_notice_shows_for_a_stored_staff_list_until_dismissed()
    {
        // An empty array is enough: the notice depends on the stafflist key being stored, not on
        // its contents.
        Storage.Set("stafflist", Array.Empty<object>());
        var shell = await SignedInShellAsync<Home>();

        shell.WaitForElement("button[aria-label=Dismiss]").Click();

        Assert.DoesNotContain("Welcome to the new ElnoLor", shell.Markup);
        // A fresh render still shows no notice, so the dismissal is persisted rather than held
        // only in the component.
        shell = RenderIn<MainLayout, Home>();
        shell.WaitForElement(".trial-pill");
        Assert.DoesNotContain("Welcome to the new ElnoLor", shell.Markup);
    }

    [Fact]
    public async Task The_tour_shows_on_the_first_visit_only_and_settings_restarts_it()
    {
        // Home is rendered with no one signed in. Closing the tour with its secondary button marks
        // it as seen, so the next render of Home shows no tour.
        var home = Render<Home>();
        home.WaitForElement(".onboarding-tour .btn-secondary").Click();
        Assert.Empty(Render<Home>().FindAll(".onboarding-tour"));

        var settings = (await SignedInShellAsync<Settings>());
        Button(settings, "Restart tour").Click();

        Assert.EndsWith("/", Navigation.Uri);
        Render<Home>().WaitForElement(".onboarding-tour");
    }

    [Fact]
    public async Task The_bell_counts_pending_leave_links_to_its_review_closes_on_a_click_elsewhere_and_reloads_on_navigation()
    {
        var businessId = await SignUpOwnerAsync();
        await Auth.RegisterEmployeeAsync(businessId, "1024", "Alex", "alex@example.com", "password1");
        // At this point the employee is the signed-in user, so this client carries the employee's
        // token and files a leave request as that employee.
        await System.Net.Http.Json.HttpClientJsonExtensions.PostAsJsonAsync(await ApiClientAsync(), "pto", new { startDate = "2027-01-04", endDate = "2027-01-05" });
        // Signs the owner back in, because only the owner's bell counts pending leave.
        await Auth.LoginAsync("owner@example.com", "password1");
        var shell = RenderIn<MainLayout, Home>();
        shell.WaitForElement(".trial-pill");

        Assert.Equal("1", shell.WaitForElement(".notification-bell__count").TextContent);
        shell.Find(".notification-bell__button").Click();
        Assert.Equal("/dashboard", shell.WaitForElement(".notification-bell__item").GetAttribute("href"));
        Assert.StartsWith("Alex: 2027-01-04", shell.Find(".notification-bell__item").TextContent);
        // A click anywhere outside the bell closes its popout.
        shell.Find("main").Click();
        shell.WaitForAssertion(() => Assert.Empty(shell.FindAll(".notification-bell__popout")));

        // This new client carries the owner's token; it approves the one pending request, and the
        // navigation below makes the bell reload and drop its count.
        var client = await ApiClientAsync();
        var pending = await System.Net.Http.Json.HttpClientJsonExtensions.GetFromJsonAsync<List<System.Text.Json.Nodes.JsonObject>>(client, "pto/pending");
        await System.Net.Http.Json.HttpClientJsonExtensions.PutAsJsonAsync(client, $"pto/{pending![0]["id"]}/review", new { decision = "approved" });
        Navigation.NavigateTo("/dashboard");
        shell.WaitForAssertion(() => Assert.Empty(shell.FindAll(".notification-bell__count")));
    }

    [Fact]
    public async Task Settings_shows_the_account_copies_the_id_and_offers_a_tier()
    {
        var shell = await SignedInShellAsync<Settings>();
        var businessId = (await Auth.GetBusinessIdAsync())!;
        // Answers the clipboard call only for the business id; any other JS call is handled by the
        // context's loose mode.
        JSInterop.Setup<bool>("copyToClipboard", businessId).SetResult(true);
        // Waits for the employee list to load before reading the rest of the page.
        shell.WaitForAssertion(() => Assert.Contains("No employee accounts yet.", shell.Markup));
        Assert.Contains("owner@example.com", shell.Markup);
        Assert.Equal(businessId, shell.Find(".settings-copy-field__input").GetAttribute("value"));
        Assert.Equal("Trial: 7 days left", shell.Find(".settings-status-pill").TextContent);

        shell.Find(".settings-copy-field__btn").Click();
        shell.WaitForAssertion(() => Assert.Contains("settings-copy-field__btn--copied", shell.Markup));

        // Scoped to the settings page; this picks its second tier option.
        shell.FindAll(".settings-page .tier-picker__option")[1].Click();
        shell.WaitForAssertion(() => Assert.Equal("This is a billing stand-in: no payment can be taken.", shell.Find(".settings-action-note").TextContent));
    }

    [Fact]
    public async Task Managing_a_subscription_needs_billing_to_know_it()
    {
        await SignUpOwnerAsync();
        var business = Api.Store.Businesses[Guid.Parse((await Auth.GetBusinessIdAsync())!)];
        // The flag is set directly in the server's store, so the page shows the manage button on
        // its first render.
        business.SubscriptionActive = true;
        var settings = Render<Settings>();
        var manage = Button(settings, "Manage subscription");

        // The flag is switched off after the render but before the click, so the page's answer
        // depends on the subscription state at click time.
        business.SubscriptionActive = false;
        manage.Click();
        settings.WaitForAssertion(() => Assert.Equal("There is no active subscription to manage.", settings.Find(".settings-action-note").TextContent));

        business.SubscriptionActive = true;
        Button(settings, "Manage subscription").Click();
        settings.WaitForAssertion(() => Assert.Empty(settings.FindAll(".settings-action-note")));
    }

    [Fact]
    public async Task Settings_revokes_an_employee_after_confirmation()
    {
        var businessId = await SignUpOwnerAsync();
        await Auth.RegisterEmployeeAsync(businessId, "1024", "Alex", "alex@example.com", "password1");
        // Registering the employee signed the employee in, so the owner signs in again to manage
        // accounts.
        await Auth.LoginAsync("owner@example.com", "password1");
        var shell = RenderIn<MainLayout, Settings>();

        // The small outline-danger button is the revoke action on the employee's row; the modal's
        // danger button confirms it.
        shell.WaitForElement("button.btn-outline-danger.btn-sm").Click();
        shell.WaitForElement(".settings-modal-dialog .btn-danger").Click();

        shell.WaitForAssertion(() => Assert.Contains("Access revoked for Alex.", shell.Markup));
        Assert.Empty(await Auth.GetEmployeeAccountsAsync());
    }

    [Fact]
    public async Task Settings_deletes_the_business_only_after_its_name_is_typed_then_signs_out()
    {
        var shell = await SignedInShellAsync<Settings>();
        shell.WaitForAssertion(() => Assert.Contains("No employee accounts yet.", shell.Markup));

        Button(shell, "Delete business").Click();
        // Looks the confirm button up again on each call, since renders replace the elements;
        // Single also checks that exactly one such button is shown.
        var confirm = () => shell.FindAll(".settings-modal-dialog .btn-danger").Single();
        // Only the full business name given at sign-up enables the confirm button; a partial name
        // such as "Corner" leaves it disabled.
        shell.WaitForElement(".settings-modal-dialog input").Input("Corner");
        Assert.True(confirm().HasAttribute("disabled"));
        shell.Find(".settings-modal-dialog input").Input("Corner Café");
        confirm().Click();

        shell.WaitForAssertion(() => Assert.EndsWith("/login", Navigation.Uri));
        Assert.Null(await Auth.GetAccessTokenAsync());
        // The store holds only this test's business, so an empty store shows that it was deleted
        // on the server.
        Assert.Empty(Api.Store.Businesses);
    }

    [Fact]
    public async Task Settings_signs_out_to_the_login_page()
    {
        var shell = await SignedInShellAsync<Settings>();

        Button(shell, "Sign out").Click();

        shell.WaitForAssertion(() => Assert.EndsWith("/login", Navigation.Uri));
        Assert.False(await Auth.IsAuthenticatedAsync());
    }

    [Theory]
    [InlineData(typeof(EmployeeLayout), "/employee/shifts", "/employee/pto")]
    [InlineData(typeof(ManagerMobileLayout), "/manager/rota", "/manager/pto")]
    public async Task Employee_and_phone_headers_link_their_pages_and_sign_out(Type layout, string first, string second)
    {
        await SignUpOwnerAsync();
        // The cast gives both lambdas the type RenderFragment, which the conditional expression
        // needs to compile.
        var header = Render(layout == typeof(EmployeeLayout)
            ? b => { b.OpenComponent<EmployeeLayout>(0); b.CloseComponent(); }
            : (RenderFragment)(b => { b.OpenComponent<ManagerMobileLayout>(0); b.CloseComponent(); }));

        // The header's links must appear in this order: the first and then the second page.
        Assert.Equal(new[] { first, second }, header.FindAll(".employee-header__nav a").Select(a => a.GetAttribute("href")));
        Button(header, "Sign out").Click();

        header.WaitForAssertion(() => Assert.EndsWith("/login", Navigation.Uri));
        Assert.False(await Auth.IsAuthenticatedAsync());
    }
}
