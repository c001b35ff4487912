// Stand-in for the MAUI host's main thread, native view and launcher: the MAUI host cannot run here.
namespace Microsoft.Maui.ApplicationModel;

public static class MainThread
{
    public static Task InvokeOnMainThreadAsync(Func<Task> action) => action();
}

public static class Platform
{
    // There is no native view here, so callers take their own fallback.
    public static UIKit.UIViewController? GetCurrentUIViewController() => null;
}

public static class Launcher
{
    // Opens nothing: there is no host to hand the address to.
    public static Task<bool> OpenAsync(string uri) => Task.FromResult(false);
}
