using Blazored.LocalStorage;
using Bunit;
using ElnoLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ElnoLor.Tests.Support;

/// <summary>
/// A bUnit context whose services are registered by the program's own registration method, with
/// the browser's local storage kept in memory and the server stand-in run in-process.
/// </summary>
public abstract class AppContext : BunitContext
{
    private readonly Lazy<ApiFactory> api = new();

    protected InMemoryLocalStorage Storage { get; } = new();

    protected ApiFactory Api => api.Value;

    protected IAuthService Auth => Services.GetRequiredService<IAuthService>();

    static AppContext() => DefaultWaitTimeout = TimeSpan.FromSeconds(10);

    protected AppContext()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ElnoLorApi:BaseUrl"] = "http://127.0.0.1:5080/" })
            .Build();
        Services.AddElnoLor(configuration);
        Services.AddSingleton<ILocalStorageService>(Storage);
        Services.AddHttpClient("ElnoLorApi").ConfigurePrimaryHttpMessageHandler(() => Api.Server.CreateHandler())
            .AddHttpMessageHandler(() => new Network(this));
    }

    /// <summary>While set, every request to the server fails as it does with no connection.</summary>
    protected bool NetworkDown { get; set; }

    private sealed class Network(AppContext context) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            context.NetworkDown ? throw new HttpRequestException("No connection.") : base.SendAsync(request, cancellationToken);
    }

    /// <summary>Creates a business through the app's own sign-in code; returns its id.</summary>
    protected async Task<string> SignUpOwnerAsync(string email = "owner@example.com")
    {
        Assert.True((await Auth.RegisterBusinessAsync("Corner Café", email, "password1")).Success);
        return (await Auth.GetBusinessIdAsync())!;
    }

    /// <summary>
    /// Runs an interaction again after the next render when a background load re-rendered the
    /// page between finding an element and using it.
    /// </summary>
    protected static void Act(IRenderedComponent<IComponent> page, Action interaction) => page.WaitForAssertion(interaction);

    /// <summary>An owner, and employees with the given local ids (password "password1"); the owner stays signed in.</summary>
    protected async Task<string> SignUpTeamAsync(params string[] employeeIds)
    {
        var businessId = await SignUpOwnerAsync();
        foreach (var id in employeeIds)
            await Auth.RegisterEmployeeAsync(businessId, id, "Staff " + id, $"staff{id}@example.com", "password1");
        await Auth.LoginAsync("owner@example.com", "password1");
        return businessId;
    }

    /// <summary>A client of the server stand-in with the signed-in user's token.</summary>
    protected async Task<HttpClient> ApiClientAsync()
    {
        var client = Api.CreateClient();
        client.DefaultRequestHeaders.Authorization = new("Bearer", await Auth.GetAccessTokenAsync());
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && api.IsValueCreated)
            api.Value.Dispose();
        base.Dispose(disposing);
    }
}
