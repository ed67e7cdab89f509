/*
 * Keeps the list of pending user actions and relays UI requests to the client through events.
 * Callers add an action with RequestNewInputAsync, which stores it, publishes the current state
 * and waits for the user; the client then activates, deactivates, cancels or confirms it by id.
 * RemoveRequestAsync takes an action and every action sharing one of its group ids out of the list
 * before finishing it. State pushes and pending-action notifications are separate events: state
 * goes out when an action is shown or changes, and the pending-actions listeners hear about it
 * once input completes, on removal, or on clean-up.
 */
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using Shared.Extensions;
using System.Linq;

namespace Shared.Client.Logic.Components.Ui
{
    public class ActionCenter : IActionCenter, IActionCenterSession, IActionCenterConsumer, IAppLauncher
    {
        public event Func<string, string, bool, Task>? OnAppShortcutLaunchedAsync;
        public event Func<Task>? OnPendingConsumerActionsUpdatedAsync;
        public event AppTriggeredDelegate? OnAppTriggered;
        public event AppCancelledDelegate? OnAppCancelled;
        public event WeblinkActivatedDelegate? OnSendWeblink;
        public event RemoteSessionActivatedDelegate? OnSendRemoteSession;
        public event SamlLinkDelegate? OnSendSamlLink;
        public event SendCurrentStateDelegate? OnSendCurrentState;
        public event Func<Task>? OnAutoLoginCancelledAsync;
        public event MessageOfTheDayConfirmedDelegate? OnMessageOfTheDayConfirmed;

        private readonly List<IAction> _actions;
        private readonly IShortcutHandler _shortcutHandler;
        /// <summary>
        /// Replacing the store through the property publishes the current state; the constructor
        /// and CleanUpAsync work on the field, so they do not.
        /// </summary>
        private AppShortcutStore _appShortcutStore;

        public AppShortcutStore AppShortcutStore
        {
            get => _appShortcutStore;
            set
            {
                _appShortcutStore = value;
                SendCurrentState();
            }
        }

        public ActionCenter(IShortcutHandler shortcutHandler)
        {
            _actions = new();
            _appShortcutStore = new();
            _shortcutHandler = shortcutHandler;
            // Weblinks raised by the shortcut handler go straight out through OnSendWeblink.
            _shortcutHandler.WeblinkActivated += SendWeblink;
        }

        public async Task CleanUpAsync()
        {
            // Iterates a copy so the list is not read while awaits are pending; only OtpAction
            // entries get their task stopped before the list is cleared.
            foreach (var action in _actions.ToList())
            {
                if (action is OtpAction otpAction)
                {
                    await otpAction.StopTaskAsync().ConfigureAwait(false);
                }
            }

            _actions.Clear();
            _appShortcutStore?.Clear();
            await NotifyOnPendingConsumerActionsUpdatedAsync().ConfigureAwait(false);
        }

        public async Task LaunchAsync(string uri, string source)
        {
            Log.Info($"Launching App with URL '{uri}'");
            // The handler's result is passed on unchanged as the third argument of
            // OnAppShortcutLaunchedAsync, along with the uri and source.
            bool result = await _shortcutHandler.HandleUrlAsync(uri).ConfigureAwait(false);
            await OnAppShortcutLaunchedAsync.InvokeAsync(uri, source, result).ConfigureAwait(false);
        }

        public Task LaunchRemoteSessionAsync(RemoteSessionLaunchInfo info, Guid? liveAppInstance)
        {
            Log.Info($"Launching remote session for shortcut '{info?.Id}'.");
            OnSendRemoteSession?.Invoke(info, liveAppInstance);
            return Task.CompletedTask;
        }

        public void AppTriggered(string id, Guid? liveAppInstance)
        {
            OnAppTriggered?.Invoke(id, liveAppInstance);
        }

        public async Task AppCancelledAsync(string id)
        {
            // The cancel event is raised even when no action matches the id; state is sent only
            // when one does.
            OnAppCancelled?.Invoke(id);

            var action = GetUserActionFromId(id);

            if (action is not null)
            {
                await action.DeactivateAsync().ConfigureAwait(false);

                // Only dismissable actions leave the list on cancel; others stay pending in their
                // deactivated state.
                if (action.Dismissable)
                {
                    await RemoveRequestAsync(action).ConfigureAwait(false);
                }

                SendCurrentState();
            }
        }

        public void SendWeblink(string url)
        {
            OnSendWeblink?.Invoke(url);
        }

        public void SendSamlLink(string url, Guid? liveAppInstance)
        {
            OnSendSamlLink?.Invoke(url, liveAppInstance);
        }

