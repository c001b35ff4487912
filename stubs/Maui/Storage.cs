// Stand-in for the MAUI host's file system paths and the toolkit's file saver: the MAUI host cannot run here.
namespace Microsoft.Maui.Storage
{
    public static class FileSystem
    {
        public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ElnoLor", "cache")).FullName;
    }
}

namespace CommunityToolkit.Maui.Storage
{
    public sealed record FileSaverResult(string? FilePath, Exception? Exception);

    public sealed class FileSaver
    {
        public static FileSaver Default { get; } = new();

        // There is no file picker here, so every save fails and the caller takes its own fallback.
        public Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default) =>
            Task.FromResult(new FileSaverResult(null, new InvalidOperationException("No file picker is available.")));
    }
}
