// Stand-in for the MAUI host's device information: the MAUI host cannot run here.
// The platform is MacCatalyst (a desktop) unless ELNOLOR_DEVICE_PLATFORM names another.
namespace Microsoft.Maui.Devices;

public readonly record struct DevicePlatform(string Name)
{
    public static DevicePlatform iOS { get; } = new("iOS");
    public static DevicePlatform Android { get; } = new("Android");
    public static DevicePlatform MacCatalyst { get; } = new("MacCatalyst");
}

public static class DeviceInfo
{
    public static DevicePlatform Platform =>
        new(Environment.GetEnvironmentVariable("ELNOLOR_DEVICE_PLATFORM") is { Length: > 0 } name ? name : "MacCatalyst");
}
