/*
 * Downloads one update file at a time into a destination directory and reports the outcome through
 * two async events. Download checks the busy flag, creates the directory, takes the file name from
 * the URL path and hands off to DownloadFile, which runs DownloadFileAsync on the thread pool so
 * the caller returns at once. The async path can skip the body with a HEAD request when the stored
 * ETag matches. Otherwise it backs up any existing file, streams the body, logs its SHA-256 and
 * restores the backup on failure. The _downloading flag guards against overlapping calls and is
 * cleared when the async path ends in success, skip or failure.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.Logic.Components.AutoUpdate;

public class FileDownloader {
  /// <summary>
  /// One client is shared by every instance, so the settings made in the static constructor apply
  /// to all downloads.
  /// </summary>
  private static readonly HttpClient Client = new HttpClient();
  private readonly TimeSpan _timeout = TimeSpan.FromMinutes(15.0);

  public event Func<string, bool, bool, Task> OnDownloadCompletedAsync;

  public event Func<Exception, Task> OnDownloadErroredAsync;

  private readonly string _downloadDestinationPath;
  private bool _downloading;
  /// <summary>
  /// When true and no backup was made, a failed download also removes the destination directory,
  /// non-recursively.
  /// </summary>
  protected bool UsesTemporaryDirs;
  /// <summary>
  /// ETag of the last completed download, held in memory only and reset by ClearCache.
  /// </summary>
  private EntityTagHeaderValue _lastETag;

  public FileDownloader(string downloadDestinationPath) {
    _downloadDestinationPath = downloadDestinationPath;
  }

  // The shared client is set up once: it refuses changes after its first request.
  static FileDownloader() {
    Client.MaxResponseContentBufferSize = 450_000_000;
		Client.Timeout = TimeSpan.FromMinutes(15.0);
    // Strips every non-ASCII character from the version, so the User-Agent product token holds
    // only ASCII.
    string applicationVersion = Regex.Replace(ApplicationVersion.Current().Version, "[^\\u0000-\\u007F]+", string.Empty);
    ProductHeaderValue httpProductValue = new ProductHeaderValue("EvsatixClient", applicationVersion);
    Client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(httpProductValue));
  }

  public virtual void SetFolderPermission(string path)
  {
  }

  protected virtual void DownloadFile(string url, string? filePath, bool forceUpdate) {
    // The task is not awaited; failures inside DownloadFileAsync are caught there and reported
    // through OnDownloadErroredAsync.
    Task.Run(() => DownloadFileAsync(url, filePath, forceUpdate));
  }

  protected virtual async Task DownloadFileAsync(string url, string? filePath, bool forceUpdate)
  {
    if (filePath == null)
    {
      return;
    }

    string? previousFilePath = null;
    // Set once the file is this attempt's to write: an earlier download is only ever deleted after
    // it was backed up.
    bool writesFile = false;
    try {
      if (_lastETag != null) {
        Log.Info($"We already have a file with ETag: {_lastETag}. Downloading file headers only to compare tags.");
        using HttpResponseMessage head = await Client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
        // A response without an ETag compares unequal, which leads to a full download.
        if (_lastETag.Equals(head.Headers.ETag)) {
          Log.Info("File with same ETag already exists. Skip download but re-trigger update logic.");
          _downloading = false;
          await AsyncEvent.InvokeAsync(OnDownloadCompletedAsync, filePath, forceUpdate, true);
          return;
        }
      }
      if (File.Exists(filePath)) {
        Log.Info("Same update file exists. Backing it up in case the new download fails.");
        // For "/dl/pkg.zip" the backup is "/dl/pkg.zip_backup"; any stale backup is deleted first
        // because File.Move fails when the target exists.
        previousFilePath = filePath + "_backup";
        File.Delete(previousFilePath);
        File.Move(filePath, previousFilePath);
      }
      writesFile = true;
      using (HttpResponseMessage response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)) {
        if (!response.IsSuccessStatusCode) {
          throw new Exception($"Download failed with status code '{(int)response.StatusCode} {response.StatusCode}'.");
        }
        // CreateNew throws if the file exists, which cannot happen here because any earlier file
        // was moved aside.
        await using (FileStream fileStream = new FileStream(filePath, FileMode.CreateNew)) {
          await response.Content.CopyToAsync(fileStream).WithTimeout(
              _timeout);
          // The ETag is stored only after the whole body was written.
          _lastETag = response.Headers.ETag;
        }
      }
      long size = new FileInfo(filePath).Length;
      await using (FileStream fs = new FileStream(filePath, FileMode.Open))
      await using (BufferedStream bs = new BufferedStream(fs)) {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        byte[] hash = await sha256.ComputeHashAsync(bs);
        // Each byte becomes two lowercase hex digits, so the 32-byte hash logs as 64 characters.
        var sb = new StringBuilder(2 * hash.Length);
        foreach (byte b in hash) {
            sb.AppendFormat("{0:x2}", b);
        }
        Log.Info($"Download completed, file is in '{filePath}'. filesize: {size} sha256: {sb}");
      }
      // The backup is deleted only after the completion handlers return; if one throws, the catch
      // deletes the new file and restores the backup.
      await AsyncEvent.InvokeAsync(OnDownloadCompletedAsync, filePath, forceUpdate, false);
      if (previousFilePath != null) {
        File.Delete(previousFilePath);
      }
    }
    catch (Exception e) {
      _downloading = false;
      Log.Error($"Error during file download. {e}");
      try
      {
        // The new file is removed only if this attempt got as far as writing it.
        if (writesFile) {
          File.Delete(filePath);
        }
        if (previousFilePath != null)
        {
          File.Move(previousFilePath, filePath);
        }
        else if (UsesTemporaryDirs)
        {
          // Reached only when nothing was backed up.
          Directory.Delete(_downloadDestinationPath, false);
        }
      }
      catch (Exception ex2)
      {
        Log.Warn("Failed to delete failed download in " + filePath + ". " + ex2.Message);
      }
      await AsyncEvent.InvokeAsync(OnDownloadErroredAsync, e).ConfigureAwait(continueOnCapturedContext: false);
    }
    _downloading = false;
  }

  public void Download(string url, bool forceUpdate) {
    // A call made while a download is running is dropped.
    if (_downloading) {
      Log.Warn("New url is queued while download in progress.");
      return;
    }
    _downloading = true;
    string filePath = _downloadDestinationPath;
    // The destination is the directory the file is written into.
    var directoryInfo = new DirectoryInfo(filePath);
    if (!directoryInfo.Exists) {
      directoryInfo.Create();
      SetFolderPermission(directoryInfo.FullName);
    }
    string filename = Path.GetFileName(new Uri(url).LocalPath);
    if (string.IsNullOrWhiteSpace(filename))
    {
      Log.Error("Download url doesn't contain a filename: '" + url + "'");
      _downloading = false;
      return;
    }
    filePath = Path.Combine(filePath, filename);
    Log.Info($"Starting package download to '{filePath}' from '{url}'.");
    DownloadFile(url, filePath, forceUpdate);
  }
  public void ClearCache()
  {
    // The next download then skips the HEAD comparison and does a full GET.
    _lastETag = null;
  }
}
