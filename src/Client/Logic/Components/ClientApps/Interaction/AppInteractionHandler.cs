/*
 * Drives the press-to-launch flow for app shortcuts and holds at most one AppInteraction at a
 * time. A press disposes any current interaction, builds a new one for the stored app and shows
 * its next remedy. When the user finishes a remedy, UserActionFinished only sets a flag, and the
 * next SynchronizeInteractionsAsync call resumes the sequence. Once no remedies remain, the app is
 * launched as a local URI or as a remote session unless it is blocked, and the interaction is
 * disposed.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps.Interaction;

public class AppInteractionHandler : IUserActionEndListener {
  private readonly ClientAppStore _clientAppStore;
  private readonly IUserActionInteractionProvider _userActionInteractionProvider;
  private readonly IAppLauncher _appLauncher;

  private AppInteraction? _existingAppInteraction;
  private bool _processNextInteraction;
  /// <summary>
  /// Passed on only when launching a remote session.
  /// </summary>
  private System.Guid? _pressLiveAppInstance;
  public AppInteractionHandler(ClientAppStore clientAppStore, IUserActionInteractionProvider userActionInteractionProvider, IAppLauncher appLauncher) 
{
    _clientAppStore = clientAppStore;
    _userActionInteractionProvider = userActionInteractionProvider;
    _appLauncher = appLauncher;
  }

  public async Task HandleAppPressedAsync(string id, System.Guid? liveAppInstance = null) {
    Log.Info($"Starting the process for App Shortcut '{id ?? "null"}'.");
    _pressLiveAppInstance = liveAppInstance;
    if (_existingAppInteraction != null)
    {
      DisposeAppInteraction();
    }
    if (!_clientAppStore.StoredAppExists(id)) {
      // The previous interaction was already disposed, so an unknown id leaves no interaction
      // active.
      throw new MissingIdException($"Could not retrieve stored client app with ID '{id ?? "null"}'");
    }
    var clientAppStoreFetcher = new ClientAppStoreFetcher(id, _clientAppStore);
    var clientApp = clientAppStoreFetcher.GetClientApp();
    _existingAppInteraction = new AppInteraction(_userActionInteractionProvider, clientAppStoreFetcher, clientApp.DisplayName);
    await NextUserActionInteractionAsync();
  }

  public void HandleAppCancelled(string id) {
    _existingAppInteraction?.Dispose();
    _existingAppInteraction = null;
  }

  public async Task SynchronizeInteractionsAsync() {
    if (!_processNextInteraction) {
      return;
    }
    // Clearing the flag first makes a repeated call a no-op until the next UserActionFinished.
    _processNextInteraction = false;
    await NextUserActionInteractionAsync();
  }

  private async Task NextUserActionInteractionAsync() {
    if (_existingAppInteraction == null) {
      Log.Warn("App Shortcut is not available for interaction.");
      return;
    }
    try {
      if (_existingAppInteraction.InteractionsExists()) {
        await _existingAppInteraction.PrepareNextInteractionAsync(this);
        // Returning here keeps the interaction alive while the shown remedy awaits
        // UserActionFinished.
        return;
      }
      await AppInteractionFinishedAsync().ConfigureAwait(continueOnCapturedContext: false);
    } catch (MissingIdException e) {
      Log.Warn($"Failed to prepare user interaction on app with message '{e.Message}'");
    }
    // Reached after launch or a MissingIdException; a second dispose is harmless because it is
    // null-guarded.
    DisposeAppInteraction();
  }

  /// Set flag to create next interaction
  public void UserActionFinished() {
    _processNextInteraction = true;
  }

  private async Task AppInteractionFinishedAsync() {
    if(_existingAppInteraction == null) {
      Log.Info("AppShortcut URL was prevented from opening.");
      DisposeAppInteraction();
      return;
    }

    string? uri = _existingAppInteraction.GetAppUri();
    string displayName = _existingAppInteraction.GetAppDisplayName();
    if (!_existingAppInteraction.InteractionBlocked()) {
      try {
        if (_existingAppInteraction.IsRemoteSession()) {
          Types.RemoteSessionLaunchInfo? launchInfo = _existingAppInteraction.GetRemoteSessionLaunchInfo();
          await _appLauncher.LaunchRemoteSessionAsync(launchInfo, _pressLiveAppInstance).ConfigureAwait(false);
        }
        else {
          // A null URI is passed as an empty string.
          await _appLauncher.LaunchAsync(uri ?? "", displayName).ConfigureAwait(false);
        }
      } catch (ErrorMessageException e) {
        Log.Error($"App {uri} crashed unexpectedly. {e.Message}");
      }
    } else {
      Log.Info($"AppShortcut URL was prevented from opening. URL: '{uri}'");
    }
    DisposeAppInteraction();
  }

  private void DisposeAppInteraction() {
    _processNextInteraction = false;
    _existingAppInteraction?.Dispose();
    _existingAppInteraction = null;
  }
}
