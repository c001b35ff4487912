using Blazored.LocalStorage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ElnoLor.Services;

/// <summary>
/// The one place where the app's services are registered; the host and the tests both call it.
/// </summary>
public static class ServiceRegistration
{
    public static IServiceCollection AddElnoLor(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddBlazoredLocalStorage();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<IAuthService, AuthService>();
        services.AddScoped<IEntitlementService, EntitlementService>();
        services.AddScoped<IOnboardingService, OnboardingService>();
        services.AddScoped<AppLifecycleService>();
        services.AddHttpClient("ElnoLorApi", client =>
            client.BaseAddress = new Uri(configuration["ElnoLorApi:BaseUrl"] ?? "http://127.0.0.1:5080/"));
        return services;
    }
}
