using Blazored.LocalStorage;

namespace ElnoLor.Services;

public interface IOnboardingService
{
    /// <summary>True until the tour has been closed once on this device, or again after a restart.</summary>
    Task<bool> ShouldShowTourAsync();
    Task MarkTourSeenAsync();
    Task RestartTourAsync();
}

public class OnboardingService(ILocalStorageService localStorage) : IOnboardingService
{
    private const string TourSeenKey = "onboardingTourSeen";

    public async Task<bool> ShouldShowTourAsync() => !await localStorage.ContainKeyAsync(TourSeenKey);

    public async Task MarkTourSeenAsync() => await localStorage.SetItemAsync(TourSeenKey, true);

    public async Task RestartTourAsync() => await localStorage.RemoveItemAsync(TourSeenKey);
}
