using Microsoft.JSInterop;

namespace ElnoLor.Services;

/// <summary>
/// The host's "app resumed": raised when the browser tab becomes visible again.
/// </summary>
public class AppLifecycleService
{
    public event Action? AppResumed;

    [JSInvokable]
    public void RaiseAppResumed() => AppResumed?.Invoke();
}
