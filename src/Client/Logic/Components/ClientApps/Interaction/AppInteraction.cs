/*
 * Wraps one client app and takes the user through its remedies before launch, reading the app
 * afresh from the store on every query. A remedy is available when it is active, has an action
 * identifier and that identifier is not yet in _usedRemedies. PrepareNextInteractionAsync shows
 * the first available remedy, or all remedies sharing its group, and marks them used. Each later
 * call therefore moves on until none remain. Dispose removes whatever interaction the provider is
 * showing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Remedies;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps.Interaction;

public class AppInteraction : IDisposable {
  private readonly IUserActionInteractionProvider _userActionInteractionProvider;
  private readonly ClientAppStoreFetcher _clientAppStoreFetcher;
  private readonly string _displayName;
  /// <summary>
  /// Only the keys matter: a recorded identifier hides that remedy from GetAvailableUserActions.
  /// The values are always true.
  /// </summary>
  private readonly Dictionary<string, bool> _usedRemedies;

  public AppInteraction(IUserActionInteractionProvider userActionInteractionProvider, ClientAppStoreFetcher clientAppStoreFetcher, string displayName) {
    _userActionInteractionProvider = userActionInteractionProvider;
    _clientAppStoreFetcher = clientAppStoreFetcher;
    _displayName = displayName;
    _usedRemedies = new Dictionary<string, bool>();
  }
  public void Dispose()
  {
    _userActionInteractionProvider.TryRemoveExisting();
  }
  public string GetAppUri() {
    var clientApp = _clientAppStoreFetcher.GetClientApp();
    return clientApp.Data.Uri;
  }
  public bool IsRemoteSession() {
    var clientApp = _clientAppStoreFetcher.GetClientApp();
    // Both shortcut types are launched as remote sessions rather than through their URI.
    return clientApp.Type is AppShortcutType.WindowsRemoteSession or AppShortcutType.RemoteSite;
  }
  public RemoteSessionLaunchInfo? GetRemoteSessionLaunchInfo() {
    var clientApp = _clientAppStoreFetcher.GetClientApp();
    if (!(clientApp.Type is AppShortcutType.WindowsRemoteSession or AppShortcutType.RemoteSite)) {
      return null;
    }
    // Only the app id is carried into the launch info.
    return new RemoteSessionLaunchInfo { Id = clientApp.Id };
  }

  public string GetAppDisplayName() {
    var clientApp = _clientAppStoreFetcher.GetClientApp();
    return clientApp.DisplayName;
  }

  public bool InteractionsExists()
  {
    IList<ClientAppRemedy> remedies = GetAvailableUserActions();
    return remedies.Any();
  }

  public bool InteractionBlocked() {
    var clientApp = _clientAppStoreFetcher.GetClientApp();
    return clientApp.IsBlocked();
  }

  public async Task PrepareNextInteractionAsync(IUserActionEndListener userActionEndListener) {
    // Go through the remedies that are in the same group (if group is not null), eventually show to user
    var remedies = GetAvailableUserActions();
    // First throws on an empty list; the handler checks InteractionsExists before calling.
    ClientAppRemedy firstRemedy = remedies.First();
    if (!string.IsNullOrEmpty(firstRemedy.GroupId)) {
      // For remedies [A group g1, B no group, C group g1], A and C are shown together and B waits
      // for a later call.
      await SetupMultipleUserActionAppInteractionAsync(remedies.Where(remedy => remedy.GroupId == firstRemedy.GroupId).ToList(), userActionEndListener);
    } else {
      await SetupUserActionAppInteractionAsync(firstRemedy, userActionEndListener);
    }
  }

  private async Task SetupMultipleUserActionAppInteractionAsync(IList<ClientAppRemedy> clientAppRemedies, IUserActionEndListener userActionEndListener) {
    var firstRemedy = clientAppRemedies.First();
    Log.Info($"Triggering Remedy Action {firstRemedy.Type} with groupId {firstRemedy.GroupId} for the App Shortcut. Remedy count: {clientAppRemedies.Count()}");
    List<IConsumable> consumables = new List<IConsumable>();
    foreach(var remedy in clientAppRemedies)
    {
      var consumable = RemedyCreation.CreateConsumable(remedy);
      consumables.Add(consumable);
      var actionIdentifier = remedy.Params.ActionIdentifier;
      if (actionIdentifier == null) {
        Log.Info("Not tracking remedy with null ActionIdentifier.");
      } else { 
        // Recording the identifier removes the remedy from the next GetAvailableUserActions
        // result.
        _usedRemedies.Add(actionIdentifier, true);
      }   
    }
    await _userActionInteractionProvider.CreateMultipleUserInteractionsAsync(consumables, userActionEndListener, new ConsumableProperties { ShowFullscreen = true, DisplayName = _displayName, Dismissible = true});

  }
  private async Task SetupUserActionAppInteractionAsync(ClientAppRemedy clientAppRemedy, IUserActionEndListener userActionEndListener) {
    Log.Info($"Triggering Remedy Action {clientAppRemedy.Type} for the App Shortcut.");
    var consumable = RemedyCreation.CreateConsumable(clientAppRemedy);
    // The remedy is marked used only after the provider call returns, so if that call throws the
    // remedy stays available.
    await _userActionInteractionProvider.CreateUserInteractionAsync(consumable, userActionEndListener, new ConsumableProperties { ShowFullscreen = true, DisplayName = _displayName, Dismissible = true});
    var actionIdentifier = clientAppRemedy.Params.ActionIdentifier;
    if (actionIdentifier == null) {
      Log.Info("Not tracking remedy with null ActionIdentifier.");
      return;
    }
    _usedRemedies.Add(actionIdentifier, true);
  }

  private IList<ClientAppRemedy> GetAvailableUserActions()
  {
    var clientApp = _clientAppStoreFetcher.GetClientApp();
    // Remedies without an identifier cannot be recorded as used, so they are never offered.
    return clientApp.Remedies.Where((ClientAppRemedy remedy) => {
      if (remedy.Active) {
        if (remedy.Params.ActionIdentifier != null) {
          return !_usedRemedies.ContainsKey(remedy.Params.ActionIdentifier);
        }
      }
      return false;
    }).ToList();
  }
}