        /// <summary>
        /// Activate an action by id. This is called by client when a gui-element is triggered.
        /// </summary>
        /// <param name="id">The id of the action</param>
        public async Task ActivateActionAsync(string id)
        {
            IUserAction? action = GetUserActionFromId(id);

            if (action is null)
            {
                Log.Debug($"Nothing to activate '{id}'.");
                return;
            }

            await action.ActivateAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Deactivate an action by id. This is called by client when a gui-element is triggered.
        /// </summary>
        /// <param name="id">The id of the action</param>
        public async Task DeactivateActionAsync(string id)
        {
            var userAction = GetUserActionFromId(id);

            if (userAction is null)
            {
                Log.Debug($"Nothing to deactivate '{id}'.");
                return;
            }

            await userAction.DeactivateAsync().ConfigureAwait(false);

            // An unsupported action is dropped after deactivation, so the next state no longer
            // shows it.
            if (userAction.NotSupported)
            {
                await RemoveRequestAsync(userAction).ConfigureAwait(false);
            }

            SendCurrentState();
        }

        public IUserAction? GetUserActionFromId(string id)
        {
            // Plain actions that are not IUserAction are never returned, even if their id would
            // match.
            return _actions
                    .OfType<IUserAction>()
                    .FirstOrDefault(action => action.Id == id);
        }

        public List<IAction> GetPendingConsumerActions()
        {
            Log.Trace("Retrieve pending consumer actions");
            // Returns a copy, so callers may enumerate it while the center adds or removes
            // actions.
            return _actions.ToList();
        }

        public async Task RequestNewInputAsync(IAction action)
        {
            // When AddAction merges into an existing action with the same id, the list keeps that
            // one, yet this method still waits on the action passed in.
            if (!ActionAlreadyExist(action))
            {
                AddAction(action);
            }

            Log.Debug($"Request new input for '{action.PrintClassName()}'");
            // The state shows the action, with what it carries now, while it waits. Listeners of
            // the pending actions are notified only after the user input completes, not when the
            // action is added.
            SendCurrentState();
            await action.WaitForUserInputAsync().ConfigureAwait(false);

            await NotifyActionUpdatedAsync(action).ConfigureAwait(false);
        }

        public async Task RemoveRequestAsync(IAction action, bool silent = false)
        {
            if (Log.IsDebugEnabled)
            {
                string silently = silent ? "silently" : "";
                Log.Debug($"RemoveRequest '{action.PrintClassName()}' {silently}");
            }

            // Removal of an action not in the list does nothing: no FinishAsync and no
            // notification.
            if (!ActionAlreadyExist(action))
            {
                Log.Debug("Action could not be found");
                return;
            }

            try
            {
                //Remove from other inner actions

                var innerActions = new List<IAction>();

                // Each group id collects every action that carries it, the given one included.
                // Example: groups [A] with list entries X[A], Y[A,B], Z[B] removes X and Y but
                // leaves Z, since only A is searched.
                foreach (var groupId in action.GroupIds)
                {
                    innerActions.AddRange(_actions
                                         .Where(a => a.GroupIds.Contains(groupId))
                                         .Distinct());
                }

                foreach (var act in innerActions)
                {
                    // Removing an entry already taken out through an earlier group id just returns
                    // false.
                    _actions.Remove(act);
                }

                // Remove action
                _actions.Remove(action);
            }
            catch (ArgumentOutOfRangeException)
            {
                // If removal throws this, the action is treated as gone and neither finished nor
                // announced.
                Log.Warn("Action already removed.");
                return;
            }

            // Only the given action is finished; actions removed with it through a shared group
            // are not.
            await action.FinishAsync().ConfigureAwait(false);

            if (!silent)
            {
                await NotifyActionUpdatedAsync(action).ConfigureAwait(false);
            }
        }

        private void AddAction(IAction action)
        {
            // User actions with group ids are merged by id: for existing groups [A] and new groups
            // [A,B], the existing action becomes [A,B] and the new object is not stored.
            if (action is IUserAction inputAction && inputAction.GroupIds.Count > 0)
            {
                // search for an existing action to add the group id.
                var existingAction = GetUserActionFromId(inputAction.Id);

                if (existingAction is not null)
                {
                    inputAction.GroupIds.ForEach(e =>
                    {
                        if (!existingAction.GroupIds.Contains(e))
                        {
                            existingAction.GroupIds.Add(e);
                        }
                    });

                    return;
                }
            }

            _actions.Add(action);
        }

        private bool ActionAlreadyExist(IAction action)
        {
            // Without group ids, membership is List.Contains on the action.
            if (action.GroupIds.Count == 0)
            {
                return _actions.Contains(action);
            }

            // With group ids, a match needs both an equal action and GroupIds that are equal by
            // their own Equals.
            var existingAction = _actions.Find(a => a.Equals(action));
            return existingAction is not null && action.GroupIds.Equals(existingAction.GroupIds);
        }

        public void SendCurrentState()
        {
            OnSendCurrentState?.Invoke();
        }

        public async Task CancelAutoLoginAsync()
        {
            // Both flags are cleared on every authentication login action before listeners learn
            // the auto-login was cancelled.
            foreach (var action in _actions.ToList())
            {
                if (action is AuthenticationLoginAction authLoginAction)
                {
                    authLoginAction.AutoLoginOngoing = false;
                    authLoginAction.Processing = false;
                }
            }

            await OnAutoLoginCancelledAsync.InvokeAsync().ConfigureAwait(false);
        }

        public void ResetLoginActionProcessing()
        {
            foreach (var action in _actions.ToList())
            {
                // Only actions still processing are reset; nothing is published afterwards.
                if (action is LoginAction loginAction && loginAction.Processing)
                {
                    loginAction.Processing = false;
                }
            }
        }

        public async Task ConfirmMessageOfTheDayAsync(string id, bool hideMessage)
        {
            var userAction = GetUserActionFromId(id);

            // Ids that do not belong to a message-of-the-day action are ignored.
            if (userAction is MessageOfTheDayAction motdAction)
            {
                await RemoveRequestAsync(motdAction).ConfigureAwait(false);

                // The message is removed either way; the confirmed event, carrying its collective
                // and text, is raised only when the user asked to hide it.
                if (hideMessage)
                {
                    OnMessageOfTheDayConfirmed?.Invoke(motdAction.Collective, motdAction.Message);
                }
            }
        }

        private async Task NotifyActionUpdatedAsync(IAction? action)
        {
            // A null action produces no notification.
            if (action is not null)
            {
                await NotifyOnPendingConsumerActionsUpdatedAsync().ConfigureAwait(false);
            }
        }

        private async Task NotifyOnPendingConsumerActionsUpdatedAsync()
        {
            Log.Trace($"[NotifyOnPendingConsumerActionsUpdated]");
            await OnPendingConsumerActionsUpdatedAsync.InvokeAsync().ConfigureAwait(false);
        }
    }
}
