using Blazored.LocalStorage;
using Bunit;
using ElnoLor.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ElnoLor.Tests.Support;

/// <summary>
/// A bUnit context whose services are registered by the program's own registration method, with
/// the browser's local storage kept in memory.
/// </summary>
public abstract class AppContext : BunitContext
{
    protected InMemoryLocalStorage Storage { get; } = new();

    protected AppContext()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ElnoLorApi:BaseUrl"] = "http://127.0.0.1:5080/" })
            .Build();
        Services.AddElnoLor(configuration);
        Services.AddSingleton<ILocalStorageService>(Storage);
    }
}
