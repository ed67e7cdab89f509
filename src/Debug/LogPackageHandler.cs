using System.IO.Compression;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Utility.Json;

namespace Shared.Debug;

/// <summary>
/// Packs the log file, the session's extra information and the app shortcuts into a zip in the
/// data directory.
/// </summary>
public class LogPackageHandler(string packageDirectory)
{
    /// <summary>
    /// Given a temporary directory, writes the session's extra information into it and returns the
    /// shortcut store.
    /// </summary>
    public event Func<string, Task<AppShortcutStore>>? OnSaveLogsAsync;

    /// <summary>
    /// Keeps the first quarter of a profile link, so a log shows which link without all of it.
    /// </summary>
    public static string TruncateProfileLink(string profileLink)
    {
        return profileLink[..(profileLink.Length / 4)] + "...";
    }

    /// <summary>
    /// Returns the zip's path, or null when it could not be made.
    /// </summary>
    public async Task<string?> SaveLogsAsync()
    {
        var tempDirectory = Directory.CreateTempSubdirectory("logs-").FullName;
        try
        {
            if (OnSaveLogsAsync != null)
            {
                var shortcuts = await OnSaveLogsAsync(tempDirectory).ConfigureAwait(false);
                await File.WriteAllTextAsync(Path.Combine(tempDirectory, "shortcuts.json"),
                    Serializer.ToJson(shortcuts, Serializer.IndentedJson)).ConfigureAwait(false);
            }

            if (Log.FilePath != null && File.Exists(Log.FilePath))
            {
                File.Copy(Log.FilePath, Path.Combine(tempDirectory, Path.GetFileName(Log.FilePath)));
            }

            Directory.CreateDirectory(packageDirectory);
            var package = Path.Combine(packageDirectory, $"logs-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip");
            ZipFile.CreateFromDirectory(tempDirectory, package);
            Log.Info($"Log package saved to '{package}'.");
            return package;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Error($"Failed to save logs: {e.Message}");
            return null;
        }
        finally
        {
            Directory.Delete(tempDirectory, true);
        }
    }
}
