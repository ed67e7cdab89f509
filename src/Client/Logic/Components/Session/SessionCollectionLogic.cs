using Shared.Base.Threading;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Runs the session of the selected profile: starts one when a profile is selected, ends it when
/// the selection goes or changes, and forwards the UI's commands to it. The user is idle for as long
/// as no command came.
/// </summary>
public class SessionCollectionLogic : IAsyncDisposable
{
    private readonly SessionCollection _sessionCollection;
    private readonly Func<Profile, Task<ISessionLogic>> _createSessionAsync;
    private DateTimeOffset _lastUserActivity = DateTimeOffset.UtcNow;
    private bool _failoverPending;

    public event SendCurrentStateDelegate? OnSendCurrentState;
    public event Action? OnFinishProfileSwitch;
    public event Action<string>? OnProfileSelected;
    public event SendToastNotificationDelegate? OnSendToastNotification;
    public event SendUiNavigationDelegate? OnSendUiNavigation;
    public event SendOsNotificationDelegate? OnSendOsNotification;

    public SessionCollectionLogic(SessionCollection sessionCollection, Func<Profile, Task<ISessionLogic>> createSessionAsync)
    {
        _sessionCollection = sessionCollection;
        _createSessionAsync = createSessionAsync;
    }

    private ISessionLogic? CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;

    public bool IsManuallyTriggeredFallback { get; set; }

    public bool ProfileSelectionOngoing { get; private set; }

    public bool FailoverJustCompleted { get; private set; }

    /// <summary>
    /// False when no profile is selected, which sends the business loop back to setup.
    /// </summary>
    public async Task<bool> ProcessAsync(Time currentTime)
    {
        var selectedProfile = _sessionCollection.SelectedProfile;
        if (CurrentSessionLogic != null && CurrentSessionLogic.Profile.ExtractedId != selectedProfile?.ExtractedId)
        {
            await EndCurrentSessionAsync().ConfigureAwait(false);
        }

        if (selectedProfile == null)
        {
            return false;
        }

        if (CurrentSessionLogic == null)
        {
            await StartSessionAsync(selectedProfile).ConfigureAwait(false);
        }

        var wasLoggedIn = CurrentSessionLogic!.ConnectionStatus.IsLoggedIn();
        await CurrentSessionLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        if (!wasLoggedIn && CurrentSessionLogic.ConnectionStatus.IsLoggedIn())
        {
            // A new sign-in starts the idle time afresh.
            UserActive();
        }

        await CurrentSessionLogic.EvaluateIdleTimeoutAsync((int)(DateTimeOffset.UtcNow - _lastUserActivity).TotalSeconds, currentTime)
            .ConfigureAwait(false);
        return true;
    }

    private async Task StartSessionAsync(Profile profile)
    {
        Log.Info($"Starting the session of {profile.ToLogString()}.");
        ProfileSelectionOngoing = true;
        var session = await _createSessionAsync(profile).ConfigureAwait(false);
        _sessionCollection.AddSession(session);
        _sessionCollection.CurrentSessionLogic = session;
        ProfileSelectionOngoing = false;
        _lastUserActivity = DateTimeOffset.UtcNow;
        OnProfileSelected?.Invoke(profile.ExtractedId);
        OnFinishProfileSwitch?.Invoke();
        if (_failoverPending)
        {
            _failoverPending = false;
            FailoverJustCompleted = true;
        }

        OnSendCurrentState?.Invoke();
    }

    private Task EndCurrentSessionAsync()
    {
        var session = CurrentSessionLogic!;
        _sessionCollection.CurrentSessionLogic = null;
        return EndSessionAsync(session);
    }

    private async Task EndSessionAsync(ISessionLogic session)
    {
        Log.Info($"Ending the session of {session.Profile.ToLogString()}.");
        _sessionCollection.RemoveSession(session);
        await session.DisposeAsync().ConfigureAwait(false);
        OnSendCurrentState?.Invoke();
    }

    /// <summary>
    /// The setup changed on the business loop: a session whose profile is no longer selected ends
    /// now, while the loop stays in setup.
    /// </summary>
    public void HandleSetupUpdated()
    {
        var session = CurrentSessionLogic;
        if (session == null || session.Profile.ExtractedId == _sessionCollection.SelectedProfile?.ExtractedId)
        {
            return;
        }

        _sessionCollection.CurrentSessionLogic = null;
        BackgroundTask.Run(() => EndSessionAsync(session), $"Ending the session of {session.Profile.ToLogString()}");
    }

    /// <summary>
    /// True while the current session belongs to another profile of the group than the selected one.
    /// </summary>
    public bool IsFallbackSession()
    {
        var current = CurrentSessionLogic?.Profile;
        return current != null && current.ExtractedId != _sessionCollection.SelectedProfile?.ExtractedId;
    }

    public DateTimeOffset? GetFirstUnavailableAtAtInGroup()
    {
        var unavailable = _sessionCollection.GetSessionsForCurrentProfile()
            .Select(session => session.UnavailableAt)
            .Where(at => at != default)
            .ToList();
        return unavailable.Count == 0 ? null : unavailable.Min();
    }

    public void Logout(bool clearCredentials, ErrorMessage? errorMessage)
    {
        UserActive();
        CurrentSessionLogic?.Logout(clearCredentials, errorMessage);
    }

    public Task SuspendAsync()
    {
        UserActive();
        return CurrentSessionLogic?.SuspendAsync() ?? Task.CompletedTask;
    }

    public void Resume()
    {
        UserActive();
        CurrentSessionLogic?.Resume();
    }

    public void PortalBannerShown()
    {
        UserActive();
        CurrentSessionLogic?.PortalBannerShown();
    }

    public void AbortProfileSelection()
    {
        ProfileSelectionOngoing = false;
    }

    public void MarkFailoverPending()
    {
        _failoverPending = true;
    }

    public void ClearFailoverJustCompleted()
    {
        FailoverJustCompleted = false;
    }

    public Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfiguration) =>
        CurrentSessionLogic?.HandleProfileConfigurationChangedAsync(applyProfileConfiguration) ?? Task.CompletedTask;

    public Task RemoveProfileConfigurationUserActionAsync() =>
        CurrentSessionLogic?.AbortPendingUserActionsAsync(typeof(Ui.ProviderActions.ProfileConfigurationUpdateAction)) ?? Task.CompletedTask;

    private void UserActive()
    {
        _lastUserActivity = DateTimeOffset.UtcNow;
    }

    public async ValueTask DisposeAsync()
    {
        if (CurrentSessionLogic != null)
        {
            await EndCurrentSessionAsync().ConfigureAwait(false);
        }
    }
}
