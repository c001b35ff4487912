/*
 * Renders the sign-in and registration pages with bUnit and calls the auth service directly. It
 * checks the results against the server's accounts, tokens and business scoping. Several tests
 * move Api.Clock forward 16 minutes so that the server's 15-minute access token has lapsed.
 * AuthStateChanged counters show which calls announce a change of sign-in and which stay silent.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Bunit;
using ElnoLor.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace ElnoLor.Tests;

public class AuthTests : Support.AppContext
{
    private NavigationManager Navigation => Services.GetRequiredService<NavigationManager>();

    /// <summary>
    /// Only the named inputs change, so a later call can refill just the fields that differ and
    /// keep the earlier values in the form.
    /// </summary>
    private static void Fill<T>(IRenderedComponent<T> page, params (string Id, string Value)[] fields) where T : IComponent
    {
        foreach (var (id, value) in fields)
            page.Find("#" + id).Change(value);
        page.Find("form").Submit();
    }

    [Fact]
    public async Task A_business_account_is_created_signed_out_and_signed_in_again()
    {
        Navigation.NavigateTo("/register");
        var register = Render<Register>();
        Fill(register, ("businessName", "Corner Café"), ("email", "owner@example.com"), ("password", "password1"));
        // Submitting runs asynchronously, so the assertion is retried until the page has navigated
        // to the root, which marks success.
        register.WaitForAssertion(() => Assert.EndsWith("/", Navigation.Uri));
        Assert.Equal("owner", await Auth.GetRoleAsync());

        await Auth.LogoutAsync();
        Assert.Null(await Auth.GetAccessTokenAsync());

        var login = Render<Login>();
        Fill(login, ("email", "owner@example.com"), ("password", "wrong-password"));
        // The text shown is the server's 401 message, passed through unchanged.
        login.WaitForAssertion(() => Assert.Equal("Wrong email or password.", login.Find(".auth-alert").TextContent));
        // Only the password is refilled; the email from the failed attempt is still in the form.
        Fill(login, ("password", "password1"));
        login.WaitForAssertion(() => Assert.True(Auth.IsAuthenticatedAsync().Result));
    }

    [Fact]
    public async Task An_employee_registers_with_the_business_id()
    {
        var businessId = await SignUpOwnerAsync();
        await Auth.LogoutAsync();
        Navigation.NavigateTo("/register-employee");
        var page = Render<RegisterEmployee>();

        Fill(page, ("businessId", "not-a-guid"), ("employeeLocalId", "1024"), ("displayName", "Alex Johnson"), ("email", "alex@example.com"), ("password", "password1"));
        // This text is the page's own and differs from the server's 404 text checked next, which a
        // well-formed but unknown ID gets.
        page.WaitForAssertion(() => Assert.Equal("The business ID is not valid. Ask your manager for it.", page.Find(".auth-alert").TextContent));
        Fill(page, ("businessId", Guid.NewGuid().ToString()));
        page.WaitForAssertion(() => Assert.Equal("No business has that ID.", page.Find(".auth-alert").TextContent));
        Fill(page, ("businessId", businessId));

        page.WaitForAssertion(() => Assert.EndsWith("/", Navigation.Uri));
        Assert.Equal("employee", await Auth.GetRoleAsync());
        // The local ID comes back from registration along with the tokens and the role.
        Assert.Equal("1024", await Auth.GetEmployeeLocalIdAsync());
    }

    [Fact]
    public async Task An_expired_token_is_renewed_once_for_concurrent_callers_without_an_auth_change_and_none_is_given_after_sign_out()
    {
        await SignUpOwnerAsync();
        var raised = 0;
        Auth.AuthStateChanged += () => raised++;
        var oldToken = await Auth.GetAccessTokenAsync();

        // At 16 minutes the server's 15-minute access token has expired, so only a refresh gets a
        // working token.
        Api.Clock.Offset += TimeSpan.FromMinutes(16);
        var session = JsonNode.Parse(Storage.Items["authSession"])!;
        session["ExpiresAt"] = DateTimeOffset.UtcNow.AddMinutes(-1);
        // The stored session is also backdated so that the client sees its token as expired and
        // refreshes it.
        Storage.Items["authSession"] = session.ToJsonString();
        // The layout, the bell and the page each ask at once; the refresh token is spent only once.
        var renewed = Assert.Single((await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => Auth.GetAccessTokenAsync()))).Distinct());

        Assert.NotNull(renewed);
        Assert.NotEqual(oldToken, renewed);
        Assert.Equal("owner@example.com", (await Auth.GetProfileAsync()).Email);
        // Renewing the token raised no AuthStateChanged; signing out raises exactly one.
        Assert.Equal(0, raised);
        await Auth.LogoutAsync();
        Assert.Equal(1, raised);
        Assert.Null(await Auth.GetAccessTokenAsync());
    }

    [Fact]
    public async Task The_server_refuses_a_missing_or_expired_token_and_a_managers_call_from_an_employee()
    {
        var businessId = await SignUpOwnerAsync();
        var ownerToken = await Auth.GetAccessTokenAsync();
        await Auth.RegisterEmployeeAsync(businessId, "1024", "Alex", "alex@example.com", "password1");
        // Registering an employee signs the service in as that employee, so this is the employee's
        // token.
        var employeeToken = await Auth.GetAccessTokenAsync();
        var client = Api.CreateClient();
        async Task<HttpStatusCode> Get(string path, string? token)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            if (token is not null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return (await client.SendAsync(request)).StatusCode;
        }

        Assert.Equal(HttpStatusCode.Unauthorized, await Get("pto/pending", null));
        // The token is valid but "employee" is not a manager role, so the answer is 403 rather
        // than 401. The role is checked only after the token.
        Assert.Equal(HttpStatusCode.Forbidden, await Get("pto/pending", employeeToken));
        Assert.Equal(HttpStatusCode.OK, await Get("pto/pending", ownerToken));
        Api.Clock.Offset += TimeSpan.FromMinutes(16);
        // The same owner token now fails because the server's expiry check compares against its
        // moved clock.
        Assert.Equal(HttpStatusCode.Unauthorized, await Get("pto/pending", ownerToken));
    }

    [Fact]
    public async Task Accounts_are_scoped_to_their_business_and_revoking_or_deleting_ends_them()
    {
        var businessId = await SignUpOwnerAsync();
        await Auth.RegisterEmployeeAsync(businessId, "1024", "Alex", "alex@example.com", "password1");
        await SignUpOwnerAsync("other@example.com");
        // The other owner is now signed in, and the employee list is filtered to the caller's
        // business, which has no employees.
        Assert.Empty(await Auth.GetEmployeeAccountsAsync());
        var raised = 0;
        // The counter is attached after both sign-ups, so they are not among the three changes
        // counted below.
        Auth.AuthStateChanged += () => raised++;

        await Auth.LoginAsync("owner@example.com", "password1");
        var alex = Assert.Single(await Auth.GetEmployeeAccountsAsync());
        Assert.Equal(("Alex", "alex@example.com", "1024"), (alex.DisplayName, alex.Email, alex.EmployeeLocalId));
        Assert.True((await Auth.RevokeEmployeeAccountAsync(alex.UserId)).Success);
        Assert.Equal("No such employee account.", (await Auth.RevokeEmployeeAccountAsync(alex.UserId)).Message);
        // Revoking removed the account and its tokens, so the old password no longer signs in.
        Assert.False((await Auth.LoginAsync("alex@example.com", "password1")).Success);

        await Auth.LoginAsync("owner@example.com", "password1");
        // Deleting the business removes every member, their tokens, their leave requests and their
        // rotas, and it signs the owner out.
        Assert.True((await Auth.DeleteBusinessAsync()).Success);
        Assert.Null(await Auth.GetAccessTokenAsync());
        Assert.Equal(3, raised);
        // The owner account is gone, so the server gives the same answer as for a wrong password.
        Assert.Equal("Wrong email or password.", (await Auth.LoginAsync("owner@example.com", "password1")).Message);
        // The other business is untouched by the deletion, so its owner's email is still taken.
        Assert.Equal("That email is already registered.", (await Auth.RegisterBusinessAsync("Again", "other@example.com", "password1")).Message);
    }
}
