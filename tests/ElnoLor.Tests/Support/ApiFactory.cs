using ElnoLorApi;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace ElnoLor.Tests.Support;

/// <summary>The server stand-in, run in-process, with a clock the test moves.</summary>
public sealed class ApiFactory : WebApplicationFactory<Program>
{
    public ManualClock Clock { get; } = new();

    public Store Store => Services.GetRequiredService<Store>();

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureServices(services => services.AddSingleton<TimeProvider>(Clock));
}

/// <summary>The real time, moved on by what a test adds.</summary>
public sealed class ManualClock : TimeProvider
{
    public TimeSpan Offset { get; set; }

    public override DateTimeOffset GetUtcNow() => DateTimeOffset.UtcNow + Offset;
}
