using Blazored.LocalStorage;
using Bunit;
using ElnoLor.Services;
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
        Services.AddHttpClient("ElnoLorApi").ConfigurePrimaryHttpMessageHandler(() => Api.Server.CreateHandler());
    }

    /// <summary>Creates a business through the app's own sign-in code; returns its id.</summary>
    protected async Task<string> SignUpOwnerAsync(string email = "owner@example.com")
    {
        Assert.True((await Auth.RegisterBusinessAsync("Corner Café", email, "password1")).Success);
        return (await Auth.GetBusinessIdAsync())!;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && api.IsValueCreated)
            api.Value.Dispose();
        base.Dispose(disposing);
    }
}
