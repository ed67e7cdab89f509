/*
 * Downloads a client update through a FileDownloader into a given directory and later runs the
 * downloaded file as a process. TriggerVersionUpdateAsync starts a download and raises
 * Downloading. The downloader's completion handler records the path and raises Downloaded; for a
 * forced update it also starts the update at once, unless sameETagSkipped is set. An error clears
 * the recorded path and raises Error. HasPendingVersionUpdate and StartUpdatingAsync both read
 * that recorded path.
 */
using System.ComponentModel;
using System.Diagnostics;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// The update the controller offers is downloaded in the background into the update directory;
/// starting it runs the downloaded file as the update command. A forced update starts by itself.
/// </summary>
public class LinuxVersionUpdateLogic : IVersionUpdateLogic
{
    private readonly FileDownloader _downloader;
    /// <summary>
    /// Path of the last completed download; null until one completes, and null again after a
    /// download error.
    /// </summary>
    private string? _downloaded;

    public LinuxVersionUpdateLogic(string updateDirectory)
    {
        _downloader = new FileDownloader(updateDirectory);
        _downloader.OnDownloadCompletedAsync += HandleDownloadCompletedAsync;
        _downloader.OnDownloadErroredAsync += HandleDownloadErroredAsync;
    }

    public event Func<UpdateClientResult, Task>? UpdateStateChangedAsync;

    public async Task<bool> TriggerVersionUpdateAsync(string url, bool forceUpdate)
    {
        // A string that is not an absolute URI, such as a relative path, returns false before any
        // download or event.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        _downloader.Download(uri.ToString(), forceUpdate);
        // UpdateLink carries the caller's string as given, which can differ from the normalized
        // uri.ToString() sent to the downloader.
        await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult { State = UpdateClientState.Downloading, UpdateLink = url })
            .ConfigureAwait(false);
        return true;
    }

    public bool HasPendingVersionUpdate() => _downloaded != null;

    public Task<(bool, ErrorMessage?)> StartUpdatingAsync()
    {
        if (_downloaded == null)
        {
            return Task.FromResult<(bool, ErrorMessage?)>((false, new ErrorMessage("No client update has been downloaded.")));
        }

        try
        {
            // Grants the owner read, write and execute; setting the mode replaces all permission
            // bits, so group and others end with none.
            File.SetUnixFileMode(_downloaded, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // With UseShellExecute false the file is started directly as an executable; disposing
            // the returned Process only releases the handle and leaves the update running.
            Process.Start(new ProcessStartInfo(_downloaded) { UseShellExecute = false })?.Dispose();
            Log.Info($"Client update '{_downloaded}' started.");
            return Task.FromResult<(bool, ErrorMessage?)>((true, null));
        }
        catch (Exception e) when (e is Win32Exception or IOException or UnauthorizedAccessException)
        {
            Log.Error($"Client update '{_downloaded}' did not start: {e.Message}");
            return Task.FromResult<(bool, ErrorMessage?)>((false, new ErrorMessage(e.Message)));
        }
    }

    private async Task HandleDownloadCompletedAsync(string path, bool forceUpdate, bool sameETagSkipped)
    {
        _downloaded = path;
        await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult { State = UpdateClientState.Downloaded })
            .ConfigureAwait(false);
        if (forceUpdate && !sameETagSkipped)
        {
            // The start result is dropped here; a failed start is only logged by
            // StartUpdatingAsync.
            await StartUpdatingAsync().ConfigureAwait(false);
        }
    }

    private async Task HandleDownloadErroredAsync(Exception e)
    {
        _downloaded = null;
        await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult { State = UpdateClientState.Error })
            .ConfigureAwait(false);
    }
}
